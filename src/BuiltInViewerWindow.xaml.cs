/*
 * Shows one mail from a list in a separate viewer window and lets the user step forward or back
 * through that list. The window keeps the list, the current position and the current mail in its
 * own fields, and hands parsing, display, attachment handling and settings to App.mw. ShowMail
 * fills the window and stores the parsed message in viewerMessage, which the attachment handlers
 * then reuse. Before moving, the navigation methods check whether the list has changed by
 * comparing md5hash values, and look the mail up again if it has.
 */
using MimeKit;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace emlCheckW
{
    /// <summary>
    /// BuiltInViewerWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class BuiltInViewerWindow : Window
    {
        /// <summary>
        /// Routed commands that the Do/Can handler pairs below serve; the Enter key binding also
        /// targets OpenProgramCommand.
        /// </summary>
        public static RoutedCommand CloseCommand = new RoutedCommand();
        public static RoutedCommand OpenProgramCommand = new RoutedCommand();
        public static RoutedCommand OpenEditCommand = new RoutedCommand();
        public static RoutedCommand ForwardMailCommand = new RoutedCommand();
        public static RoutedCommand BackMailCommand = new RoutedCommand();
        public static RoutedCommand OptionCommand = new RoutedCommand();

        /// <summary>
        /// The list being browsed. It must be set before the window renders, or no mail is shown.
        /// </summary>
        internal ListView vListView;
        /// <summary>
        /// Position of vEml in vListView, or -1 after the list was found empty.
        /// </summary>
        int vIndex;
        internal Mail vEml;
        internal MimeMessage viewerMessage;
        /// <summary>
        /// Attachment name captured when a context menu opens, then used by the menu's open and
        /// save clicks.
        /// </summary>
        string attachFileName;

        public BuiltInViewerWindow()
        {
            InitializeComponent();
            viewerAttachTB.ContextMenu = null;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Passing this window limits the Enter key rebinding to this viewer only.
            bwSetEnterKeyBinding(Window.GetWindow(this));
            bOpenProgram.Command = OpenProgramCommand;
            bOpenEdit.Command = OpenEditCommand;
            bForwardMail.Command = ForwardMailCommand;
            bBackMail.Command = BackMailCommand;

            if (vListView == null) return;
            // With no selection, the first item is shown.
            vIndex = vListView.SelectedIndex == -1 ? 0 : vListView.SelectedIndex;
            vEml = vListView.Items[vIndex] as Mail;
            ShowMail(vEml);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stores the window geometry in the main window's fields when the window closes.
            App.mw.bwTop = this.Top;
            App.mw.bwLeft = this.Left;
            App.mw.bwHeight = this.Height;
            App.mw.bwWidth = this.Width;
        }

        private void ShowMail(Mail eml)
        {
            // Besides filling the window, this returns the parsed message, which later attachment
            // calls need.
            App.mw.fillBuiltInViewerElements(Window.GetWindow(this), eml, out viewerMessage);
        }

        private void viewerRB_Click(object sender, RoutedEventArgs e)
        {
            App.mw.viewerRBProc(Window.GetWindow(this));
        }

        internal void l_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // The clicked Run's text is used as the attachment name.
            string curText = (e.Source as Run).Text;
            App.mw.attachFileOpenProc(vEml, viewerMessage, curText);
        }

        internal void l_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // This must run before the open and save clicks, which read attachFileName.
            attachFileName = App.mw.l_ContextMenuOpeningGetAttachFileName(sender, e);
        }

        private void attachFileOpen_Click(object sender, RoutedEventArgs e)
        {
            App.mw.attachFileOpenProc(vEml, viewerMessage, attachFileName);
        }

        private void attachFileSave_Click(object sender, RoutedEventArgs e)
        {
            App.mw.attachFileSaveProc(vEml, viewerMessage, attachFileName);
        }

        private void attachFileSaveAll_Click(object sender, RoutedEventArgs e)
        {
            // Saving all attachments passes the full attachment box text instead of one captured
            // name.
            App.mw.attachFileSaveAllProc(vEml, viewerMessage, viewerAttachTB.Text);
        }

        #region Commands

        private void DoCloseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        private void CanCloseCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void DoOpenProgramCommand(object sender, ExecutedRoutedEventArgs e)
        {
            App.mw.OpenProgramProc(vEml);
        }

        private void CanOpenProgramCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (vEml != null);
        }

        private void DoOpenEditCommand(object sender, ExecutedRoutedEventArgs e)
        {
            App.mw.OpenEditProc(vEml);
        }

        private void CanOpenEditCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (vEml != null);
        }

        private void mFontBV_Click(object sender, RoutedEventArgs e)
        {
            App.mw.mFontBV_Click(sender, e);
        }

        private void DoForwardMailCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ForwardMailProc();
        }

        /// <summary>
        /// Moves to the next mail and wraps from the last item to the first. If the list is empty,
        /// it clears the viewer and resets the state.
        /// </summary>
        private void ForwardMailProc()
        {
            if (vListView == null || vListView.Items.Count == 0)
            {
                ClearViewer();
                vIndex = -1;
                vEml = null;
                MessageBox.Show(Window.GetWindow(this), "メール一覧が空のため移動できません。",
                    "emlCheckW - 警告", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // The stored index is stale if it is -1, out of range, or points at a mail whose
            // md5hash differs from vEml. In that case the current mail is looked up again.
            if (vIndex == -1 || vIndex >= vListView.Items.Count || (vListView.Items[vIndex] as Mail).md5hash != vEml.md5hash)
            {
                vIndex = App.mw.GetIndexOfMail(vListView, vEml);
                if (vIndex == -1)
                {
                    // Setting the index to the last item makes the step below wrap it to 0, so the
                    // first mail is shown.
                    vIndex = vListView.Items.Count - 1;
                    MessageBox.Show(Window.GetWindow(this), "メール一覧が変更されました。先頭のメールを表示します。",
                    "emlCheckW - 情報", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(Window.GetWindow(this), "メール一覧が変更されました。検索して次のメールを表示します。",
                    "emlCheckW - 情報", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            // For example, with 3 items, index 1 becomes 2 and index 2 wraps to 0.
            if (0 <= vIndex && vIndex < vListView.Items.Count - 1)
            {
                vIndex++;
            }
            else
            {
                vIndex = 0;
            }
            // Setting SelectedIndex also moves the selection in the shared list.
            vListView.SelectedIndex = vIndex;
            vEml = vListView.Items[vIndex] as Mail;
            vListView.ScrollIntoView(vEml);
            ShowMail(vEml);
        }

        private void CanForwardMailCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled, because ForwardMailProc handles an empty or changed list itself.
            e.CanExecute = true;
        }

        private void DoBackMailCommand(object sender, ExecutedRoutedEventArgs e)
        {
            BackMailProc();
        }

        /// <summary>
        /// Mirrors ForwardMailProc but moves backward, wrapping from the first item to the last.
        /// </summary>
        private void BackMailProc()
        {
            if (vListView == null || vListView.Items.Count == 0)
            {
                ClearViewer();
                vIndex = -1;
                vEml = null;
                MessageBox.Show(Window.GetWindow(this), "メール一覧が空のため移動できません。",
                    "emlCheckW - 情報", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (vIndex == -1 || vIndex >= vListView.Items.Count || (vListView.Items[vIndex] as Mail).md5hash != vEml.md5hash)
            {
                vIndex = App.mw.GetIndexOfMail(vListView, vEml);
                if (vIndex == -1)
                {
                    // Index 0 makes the step below wrap to Count-1, so the last mail is shown.
                    vIndex = 0;
                    MessageBox.Show(Window.GetWindow(this), "メール一覧が変更されました。最後のメールを表示します。",
                    "emlCheckW - 情報", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(Window.GetWindow(this), "メール一覧が変更されました。検索して前のメールを表示します。",
                    "emlCheckW - 情報", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            // For example, with 3 items, index 2 becomes 1 and index 0 wraps to 2.
            if (1 <= vIndex && vIndex <= vListView.Items.Count - 1)
            {
                vIndex--;
            }
            else
            {
                vIndex = vListView.Items.Count - 1;
            }
            vListView.SelectedIndex = vIndex;
            vEml = vListView.Items[vIndex] as Mail;
            vListView.ScrollIntoView(vEml);
            ShowMail(vEml);
        }

        private void CanBackMailCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void DoOptionCommand(object sender, ExecutedRoutedEventArgs e)
        {
            App.mw.OptionProc(Window.GetWindow(this));
        }

        private void CanOptionCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        #endregion

        /// <summary>
        /// Rebinds the Enter key on the open viewer windows: on all of them when winSpec is null,
        /// otherwise only on winSpec.
        /// </summary>
        internal void bwSetEnterKeyBinding(Window winSpec)
        {
            foreach (Window win in Application.Current.Windows)
            {
                if (win is BuiltInViewerWindow)
                {
                    BuiltInViewerWindow bv = win as BuiltInViewerWindow;
                    if (winSpec == null || winSpec == bv)
                    {
                        // Loops backward so that RemoveAt does not shift the indices still to be
                        // visited.
                        for (int i = bv.InputBindings.Count - 1; i >= 0; i--)
                        {
                            if ((bv.InputBindings[i].Gesture as KeyGesture).Key == Key.Return) bv.InputBindings.RemoveAt(i);
                        }
                        // When the default program is in use, Enter opens the mail with it.
                        // Otherwise no Enter binding is added, and the menu and tooltip show
                        // Ctrl+R.
                        if (App.mw.useDefaultProgram)
                        {
                            KeyBinding kb = new KeyBinding(OpenProgramCommand, new KeyGesture(Key.Return));
                            bv.mOpenProgram.InputGestureText = "Enter";
                            bv.bOpenProgram.ToolTip = "既定のプログラムで開く (Enter)";
                            bv.InputBindings.Add(kb);
                        }
                        else
                        {
                            bv.mOpenProgram.InputGestureText = "Ctrl+R";
                            bv.bOpenProgram.ToolTip = "既定のプログラムで開く (Ctrl+R)";
                        }
                    }
                }
            }
        }

        private void BuiltInViewerHeaderTextBoxToolTip_Opened(object sender, RoutedEventArgs e)
        {
            App.mw.BuiltInViewerHeaderTextBoxToolTip_Opened(sender, e);
        }

        private void ClearViewer()
        {
            // Passing a null mail clears the display and resets viewerMessage.
            App.mw.fillBuiltInViewerElements(Window.GetWindow(this), null, out viewerMessage);
        }
    }
}
