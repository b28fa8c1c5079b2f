/*
 * Simple yes/no dialog. The Yes command sets DialogResult to true and the No command sets it to
 * false, and each then closes the window, so the caller can read the answer from DialogResult
 * after it closes. Both commands are always enabled.
 */
using System.Windows;
using System.Windows.Input;

namespace emlCheckW
{
    /// <summary>
    /// ConfirmWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ConfirmWindow : Window
    {
        public static RoutedCommand YesCommand = new RoutedCommand();
        public static RoutedCommand NoCommand = new RoutedCommand();

        public ConfirmWindow()
        {
            InitializeComponent();
        }

        private void DoYesCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // DialogResult must be set before Close, or the caller sees no answer.
            DialogResult = true;
            Close();
        }

        private void CanYesCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void DoNoCommand(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CanNoCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
