/*
 * A main window that takes a directory from the user, hands it to a merge task and shows that
 * task's progress reports in a text log, two progress bars and the taskbar button. Options are
 * read from and written back to the executable's appSettings. The constructor first guards against
 * a second instance, then optionally checks for an update. RunTask disables grid1 and starts the
 * task; task_Completed detaches the handlers, reports the outcome and enables grid1 again.
 * grid1.IsEnabled therefore also serves as the "task running" flag that Window_Closing reads.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Karmian.Framework;
using Karmian.Core.Shin;
using Karmian.Core.Factory;
using Karmian.Core.Factory.Tasks;
using System.Windows.Shell;
using Karmian.Framework.Helpers;
using Karmian.Framework.Common.NetUpdate;
using System.Runtime.InteropServices;

namespace PS3Merge
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window, IProgressHandler
    {
        public Mutex mutex { get; private set; }

        public MainWindow()
        {
            InitializeComponent();

            System.Windows.Forms.Application.EnableVisualStyles();

            Cadre.Initialize();

            Thread.CurrentThread.Name = System.Windows.Forms.Application.ProductName;

            bool createdNew;
            // Named after the product, so instances in one session share this mutex; the property
            // keeps it referenced. A second instance closes once it is shown.
            mutex = new Mutex(true, System.Windows.Forms.Application.ProductName, out createdNew);
            // When createdNew is false, another instance already created the mutex, so
            // construction stops before the title, version label and update check are set up.
            if (!createdNew)
            {
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }

            Title = System.Windows.Forms.Application.ProductName;
            labelVersion.Content = String.Concat("v. ", System.Windows.Forms.Application.ProductVersion);

            // Check for updates
            if (!Convert.ToBoolean(ConfigurationManager.AppSettings["AutoUpdate"] ?? "true"))
                return;

            // resolve update info
            UpdateInfo info = Cadre.NetUpdate.GetUpdateInfo(new Guid(AssemblyHelper.GetCustomAttributes<GuidAttribute>(Assembly.GetEntryAssembly())[0].Value));

            // When no update info is resolved, the user gets a message and construction ends
            // there, leaving this window open and usable.
            if (info == UpdateInfo.Empty || info == null)
            {
                DialogUI.ShowInformation("Could not resolve any update information. Please chceck your internet connection or try again later.");
                return;
            }

            // if exists new version
            if (info.Version > new Version(System.Windows.Forms.Application.ProductVersion) &&
                DialogUI.ShowQuestion("New update is available.\n\n Proceed?") == System.Windows.Forms.DialogResult.Yes)
            {
                // run new updater
                var updater = Cadre.NetUpdate.GetUpdater(info);
                // Reached only when the resolved version is greater than ProductVersion (for
                // example 1.3 against 1.2) and the user answers Yes.
                updater.Start();
                // ExitThread stops any Windows Forms message loop on this thread; the WPF window is
                // closed once it is shown, as a window closed in its constructor cannot be shown.
                System.Windows.Forms.Application.ExitThread();
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        /// <summary>
        /// Opens the folder dialog at the last scanned path (or c:\), runs a merge task on the
        /// chosen directory and stores that path back as LocalDirectory. The key must already exist
        /// in the config file, because the settings indexer is used directly.
        /// </summary>
        private void ScanItem_Click(object sender, RoutedEventArgs e)
        {
            var dialogBrowseDirectory = new FolderBrowserDialog
            {
                Description = "Select directory to scan for splitted files. PS3Merge checks sub directories recursively automatically. You can even choose entire GAMEZ directory.",
                ShowNewFolderButton = false,
                SelectedPath = ConfigurationManager.AppSettings["LocalDirectory"] ?? "c:\\"
            };

            // When the dialog is cancelled, no task starts and the config is left untouched.
            if (dialogBrowseDirectory.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            IProgressTask task = new MergeFilesTask(dialogBrowseDirectory.SelectedPath);
            RunTask(task);

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["LocalDirectory"].Value = dialogBrowseDirectory.SelectedPath;
            config.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, later AppSettings reads would still return the cached old
            // value, and the next dialog would not open at the new path.
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// The handlers are attached before Run so that no report is missed. Disabling grid1 marks
        /// a task as running, which blocks closing and further clicks until task_Completed enables
        /// it again.
        /// </summary>
        public void RunTask(IProgressTask task)
        {
            task.Completed += new System.ComponentModel.AsyncCompletedEventHandler(task_Completed);
            task.Progress += new ProgressUpdateHandler(task_Progress);

            grid1.IsEnabled = false;

            mainPanel1.TextBox.Document.Blocks.Clear();

            task.Run();
        }

        void task_Progress(object sender, ProgressUpdateArgs e)
        {
            // Every progress report must carry a MergeFileTaskProgress as UserState; any other
            // object makes this cast throw.
            MergeFileTaskProgress progress = (MergeFileTaskProgress)e.UserState;

            if (!String.IsNullOrEmpty(progress.StateLine))
            {
                mainPanel1.TextBox.AppendText(progress.StateLine);
                mainPanel1.TextBox.AppendText(Environment.NewLine);
                mainPanel1.TextBox.ScrollToEnd();
            }

            // A reset sets the maximum to 1, so that the next positive total replaces it with a
            // real maximum.
            if (progress.Flag == MergeFileTaskProgressFlag.ResetSingle)
            {
                mainPanel1.progressBar2.Value = 0;
                mainPanel1.progressBar2.Maximum = 1;
            }

            if (progress.Flag == MergeFileTaskProgressFlag.ResetGeneral)
            {
                mainPanel1.progressBar1.Value = 0;
                mainPanel1.progressBar1.Maximum = 1;
            }

            // A step that would push Value past the current Maximum is dropped, not clamped. For
            // example, with Value 8 and Maximum 10, a step of 3 leaves the bar at 8. Value is
            // updated before Maximum, so a step is checked against the previous total.
            mainPanel1.progressBar1.Value += ((progress.GeneralStep + mainPanel1.progressBar1.Value) > mainPanel1.progressBar1.Maximum) ? 0 : progress.GeneralStep;
            // A total of zero or less keeps the existing maximum.
            mainPanel1.progressBar1.Maximum = (progress.GeneralTotal > 0d) ? progress.GeneralTotal : mainPanel1.progressBar1.Maximum;
            mainPanel1.progressBar2.Value += ((progress.SingleStep + mainPanel1.progressBar2.Value) > mainPanel1.progressBar2.Maximum) ? 0 : progress.SingleStep;
            mainPanel1.progressBar2.Maximum = (progress.SingleTotal > 0d) ? progress.SingleTotal : mainPanel1.progressBar2.Maximum;

            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
            // The taskbar shows only the general bar's fraction; for example, Value 3 of Maximum
            // 12 gives 0.25.
            TaskbarItemInfo.ProgressValue = mainPanel1.progressBar1.Value / mainPanel1.progressBar1.Maximum;
        }

        /// <summary>
        /// Detaching both handlers lets this window run a later task without each report being
        /// handled twice.
        /// </summary>
        void task_Completed(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((IProgressTask)sender).Completed -= new System.ComponentModel.AsyncCompletedEventHandler(task_Completed);
            ((IProgressTask)sender).Progress -= new ProgressUpdateHandler(task_Progress);

            TaskbarItemInfo.ProgressState = e.Error != null ? TaskbarItemProgressState.Error : TaskbarItemProgressState.Paused;

            // The bars and the taskbar show full while the completion message is displayed.
            mainPanel1.progressBar1.Value = mainPanel1.progressBar1.Maximum;
            mainPanel1.progressBar2.Value = mainPanel1.progressBar2.Maximum;
            TaskbarItemInfo.ProgressValue = 1.0d;

            // The error text is written only when the task was not cancelled; a cancelled run gets
            // the plain "Finished" message even if it carries an error.
            if (!e.Cancelled && e.Error != null)
            {
                mainPanel1.TextBox.AppendText(e.Error.ToString());
                mainPanel1.TextBox.AppendText(Environment.NewLine);
                mainPanel1.TextBox.AppendText("Check http://forum.example/ps3merge for more info.");
                mainPanel1.TextBox.ScrollToEnd();
                DialogUI.ShowInformation("Finished directories check with error.");
            }
            else DialogUI.ShowInformation("Finished directories check.");

            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;

            mainPanel1.progressBar1.Value = 0;
            mainPanel1.progressBar2.Value = 0;
            TaskbarItemInfo.ProgressValue = 0;

            // Enabling grid1 again also lets Window_Closing allow the window to close.
            grid1.IsEnabled = true;
        }

        /// <summary>
        /// While a task runs (grid1 disabled), closing is refused. Answering Yes only sets the
        /// static App.Cancel flag; the window stays open on this attempt either way.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = !grid1.IsEnabled;

            if (e.Cancel && DialogUI.ShowQuestion("Abort operation?") == System.Windows.Forms.DialogResult.Yes)
                App.Cancel = true;
        }

        /// <summary>
        /// Loops until the given number of ticks (100 ns each, so 10,000,000 is one second) has
        /// passed. Each pass synchronously runs an empty Background-priority callback, so queued
        /// work of higher priority, such as input and rendering, is processed first.
        /// </summary>
        private void Yield(long ticks)
        {
            long endTicks = DateTime.Now.Ticks + ticks;
            while (DateTime.Now.Ticks < endTicks)
            {
                Dispatcher.Invoke(
                  System.Windows.Threading.DispatcherPriority.Background,
                  new System.Windows.Threading.DispatcherOperationCallback(delegate { return null; }), null);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            tabControl1.SelectedIndex = 2;
        }

        private void Options_Click(object sender, RoutedEventArgs e)
        {
            // Convert.ToBoolean accepts only "true" or "false" (ignoring case); any other stored
            // text throws FormatException.
            originDelete.IsChecked = Convert.ToBoolean(ConfigurationManager.AppSettings["DeleteOriginalFile"] ?? "false");
            autoUpdate.IsChecked = Convert.ToBoolean(ConfigurationManager.AppSettings["AutoUpdate"] ?? "true");
            var operationType = Convert.ToInt32(ConfigurationManager.AppSettings["MergeOperationType"] ?? "0");
            // Only a stored value of 1 checks this radio button; any other number leaves it
            // unchecked.
            radioButtonMergeOperationType1.IsChecked = (operationType == 1);
            textBoxTargetDir.Text = ConfigurationManager.AppSettings["DefaultTargetDirectory"] ?? "c:\\gamez";
            tabControl1.SelectedIndex = 1;
        }

        /// <summary>
        /// Settings are saved only when leaving tab 1. An indeterminate checkbox is stored as
        /// "true" for the two flags and as "0" for the operation type.
        /// </summary>
        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            if(tabControl1.SelectedIndex == 1)
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings["DeleteOriginalFile"].Value = originDelete.IsChecked.HasValue ? (originDelete.IsChecked.Value == true ? "true" : "false") : "true";
                config.AppSettings.Settings["AutoUpdate"].Value = autoUpdate.IsChecked.HasValue ? (autoUpdate.IsChecked.Value == true ? "true" : "false") : "true";
                config.AppSettings.Settings["MergeOperationType"].Value = radioButtonMergeOperationType1.IsChecked.HasValue ? (radioButtonMergeOperationType1.IsChecked.Value == true ? "1" : "0") : "0";
                config.AppSettings.Settings["DefaultTargetDirectory"].Value = textBoxTargetDir.Text;
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }

            tabControl1.SelectedIndex = 0;
        }

        private void buttonTargetDirBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialogBrowseDirectory = new FolderBrowserDialog
            {
                Description = "Choose checked games target directory... This can be your external drive for example.",
                ShowNewFolderButton = true,
                RootFolder = Environment.SpecialFolder.MyComputer
            };
            // The chosen path only fills the text box; it is saved when the options tab is closed
            // through CloseTab_Click.
            if (dialogBrowseDirectory.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                textBoxTargetDir.Text = dialogBrowseDirectory.SelectedPath;
        }
    }
}
