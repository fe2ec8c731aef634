/*
 * Shows the chat history and keeps it up to date. The constructor draws the existing history and
 * subscribes to the manager's PropertyChanged. Each history change queues the newest item, and a
 * 10 ms timer drains the queue one item per tick on the UI thread. Outgoing messages are drawn at
 * once by SendUIOperation, which is called from the Send button and from WM_COPYDATA messages
 * arriving through the hook installed in Window_Loaded. Records in the list view can be opened
 * locally or downloaded to a chosen file, and the window closes itself when the history is
 * emptied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Win32;
using ZapyaUtilities;
using ZapyaEngine;
using System.IO;
using GalriVik.DataLayer;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using loggers;
using System.Collections;
using System.ComponentModel.Design;
using GalriVik.ToolLayer;
using System.Diagnostics;

namespace GalriVik.View
{
    /// <summary>
    /// ChatMessageDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ChatMessageDialog : Window
    {
        /// <summary>
        /// Filled by DataPropertyChanged and drained by tm_Elapsed, both inside Dispatcher
        /// callbacks, so only the UI thread touches it.
        /// </summary>
        private System.Collections.Generic.Queue<DmChatTransferItem> m_workqueue = new System.Collections.Generic.Queue<DmChatTransferItem>();

        /// <summary>
        /// Every close path here sets this to false; nothing in this class sets it to true.
        /// </summary>
        public bool IsDialogShow = false;
        private System.Timers.Timer tm;
        public ChatMessageDialog()
        {
            InitializeComponent();
            ChatSendTextBox.Focus();

            m_workqueue.Clear();

            //注册历史记录数据跳变事件
            DmChatTransferManager.Instance.PropertyChanged += DataPropertyChanged;

            //重绘记录
            if (DmChatTransferManager.Instance.ChatTransferHistoryList.Count > 0)
            {
                // Received bubbles get the whole item, while sent ones get only its Content text.
                foreach (DmChatTransferItem item in DmChatTransferManager.Instance.ChatTransferHistoryList)
                {
                    if (item.Direction == TransferDirection.DIRECTION_RECEIVE)
                    {
                        msg_recv rchatmsg = new msg_recv();
                        rchatmsg.InitData(item);
                        sp_chatting_history.Children.Add(rchatmsg);
                    }
                    else if (item.Direction == TransferDirection.DIRECTION_SEND)
                    {
                        msg_send schatmsg = new msg_send();
                        schatmsg.InitData(item.Content, null);
                        sp_chatting_history.Children.Add(schatmsg);
                    }
                    // Scrolls after every item so the view ends at the newest entry.
                    scv_chatting_container.ScrollToEnd();
                }
            }

            // Polls every 10 ms and draws at most one queued item per tick, so a burst of 5 items
            // takes about 50 ms to appear. Elapsed runs on a thread pool thread, hence the
            // Dispatcher hop. Window_Closed disposes it.
            tm = new System.Timers.Timer();
            tm.Interval = 10;
            tm.Elapsed += tm_Elapsed;
            tm.Start();

        }

        private void tm_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(delegate()
            {
                // Checked inside the callback because ticks keep arriving when the queue is empty.
                if (m_workqueue.Count > 0)
                {
                    DmChatTransferItem item = m_workqueue.Dequeue();
                    // Sent items are dequeued without being drawn, because SendUIOperation already
                    // drew them. Drawing them here would show them twice.
                    if (item.Direction == TransferDirection.DIRECTION_RECEIVE)
                    {
                        loger.Instance.Debug(string.Format("Add {0}",item.m_title));
                        msg_recv rchatmsg = new msg_recv();
                        rchatmsg.InitData(item);
                        sp_chatting_history.Children.Add(rchatmsg);
                    }
                    // Runs for sent items as well, though nothing new was added for them.
                    scv_chatting_container.ScrollToEnd();
                }
            }), DispatcherPriority.Input);
        }

        private void DataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names are ignored.
            if (e.PropertyName == "ChatTransferHistoryList")
            {
                this.Dispatcher.BeginInvoke(new Action(delegate () {
                    if (DmChatTransferManager.Instance.ChatTransferHistoryList.Count > 0)
                    {
                        // Takes the newest entry, on the assumption that the change appended one
                        // item.
                        DmChatTransferItem item = DmChatTransferManager.Instance.ChatTransferHistoryList[DmChatTransferManager.Instance.ChatTransferHistoryList.Count - 1];
                        //对话框如果已经打开了
                        m_workqueue.Enqueue(item);
                    }
                    else if (DmChatTransferManager.Instance.ChatTransferHistoryList.Count <= 0)
                    {
                        // An empty history, such as after clearing, closes the window;
                        // Window_Closed then drops the subscription and the timer.
                        IsDialogShow = false;
                        this.Close();
                    }
                }), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCloseWindow(object sender, MouseButtonEventArgs e)
        {
            // Unsubscribes first so the manager stops notifying this window; Window_Closed repeats
            // this step for the other close paths.
            DmChatTransferManager.Instance.PropertyChanged -= DataPropertyChanged;
            IsDialogShow = false;
            this.Close();
            
        }

        //窗口拖拽
        private void OnDragMoveWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left mouse button is down, so this handler belongs on
            // a left-button press.
            this.DragMove();
        }

        /// <summary>
        /// Always returns the same path, creating the folder if needed; for save path C:\Data it
        /// gives C:\Data\clipboard\zapya-clipboard-temp.png. Windows paths ignore case, so this is
        /// the folder ClipbordTool writes to.
        /// </summary>
        private string SetTempFileName()
        {
            string fileName = "zapya-clipboard-temp.png";
            string filepath;
            if (Engine.Instance.FileSavePath.EndsWith("\\"))
            {
                filepath = Engine.Instance.FileSavePath + "clipboard\\";
            }
            else
            {
                filepath = Engine.Instance.FileSavePath + "\\clipboard\\";
            }
            if (!Directory.Exists(filepath))
            {
                Directory.CreateDirectory(filepath);
            }
            filepath = filepath + fileName;
            return filepath;
        }

        //发送消息
        private void ChatSend_Click(object sender, RoutedEventArgs e)
        {
            // Empty input sends nothing.
            if (ChatSendTextBox.Text == null || ChatSendTextBox.Text == "")
            {
                return;
            }
            // The three calls below all read ChatSendTextBox.Text, so the box is cleared only
            // after them. AddHistory also makes the item reach the queue, where tm_Elapsed skips
            // it.
            Engine.Instance.Execute(new UICmdSendChatMsg(ChatSendTextBox.Text, DmChatTransferItem.TypeText, 0));
            DmChatTransferManager.Instance.AddHistory(ChatSendTextBox.Text, TransferDirection.DIRECTION_SEND);
            SendUIOperation(ChatSendTextBox.Text);
            ChatSendTextBox.Text = null;
        }



        /// <summary>
        /// 重新定义了发送聊天数据的操作，主动手动发送聊天数据
        /// </summary>
        public void SendUIOperation(string senddata)
        {
            // Must run on the UI thread because it adds to the visual tree; the Send button and
            // MainWindowProc both call it there.
            msg_send schatmsg = new msg_send();
            schatmsg.InitData(senddata, null);
            sp_chatting_history.Children.Add(schatmsg);
            scv_chatting_container.ScrollToEnd();
        }


        /// <summary>
        /// 打开安装包
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenLink(object sender, RoutedEventArgs e)
        {
            // Expects the hyperlink inside a template whose ContentPresenter holds a
            // DmChatTransferItem, and reads the link target from that item's Content.
            Hyperlink link = e.OriginalSource as Hyperlink;
            
            ContentPresenter parent = link.TemplatedParent as ContentPresenter;
            
            DmChatTransferItem targetFileInfo = parent.Content as DmChatTransferItem;

            try
            {
                Uri linkUri;
                // Only absolute http or https addresses open in the default handler; anything
                // else, and any error from starting it, is ignored.
                if (Uri.TryCreate(targetFileInfo.Content, UriKind.Absolute, out linkUri)
                    && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                {
                    System.Diagnostics.Process.Start(linkUri.AbsoluteUri);
                }
            }
            catch
            {

            }
        }

        
        private void HintTextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void ChatSendTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
                // The hint is hidden on first focus, and nothing here shows it again.
                HintTextBlock.Visibility = Visibility.Collapsed;
        }

        private void ChatSendTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 记录双击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenRecord(object sender, RoutedEventArgs e)
        {
            DmChatTransferItem info;
            // The same list view object serves as the lock in SaveRecord and DoubleClick.
            lock (Records_ListView)
            {
                info = Records_ListView.SelectedItem as DmChatTransferItem;
                Open(info);
            }
        }

        private void Open(DmChatTransferItem item)
        {
            string filepath = "";
            // Only file records open. For items that are not sent, filepath stays empty, so
            // File.Exists is false and nothing opens.
            if (item != null && item.Type == DmChatTransferItem.TypeFile)
            {
                if (item.Direction == TransferDirection.DIRECTION_SEND)
                {
                    filepath = item.FilePath;
                }

                try
                {
                    if (System.IO.File.Exists(filepath))
                    {
                        // Starting a file path opens it with the program Windows associates with
                        // its extension.
                        ProcessStartInfo psi = new ProcessStartInfo(filepath);
                        Process p = Process.Start(psi);
                    }
                }
                catch
                {
                    // Any failure to start the program shows this message instead of propagating.
                    MessageBox.Show("文件打开失败");
                }
            }
        }

        /// <summary>
        /// 聊天记录右击复制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CopyRecord(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 聊天记录另存为
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveRecord(object sender, RoutedEventArgs e)
        {
            lock (Records_ListView)
            {
                DmChatTransferItem item = Records_ListView.SelectedItem as DmChatTransferItem;
                // Only file records can be saved; other selections do nothing.
                if (item != null && item.Type == DmChatTransferItem.TypeFile)
                {
                    SaveFileDialog dlg = new SaveFileDialog();
                    dlg.AddExtension = true;
                    // A name typed without an extension gets .png.
                    dlg.DefaultExt = ".png";
                    if (dlg.ShowDialog() == true)
                    {
                        // The download runs on a thread pool thread so the dialog stays
                        // responsive, and the failure message is passed back through the
                        // Dispatcher.
                        System.Threading.WaitCallback workitem = delegate(object obj)
                        {
                            string fileName = dlg.FileName;
                            // The record's FilePath is used as the URL to download.
                            if (!SaveFileFromUrl(fileName, item.FilePath))
                            {
                                this.Dispatcher.BeginInvoke(new Action(delegate () { MessageBox.Show("文件保存失败"); }));
                            }
                        };
                        System.Threading.ThreadPool.QueueUserWorkItem(workitem);
                    }
                }
            }
        }

        /// <summary>
        /// Streams the URL's response to fileName in 10 KB chunks, overwriting any existing file.
        /// When Read returns 0, a zero-length write ends the loop. Errors are logged and give false.
        /// </summary>
        private bool SaveFileFromUrl(string fileName , string url)
        {
            try
            {
                // A relative or malformed FilePath makes the Uri constructor throw, which lands in
                // the catch and returns false.
                System.Uri uri = new Uri(url);

                DmHttpClient.LeaveDotsAndSlashesEscaped(uri);
                loger.Instance.Debug("save image from:" + uri);
                System.Net.HttpWebRequest hwr = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(uri);
                // The using blocks close the response, the stream and the file even when a read or
                // write throws.
                using (System.Net.HttpWebResponse res = (System.Net.HttpWebResponse)hwr.GetResponse())
                using (Stream st = res.GetResponseStream())
                using (FileStream fs = new FileStream(fileName, System.IO.FileMode.Create))
                {
                    byte[] by = new byte[1024 * 10];
                    int resultint;
                    do
                    {
                        resultint = st.Read(by, 0, by.Length);
                        fs.Write(by, 0, resultint);
                    } while (resultint > 0);
                    fs.Close();
                    st.Close();
                }
            }
            catch (Exception e)
            {
                loger.Instance.Error(e.Message + e.StackTrace);
                return false;
            }
            return true;
        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Covers closes that bypass OnCloseWindow, such as the system close command.
            IsDialogShow = false;
        }

        private void DoubleClick(object sender, MouseButtonEventArgs e)
        {
            DmChatTransferItem item;
            lock (Records_ListView)
            {
                // Single clicks pass without opening anything.
                if (e.ClickCount == 2)
                {
                    item = Records_ListView.SelectedItem as DmChatTransferItem;
                    Open(item);
                }
            }
        }

        private void ChooseTypeButton_Click(object sender, RoutedEventArgs e)
        {
        }



        /// <summary>
        /// Handles WM_COPYDATA whose data starts with a four-character prefix, such as the NEW_
        /// notices from ClipbordTool: NEW_hello becomes hello after Substring(4) and is drawn as a
        /// sent bubble. handled is never set, so every message still reaches normal processing.
        /// </summary>
        public IntPtr MainWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == ProcessMessageHelper.WM_COPYDATA)
            {
                ProcessMessageHelper.CopyDataStruct cds = (ProcessMessageHelper.CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(ProcessMessageHelper.CopyDataStruct));
                string strData = cds.lpData.Substring(4);
                SendUIOperation(strData);
            }
            return hwnd;
        }

        /// <summary>
        /// Kept so Window_Closed can remove the hook.
        /// </summary>
        HwndSource hWndSource;
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper wih = new WindowInteropHelper(this);
            // The native handle exists by the Loaded event, so the hook is added here and not in
            // the constructor.
            hWndSource = HwndSource.FromHwnd(wih.Handle);
            hWndSource.AddHook(MainWindowProc);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // A close by an emptied history or by the system skips OnCloseWindow, so the
            // manager's handler and the timer are released here too.
            DmChatTransferManager.Instance.PropertyChanged -= DataPropertyChanged;
            tm.Dispose();
            // Null when the window closes before Loaded has run.
            if (null != hWndSource)
            {
                hWndSource.RemoveHook(MainWindowProc);
            }
        }

    }
}
