/*
 * Dialog for picking an editor executable. The browse button fills the path box from a file
 * dialog. The OK button is enabled only while that box is not empty, and pressing it closes the
 * dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;

namespace emlCheckW
{
    /// <summary>
    /// OptionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class OptionWindow : Window
    {
        public OptionWindow()
        {
            InitializeComponent();
        }

        private void bOpenFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Starts the dialog at the current path only when that file exists.
            if (File.Exists(tbEditorName.Text)) {
                openFileDialog.FileName = tbEditorName.Text;
            }
            // Filter indices start at 1, so this selects the only filter, which lists .exe files.
            openFileDialog.FilterIndex = 1;
            openFileDialog.Filter = "エディタ|*.exe";

            bool? result = openFileDialog.ShowDialog();

            if (result == true) {
                tbEditorName.Text = openFileDialog.FileName;
            }
        }

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a modal dialog and makes ShowDialog return true.
            this.DialogResult = true;
        }

        private void tbEditorName_TextChanged(object sender, TextChangedEventArgs e)
        {
            bOK.IsEnabled = (tbEditorName.Text != "");
        }
    }
}
