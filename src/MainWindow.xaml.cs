/*
 * Lists the .eml files directly inside one folder, parses each one with MimeKit into a Mail
 * record, and shows the records in a ListView bound through a CollectionViewSource. Each record
 * holds the header fields, an attachment flag and an MD5 of the file's bytes. Many methods take a
 * ListView or a Window and serve both the main list and the find window's list: they pick the
 * collection by comparing against mwlistView1 or by testing whether the window is a FindWindow.
 * Options, the viewer font and the last viewer bounds are kept in fields here, and other windows
 * read them through the owner. fw is non-null only while the modal find dialog is open, so any
 * code that reaches fw.fwMails must run during that time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;
using System.Security.Cryptography;
using MimeKit;

namespace emlCheckW
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region ウィンドウ共通

        #region ローカル変数宣言

        // 検索ウィンドウ (開いている間だけ)
        internal FindWindow fw;

        // オプション (プログラムの実行中だけ保持)
        internal bool useDefaultProgram = false;
        /// <summary>
        /// When true, listView_ConditinalSelectIndexAndScroll selects the last row after listing
        /// instead of the first.
        /// </summary>
        internal bool selectLastMail = false;
        /// <summary>
        /// Set to true by OptionProc, or when the box is unchecked in the delete confirmation
        /// dialog; while true, DeleteMailProc deletes without asking.
        /// </summary>
        internal bool noConfirmToDelete = false;
        /// <summary>
        /// Passed to Process.Start as the program to run, with the quoted .eml path as its
        /// argument, so it can be a bare name found on the path or a full path.
        /// </summary>
        internal string editorName = "notepad.exe";

        // 最後に閉じた組み込みビューワウィンドウの位置と大きさ (閉じるまでは0)
        internal double bwTop, bwLeft, bwHeight, bwWidth;

        // 検索ウィンドウの「フォルダを開く」で選ばれたメール
        internal Mail fwOpenFolderTarget;

        // 組み込みビューワのフォント (プログラムの実行中だけ保持)
        FontFamily viewerFontFamily = SystemFonts.MessageFontFamily;
        /// <summary>
        /// Stored in WPF device-independent units (1/96 inch); mFontBV_Click converts to and from
        /// points when it shows the font dialog.
        /// </summary>
        double viewerFontSize = SystemFonts.MessageFontSize;

        #endregion

        #region 操作関係

        /// <summary>
        /// Static instances let bindings refer to them by class; the Do and Can methods below
        /// supply each command's action and its enabled state.
        /// </summary>
        public static RoutedCommand FindCommand = new RoutedCommand();
        public static RoutedCommand OpenMailCommand = new RoutedCommand();
        public static RoutedCommand OpenProgramCommand = new RoutedCommand();
        public static RoutedCommand OpenEditCommand = new RoutedCommand();
        public static RoutedCommand DeleteMailCommand = new RoutedCommand();
        public static RoutedCommand DeleteAttachCommand = new RoutedCommand();
        public static RoutedCommand SelectAllCommand = new RoutedCommand();
        public static RoutedCommand ShowDupMailCommand = new RoutedCommand();
        public static RoutedCommand OptionCommand = new RoutedCommand();

        // emlファイルの情報をobservablecollectionなListに入れておく用
        internal ObservableCollection<Mail> mwMails = new ObservableCollection<Mail>();

        /// <summary>
        /// Wraps mwMails so the list binds through a view; sorting is applied later through
        /// listView.Items.SortDescriptions.
        /// </summary>
        CollectionViewSource mwView = new CollectionViewSource();

        #endregion

        /// <summary>
        /// The ListViewInfo stored in Tag holds the current sort column and direction, and
        /// listViewHeader_Click and SortProc cast Tag to it, so it must be set before any header
        /// click.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // リストビュー情報の作成とデータのセット
            mwlistView1.Tag = new ListViewInfo();
            mwView.Source = mwMails;
            mwlistView1.DataContext = mwView;
        }

        #endregion

        #region コマンド

        #region 検索

        private void DoFindCommand(object sender, ExecutedRoutedEventArgs e)
        { // 検索ウィンドウを開く
            // Reset before the dialog opens so that a target left over from an earlier search
            // cannot trigger the folder jump below.
            fwOpenFolderTarget = null;
            fw = new FindWindow();
            fw.Owner = this;
            fw.fwTBTarget.Text = mwTBTarget.Text;
            // ShowDialog blocks until the find window closes, and fw is nulled right after, so fw
            // is non-null only for the dialog's lifetime; OptionProc and mFontBV_Click test it for
            // that reason.
            fw.ShowDialog();
            fw = null;

            // 「フォルダを開く」で閉じたら、そのメールのフォルダを一覧してメールを選択
            if (fwOpenFolderTarget != null)
            {
                // Relisting the folder creates new Mail objects, so the chosen mail is found again
                // by GetIndexOfMail, which matches on fullFileName rather than by reference.
                mwTBTarget.Text = fwOpenFolderTarget.fullFolderName;
                labelStatus.Content = "";
                ListProc(mwlistView1, mwTBTarget.Text);
                int index = GetIndexOfMail(mwlistView1, fwOpenFolderTarget);
                // The index is -1 if the file is gone or failed to load during relisting; the
                // selection set by ListProc then stays as it is.
                if (index != -1)
                {
                    mwlistView1.SelectedIndex = index;
                    mwlistView1.ScrollIntoView(mwlistView1.SelectedItem);
                }
            }
        }

        #endregion

        #region メールを開く

        private void DoOpenMailCommand(object sender, ExecutedRoutedEventArgs e)
        { // 組み込みビューワで開く
            ShowBuiltInViewerWindowProc(mwlistView1, this);
        }
        private void DoOpenProgramCommand(object sender, ExecutedRoutedEventArgs e)
        { // 既定のプログラムで開く
            // CanOpenMailCommand enables this only when exactly one row is selected, so
            // SelectedIndex is a valid index here.
            OpenProgramProc(mwlistView1.Items[mwlistView1.SelectedIndex] as Mail);
        }
        private void DoOpenEditCommand(object sender, ExecutedRoutedEventArgs e)
        { // テキストエディタで開く
            OpenEditProc(mwlistView1.Items[mwlistView1.SelectedIndex] as Mail);
        }
        private void CanOpenMailCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 開く、ステータス
            // Exactly one row is required because the open methods act on a single mail.
            e.CanExecute = mwlistView1.SelectedItems.Count == 1; // 選択されていたら
        }

        #endregion

        #region 削除

        private void DoDeleteMailCommand(object sender, ExecutedRoutedEventArgs e)
        { // メール削除
            DeleteMailProc(this);
        }
        private void DoDeleteAttachCommand(object sender, ExecutedRoutedEventArgs e)
        { // 添付ファイル削除
            DeleteAttachProc(this);
        }
        private void CanDeleteMailCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 削除、ステータス
            // Any non-empty selection is enough; DeleteAttachProc later narrows the selection to
            // mails that have attachments.
            e.CanExecute = mwlistView1.SelectedItems.Count > 0; // 選択されていたら
        }

        #endregion

        #region すべて選択・重複一覧・オプション

        private void DoSelectAllCommand(object sender, ExecutedRoutedEventArgs e)
        { // 全選択
            mwlistView1.SelectAll();
        }
        private void CanSelectAllCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 全選択、ステータス
            e.CanExecute = mwlistView1.Items.Count > 0; // 行が表示されたら
        }

        private void DoShowDupMailCommand(object sender, ExecutedRoutedEventArgs e)
        { // ファイル内容の重複一覧
            ShowDupMailProc(mwlistView1, mwMails, labelStatus);
        }
        private void CanShowDupMailCommand(object sender, CanExecuteRoutedEventArgs e)
        { // ファイル内容の重複一覧、ステータス
            // A duplicate needs at least two rows, so fewer than two disables the command.
            e.CanExecute = mwlistView1.Items.Count >= 2;
        }

        private void DoOptionCommand(object sender, ExecutedRoutedEventArgs e)
        { // オプション
            OptionProc(this);
        }

        #endregion

        #region フォルダ参照・一覧ボタン

        private void bFolderSpec_Click(object sender, RoutedEventArgs e)
        {
            Forms.FolderBrowserDialog fd = new Forms.FolderBrowserDialog();
            fd.Description = "emlファイルを保存したフォルダを選択して下さい。";
            fd.RootFolder = Environment.SpecialFolder.MyComputer;
            // The dialog starts at the typed folder only when that folder exists; otherwise it
            // starts at the root set just above.
            if (Directory.Exists(mwTBTarget.Text))
                fd.SelectedPath = mwTBTarget.Text;
            fd.ShowNewFolderButton = false;

            // OK ボタンがクリックされたら、選択したフォルダを表示する
            if (fd.ShowDialog() == Forms.DialogResult.OK)
            {
                // Choosing a folder only fills the text box; the list is built when the list
                // button runs ListProc.
                mwTBTarget.Text = fd.SelectedPath;
            }
        }

        private void bList_Click(object sender, RoutedEventArgs e)
        { // リスト表示
            labelStatus.Content = "";
            ListProc(mwlistView1, mwTBTarget.Text);
        }

        #endregion

        // 明細行のダブルクリックで開く
        private void mwlistView1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click with several rows selected does nothing, which mirrors the
            // single-selection rule of CanOpenMailCommand.
            if (mwlistView1.SelectedItems.Count != 1) { return; } // 複数選択した時は開かない

            // The option decides whether a double click goes to the associated program or to the
            // built-in viewer.
            if (useDefaultProgram == true)
            {
                OpenProgramProc(mwlistView1.Items[mwlistView1.SelectedIndex] as Mail);
            }
            else
            {
                ShowBuiltInViewerWindowProc(mwlistView1, this);
            }
        }

        #endregion

        #region リスト処理

        #region リスト表示

        // フォルダ直下のemlファイルをリストビューに表示
        internal void ListProc(ListView listView, string folder)
        {
            // Any list view other than the main one is treated as the find window's list, which
            // dereferences fw, so this call is valid only while the find dialog is open.
            ObservableCollection<Mail> mails = (listView == mwlistView1) ? mwMails : fw.fwMails;

            // emlファイルの一覧
            FileInfo[] fileInfos;
            try
            {
                // GetFiles with a pattern searches only the top level of the folder, not its
                // subfolders.
                fileInfos = new DirectoryInfo(folder).GetFiles("*.eml");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(listView),
                    "emlファイル一覧の読み込みに失敗しました。" + "\r\n\r\n" + ex.Message,
                    "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The failure return happens before mails.Clear, so the previous list stays
                // visible.
                return;
            }

            mails.Clear();
            // One MD5 instance is reused for every file in the loop and released by Clear after
            // the loop.
            MD5 md5 = MD5.Create();
            foreach (FileInfo fi in fileInfos)
            {
                Mail eml = new Mail();
                eml.fullFileName = fi.FullName;             // フルファイル名
                eml.fullFolderName = Path.GetDirectoryName(fi.FullName); // 親フォルダ
                eml.fileLastWriteTime = fi.LastWriteTime;      // ファイル更新日時
                eml.fileSize = fi.Length;                      // ファイルサイズ
                try
                {
                    // Parsing and hashing both happen inside the try, so a file that cannot be
                    // parsed or opened for hashing is reported and skipped.
                    extract_emlInfo(eml, MimeMessage.Load(fi.FullName), md5);
                }
                catch (Exception ex)
                { // 読めないファイル (使用中など) は表示して除外し、次のファイルへ
                    MessageBox.Show(Window.GetWindow(listView),
                        "emlファイルの読み込みに失敗しました。" + "\r\n\r\n" + fi.FullName + "\r\n" + ex.Message,
                        "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The skipped file is never added, so the list holds only files that parsed
                    // and hashed.
                    continue;
                }
                mails.Add(eml);
            }
            md5.Clear();

            listView_ConditinalSelectIndexAndScroll(listView);
        }

        // emlファイルからリスト操作に必要な情報を取得
        internal void extract_emlInfo(Mail eml, MimeMessage message, MD5 md5)
        {
            // ToString on an address list gives the addresses as one string; it is stored for
            // display and search.
            eml.headerFrom = message.From.ToString();
            eml.headerTo = message.To.ToString();
            // A null or empty subject leaves listSubject at whatever value a new Mail starts with.
            if (!string.IsNullOrEmpty(message.Subject))
            {
                eml.listSubject = message.Subject;
            }
            eml.headerDate = message.Date;
            // A missing Message-ID becomes an empty string, so the field is never null.
            eml.headerMessageID = message.MessageId ?? "";
            // True if MimeKit finds at least one attachment; DeleteAttachProc relies on this flag
            // to choose its targets.
            eml.listIsAttached = message.Attachments.Any();

            // ファイル内容のMD5 (小文字の16進)
            using (FileStream fs = File.OpenRead(eml.fullFileName))
            {
                // The file is read a second time, raw, so the hash covers the exact bytes. For
                // example, bytes AB 01 give "AB-01" from BitConverter, then "ab01"; a full MD5
                // becomes 32 lowercase hex characters.
                eml.md5hash = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
            }
        }

        // オプションに従って最初か最後の行を選択して、スクロール
        internal void listView_ConditinalSelectIndexAndScroll(ListView listView)
        {
            // With an empty list nothing is selected and focus is not moved.
            if (listView.Items.Count == 0) { return; }

            // For example, with 5 rows the selected index is 4 when selectLastMail is set, and 0
            // otherwise.
            listView.SelectedIndex = selectLastMail ? listView.Items.Count - 1 : 0;
            listView.ScrollIntoView(listView.SelectedItem);
            listView.Focus();
        }

        // リストビューの中のメールの位置 (無ければ-1)
        internal int GetIndexOfMail(ListView listView, Mail eml)
        {
            // A null mail has no position, so -1 is returned.
            if (eml == null) { return -1; }

            for (int i = 0; i < listView.Items.Count; i++)
            {
                // Paths are compared exactly, and Items is in view order, so the index can be used
                // directly with SelectedIndex.
                if ((listView.Items[i] as Mail).fullFileName == eml.fullFileName) { return i; }
            }
            return -1;
        }

        #endregion

        #region 並べ替え

        // リストビューのカラムヘッダをクリックした時
        internal void listViewHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            // Clicks can come from elements inside the header, and the padding header has no
            // column, so both cases are ignored.
            if (header == null || header.Role == GridViewColumnHeaderRole.Padding) { return; }

            // 件名のカラムはCellTemplateなので、バインドが無い
            Binding binding = header.Column.DisplayMemberBinding as Binding;
            // Columns without a DisplayMemberBinding sort by listSubject.
            string property = (binding == null) ? "listSubject" : binding.Path.Path;

            // 同じカラムなら逆順、違うカラムなら昇順
            ListView listView = sender as ListView;
            ListViewInfo info = listView.Tag as ListViewInfo;
            ListSortDirection direction = ListSortDirection.Ascending;
            // The same column clicked again while ascending becomes descending; any other click is
            // ascending. So three clicks on one column go ascending, descending, ascending.
            if (info.sortProperty == property && info.sortOrder == ListSortDirection.Ascending.ToString())
            {
                direction = ListSortDirection.Descending;
            }
            SortProc(listView, property, direction);
        }

        // リストビューを並べ替えて、ListViewInfoに記憶
        private void SortProc(ListView listView, string property, ListSortDirection direction)
        {
            ListViewInfo info = listView.Tag as ListViewInfo;
            info.sortProperty = property;
            // The direction is stored as its enum name string, which is what listViewHeader_Click
            // compares against.
            info.sortOrder = direction.ToString();

            // The old descriptions are cleared first so the list sorts by a single key.
            listView.Items.SortDescriptions.Clear();
            listView.Items.SortDescriptions.Add(new SortDescription(property, direction));
        }

        #endregion

        #region ツールチップ

        // リストビューのツールチップが開いた時
        internal void ListViewTextBlockToolTip_Opened(object sender, RoutedEventArgs e)
        {
            ToolTip toolTip = sender as ToolTip;
            // The tooltip text is filled in only when it opens, taken from the TextBlock it is
            // attached to.
            toolTip.Content = (toolTip.PlacementTarget as TextBlock).Text;
        }

        // 組み込みビューワのヘッダ欄のツールチップが開いた時
        internal void BuiltInViewerHeaderTextBoxToolTip_Opened(object sender, RoutedEventArgs e)
        {
            ToolTip toolTip = sender as ToolTip;
            toolTip.Content = (toolTip.PlacementTarget as TextBox).Text;
        }

        #endregion

        #endregion

        #region メールを開く処理

        // 既定のプログラムで開く
        internal void OpenProgramProc(Mail eml)
        {
            try
            {
                // The file is started by name alone, so the system opens it with the program
                // registered for .eml; any failure is shown in a message box.
                Process.Start(eml.fullFileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("既定のプログラムで開けませんでした。" + "\r\n\r\n" + ex.Message,
                    "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // テキストエディタで開く
        internal void OpenEditProc(Mail eml)
        {
            try
            {
                // The path is wrapped in quotes so that a path with spaces reaches the editor as a
                // single argument.
                Process.Start(editorName, "\"" + eml.fullFileName + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show("テキストエディタで開けませんでした。" + "\r\n\r\n" + ex.Message,
                    "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 組み込みビューワウィンドウで開く
        internal void ShowBuiltInViewerWindowProc(ListView listView, Window owner)
        {
            // Each call creates a new, modeless viewer; vListView gives it the list it was opened
            // from.
            BuiltInViewerWindow bw = new BuiltInViewerWindow();
            bw.vListView = listView;
            bw.Owner = owner;

            // 前に閉じたビューワの位置と大きさ
            if (bwWidth != 0)
            {
                bw.WindowStartupLocation = WindowStartupLocation.Manual;
                bw.Top = bwTop;
                bw.Left = bwLeft;
                bw.Width = bwWidth;
                bw.Height = bwHeight;
            }
            bw.Show();
        }

        #endregion

        #region オプション

        internal void OptionProc(Window owner)
        {
            OptionWindow ow = new OptionWindow();
            ow.Owner = owner;
            ow.ckSelectLastMail.IsChecked = selectLastMail;
            ow.ckNoConfirmToDelete.IsChecked = noConfirmToDelete;
            ow.ckUseDefaultProgram.IsChecked = useDefaultProgram;
            ow.tbEditorName.Text = editorName;

            // Cancelling the dialog leaves every option unchanged.
            if (ow.ShowDialog() != true) { return; }

            // IsChecked is nullable; only true counts as on, so null or false gives false.
            selectLastMail = ow.ckSelectLastMail.IsChecked == true;
            noConfirmToDelete = ow.ckNoConfirmToDelete.IsChecked == true;
            useDefaultProgram = ow.ckUseDefaultProgram.IsChecked == true;
            editorName = ow.tbEditorName.Text;

            // Enterキーの再設定 (検索ウィンドウと、開いている全ての組み込みビューワ)
            if (fw != null)
            {
                fw.SetEnterKeyBinding();
            }
            // The first BuiltInViewerWindow found among the application's windows has its Enter
            // key rebound with a null argument.
            BuiltInViewerWindow bw = Application.Current.Windows.OfType<BuiltInViewerWindow>().FirstOrDefault();
            if (bw != null)
            {
                bw.bwSetEnterKeyBinding(null);
            }
        }

        #endregion

        #region 組み込みビューワ

        // 組み込みビューワの各欄にメールを表示 (emlがnullなら各欄を空に)
        internal void fillBuiltInViewerElements(Window win, Mail eml, out MimeMessage message)
        {
            // Controls are looked up by name, so this works for any window whose XAML uses these
            // names; both FindWindow and BuiltInViewerWindow are handled below.
            TextBox viewerFrom = win.FindName("viewerFrom") as TextBox;
            TextBox viewerTo = win.FindName("viewerTo") as TextBox;
            TextBox viewerSubject = win.FindName("viewerSubject") as TextBox;
            TextBox viewerDate = win.FindName("viewerDate") as TextBox;
            TextBox viewerTB = win.FindName("viewerTB") as TextBox;
            WebBrowser viewerWB = win.FindName("viewerWB") as WebBrowser;
            TextBlock viewerAttachTB = win.FindName("viewerAttachTB") as TextBlock;

            // message comes back null when eml is null or loading fails, and the caller receives
            // that null through the out parameter.
            message = null;
            if (eml != null)
            {
                // emlファイルをMimeMessageで読み込み
                try
                {
                    message = MimeMessage.Load(eml.fullFileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(win,
                        "emlファイルの読み込みに失敗しました。" + "\r\n\r\n" + ex.Message,
                        "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // The attachment links and their menu are cleared before either branch, so no links
            // from the previous mail remain.
            viewerAttachTB.Inlines.Clear();
            viewerAttachTB.ContextMenu = null;

            // メッセージ欄を空に
            if (message == null)
            {
                viewerFrom.Text = "";
                viewerTo.Text = "";
                viewerSubject.Text = "";
                viewerDate.Text = "";
                viewerTB.Text = "";
                // about:blank empties the browser pane as well as the text boxes.
                viewerWB.Navigate("about:blank");
                return;
            }

            viewerFrom.Text = message.From.ToString();
            viewerTo.Text = message.To.ToString();
            viewerSubject.Text = message.Subject;
            viewerDate.Text = message.Date.LocalDateTime.ToString("yyyy/MM/dd HH:mm:ss");
            // TextBody can be null for a mail with only an HTML body; the text box then shows
            // nothing.
            viewerTB.Text = message.TextBody;
            // NavigateToStringはUTF-8で渡すので、先頭のBOMでそれを伝える (メールのcharset指定より優先される)
            if (message.HtmlBody == null)
            {
                viewerWB.Navigate("about:blank");
            }
            else
            {
                // The HTML body is passed with a leading BOM, and the browser uses that BOM rather
                // than the mail's charset.
                viewerWB.NavigateToString("\uFEFF" + message.HtmlBody);
            }

            // テキストがあればテキスト、無ければHTMLを表示
            (win.FindName("viewerRBText") as RadioButton).IsChecked = (message.TextBody != null);
            (win.FindName("viewerRBHtml") as RadioButton).IsChecked = (message.TextBody == null);
            // The radio buttons are set first; viewerRBProc then shows one border and collapses
            // the other to match.
            viewerRBProc(win);
            // The font is reapplied on every fill, so a viewer picks up a font changed while it
            // was open.
            viewerTB.FontFamily = viewerFontFamily;
            viewerTB.FontSize = viewerFontSize;

            // 添付ファイル名を並べて、クリックで開き、コンテキストメニューで開く・保存
            MouseButtonEventHandler clickHandler;
            ContextMenuEventHandler openingHandler;
            ContextMenu attachFileContextMenu;
            // Handlers and the menu come from the hosting window; any window that is not a
            // FindWindow is cast as a BuiltInViewerWindow.
            if (win is FindWindow)
            {
                clickHandler = (win as FindWindow).l_MouseLeftButtonDown;
                openingHandler = (win as FindWindow).l_ContextMenuOpening;
                attachFileContextMenu = (win as FindWindow).attachFileContextMenu;
            }
            else
            {
                clickHandler = (win as BuiltInViewerWindow).l_MouseLeftButtonDown;
                openingHandler = (win as BuiltInViewerWindow).l_ContextMenuOpening;
                attachFileContextMenu = (win as BuiltInViewerWindow).attachFileContextMenu;
            }
            // Each attachment becomes a clickable Run, with two spaces between names; for example,
            // a.pdf and b.txt show as "a.pdf  b.txt".
            foreach (MimeEntity attach in message.Attachments)
            {
                if (viewerAttachTB.Inlines.Count > 0)
                {
                    viewerAttachTB.Inlines.Add("  ");
                }
                Run run = new Run(GetAttachFileName(attach));
                run.MouseLeftButtonDown += clickHandler;
                run.ContextMenuOpening += openingHandler;
                viewerAttachTB.Inlines.Add(run);
            }
            // The context menu is attached only when there is at least one attachment.
            if (viewerAttachTB.Inlines.Count > 0)
            {
                viewerAttachTB.ContextMenu = attachFileContextMenu;
            }
        }

        // ラジオボタンに合わせて、テキストかHTMLを表示
        internal void viewerRBProc(Window win)
        {
            // Only true counts as text mode, so a null IsChecked shows the HTML pane.
            bool isText = ((win.FindName("viewerRBText") as RadioButton).IsChecked == true);
            (win.FindName("viewerTBBorder") as Border).Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
            (win.FindName("viewerWBBorder") as Border).Visibility = isText ? Visibility.Collapsed : Visibility.Visible;
        }

        // コンテキストメニューを開いた添付ファイルの名前
        internal string l_ContextMenuOpeningGetAttachFileName(object sender, ContextMenuEventArgs e)
        {
            // The attachment is identified by its displayed name; GetAttachFile later matches that
            // name against the attachments again.
            return (sender as Run).Text;
        }

        #region 添付ファイル

        // 添付ファイルの名前
        private string GetAttachFileName(MimeEntity attach)
        {
            // The name is taken from the Content-Disposition filename, then from the Content-Type
            // name, then a fixed placeholder is used, so the result is never null.
            return attach.ContentDisposition?.FileName ?? attach.ContentType.Name ?? "添付ファイル";
        }

        // 名前が一致する添付ファイル (無ければnull)
        private MimeEntity GetAttachFile(MimeMessage message, string fileName)
        {
            if (message == null) { return null; }

            // Matching is by name through GetAttachFileName, so when two attachments share a name
            // the first one is always returned.
            return message.Attachments.FirstOrDefault(attach => GetAttachFileName(attach) == fileName);
        }

        // 添付ファイルをデコードしてフォルダに書き込み (書き込んだファイル、失敗したらnull)
        private string SaveAttachFileProc(MimeEntity attach, string folder, string fileName)
        {
            try
            {
                // File.Create overwrites any existing file at the path.
                string path = Path.Combine(folder, fileName);
                using (FileStream fs = File.Create(path))
                {
                    // An attached message (MessagePart) is written out as a whole message; any
                    // other attachment is assumed to be a MimePart and its content is decoded from
                    // its transfer encoding, such as base64.
                    if (attach is MessagePart)
                    {
                        (attach as MessagePart).Message.WriteTo(fs);
                    }
                    else
                    {
                        (attach as MimePart).Content.DecodeTo(fs);
                    }
                }
                return path;
            }
            catch (Exception ex)
            {
                MessageBox.Show("添付ファイルを保存できませんでした。" + "\r\n\r\n" + ex.Message,
                    "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                // Any failure, including a bad name or folder, is reported, and null tells the
                // callers to stop.
                return null;
            }
        }

        // 添付ファイルを一時フォルダに保存して、既定のプログラムで開く
        internal void attachFileOpenProc(Mail eml, MimeMessage message, string fileName)
        {
            MimeEntity attach = GetAttachFile(message, fileName);
            if (attach == null) { return; }

            // A fresh random subfolder under the temp path keeps same-named attachments from
            // clashing; the folder is not removed here.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = SaveAttachFileProc(attach, folder, fileName);
            if (path == null) { return; }

            try
            {
                Process.Start(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("添付ファイルを開けませんでした。" + "\r\n\r\n" + ex.Message,
                    "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 添付ファイルに名前を付けて保存
        internal void attachFileSaveProc(Mail eml, MimeMessage message, string fileName)
        {
            MimeEntity attach = GetAttachFile(message, fileName);
            if (attach == null) { return; }

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.InitialDirectory = eml.fullFolderName;
            saveFileDialog.FileName = fileName;
            if (saveFileDialog.ShowDialog() == true)
            {
                // The chosen path is split back into folder and name to fit SaveAttachFileProc.
                SaveAttachFileProc(attach, Path.GetDirectoryName(saveFileDialog.FileName), Path.GetFileName(saveFileDialog.FileName));
            }
        }

        // 全ての添付ファイルを選んだフォルダに保存
        internal void attachFileSaveAllProc(Mail eml, MimeMessage message, string attachText)
        {
            // An empty attachText means no attachment links were shown, so there is nothing to
            // save.
            if (message == null || attachText == "") { return; }

            Forms.FolderBrowserDialog fd = new Forms.FolderBrowserDialog();
            fd.Description = "添付ファイルを保存するフォルダを選択して下さい。";
            fd.SelectedPath = eml.fullFolderName;
            if (fd.ShowDialog() != Forms.DialogResult.OK) { return; }

            foreach (MimeEntity attach in message.Attachments)
            {
                // Saving stops at the first failure; files already written stay in the folder.
                if (SaveAttachFileProc(attach, fd.SelectedPath, GetAttachFileName(attach)) == null) { return; }
            }
        }

        #endregion

        // 組み込みビューワのフォント変更
        internal void mFontBV_Click(object sender, RoutedEventArgs e)
        {
            // Points are 1/72 inch and WPF units are 1/96 inch; for example, 16 units times 72
            // divided by 96 gives 12 points.
            Forms.FontDialog fd = new Forms.FontDialog();
            // WPFの単位(1/96インチ)とポイント(1/72インチ)の変換
            fd.Font = new System.Drawing.Font(viewerFontFamily.Source, (float)(viewerFontSize * 72 / 96));
            if (fd.ShowDialog() != Forms.DialogResult.OK) { return; }

            viewerFontFamily = new FontFamily(fd.Font.Name);
            // The reverse conversion: 12 points times 96 divided by 72 gives 16 units.
            viewerFontSize = fd.Font.SizeInPoints * 96 / 72;

            // 検索ウィンドウと、開いている全ての組み込みビューワに反映
            List<Window> wins = Application.Current.Windows.OfType<BuiltInViewerWindow>().ToList<Window>();
            if (fw != null)
            {
                wins.Add(fw);
            }
            foreach (Window win in wins)
            {
                TextBox viewerTB = win.FindName("viewerTB") as TextBox;
                viewerTB.FontFamily = viewerFontFamily;
                viewerTB.FontSize = viewerFontSize;
            }
        }

        #endregion

        #region 削除・重複一覧

        // ウィンドウのリストビューとメール一覧 (検索ウィンドウかメインウィンドウ)
        private void GetListProc(Window win, out ListView listView, out ObservableCollection<Mail> mails)
        {
            // The find window supplies its own list and collection; any other window gets the main
            // list.
            if (win is FindWindow)
            {
                listView = (win as FindWindow).fwlistView1;
                mails = (win as FindWindow).fwMails;
            }
            else
            {
                listView = mwlistView1;
                mails = mwMails;
            }
        }

        // 選択したメールをごみ箱へ
        internal void DeleteMailProc(Window win)
        {
            ListView listView;
            ObservableCollection<Mail> mails;
            GetListProc(win, out listView, out mails);

            // 削除確認 (「削除時に確認する」を外したら、以後は確認しない)
            if (!noConfirmToDelete)
            {
                // Unchecking the box turns off confirmation for later deletions even if this
                // dialog is cancelled, because the flag is set before the result is checked.
                ConfirmWindow cw = new ConfirmWindow();
                cw.Owner = win;
                bool? result = cw.ShowDialog();
                if (cw.ckConfirmToDelete.IsChecked == false)
                {
                    noConfirmToDelete = true;
                }
                if (result != true) { return; }
            }

            // The selection is copied first because removing items from mails changes
            // SelectedItems during the loop.
            foreach (Mail eml in listView.SelectedItems.Cast<Mail>().ToList())
            {
                try
                {
                    // The file goes to the recycle bin; a failure is reported and that mail stays
                    // in the list.
                    FileSystem.DeleteFile(eml.fullFileName, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(win, "メールを削除できませんでした。" + "\r\n\r\n" + eml.fullFileName + "\r\n" + ex.Message,
                        "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    continue;
                }
                // The mail is removed from the list only after its file was deleted.
                mails.Remove(eml);

                // 検索ウィンドウで削除したら、メインウィンドウのリストからも
                if (listView != mwlistView1)
                {
                    int index = GetIndexOfMail(mwlistView1, eml);
                    if (index != -1)
                    {
                        mwMails.Remove(mwlistView1.Items[index] as Mail);
                    }
                }
            }
        }

        // 選択したメールの添付ファイルを削除
        internal void DeleteAttachProc(Window win)
        {
            ListView listView;
            ObservableCollection<Mail> mails;
            GetListProc(win, out listView, out mails);

            // Only mails already flagged as having attachments are targets; if there are none, no
            // prompt is shown.
            List<Mail> targets = listView.SelectedItems.Cast<Mail>().Where(eml => eml.listIsAttached).ToList();
            if (targets.Count == 0) { return; }

            // 削除確認
            if (MessageBox.Show(win, "選択したメールの添付ファイルを削除しますか？", "emlCheckW - 削除の確認", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            MD5 md5 = MD5.Create();
            foreach (Mail eml in targets)
            {
                try
                {
                    // The file is loaded, stripped, and written back over itself; a body that is
                    // not multipart is still rewritten, with nothing removed.
                    MimeMessage message = MimeMessage.Load(eml.fullFileName);
                    if (message.Body is Multipart)
                    {
                        RemoveAttachProc(message.Body as Multipart);
                    }
                    message.WriteTo(eml.fullFileName);

                    // 書き直したファイルの情報
                    FileInfo fi = new FileInfo(eml.fullFileName);
                    eml.fileLastWriteTime = fi.LastWriteTime;
                    eml.fileSize = fi.Length;
                    // The metadata is refreshed from the rewritten file, so the size, attachment
                    // flag and MD5 match the new contents, and duplicate detection stays correct.
                    extract_emlInfo(eml, message, md5);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(win, "添付ファイルを削除できませんでした。" + "\r\n\r\n" + eml.fullFileName + "\r\n" + ex.Message,
                        "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            md5.Clear();

            // リストの表示を更新
            listView.Items.Refresh();
        }

        // マルチパートから添付ファイルを取り除く
        private void RemoveAttachProc(Multipart multipart)
        {
            // The loop runs backwards so RemoveAt does not shift parts that have not been visited
            // yet; for example, with 3 parts, removing index 2 leaves indexes 0 and 1 in place.
            // Nested multiparts are handled by recursion.
            for (int i = multipart.Count - 1; i >= 0; i--)
            {
                if (multipart[i] is Multipart)
                {
                    RemoveAttachProc(multipart[i] as Multipart);
                }
                else if (multipart[i].IsAttachment)
                {
                    multipart.RemoveAt(i);
                }
            }
        }

        // 同じ内容のファイルだけを残して、md5hash順に並べる
        internal void ShowDupMailProc(ListView listView, ObservableCollection<Mail> mails, Label status)
        {
            // Only hashes that occur more than once are kept; for example, hashes a, b, a give the
            // set {a}, so the row with hash b is removed.
            HashSet<string> dupHashes = new HashSet<string>(mails.GroupBy(eml => eml.md5hash).Where(g => g.Count() > 1).Select(g => g.Key));
            // The loop runs backwards so removals do not skip the next item.
            for (int i = mails.Count - 1; i >= 0; i--)
            {
                if (!dupHashes.Contains(mails[i].md5hash))
                {
                    mails.RemoveAt(i);
                }
            }

            // Sorting by hash puts files with identical contents next to each other.
            SortProc(listView, "md5hash", ListSortDirection.Ascending);

            // N0 formats the remaining count with group separators and no decimals.
            status.Content = string.Format("ファイル内容の重複一覧 ({0:N0} ファイル)", mails.Count);
        }

        #endregion
    }
}
