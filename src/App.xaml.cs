using System.Windows;

namespace PS3Merge
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set by Window_Closing when the user confirms aborting a running task.
        /// </summary>
        public static bool Cancel { get; set; }
    }
}
