/*
 * Searches a folder of .eml files for mails that match From, To, subject, body, date-range and
 * attachment conditions, and shows the hits in a list view with an optional viewer pane below it.
 * A full search (StartFindProc, then read_eml) loads each file with MimeKit, fills a Mail through
 * App.mw.extract_emlInfo and keeps it in fwMails when IsConditionMatch passes. A narrowing search
 * (LimitFindProc) runs IsConditionMatch again over the rows already in fwMails and removes those
 * that fail. Each condition box is split by FieldToArrayList and CreateFindList into alternating
 * word and operator entries, which IsConditionMatchOfString evaluates left to right.
 * fwIsProcessing is set around both searches, and every CanExecute handler here returns false
 * while it is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;
using System.ComponentModel;
using System.Security.Cryptography;
using MimeKit;

namespace emlCheckW
{
    /// <summary>
    /// FindWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class FindWindow : Window
    {
        #region ウィンドウ共通

        #region ローカル変数宣言

        // 日付入力欄のテキストボックスの中のテキストが変更された時の処理で使う変数
        DatePickerTextBox dpFromTextBox, dpToTextBox;

        // 検索条件のリスト (1:From 2:To 3:件名 4:本文)
        List<FindString> fList1;
        /// <summary>
        /// These lists are created only in read_eml; LimitFindProc clears and refills them, so it
        /// relies on a full search having run first.
        /// </summary>
        List<FindString> fList2;
        List<FindString> fList3;
        List<FindString> fList4;

        // コンボボックスのドロップダウンリストの表示項目数
        const int MaxDropDown = 10;

        // 文字列検索大文字小文字無視
        const StringComparison IgnoreCaseCondition = StringComparison.OrdinalIgnoreCase;

        // 検索中・絞り込み検索中の判定用
        bool fwIsProcessing = false;

        // 組み込みビューワ表示するemlファイルと、そのテキスト・HTML変換。
        internal Mail viewerEml;
        /// <summary>
        /// Set through the out argument of App.mw.fillBuiltInViewerElements on each selection
        /// change; the attachment open and save handlers pass it along with viewerEml.
        /// </summary>
        internal MimeMessage viewerMessage;

        // ビューワで表示する添付ファイルの名前
        string attachFileName;

        #endregion

        #region 操作関係

        // 沢山作成したコマンドの種類、実行や可否を判定する機能の紐付け
        public static RoutedCommand OpenFolderCommand = new RoutedCommand();
        /// <summary>
        /// Each command here has a Do…/Can… handler pair in this class; Enter is bound at run time
        /// by SetEnterKeyBinding to either OpenProgramCommand or OpenMailCommand.
        /// </summary>
        public static RoutedCommand CloseCommand = new RoutedCommand();
        public static RoutedCommand OpenMailCommand = new RoutedCommand();
        public static RoutedCommand OpenProgramCommand = new RoutedCommand();
        public static RoutedCommand OpenEditCommand = new RoutedCommand();
        public static RoutedCommand DeleteMailCommand = new RoutedCommand();
        public static RoutedCommand DeleteAttachCommand = new RoutedCommand();
        public static RoutedCommand SelectAllCommand = new RoutedCommand();
        public static RoutedCommand ShowBuiltInViewerCommand = new RoutedCommand();
        public static RoutedCommand ShowDupMailCommand = new RoutedCommand();
        public static RoutedCommand OptionCommand = new RoutedCommand();
        public static RoutedCommand ListCommand = new RoutedCommand();
        public static RoutedCommand FolderSpecCommand = new RoutedCommand();
        public static RoutedCommand StartFindCommand = new RoutedCommand();
        public static RoutedCommand LimitFindCommand = new RoutedCommand();
        public static RoutedCommand ClearConditionCommand = new RoutedCommand();
        public static RoutedCommand ClearHistoryCommand = new RoutedCommand();

        // emlファイルの情報をobservablecollectionなListに入れておく用
        internal ObservableCollection<Mail> fwMails = new ObservableCollection<Mail>();

        /// <summary>
        /// Wraps fwMails as the list view's DataContext; both searches set the DataContext to null
        /// while they work and set fwView back when they finish.
        /// </summary>
        CollectionViewSource fwView = new CollectionViewSource();

        #endregion

        #region 共通メソッドなど

        public FindWindow()
        {

            InitializeComponent();

        }

        #region コマンド、ウィンドウの初期化

        /// <summary>
        /// Initialized is raised after InitializeComponent has created the named controls, so the
        /// buttons can be wired to commands here.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        { // Window_Loaded⇒Window_Initializedに変更。

            // リストビュー情報の作成
            ListViewInfo info = new ListViewInfo();
            // A fresh ListViewInfo is kept in the list view's Tag; nothing in this class reads it
            // back.
            fwlistView1.Tag = info;

            // 各コントロールの初期化 (OpenFolderCommandだけは、なぜか反映漏れする。)
            bOpenFolder.Command = mOpenFolder.Command;

            // 下記、本当は紐付けてるけどVS2013バグから外して手動で紐付けして対策中…。
            bOpenMail.Command = mOpenMail.Command;
            bOpenProgram.Command = mOpenProgram.Command;
            bOpenEdit.Command = mOpenEdit.Command;
            bDeleteMail.Command = mDeleteMail.Command;
            bDeleteAttach.Command = mDeleteAttach.Command;

            // These buttons get the static commands directly, while the buttons above copy the
            // Command of their matching menu items.
            bFolderSpec.Command = FolderSpecCommand;
            bStartFind.Command = StartFindCommand;
            bLimitFind.Command = LimitFindCommand;
            bClearCondition.Command = ClearConditionCommand;
            bClearHistory.Command = ClearHistoryCommand;

            // ビューワで表示される添付ファイル名からはコンテキストメニューを削除
            viewerAttachTB.ContextMenu = null;

            // 最後にStatusBarの余計なEmptyを消すために表示を復活させておく。
            labelStatus.Content = "未検索";
        }

        #endregion

        #region ウィンドウの表示が終わってから

        // ウィンドウの表示が終わってから処理すること
        private void Window_ContentRendered(object sender, EventArgs e)
        {

            // 組み込みビューワ表示が有効なら、組み込みビューワ表示
            ShowBuiltInViewerProc();

            // VS2013バグ対策Entrerキー再設定
            SetEnterKeyBinding();

            // 日付入力を自由入力できるように、テキストボックスを紐付け、その内容が更新する毎に処理
            dpFromTextBox = fwDateFrom.Template.FindName("PART_TextBox", fwDateFrom) as DatePickerTextBox;
            // The TextBox inside the DatePicker template can only be found once the template has
            // been applied, so the lookup waits until the window has rendered; from then on every
            // typed change reaches datePickerFrom_TextChanged.
            dpFromTextBox.TextChanged += new TextChangedEventHandler(datePickerFrom_TextChanged);

            dpToTextBox = fwDateTo.Template.FindName("PART_TextBox", fwDateTo) as DatePickerTextBox;
            dpToTextBox.TextChanged += new TextChangedEventHandler(datePickerTo_TextChanged);

        }

        #endregion

        #region フォルダを開くコマンド

        private void DoOpenFolderCommand(object sender, ExecutedRoutedEventArgs e)
        { // フォルダを開く
            // SelectedIndex indexes Items, which follows the list view's current sort order, so
            // the Mail read is the row the user sees selected. CanOpenFolderCommand makes sure
            // exactly one row is selected before this runs.
            App.mw.fwOpenFolderTarget = fwlistView1.Items[fwlistView1.SelectedIndex] as Mail;
            Close();
        }
        /// <summary>
        /// The single-row commands (open folder, viewer, default program, editor) require exactly
        /// one selected row because their Do handlers read one SelectedIndex; the delete commands
        /// accept any number of rows.
        /// </summary>
        private void CanOpenFolderCommand(object sender, CanExecuteRoutedEventArgs e)
        { // フォルダを開くコマンドステータス

            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.SelectedItems.Count == 1; // 選択されていたら

        }

        #endregion

        #region 終了コマンド

        private void DoCloseCommand(object sender, ExecutedRoutedEventArgs e)
        { // 終了
            Close();
        }
        private void CanCloseCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 終了ステータス

            e.CanExecute = !fwIsProcessing; // 検索中じゃない

        }

        #endregion

        #region メールビューアで開く

        private void DoOpenMailCommand(object sender, ExecutedRoutedEventArgs e)
        { // 組み込みビューワで開く

            // App.mw.fw is passed as the window to work on here and as the owner of the message
            // boxes in this class.
            App.mw.ShowBuiltInViewerWindowProc(fwlistView1, App.mw.fw);
        
        }
        private void CanOpenMailCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 組み込みビューワで開く、ステータス

            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.SelectedItems.Count == 1; // 選択されていたら

        }

        #endregion

        #region 関連付けで開く

        private void DoOpenProgramCommand(object sender, ExecutedRoutedEventArgs e)
        { // 既定のプログラムで開く
            App.mw.OpenProgramProc(fwlistView1.Items[fwlistView1.SelectedIndex] as Mail);
        }
        private void CanOpenProgramCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 既定のプログラムで開く、ステータス

            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.SelectedItems.Count == 1; // 選択されていたら

        }

        #endregion

        #region テキストエディタで開く

        private void DoOpenEditCommand(object sender, ExecutedRoutedEventArgs e)
        { // テキストエディタで開く
            App.mw.OpenEditProc(fwlistView1.Items[fwlistView1.SelectedIndex] as Mail);

        }
        private void CanOpenEditCommand(object sender, CanExecuteRoutedEventArgs e)
        { // テキストエディタで開く、ステータス

            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.SelectedItems.Count == 1; // 選択されていたら

        }

        #endregion

        #region メール削除

        private void DoDeleteMailCommand(object sender, ExecutedRoutedEventArgs e)
        { // メール削除
            // マウスポインタを待機中に
            Cursor backup = Cursor;
            // The old cursor is restored in finally, so an exception during the delete does not
            // leave the wait cursor showing.
            Cursor = Cursors.Wait;

            try
            {
                // The delete itself is left to the main window, which is given App.mw.fw as the
                // window whose selection it works on.
                App.mw.DeleteMailProc(App.mw.fw);
            }
            finally
            {
                // マウスポインタを元に戻す
                Cursor = backup;
            }
        }
        private void CanDeleteMailCommand(object sender, CanExecuteRoutedEventArgs e)
        { // メール削除、ステータス

            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.SelectedItems.Count > 0; // 選択されていたら

        }

        #endregion

        #region 添付ファイル削除

        private void DoDeleteAttachCommand(object sender, ExecutedRoutedEventArgs e)
        { // 添付ファイル削除
            // マウスポインタを待機中に
            Cursor backup = Cursor;
            Cursor = Cursors.Wait;

            try
            {
                App.mw.DeleteAttachProc(App.mw.fw);
            }
            finally
            {
                // マウスポインタを元に戻す
                Cursor = backup;
            }

        }
        private void CanDeleteAttachCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 添付ファイル削除、ステータス

            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.SelectedItems.Count > 0; // 選択されていたら

        }

        #endregion

        #region 表示リストにある全ファイルを選択

        private void DoSelectAllCommand(object sender, ExecutedRoutedEventArgs e)
        { // 全選択
            fwlistView1.SelectAll();
        }
        private void CanSelectAllCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 全選択、ステータス

            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.Items.Count > 0; // 行が表示されたら

        }

        #endregion

        #region 組み込みビューワ表示

        private void mShowBuiltInViewer_Click(object sender, RoutedEventArgs e)
        { // 連動してイベントが動かせないので、先に値をセットしてから
            // Only the check state changes here; the pane is shown or hidden by
            // ShowBuiltInViewerProc, which reads this state.
            mShowBuiltInViewer.IsChecked = !mShowBuiltInViewer.IsChecked;
        }

        private void DoShowBuiltInViewerCommand(object sender, ExecutedRoutedEventArgs e)
        { // 組み込みビューワ表示
            // The toggle must come before ShowBuiltInViewerProc, because that method decides from
            // IsChecked whether to show or hide the pane.
            mShowBuiltInViewer.IsChecked = !mShowBuiltInViewer.IsChecked;
            ShowBuiltInViewerProc();
        }

        private void ShowBuiltInViewerProc()
        { // 組み込みビューワ表示

            if (mShowBuiltInViewer.IsChecked == true)
            {
                // The pane is reset only when it is hidden or has been dragged below 80 pixels, so
                // an already open pane keeps the height the user gave it. When reset, the viewer
                // row gets a third of the window height: a window 900 pixels high gives a
                // 300-pixel viewer.
                if (GridBuiltInViewer.Visibility != Visibility.Visible || GridContents.RowDefinitions[2].ActualHeight < 80)
                {
                    GridContents.RowDefinitions[1].Height = new GridLength(5); // エレメント欠損しないように5~
                    GridContents.RowDefinitions[2].Height = new GridLength(App.mw.fw.ActualHeight / 3); // 下ビューワを1/3
                    GridSplitter2.Visibility = Visibility.Visible; // 分割線ビジブル
                    GridBuiltInViewer.Visibility = Visibility.Visible; // 下ビューワをビジブル

                    // 組み込みビューワウィンドウ内emlファイルを表示
                    // Fills the viewer straight away for the current selection. The null args are
                    // not read by the handler.
                    fwlistView1_SelectionChanged(fwlistView1, null);
                }
            }
            else
            {
                // Collapsing the elements alone would leave the fixed row heights in place, so
                // both rows are also set to 0 to give their space back to the list.
                GridSplitter2.Visibility = Visibility.Collapsed;
                GridBuiltInViewer.Visibility = Visibility.Collapsed;
                GridContents.RowDefinitions[1].Height = new GridLength(0);
                GridContents.RowDefinitions[2].Height = new GridLength(0);
            }

        }

        private void CanShowBuiltInViewerCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 組み込みビューワ表示、ステータス

            e.CanExecute = !fwIsProcessing; // 検索中じゃない

        }

        private void mFontBV_Click(object sender, RoutedEventArgs e)
        { // 組み込みビューワのフォント変更をメインウィンドウの方で処理

            App.mw.mFontBV_Click(sender, e);

        }

        #endregion

        #region ファイル内容の重複一覧

        private void DoShowDupMailCommand(object sender, ExecutedRoutedEventArgs e)
        { // ファイル内容の重複一覧
            // The list view, its backing collection and this window's status label are handed over
            // so the main window works on this window's results.
            App.mw.ShowDupMailProc(fwlistView1, fwMails, labelStatus);
        }
        private void CanShowDupMailCommand(object sender, CanExecuteRoutedEventArgs e)
        { // ファイル内容の重複一覧、ステータス
            // Looking for duplicates needs at least two rows, so the command stays disabled with
            // fewer.
            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.Items.Count >= 2;

        }

        #endregion

        #region オプション

        private void DoOptionCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // オプション処理はメインウィンドウで行う
            App.mw.OptionProc(GetWindow(this));

        }
        private void CanOptionCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !fwIsProcessing;
        }

        #endregion

        #endregion

        #region リスト処理

        #region VS2013ドキュメントウィンドウバグ対策

        // VS2013ドキュメントウィンドウバグ対策
        internal void SetEnterKeyBinding()
        {
            // Each call replaces the Enter binding according to App.mw.useDefaultProgram and
            // updates the menu gesture texts and button tooltips to match.
            KeyBinding keyBinding;

            // バインドされているEnterキーを一旦削除
            for (int i = this.InputBindings.Count - 1; i >= 0; i--)
            {
                // Walks the bindings backwards so that RemoveAt does not shift entries that have
                // not been checked yet.
                if ((this.InputBindings[i].Gesture as KeyGesture).Key == Key.Return)
                {
                    this.InputBindings.RemoveAt(i);
                }
            }

            // Only the gesture text of the other command changes to Ctrl+M or Ctrl+R; this method
            // adds no binding for those keys.
            if (App.mw.useDefaultProgram == true)
            {
                keyBinding = new KeyBinding(OpenProgramCommand, new KeyGesture(Key.Return));
                mOpenMail.InputGestureText = "Ctrl+M";
                mOpenProgram.InputGestureText = "Enter";
                bOpenMail.ToolTip = "組み込みビューワで開く (Ctrl+M)";
                bOpenProgram.ToolTip = "既定のプログラムで開く (Enter)";
            }
            else
            {
                keyBinding = new KeyBinding(OpenMailCommand, new KeyGesture(Key.Return));
                mOpenMail.InputGestureText = "Enter";
                mOpenProgram.InputGestureText = "Ctrl+R";
                bOpenMail.ToolTip = "組み込みビューワで開く (Enter)";
                bOpenProgram.ToolTip = "既定のプログラムで開く (Ctrl+R)";
            }

            // 改めてEnterキーを組み込みビューワで開くorプログラムから開くを、登録
            this.InputBindings.Add(keyBinding);

        }

        #endregion

        #region リスト表示

        /// <summary>
        /// Hands the list view and the folder box text to App.mw.ListProc; the command needs at
        /// least one row in the list.
        /// </summary>
        private void DoListCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // リスト表示
            App.mw.ListProc(fwlistView1, fwTBTarget.Text);
        }
        private void CanListCommand(object sender, CanExecuteRoutedEventArgs e)
        { // リスト表示、ステータス

            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.Items.Count >= 1; // 行があること

        }

        #endregion

        #region フォルダ参照ボタン処理

        private void DoFolderSpecCommand(object sender, ExecutedRoutedEventArgs e)
        {

            // The folder picker comes from Windows Forms through the Forms alias.
            Forms.FolderBrowserDialog fd = new Forms.FolderBrowserDialog();

            // ダイアログの説明文を指定
            fd.Description = "emlファイルを保存したフォルダを選択して下さい。";

            // 初期のフォルダを指定
            fd.RootFolder = Environment.SpecialFolder.MyComputer;

            // 最初に選択するフォルダを指定する
            if (System.IO.Directory.Exists(fwTBTarget.Text))
                fd.SelectedPath = fwTBTarget.Text;

            // [新しいフォルダ]ボタンは表示しない
            fd.ShowNewFolderButton = false;


            // ダイアログを表示する
            Forms.DialogResult dr = Forms.DialogResult.None;
            try
            {
                // Any exception from showing the dialog ends the command without a message, and
                // the folder box stays unchanged.
                dr = fd.ShowDialog();
            }
            catch (Exception)
            {
                return;
            }

            // OK ボタンがクリックされたら、選択したフォルダを表示する
            if (dr == Forms.DialogResult.OK)
            {
                fwTBTarget.Text = fd.SelectedPath;
                // Choosing a folder resets the status to 未検索, so the rows still listed are not
                // read as results for the new folder.
                labelStatus.Content = "未検索";
            }

        }
        private void CanFolderSpecCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !fwIsProcessing; // 検索中じゃない

        }

        #endregion

        #region 検索処理

        private void DoStartFindCommand(object sender, ExecutedRoutedEventArgs e)
        { // 検索処理
            // While the flag is set every CanExecute handler returns false. This matters because
            // read_eml calls DoEvents, which keeps handling user input in the middle of the
            // search.
            fwIsProcessing = true;
            StartFindProc();
            fwIsProcessing = false;
        }

        /// <summary>
        /// Runs one full search over the target folder. Paths of three characters or fewer, such as
        /// "C:\", are taken as a drive root, so a drive that is not ready is reported here and the
        /// search stops before it starts. A short text that is no drive name, such as an empty box,
        /// goes on to read_eml, which reports that the folder can't be read.
        /// </summary>
        private void StartFindProc()
        {

            // ドライブの検索で、ドライブの準備ができていなかった時の処理
            if (fwTBTarget.Text.Length <= 3)
            { // 短いテキストは、ドライブ名とみなす
                try
                {
                    // DriveInfo also accepts a bare drive letter, so "D", "D:" and "D:\" all test
                    // drive D. A drive with no media reports IsReady false and the search stops
                    // with a warning.
                    if (new System.IO.DriveInfo(fwTBTarget.Text).IsReady == false)
                    { // ドライブの準備ができていなければ終わり
                        MessageBox.Show(App.mw.fw, "ドライブの準備ができていません。", "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                catch (ArgumentException)
                { // ドライブ名でなければ (空欄など)、フォルダとして読み込み処理に任せ、その失敗はそこで表示する
                }
            }

            labelStatus.Content = ""; // Content="" として、StatusBarの分のEmptyを消す
            // read_eml shows its own error and returns normally when the folder can't be listed,
            // so the selection step and the 検索済み status below still run in that case.
            read_eml(fwlistView1, fwTBTarget.Text);

            // 成功したら条件に合ったリストの最初のアイテムを選択して、リストビュースクロールを最初に移動
            App.mw.listView_ConditinalSelectIndexAndScroll(fwlistView1);

            labelStatus.Content = "検索済み";

        }


        private void CanStartFindCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 検索開始ボタンの使用可否

            // Searching needs at least one condition: text in one of the four boxes, a ticked date
            // box or the attachment box. A folder on its own is not enough.
            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && (fwCB1.Text != "" || fwCB2.Text != "" || fwCB3.Text != "" || fwCB4.Text != "" // 入力があるか無いか
                            || (bool)fwDateFromCB.IsChecked || (bool)fwDateToCB.IsChecked // チェックされているか?
                            || (bool)fwCKAttached.IsChecked);

        }

        #region 検索処理メイン

        /// <summary>
        /// Rebuilds fwMails from scratch with every matching .eml file in emlPath, and in its
        /// subfolders when that box is ticked, then binds the list view to the result.
        /// </summary>
        private void read_eml(ListView listView, string emlPath)
        {

            // マウスポインタは待機中
            Cursor backup = Cursor;
            Cursor = Cursors.Wait;

            try
            {
                // リストビューを未表示
                listView.DataContext = null;

                // リストビュー初期化
                fwMails.Clear();

                // 画面の表示を更新する
                DoEvents();

                // emlファイルの一覧
                System.IO.DirectoryInfo dirInfo;
                // EnumerateFiles is lazy: Count() walks the folder once to get the total, and the
                // foreach below walks it a second time. Access errors met while counting end up in
                // the message box below.
                IEnumerable<FileInfo> fileInfos = null;

                // ファイル数
                int targets = 0;
                try
                {
                    dirInfo = new DirectoryInfo(emlPath);
                    if (fwCKSearchSubfolder.IsChecked == true)
                    {
                        fileInfos = dirInfo.EnumerateFiles("*.eml", SearchOption.AllDirectories);
                    }
                    else
                    {
                        fileInfos = dirInfo.EnumerateFiles("*.eml");
                    }
                    targets = fileInfos.Count();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(App.mw.fw,
                        "emlファイル一覧の読み込みに失敗しました。" + "\r\n\r\n" + ex.Message,
                        "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // プログレスバー
                labelTargetsCount.ContentStringFormat = "{0:N0} ファイルを検索中…"; //全データファイルのファイル数表示
                labelTargetsCount.Content = targets;
                // The bar always has 50 steps and is advanced once every step files. For 1000
                // files, step is 1000/50 + 1 = 21. After 21 files the value is 21 × 50 / 1000 + 1
                // = 2.05. For 10 files, step is 0 + 1 = 1, so every file updates it.
                progress1.Maximum = 50;
                progress1.Value = 0;
                int fileCount = 0;
                int step = (int)(targets / progress1.Maximum) + 1;
                // The progress area is shown only for more than 50 files; smaller folders finish
                // without it.
                if (targets > 50)
                {
                    dockProgress.Visibility = Visibility.Visible;
                    DoEvents();
                }

                // 検索条件のリスト化
                fList1 = new List<FindString>();
                fList2 = new List<FindString>();
                fList3 = new List<FindString>();
                fList4 = new List<FindString>();

                // The four lists are rebuilt from the box texts at the start of every search, so
                // edits made since the last search take effect.
                CreateFindList(fwCB1.Text, fList1);
                CreateFindList(fwCB2.Text, fList2);
                CreateFindList(fwCB3.Text, fList3);
                CreateFindList(fwCB4.Text, fList4);

                // MD5計算クラスのインスタンスを取得します
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

                // emlファイル群をListに登録
                foreach (FileInfo fi in fileInfos)
                {
                    // 読めないファイル (使用中・検索中に削除など) は表示して除外し、次のファイルへ
                    try
                    {
                        // emlファイルをMimeMessageで読み込み
                        MimeMessage message = MimeMessage.Load(fi.FullName);

                        // リストビューにメールアイテムを追加
                        Mail eml = new Mail();
                        // Only file-system facts are filled in here. The header fields that
                        // IsConditionMatch reads (headerFrom, headerTo, listSubject, headerDate,
                        // listIsAttached) are not set in this class; they are left to
                        // App.mw.extract_emlInfo, which gets the parsed message and the one MD5
                        // instance shared by the whole loop.
                        eml.fullFileName = fi.FullName;             // フルファイル名
                        eml.fullFolderName = Path.GetDirectoryName(fi.FullName); // 親フォルダ
                        eml.fileLastWriteTime = fi.LastWriteTime;      // ファイル更新日時
                        eml.fileSize = fi.Length;                      // ファイルサイズ

                        // 選択されたemlファイルからそのリスト操作に必要な情報を取得
                        App.mw.extract_emlInfo(eml, message, md5);

                        // 検索条件にマッチするか確認して、リストviewに登録
                        if (IsConditionMatch(eml, message))
                        {
                            // The already parsed message is passed in, so a body condition does
                            // not load the file a second time.
                            fwMails.Add(eml);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that fails to load or parse gets its own message box, which waits
                        // for OK before the loop goes on to the next file.
                        MessageBox.Show(App.mw.fw,
                            "emlファイルの読み込みに失敗しました。" + "\r\n\r\n" + fi.FullName + "\r\n" + ex.Message,
                            "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // プログレスバー更新
                    fileCount++;
                    // fileCount also counts files that failed, so the bar still reaches its end.
                    if (fileCount % step == 0)
                    {
                        progress1.Value = fileCount * progress1.Maximum / targets + 1;
                        DoEvents();
                        // The short sleep after each redraw gives the bar time to show before the
                        // next batch of files.
                        System.Threading.Thread.Sleep(5);
                    }
                }

                // MD5計算クラスのインスタンスを破棄します
                md5.Clear();

                // プログレス終了
                progress1.Value = progress1.Maximum;
                DoEvents();
                // The full bar stays visible for 200 ms before the finally block hides it.
                System.Threading.Thread.Sleep(200);

                // リストビューにデータをセット
                fwView.Source = fwMails;
                // The DataContext is set only after all additions, so the list view binds once to
                // the finished collection.
                listView.DataContext = fwView;

            }
            finally
            {
                // ビジー表示を非表示
                dockProgress.Visibility = Visibility.Hidden;

                // マウスポインタを元に戻す
                Cursor = backup;

            }
        }


        // 検索条件をリスト化
        private void CreateFindList(string source, List<FindString> fList)
        {
            // An empty box leaves the list empty, and IsConditionMatch takes an empty list as "no
            // condition" for that field.
            if (source == "")
            {
                return;
            }

            // 文字列を配列に変換（前後に含まれた空白文字を削除）
            ArrayList al = FieldToArrayList(source);

            // Entries alternate: even positions hold words and odd positions hold AND or OR. For
            // the text foo bar OR -baz the tokens give foo, and, bar, or, exclude baz. The
            // implicit AND between foo and bar is added without moving i, so bar is then read
            // again as a word.
            for (int i = 0; i < al.Count; )
            {
                string fWord = (string)al[i];
                // fWord[0] always exists here because FieldToArrayList never returns empty items.
                // An operator word at an even position, such as a leading AND, is kept as a plain
                // search word.
                if (fList.Count % 2 == 0)
                {
                    if (fWord[0] == '-')
                    {
                        // A lone "-" adds nothing and i still moves on, so the list stays at an
                        // even count and the next token is also read as a word.
                        if (fWord.Length > 1)
                        {
                            fList.Add(new FindString { Word = fWord.Substring(1), Flag = FindFlag.exclude });
                        }
                    }
                    else
                    {
                        fList.Add(new FindString { Word = fWord, Flag = FindFlag.normal });
                    }
                    i++;
                }
                else
                {
                    // Upper-casing lets "and", "And" and their full-width forms match the same
                    // operators.
                    fWord = fWord.ToUpper();
                    if (fWord == "AND" || fWord == "&" || fWord == "ＡＮＤ" || fWord == "＆")
                    {
                        fList.Add(new FindString { Word = "", Flag = FindFlag.and });
                        i++;
                    }
                    else if (fWord == "OR" || fWord == "|" || fWord == "ＯＲ" || fWord == "｜")
                    {
                        fList.Add(new FindString { Word = "", Flag = FindFlag.or });
                        i++;
                    }
                    else
                    {
                        // Any other token at an operator position becomes an implicit AND, and i
                        // is left unchanged so the same token is read again as the next word.
                        fList.Add(new FindString { Word = "", Flag = FindFlag.and });
                    }
                }
            }
        }

        // カンマ区切りテキストを配列に変換
        private static ArrayList FieldToArrayList(string csvText)
        {
            // Splits the text at half-width and full-width spaces, tabs and commas. A
            // double-quoted item stays whole, and "" inside quotes stands for one quote. For foo
            // "a b" ,bar the result is foo, a b and bar.
            ArrayList list = new ArrayList();
            // Trimming also ensures that a run of blanks inside the text is always followed by a
            // non-blank character, which the lookahead below relies on.
            csvText = csvText.Trim('\r', '\n', ' ', '　', '\t');
            if (csvText == "")
            {
                return list;
            }

            int length = csvText.Length;

            int startPos = 0;
            int endPos = 0;
            string word = "";

            for (; startPos < length; startPos++)
            {
                // 空白（半角・全角）とタブをスキップ
                for (; startPos < length && (csvText[startPos] == ' ' || csvText[startPos] == '　' || csvText[startPos] == '\t'); startPos++) ;

                if (startPos < length && csvText[startPos] == '"')
                {
                    // "で始まる場合は"で終わるまで（""は"として扱う）
                    for (endPos = startPos; ; )
                    {
                        // An unclosed quote runs to the end of the text: for "abc the item is abc.
                        endPos = csvText.IndexOf('"', endPos + 1);
                        if (endPos == -1)
                        {
                            endPos = length;
                            break;
                        }
                        if (endPos + 1 == length || csvText[endPos + 1] != '"')
                        {
                            break;
                        }
                        else
                        {
                            endPos++;
                        }
                    }
                    // The quote characters at startPos and endPos are left out of the item.
                    word = csvText.Substring(startPos + 1, endPos - startPos - 1);
                    word = word.Replace("\"\"", "\"");
                    endPos++;
                }
                else
                {
                    // それ以外はカンマ・空白（半角・全角）・タブまで
                    for (endPos = startPos; endPos < length && (csvText[endPos] != ' ' && csvText[endPos] != '　' && csvText[endPos] != '\t' && csvText[endPos] != ','); endPos++) ;

                    word = csvText.Substring(startPos, endPos - startPos);
                }

                // Empty items are dropped, so a,,b gives only a and b, and a quoted "" gives
                // nothing.
                if (word != "")
                {
                    // 項目追加
                    list.Add(word);
                }

                // After an item, blanks are skipped. When a comma follows them, endPos stops on
                // the comma; otherwise it steps back onto the last blank. Either way, the
                // startPos++ of the outer loop moves past that one character.
                if (endPos < length)
                {
                    // 空白（半角・全角）・タブの後がカンマならカンマも飛ばす
                    if (csvText[endPos] == ' ' || csvText[endPos] == '　' || csvText[endPos] == '\t')
                    {
                        endPos++;
                        for (; endPos < length && (csvText[endPos] == ' ' || csvText[endPos] == '　' || csvText[endPos] == '\t'); endPos++) ;
                        // endPos is still inside the text here, because the Trim above removed
                        // trailing blanks.
                        if (csvText[endPos] != ',')
                        {
                            endPos--;
                        }
                    }
                }

                // Parsing ends at the end of the text, or when the character after an item is a
                // line feed.
                if (endPos >= length || csvText[endPos] == '\n')
                {
                    break;
                }
                startPos = endPos;
            }

            return list;
        }

        // 当該emlファイルが、検索条件に合致したら判定を返す (message引数はNull許容)(絞込み検索の時はeml.fullFileNameから読み込む)
        private bool IsConditionMatch(Mail eml, MimeMessage message)
        {

            // 日付をチェックする。
            // A ticked end with no date picked sets no limit.
            if ((bool)fwDateFromCB.IsChecked && fwDateFrom.SelectedDate.HasValue)
            {
                // Only local calendar dates are compared, so both ends are inclusive: a mail sent
                // late on the From day or early on the To day is kept.
                if (eml.headerDate.LocalDateTime.Date < fwDateFrom.SelectedDate.Value.Date) { return false; }
            }
            if ((bool)fwDateToCB.IsChecked && fwDateTo.SelectedDate.HasValue)
            {
                if (fwDateTo.SelectedDate.Value.Date < eml.headerDate.LocalDateTime.Date) { return false; }
            }

            // 添付ファイル付きで絞込
            if ((bool)fwCKAttached.IsChecked)
            {
                // 添付ファイルの無いファイルは除外
                if (!eml.listIsAttached) return false;
            }

            // 条件にマッチするか確認していき、どれか1つでも不一致ならリストビューに表示しない
            if (fList1.Count != 0)
            { // From
                // The checks run in this order: dates, attachment, From, To, subject, body. The
                // first failure returns false, so the body check, which may read the file again,
                // only runs when all the others pass.
                if (!IsConditionMatchOfString(eml.headerFrom, fList1)) { return false; }
            }
            if (fList2.Count != 0)
            { // To
                if (!IsConditionMatchOfString(eml.headerTo, fList2)) { return false; }
            }
            if (fList3.Count != 0)
            { // 表題
                if (!IsConditionMatchOfString(eml.listSubject, fList3)) { return false; }
            }
            if (fList4.Count != 0)
            { // 本文
                // The narrowing search passes null, so the file is parsed again only when there is
                // a body condition.
                if (message == null)
                {
                    // emlファイルをMimeMessageで読み込み
                    try
                    {
                        message = MimeMessage.Load(eml.fullFileName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(App.mw.fw,
                            "emlファイルの読み込みに失敗しました。" + "\r\n\r\n" + ex.Message,
                            "emlCheckW - エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // A file that can no longer be read is reported and treated as not
                        // matching, so the narrowing search removes it from the list.
                        return false;
                    }
                }

                // emlファイルの本文をテキスト・HTMLから取得
                string s = message.TextBody;
                // Plain text is preferred; the HTML body is searched only when there is no text
                // part, and then as raw markup including tags. A mail with neither part fails
                // every body condition, even one made only of exclusions.
                if (s == null)
                {
                    s = message.HtmlBody;
                    if (s == null)
                    {
                        return false;
                    }
                }

                // 改行を除去して本文を比較
                if (!IsConditionMatchOfString(s.Replace("\r", "").Replace("\n", ""), fList4))
                {
                    // Line breaks are removed before the test, so a word split across lines still
                    // matches; for example "hel" and "lo" on two lines match "hello".
                    return false;
                }

            }

            // すべての条件にマッチしたのでtrueを返す
            return true;

        }

        // リスト表示条件の文字列テスト
        bool IsConditionMatchOfString(string target, List<FindString> fList)
        {

            // Evaluates strictly from left to right with no precedence. For a OR b c the list is
            // a, or, b, and, c, which means (a OR b) AND c. With a target holding b and c but not
            // a: the status is false after a, true after OR b, and true after AND c.
            int index = 0;
            bool status = false;
            while (index < fList.Count)
            {
                // 2回目以降はAND,ORフラグ
                if (index != 0 && fList[index].Flag != FindFlag.exclude &&
                    (fList[index - 1].Flag == FindFlag.and && status == false ||
                    fList[index - 1].Flag == FindFlag.or && status == true))
                {
                    // Skips a word whose operator cannot change the result, namely AND after a
                    // false status or OR after a true one. Both increments together move past the
                    // word and land on the next word. Exclusions are never skipped.
                    index++;
                    index++;
                    continue;
                }

                // 含まれた判定
                bool flag = (target.IndexOf(fList[index].Word, IgnoreCaseCondition) != -1);

                // 「除外」なら含まれていたらその時点でfalse。AND,ORではさらに演算しない
                if (fList[index].Flag == FindFlag.exclude)
                {
                    // An excluded word that is found fails the whole field at once, even after a
                    // passing OR: a OR -x fails on a target containing both a and x. An excluded
                    // word that is not found counts as true, so -x alone passes when x is absent.
                    if (flag)
                    {
                        return false;
                    }
                    else
                    {
                        flag = true;
                    }
                }

                if (index == 0)
                {
                    // 最初はflagをそのまま
                    status = flag;
                }
                else if (fList[index - 1].Flag == FindFlag.and)
                {
                    // 結果変数にAND演算代入
                    status = status && flag;
                }
                else
                {
                    // 結果変数にOR演算を代入
                    status = status || flag;
                }

                // The second increment steps over the operator entry; the operator is read through
                // index - 1 on the next pass.
                index++;
                index++;

            }

            return status;

        }

        #endregion
        #endregion

        #region 絞込み検索処理

        private void DoLimitFindCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // 絞込み検索処理
            fwIsProcessing = true;
            LimitFindProc();
            fwIsProcessing = false;
        }

        /// <summary>
        /// Narrows the current results instead of reading the folder again: each row in fwMails is
        /// tested once more with the present conditions, and the rows that fail are removed.
        /// </summary>
        private void LimitFindProc()
        {

            // マウスポインタを待機中に
            Cursor backup = Cursor;
            Cursor = Cursors.Wait;

            // 表示バーをリフレッシュ
            labelStatus.Content = "";

            // リストビューを未表示
            fwlistView1.DataContext = null;

            try
            {

                // emlファイルの一覧
                int targets = fwMails.Count;

                // プログレスバー
                labelTargetsCount.ContentStringFormat = "{0:N0} ファイルを検索中…"; //全データファイルのファイル数表示
                // Here targets is the number of rows already listed, so the progress scale matches
                // read_eml but counts rows rather than files.
                labelTargetsCount.Content = targets;
                progress1.Maximum = 50;
                progress1.Value = 0;
                int fileCount = 0;
                int step = (int)(targets / progress1.Maximum) + 1;
                if (targets > 50)
                {
                    dockProgress.Visibility = Visibility.Visible;
                    DoEvents();
                }

                // 検索条件のリスト化
                fList1.Clear();
                fList2.Clear();
                fList3.Clear();
                fList4.Clear();

                // The lists are refilled from the current box texts, so conditions can be changed
                // between the full search and the narrowing search.
                CreateFindList(fwCB1.Text, fList1);
                CreateFindList(fwCB2.Text, fList2);
                CreateFindList(fwCB3.Text, fList3);
                CreateFindList(fwCB4.Text, fList4);

                // 条件に合わないものをリストから削除
                for (int i = targets - 1; i >= 0; i--)
                {
                    // The loop runs backwards so that RemoveAt(i) only shifts rows that have
                    // already been tested.
                    Mail emlinfo = fwMails[i];

                    // 検索条件にマッチしなければ、リストから削除
                    if (!IsConditionMatch(emlinfo, null))
                    {
                        // The DataContext was set to null above, so removals do not refresh the
                        // list view row by row.
                        fwMails.RemoveAt(i);
                    }

                    // プログレスバー更新
                    fileCount++;
                    if (fileCount % step == 0)
                    {
                        progress1.Value = fileCount * progress1.Maximum / targets + 1;
                        DoEvents();
                        System.Threading.Thread.Sleep(5);
                    }
                }

                // プログレス終了
                progress1.Value = progress1.Maximum;
                DoEvents();
                System.Threading.Thread.Sleep(200);

            }
            finally
            {
                // ビジー表示を非表示
                dockProgress.Visibility = Visibility.Hidden;

                // リストビューにデータをセット
                fwlistView1.DataContext = fwView;

                // 成功したら条件に合ったリストの最初のアイテムを選択して、リストビュースクロールを最初に移動
                App.mw.listView_ConditinalSelectIndexAndScroll(fwlistView1);

                // マウスポインタを元に戻す
                Cursor = backup;

                // Being in finally, the list is rebound and the status reads 絞込み検索済み even when the
                // loop throws.
                labelStatus.Content = "絞込み検索済み";
            }

        }

        // 絞込み検索ボタンの使用可否
        private void CanLimitFindCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 絞込み検索開始ボタンの使用可否

            // Narrowing needs both rows in the list and at least one condition, using the same
            // condition test as CanStartFindCommand.
            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && fwlistView1.Items.Count >= 1 // 行があること
                            && (fwCB1.Text != "" || fwCB2.Text != "" || fwCB3.Text != "" || fwCB4.Text != "" // 入力があるか無いか
                            || (bool)fwDateFromCB.IsChecked || (bool)fwDateToCB.IsChecked // チェックされているか?
                            || (bool)fwCKAttached.IsChecked);
        }

        #endregion

        #region ボタンコマンド

        #region 条件クリアボタン

        private void DoClearConditionCommand(object sender, ExecutedRoutedEventArgs e)
        { // 条件クリアボタン
            ClearConditionProc();
        }

        private void ClearConditionProc()
        {

            fwCB1.Text = "";
            // Clearing the text alone can leave a history item selected, so SelectedIndex is also
            // reset.
            fwCB1.SelectedIndex = -1;
            fwCB2.Text = "";
            fwCB2.SelectedIndex = -1;
            fwCB3.Text = "";
            fwCB3.SelectedIndex = -1;
            fwCB4.Text = "";
            fwCB4.SelectedIndex = -1;
            // Both date boxes are set to today. Their TextChanged handlers tick the date boxes
            // when the new text parses, so the unticking below has to come after these
            // assignments.
            fwDateFrom.Text = DateTime.Now.ToLongDateString();
            fwDateTo.Text = fwDateFrom.Text;
            fwDateFromCB.IsChecked = false;
            fwDateToCB.IsChecked = false;
            fwCKAttached.IsChecked = false;

        }
        private void CanClearConditionCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !fwIsProcessing; // 処理中じゃない

        }

        #endregion

        #region 履歴クリアボタン

        private void DoClearHistoryCommand(object sender, ExecutedRoutedEventArgs e)
        { // 履歴クリアボタン
            ClearHistoryProc();
        }

        private void ClearHistoryProc()
        {

            // 削除確認
            if (MessageBox.Show(App.mw.fw, "検索条件の履歴を消去しますか？", "emlCheckW - 消去の確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The conditions are cleared before the history, so no box is left showing text
                // that no longer appears in its list.
                ClearConditionProc(); //条件クリア

                //収集した条件をクリア
                fwCB1.Items.Clear();
                fwCB2.Items.Clear();
                fwCB3.Items.Clear();
                fwCB4.Items.Clear();
            }

        }
        private void CanClearHistoryCommand(object sender, CanExecuteRoutedEventArgs e)
        { // 履歴クリアボタンの使用可否

            // Enabled when at least one box has any history items.
            e.CanExecute = !fwIsProcessing // 検索中じゃなくて
                            && (fwCB1.Items.Count > 0 || fwCB2.Items.Count > 0 || fwCB3.Items.Count > 0 || fwCB4.Items.Count > 0); // 履歴が1以上あったら

        }

        #endregion

        #endregion

        #region その他バックグラウンド処理

        // 検索条件の単語と判定フラグ
        private class FindString
        {
            /// <summary>
            /// Word is empty for AND and OR entries; for exclusions it holds the word without its
            /// leading "-".
            /// </summary>
            public string Word { get; set; }
            public FindFlag Flag { get; set; }
        }

        // 判定に使う列挙
        private enum FindFlag
        {
            normal,
            exclude,
            and,
            or,
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        private void DoEvents()
        { // 画面更新
            // Runs a nested dispatcher loop until ExitFrames, queued at Background priority, ends
            // it. Everything waiting at a higher priority, such as layout, rendering and input, is
            // handled first, so the window redraws during a search.
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                     new DispatcherOperationCallback(ExitFrames), frame);
            Dispatcher.PushFrame(frame);
        }

        private object ExitFrames(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        // 検索条件の履歴文字を収集(LostFocusで処理)
        private void common_comboBox_LostFocus(object sender, RoutedEventArgs e)
        {

            // ドロップダウンリスト (Combobox) を処理。
            ComboBox vCB = sender as ComboBox;

            // バリデーションエラー発生時は終わり
            if (Validation.GetHasError(vCB))
            {
                return;
            }

            // Keeps the most recently used texts at the top of each history, with no duplicates
            // and at most MaxDropDown entries. With history a, b, c and the text b: b is inserted
            // to give b, a, b, c, then the old copy at index 2 is removed, leaving b, a, c.
            string text = vCB.Text;

            // 空欄は登録せずに終わり
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // ドロップダウンリスト内の位置 (存在しなければ-1)
            int index = vCB.Items.IndexOf(text);

            // テキストをリストに登録(先頭以外)
            if (index != 0)
            {
                // リストの先頭に挿入
                vCB.Items.Insert(0, text);

                // 先頭に挿入した文字列を選択(選択を解除するとリストの先頭が選択されるため)
                vCB.SelectedIndex = 0;

                // ドロップダウンリストに挿入した項目と同じ値の項目があれば、削除
                if (index != -1)
                {
                    vCB.Items.RemoveAt(index + 1);
                }

                // リストの項目数が、表示する最大項目数を超えていたら、末尾の項目を削除
                if (vCB.Items.Count > MaxDropDown)
                {
                    // With more than MaxDropDown items after the insert, index 10 is the last and
                    // oldest one, so exactly one entry is dropped.
                    vCB.Items.RemoveAt(MaxDropDown);
                }
            }

        }


        // 検索条件の期間
        #region 期間指定のチェックと表示

        // 期間の始めの日付を選んだ時のチェック
        private void fwDateFrom_CalendarClosed(object sender, RoutedEventArgs e)
        {
            // Closing the calendar ticks the box whether or not a date was picked.
            fwDateFromCB.IsChecked = true;
            fwDateCB_CheckedOrUnChecked(sender, e);
        }

        // 期間の終わりの日付を選んだ時のチェック
        private void fwDateTo_CalendarClosed(object sender, RoutedEventArgs e)
        {
            fwDateToCB.IsChecked = true;
            fwDateCB_CheckedOrUnChecked(sender, e);
        }

        // 期間の始め（datePickerFrom）が変更された時のチェック(※ LostFocusで動かしても何故か変更前データを基準に判定してしまう…)
        private void datePickerFrom_TextChanged(object sender, TextChangedEventArgs e)
        {
            DateTime pickedDate;
            // DateTime.TryParse uses the current culture. Text that does not parse, including an
            // emptied box, turns red and unticks the box, so that end sets no limit.
            SolidColorBrush errBrush = new SolidColorBrush(Colors.Red);
            SolidColorBrush userBrush = new SolidColorBrush(Colors.Black);


            // 入力欄変更時に、正しい日付であれば黒に。日付以外であれば赤にする処理
            if (DateTime.TryParse(fwDateFrom.Text, out pickedDate)) // 日付として正しいか(文法)のみで判定している
            { // 入力値が日付の時は表示を黒に戻してから、チェックボックスにチェックを付ける。
                fwDateFrom.Foreground = userBrush; // 入力が戻った時にはテキスト属性が赤のままなので、リセットしておく
                fwDateFromCB.IsChecked = true;
            }
            else
            { // 日付でなかったら赤字にしてチェックボックスのチェックを外す。
                fwDateFrom.Foreground = errBrush;
                fwDateFromCB.IsChecked = false;
            }

            // 範囲の色を変える処理を起動。
            fwDateCB_CheckedOrUnChecked(sender, e);
        }

        // 期間の終わり（datePickerTo）が変更された時のチェック(※ LostFocusで動かしても何故か変更前データを基準に判定してしまう…)
        private void datePickerTo_TextChanged(object sender, TextChangedEventArgs e)
        {
            DateTime pickedDate;
            SolidColorBrush errBrush = new SolidColorBrush(Colors.Red);
            SolidColorBrush userBrush = new SolidColorBrush(Colors.Black);

            // 入力欄変更時に、正しい日付であれば黒に。日付以外であれば赤にする処理
            if (DateTime.TryParse(fwDateTo.Text, out pickedDate))
            { // 入力値が日付の時は表示を黒に戻してから、チェックボックスにチェックを付ける。
                // The foreground is reset to black here because a red colour from earlier invalid
                // text would otherwise stay.
                fwDateTo.Foreground = userBrush;
                fwDateToCB.IsChecked = true;
            }
            else
            { // 日付でなかったら赤字にしてチェックボックスのチェックを外す。
                fwDateTo.Foreground = errBrush;
                fwDateToCB.IsChecked = false;
            }

            // 範囲が間違っているものを赤くする処理を起動する
            fwDateCB_CheckedOrUnChecked(sender, e);
        }

        // datePickerFromとdatePickerToのチェック変更時 範囲が間違っている時は枠に色を付ける
        private void fwDateCB_CheckedOrUnChecked(object sender, RoutedEventArgs e)
        {
            int compare;
            DateTime pickedDateFrom;
            DateTime pickedDateTo;

            // 赤枠を削除
            fwDateFromBorder.BorderBrush = null;
            fwDateToBorder.BorderBrush = null;

            // どちらかの日付が正しくないと動かない
            if (!DateTime.TryParse(fwDateFrom.Text, out pickedDateFrom)) return;
            if (!DateTime.TryParse(fwDateTo.Text, out pickedDateTo)) return;

            // 期間（始め）がチェックされていて、期間（終わり）もチェックされている
            if ((bool)fwDateFromCB.IsChecked && (bool)fwDateToCB.IsChecked)
            { // 期間（始め・終わり）を比較して、期間（始め）のほうが大きければ赤を表示する。
                // Only calendar days are compared, so both ends on the same day count as equal and
                // get no red frame. Both ends also have to be ticked.
                compare = DateTime.Compare(pickedDateFrom.Date, pickedDateTo.Date);
                if (compare == 1) //始めが終わりより後
                {
                    SolidColorBrush errBrush = new SolidColorBrush(Colors.Red);
                    fwDateFromBorder.BorderBrush = errBrush;
                    fwDateToBorder.BorderBrush = errBrush;
                }

            }

        }
        #endregion

        // リストビューのツールチップが開いた時
        private void ListViewTextBlockToolTip_Opened(object sender, RoutedEventArgs e)
        {
            // The tooltip, header-click and viewer handlers below forward to the main window's
            // handlers of the same names with the same arguments.
            App.mw.ListViewTextBlockToolTip_Opened(sender, e);
        }

        // 組み込みビューワのヘッダ欄のツールチップが開いた時
        private void BuiltInViewerHeaderTextBoxToolTip_Opened(object sender, RoutedEventArgs e)
        {
            App.mw.BuiltInViewerHeaderTextBoxToolTip_Opened(sender, e);
        }


        // リストビューのカラムヘッダをクリックした時
        internal void listViewHeader_Click(object sender, RoutedEventArgs e)
        {

            App.mw.listViewHeader_Click(sender, e);

        }

        // 明細行のダブルクリックで開く
        private void fwlistView1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

            // Double-click follows the same choice as Enter in SetEnterKeyBinding: the default
            // program when useDefaultProgram is true, the viewer otherwise.
            if (fwlistView1.SelectedItems.Count != 1) { return; } // 複数選択した時は開かない

            if (App.mw.useDefaultProgram == true)
            {
                App.mw.OpenProgramProc(fwlistView1.Items[fwlistView1.SelectedIndex] as Mail);
            }
            else
            {
                App.mw.ShowBuiltInViewerWindowProc(fwlistView1, App.mw.fw);
            }
        }

        // 組み込みビューワウィンドウ内emlファイルを表示
        private void fwlistView1_SelectionChanged(object sender, SelectionChangedEventArgs evt)
        {

            // With the viewer off, a change of selection does nothing; ShowBuiltInViewerProc calls
            // this again when the viewer is turned on.
            if (!mShowBuiltInViewer.IsChecked) { return; } // 組込みビューワ表示いいえ

            // When there is no single selected Mail, the viewer is emptied by passing null, and
            // viewerMessage is reset through the out argument.
            if (!(sender is ListView) ||
                (sender as ListView).Items.Count == 0 ||
                (sender as ListView).SelectedIndex == -1 ||
                !((sender as ListView).SelectedItem is Mail))
            {
                // メッセージ欄を空にし
                App.mw.fillBuiltInViewerElements(App.mw.fw, null, out viewerMessage);

                // 処理を終えます
                return;
            }

            // 新しいメールを
            viewerEml = (sender as ListView).SelectedItem as Mail;

            // ビューワに表示する
            App.mw.fillBuiltInViewerElements(App.mw.fw, viewerEml, out viewerMessage);

        }

        // ビューワのラジオボタン変更時
        private void viewerRB_Click(object sender, RoutedEventArgs e)
        {

            // The viewer's radio buttons are handled by the main window for this window.
            App.mw.viewerRBProc(GetWindow(this));

        }

        // 添付ファイルのテキストのクリック
        internal void l_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {

            // 名前を取得します
            string fileName = (e.Source as Run).Text;
            // The clicked element is expected to be a Run, and its text is used as the attachment
            // name for the current viewerEml and viewerMessage.
            App.mw.attachFileOpenProc(viewerEml, viewerMessage, fileName);

        }

        // 添付ファイルでコンテクストメニューが開いた時
        internal void l_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {

            // The name is stored when the context menu opens, so the open and save menu items
            // clicked afterwards act on that attachment.
            attachFileName  = App.mw.l_ContextMenuOpeningGetAttachFileName(sender, e);

        }

        // ビューワの添付ファイル名を開くをクリックした時
        private void attachFileOpen_Click(object sender, RoutedEventArgs e)
        {

            App.mw.attachFileOpenProc(viewerEml, viewerMessage, attachFileName);

        }

        // ビューワの添付ファイル名を保存をクリックした時
        private void attachFileSave_Click(object sender, RoutedEventArgs e)
        {

            App.mw.attachFileSaveProc(viewerEml, viewerMessage, attachFileName);

        }

        // ビューワの添付ファイル名を全て保存をクリックした時
        private void attachFileSaveAll_Click(object sender, RoutedEventArgs e)
        {

            // Save-all passes the whole text of the attachment box rather than one stored name.
            App.mw.attachFileSaveAllProc(viewerEml, viewerMessage, viewerAttachTB.Text);

        }

        #endregion

        #endregion

        #endregion

    }
}
