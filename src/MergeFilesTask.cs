/*
 * Merges every multi-part file found below a directory, then relocates the games those files
 * belong to. Run starts a BackgroundWorker whose DoWork scans for first parts and gathers each
 * set's consecutive parts. MergeParts concatenates each set, and GameDirectory records which game
 * folder the merged file belongs to. A second pass then moves or zips each distinct game folder.
 * Progress goes out through Report, and the shared App.Cancel flag, polled per chunk, stops the
 * work early; the flag is cleared when the worker completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Karmian.Core.Factory.Tasks;
using Microsoft.VisualBasic.FileIO;

namespace PS3Merge
{
    /// <summary>
    /// Finds every file split into name.66600, name.66601, ... parts under a directory, sub
    /// directories included, merges each set into name, then moves or packs the checked games as
    /// the options say.
    /// </summary>
    class MergeFilesTask : IProgressTask
    {
        /// <summary>
        /// Only sets that have this first part are found; a set whose numbering starts at another
        /// number is ignored.
        /// </summary>
        private const String FirstPartExtension = ".66600";
        private const int ChunkSize = 1024 * 1024;

        private readonly String directory;
        private readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };

        public event AsyncCompletedEventHandler Completed;
        public event ProgressUpdateHandler Progress;

        public MergeFilesTask(String directory)
        {
            this.directory = directory;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += (sender, e) => Progress?.Invoke(this, new ProgressUpdateArgs(e.UserState));
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // Cleared before Completed fires, so a cancelled run does not make the next task
                // stop at its first chunk.
                App.Cancel = false;
                Completed?.Invoke(this, e);
            };
        }

        /// <summary>
        /// Starts the work in the background; Progress and Completed are raised on the caller's thread.
        /// </summary>
        public void Run()
        {
            worker.RunWorkerAsync();
        }

        private void Report(String stateLine, double singleStep, double singleTotal, double generalStep, double generalTotal, MergeFileTaskProgressFlag flag)
        {
            worker.ReportProgress(0, new MergeFileTaskProgress(stateLine, singleStep, singleTotal, generalStep, generalTotal, flag));
        }

        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Settings are read once per run. A missing key falls back to the default shown, while
            // text that Convert cannot parse throws and ends the task with Error set.
            var deleteOriginal = Convert.ToBoolean(ConfigurationManager.AppSettings["DeleteOriginalFile"] ?? "false");
            var operationType = Convert.ToInt32(ConfigurationManager.AppSettings["MergeOperationType"] ?? "0");
            var targetDirectory = ConfigurationManager.AppSettings["DefaultTargetDirectory"] ?? "c:\\gamez";

            var targets = Directory.GetFiles(directory, "*" + FirstPartExtension, System.IO.SearchOption.AllDirectories)
                .Select(firstPart => firstPart.Substring(0, firstPart.Length - FirstPartExtension.Length)).ToList();
            Report(String.Format("Found {0} splitted file(s).", targets.Count), 0, 0, 0, targets.Count, MergeFileTaskProgressFlag.ResetGeneral);

            var games = new List<String>();
            foreach (var target in targets)
            {
                var parts = new List<String>();
                // Parts are numbered from 00, and the probe stops at the first missing number:
                // with .66600, .66601 and .66603 present, only the first two are merged.
                for (int i = 0; File.Exists(target + ".666" + i.ToString("00")); i++)
                    parts.Add(target + ".666" + i.ToString("00"));

                // ResetSingle starts the per-file bar with the set's total byte count, which the
                // SingleStep values sent by MergeParts add up to.
                Report(String.Format("Merging {0} from {1} part(s)...", target, parts.Count), 0, parts.Sum(part => new FileInfo(part).Length), 0, 0, MergeFileTaskProgressFlag.ResetSingle);
                if (!MergeParts(target, parts))
                {
                    // Runs after MergeParts has closed the output, so the partly written file can
                    // be removed. Setting e.Cancel makes Completed report Cancelled, and returning
                    // here skips the move or pack pass.
                    File.Delete(target);
                    e.Cancel = true;
                    return;
                }

                // Parts are deleted only after a complete merge, so a cancelled run keeps them.
                if (deleteOriginal)
                    parts.ForEach(File.Delete);
                // Several files of one game yield the same folder here; Distinct below handles
                // each folder once.
                games.Add(GameDirectory(target));
                Report(null, 0, 0, 1, 0, MergeFileTaskProgressFlag.None);
            }

            foreach (var game in games.Distinct())
            {
                Directory.CreateDirectory(targetDirectory);
                // The game keeps its folder name under the target directory. GetFullPath
                // normalises forms such as a trailing separator so the comparison below can match.
                var destination = Path.GetFullPath(Path.Combine(targetDirectory, Path.GetFileName(game)));
                // Value 1 zips the folder to destination.zip and leaves the source in place; any
                // other value moves it.
                if (operationType == 1)
                {
                    Report(String.Format("Packing {0} into {1}.zip...", game, destination), 0, 0, 0, 0, MergeFileTaskProgressFlag.None);
                    ZipFile.CreateFromDirectory(game, destination + ".zip");
                }
                // A game that already lies directly in the target directory stays where it is.
                else if (!String.Equals(destination, game, StringComparison.OrdinalIgnoreCase))
                {
                    Report(String.Format("Moving {0} to {1}...", game, destination), 0, 0, 0, 0, MergeFileTaskProgressFlag.None);
                    FileSystem.MoveDirectory(game, destination);
                }
            }
        }

        /// <summary>
        /// Writes the parts in order into target; false when App.Cancel stopped it.
        /// </summary>
        private bool MergeParts(String target, List<String> parts)
        {
            var buffer = new byte[ChunkSize];
            using (var output = File.Create(target))
            {
                foreach (var part in parts)
                {
                    using (var input = File.OpenRead(part))
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked after each read and before the write, so a cancel leaves
                            // only whole chunks already written in target.
                            if (App.Cancel)
                                return false;
                            output.Write(buffer, 0, read);
                            Report(null, read, 0, 0, 0, MergeFileTaskProgressFlag.None);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The folder holding the PS3_GAME folder that the file lies under, or else the file's own folder.
        /// </summary>
        private static String GameDirectory(String file)
        {
            var parent = new FileInfo(file).Directory;
            // Walks up from the file's folder and takes the first ancestor named PS3_GAME;
            // downloads\BLES00001\PS3_GAME\USRDIR\data.pkg gives downloads\BLES00001.
            for (var folder = parent; folder.Parent != null; folder = folder.Parent)
                if (String.Equals(folder.Name, "PS3_GAME", StringComparison.OrdinalIgnoreCase))
                    return folder.Parent.FullName;
            return parent.FullName;
        }
    }
}
