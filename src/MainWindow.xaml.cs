using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Forms = System.Windows.Forms;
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
        internal bool selectLastMail = false;
        internal bool noConfirmToDelete = false;
        internal string editorName = "notepad.exe";

        // 最後に閉じた組み込みビューワウィンドウの位置と大きさ (閉じるまでは0)
        internal double bwTop, bwLeft, bwHeight, bwWidth;

        // 検索ウィンドウの「フォルダを開く」で選ばれたメール
        internal Mail fwOpenFolderTarget;

        #endregion

        #region 操作関係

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

        CollectionViewSource mwView = new CollectionViewSource();

        #endregion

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
            fwOpenFolderTarget = null;
            fw = new FindWindow();
            fw.Owner = this;
            fw.fwTBTarget.Text = mwTBTarget.Text;
            fw.ShowDialog();
            fw = null;

            // 「フォルダを開く」で閉じたら、そのメールのフォルダを一覧してメールを選択
            if (fwOpenFolderTarget != null)
            {
                mwTBTarget.Text = fwOpenFolderTarget.fullFolderName;
                ListProc(mwlistView1, mwTBTarget.Text);
                int index = GetIndexOfMail(mwlistView1, fwOpenFolderTarget);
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
            OpenProgramProc(mwlistView1.Items[mwlistView1.SelectedIndex] as Mail);
        }
        private void DoOpenEditCommand(object sender, ExecutedRoutedEventArgs e)
        { // テキストエディタで開く
            OpenEditProc(mwlistView1.Items[mwlistView1.SelectedIndex] as Mail);
        }
        private void CanOpenMailCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 開く、ステータス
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
            if (Directory.Exists(mwTBTarget.Text))
                fd.SelectedPath = mwTBTarget.Text;
            fd.ShowNewFolderButton = false;

            // OK ボタンがクリックされたら、選択したフォルダを表示する
            if (fd.ShowDialog() == Forms.DialogResult.OK)
            {
                mwTBTarget.Text = fd.SelectedPath;
            }
        }

        private void bList_Click(object sender, RoutedEventArgs e)
        { // リスト表示
            ListProc(mwlistView1, mwTBTarget.Text);
        }

        #endregion

        // 明細行のダブルクリックで開く
        private void mwlistView1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (mwlistView1.SelectedItems.Count != 1) { return; } // 複数選択した時は開かない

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
            ObservableCollection<Mail> mails = (listView == mwlistView1) ? mwMails : fw.fwMails;

            // emlファイルの一覧
            FileInfo[] fileInfos;
            try
            {
                fileInfos = new DirectoryInfo(folder).GetFiles("*.eml");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(listView),
                    "emlファイル一覧の読み込みに失敗しました。" + "\r\n\r\n" + ex.Message,
                    "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            mails.Clear();
            MD5 md5 = MD5.Create();
            foreach (FileInfo fi in fileInfos)
            {
                Mail eml = new Mail();
                eml.fullFileName = fi.FullName;             // フルファイル名
                eml.fullFolderName = Path.GetDirectoryName(fi.FullName); // 親フォルダ
                eml.fileLastWriteTime = fi.LastWriteTime;      // ファイル更新日時
                eml.fileSize = fi.Length;                      // ファイルサイズ
                extract_emlInfo(eml, MimeMessage.Load(fi.FullName), md5);
                mails.Add(eml);
            }
            md5.Clear();

            listView_ConditinalSelectIndexAndScroll(listView);
        }

        // emlファイルからリスト操作に必要な情報を取得
        internal void extract_emlInfo(Mail eml, MimeMessage message, MD5 md5)
        {
            eml.headerFrom = message.From.ToString();
            eml.headerTo = message.To.ToString();
            if (!string.IsNullOrEmpty(message.Subject))
            {
                eml.listSubject = message.Subject;
            }
            eml.headerDate = message.Date;
            eml.headerMessageID = message.MessageId ?? "";
            eml.listIsAttached = message.Attachments.Any();

            // ファイル内容のMD5 (小文字の16進)
            using (FileStream fs = File.OpenRead(eml.fullFileName))
            {
                eml.md5hash = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
            }
        }

        // オプションに従って最初か最後の行を選択して、スクロール
        internal void listView_ConditinalSelectIndexAndScroll(ListView listView)
        {
            if (listView.Items.Count == 0) { return; }

            listView.SelectedIndex = selectLastMail ? listView.Items.Count - 1 : 0;
            listView.ScrollIntoView(listView.SelectedItem);
            listView.Focus();
        }

        // リストビューの中のメールの位置 (無ければ-1)
        internal int GetIndexOfMail(ListView listView, Mail eml)
        {
            if (eml == null) { return -1; }

            for (int i = 0; i < listView.Items.Count; i++)
            {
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
            if (header == null || header.Role == GridViewColumnHeaderRole.Padding) { return; }

            // 件名のカラムはCellTemplateなので、バインドが無い
            Binding binding = header.Column.DisplayMemberBinding as Binding;
            string property = (binding == null) ? "listSubject" : binding.Path.Path;

            // 同じカラムなら逆順、違うカラムなら昇順
            ListView listView = sender as ListView;
            ListViewInfo info = listView.Tag as ListViewInfo;
            ListSortDirection direction = ListSortDirection.Ascending;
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
            info.sortOrder = direction.ToString();

            listView.Items.SortDescriptions.Clear();
            listView.Items.SortDescriptions.Add(new SortDescription(property, direction));
        }

        #endregion

        #region ツールチップ

        // リストビューのツールチップが開いた時
        internal void ListViewTextBlockToolTip_Opened(object sender, RoutedEventArgs e)
        {
            ToolTip toolTip = sender as ToolTip;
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

            if (ow.ShowDialog() != true) { return; }

            selectLastMail = ow.ckSelectLastMail.IsChecked == true;
            noConfirmToDelete = ow.ckNoConfirmToDelete.IsChecked == true;
            useDefaultProgram = ow.ckUseDefaultProgram.IsChecked == true;
            editorName = ow.tbEditorName.Text;

            // Enterキーの再設定 (検索ウィンドウと、開いている全ての組み込みビューワ)
            if (fw != null)
            {
                fw.SetEnterKeyBinding();
            }
            BuiltInViewerWindow bw = Application.Current.Windows.OfType<BuiltInViewerWindow>().FirstOrDefault();
            if (bw != null)
            {
                bw.bwSetEnterKeyBinding(null);
            }
        }

        #endregion

        #region 組み込みビューワ

        internal void fillBuiltInViewerElements(Window win, Mail eml, out MimeMessage message)
        {
            message = null;
        }

        internal void viewerRBProc(Window win)
        {
        }

        internal string l_ContextMenuOpeningGetAttachFileName(object sender, ContextMenuEventArgs e)
        {
            return "";
        }

        internal void attachFileOpenProc(Mail eml, MimeMessage message, string fileName)
        {
        }

        internal void attachFileSaveProc(Mail eml, MimeMessage message, string fileName)
        {
        }

        internal void attachFileSaveAllProc(Mail eml, MimeMessage message, string attachText)
        {
        }

        internal void mFontBV_Click(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region 削除・重複一覧

        internal void DeleteMailProc(Window win)
        {
        }

        internal void DeleteAttachProc(Window win)
        {
        }

        internal void ShowDupMailProc(ListView listView, ObservableCollection<Mail> mails, Label status)
        {
        }

        #endregion
    }
}
