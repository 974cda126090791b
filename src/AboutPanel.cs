/*
 * A WPF user control that fills its text box with a FlowDocument resource and opens the project's
 * web page from a mouse-down handler.
 */
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using Karmian;

namespace PS3Merge
{
    /// <summary>
    /// AboutPanel.xaml 的交互逻辑
    /// </summary>
    public partial class AboutPanel : System.Windows.Controls.UserControl
    {
        public AboutPanel()
        {
            InitializeComponent();

            // The resource is only available once InitializeComponent has loaded the XAML, and the
            // cast throws if it is not a FlowDocument.
            this.textBox.Document = (FlowDocument)this.Resources["AboutText"];
        }

        private void label4_MouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://projects.example/projects/ps3merge");
        }
    }
}
