// Stand-in for the maker's Karmian framework: message boxes captioned with the product name.
using System.Windows.Forms;

namespace Karmian.Core.Shin
{
    public static class DialogUI
    {
        public static void ShowInformation(string text)
        {
            MessageBox.Show(text, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static DialogResult ShowQuestion(string text)
        {
            return MessageBox.Show(text, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }
}
