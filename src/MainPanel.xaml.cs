/*
 * WPF user control whose constructor just builds the layout declared in its XAML.
 */
namespace PS3Merge {

    /// <summary>
    /// MainPanel
    /// </summary>
    public partial class MainPanel : System.Windows.Controls.UserControl {

        public MainPanel() {
            InitializeComponent();
        }
    }
}
