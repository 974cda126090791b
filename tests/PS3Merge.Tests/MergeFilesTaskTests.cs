/*
 * Drives MergeFilesTask end to end against a temporary folder tree. Each test writes split files
 * with Split, stores the options in the exe configuration with SaveOptions, and runs the task
 * through Scan. Scan collects every progress report and blocks until Completed. The asserts then
 * check merged bytes, where games end up, the progress totals, and how a cancel or a failure shows
 * in the completion arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PS3Merge.Tests
{
    /// <summary>
    /// One class, since App.Cancel and the settings are shared by every run.
    /// </summary>
    public class MergeFilesTaskTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root, which
        /// Dispose removes.
        /// </summary>
        private readonly String root = Directory.CreateTempSubdirectory("ps3merge").FullName;
        private readonly List<MergeFileTaskProgress> progress = new List<MergeFileTaskProgress>();

        public void Dispose()
        {
            // Reset in case a test failed before the task's completion handler cleared the flag.
            App.Cancel = false;
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs posted callbacks at once, so progress and completion arrive in order, as on a UI thread.
        /// </summary>
        class InlineContext : SynchronizationContext
        {
            /// <summary>
            /// The callback runs on the worker thread itself, so the test thread can block in Wait
            /// without deadlocking.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => d(state);
        }

        // Saved the way MainWindow.CloseTab_Click saves the Options tab.
        private static void SaveOptions(bool deleteOriginalFile, String mergeOperationType, String defaultTargetDirectory)
        {
            // Assumes the config already holds the three keys. RefreshSection makes
            // ConfigurationManager.AppSettings reread them, so the worker sees the saved values.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["DeleteOriginalFile"].Value = deleteOriginalFile ? "true" : "false";
            config.AppSettings.Settings["MergeOperationType"].Value = mergeOperationType;
            config.AppSettings.Settings["DefaultTargetDirectory"].Value = defaultTargetDirectory;
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        // Splits length bytes into name.66600, name.66601, ... of 1000 bytes each.
        private static byte[] Split(String name, int length)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(name));
            var content = new byte[length];
            // Seeding with length makes the content repeatable. The last part holds the remainder,
            // so 2500 bytes become parts of 1000, 1000 and 500.
            new Random(length).NextBytes(content);
            for (int i = 0; i * 1000 < length; i++)
                File.WriteAllBytes(name + ".666" + i.ToString("00"), content.Skip(i * 1000).Take(1000).ToArray());
            return content;
        }

        private AsyncCompletedEventArgs Scan(String directory)
        {
            // BackgroundWorker captures the current context when it starts, so the context must be
            // set before Run.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            var completed = new TaskCompletionSource<AsyncCompletedEventArgs>();
            var task = new MergeFilesTask(directory);
            task.Progress += (sender, e) => progress.Add((MergeFileTaskProgress)e.UserState);
            task.Completed += (sender, e) => completed.SetResult(e);
            task.Run();
            // A bound only so that a task that never completes fails instead of hanging the run.
            Assert.True(completed.Task.Wait(TimeSpan.FromMinutes(5)));
            return completed.Task.Result;
        }

        [Fact]
        public void ScanMergesEverySetAndMovesTheGameIntoTheTarget()
        {
            var usrdir = Path.Combine(root, "downloads", "BLES00001", "PS3_GAME", "USRDIR");
            var pkg = Split(Path.Combine(usrdir, "data.pkg"), 2500);
            var movie = Split(Path.Combine(usrdir, "MOVIES", "intro.pam"), 1200);
            // With DeleteOriginalFile off, the parts stay and travel with the moved game folder.
            SaveOptions(false, "0", Path.Combine(root, "gamez"));

            var result = Scan(Path.Combine(root, "downloads"));

            Assert.Null(result.Error);
            Assert.False(result.Cancelled);
            // Both files lie under the same PS3_GAME folder, so one game folder, BLES00001, is
            // moved.
            var moved = Path.Combine(root, "gamez", "BLES00001", "PS3_GAME", "USRDIR");
            Assert.Equal(pkg, File.ReadAllBytes(Path.Combine(moved, "data.pkg")));
            Assert.Equal(movie, File.ReadAllBytes(Path.Combine(moved, "MOVIES", "intro.pam")));
            Assert.True(File.Exists(Path.Combine(moved, "data.pkg.66602")));
            Assert.False(Directory.Exists(Path.Combine(root, "downloads", "BLES00001")));

            Assert.Equal(MergeFileTaskProgressFlag.ResetGeneral, progress[0].Flag);
            Assert.Equal(2, progress[0].GeneralTotal);
            Assert.Equal(2, progress.Count(p => p.Flag == MergeFileTaskProgressFlag.ResetSingle));
            // Two sets give GeneralTotal 2 and two GeneralSteps of 1, and SingleStep adds up the
            // bytes of both sets: 2500 + 1200 = 3700.
            Assert.Equal(2, progress.Sum(p => p.GeneralStep));
            Assert.Equal(3700, progress.Sum(p => p.SingleStep));
        }

        [Fact]
        public void DeleteOriginalFileAndArchiveOptions()
        {
            var content = Split(Path.Combine(root, "downloads", "GAME", "disc.iso"), 1500);
            // The game folder is GAME itself, since no PS3_GAME folder lies above disc.iso.
            SaveOptions(true, "1", Path.Combine(root, "gamez"));

            Assert.Null(Scan(Path.Combine(root, "downloads")).Error);

            Assert.Equal(new[] { "disc.iso" }, Directory.GetFiles(Path.Combine(root, "downloads", "GAME")).Select(Path.GetFileName));
            using (var archive = ZipFile.OpenRead(Path.Combine(root, "gamez", "GAME.zip")))
            {
                // CreateFromDirectory stores entry names relative to the folder, so the single
                // entry is disc.iso.
                var entry = Assert.Single(archive.Entries);
                Assert.Equal("disc.iso", entry.FullName);
                using (var merged = new MemoryStream())
                {
                    entry.Open().CopyTo(merged);
                    Assert.Equal(content, merged.ToArray());
                }
            }
        }

        [Fact]
        public void GameAlreadyInTheTargetStays()
        {
            var gamez = Path.Combine(root, "gamez");
            var content = Split(Path.Combine(gamez, "BLUS00002", "PS3_GAME", "data.pkg"), 1500);
            // The trailing separator checks that the normalised destination still equals the game
            // folder, so nothing is moved.
            SaveOptions(false, "0", gamez + Path.DirectorySeparatorChar);

            Assert.Null(Scan(gamez).Error);

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(gamez, "BLUS00002", "PS3_GAME", "data.pkg")));
        }

        [Fact]
        public void AbortRemovesThePartialFileAndKeepsTheParts()
        {
            var name = Path.Combine(root, "downloads", "GAME", "disc.iso");
            Split(name, 1500);
            SaveOptions(true, "0", Path.Combine(root, "gamez"));
            // Set before Run, so MergeParts stops at its first chunk.
            App.Cancel = true;

            Assert.True(Scan(Path.Combine(root, "downloads")).Cancelled);

            Assert.False(File.Exists(name));
            // The parts survive even with DeleteOriginalFile on, and gamez is never created
            // because the relocation pass is skipped.
            Assert.True(File.Exists(name + ".66600") && File.Exists(name + ".66601"));
            Assert.False(Directory.Exists(Path.Combine(root, "gamez")));
            Assert.False(App.Cancel);
        }

        [Fact]
        public void FailureEndsTheTaskWithError()
        {
            Split(Path.Combine(root, "downloads", "GAME", "disc.iso"), 500);
            var target = Path.Combine(root, "not-a-directory");
            // A file at the target path makes Directory.CreateDirectory throw an IOException in
            // the relocation pass, after the merge has finished.
            File.WriteAllText(target, "");
            SaveOptions(false, "0", target);

            var result = Scan(Path.Combine(root, "downloads"));

            // An exception thrown in DoWork reaches Completed as Error, not as a cancel.
            Assert.IsAssignableFrom<IOException>(result.Error);
            Assert.False(result.Cancelled);
        }
    }
}
