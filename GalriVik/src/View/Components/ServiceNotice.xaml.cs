/*
 * A yes/no notice that offers to set up a Windows service and, depending on that service's state,
 * either starts an installer or hands control back to the engine. Each construction stores the
 * instance in the static Current so other code can reach the latest notice. The close image and
 * the no button only close the window. The yes path closes the window first, then queues its
 * follow-up work through Dispatcher.BeginInvoke so that work runs after the click handler has
 * returned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using ZapyaUtilities;
using ZapyaEngine;

namespace GalriVik.View.Components
{
    /// <summary>
    /// ServiceNotice.xaml 的交互逻辑
    /// </summary>
    public partial class ServiceNotice : Window
    {
        /// <summary>
        /// Assigned by the constructor, so it holds the most recently created notice.
        /// </summary>
        public static ServiceNotice Current = null;
        public ServiceNotice()
        {
            this.InitializeComponent();
            Current = this;
        }

        /// <summary>
        /// Swaps in the focused close bitmap on hover; a failed image load is ignored and the old
        /// image remains.
        /// </summary>
        private void OnCloseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                this.close_img.Source = new BitmapImage(new Uri("../../Resource/zapya_common_title_close_focused.png", UriKind.RelativeOrAbsolute));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 鼠标离开关闭按钮事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnCloseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                this.close_img.Source = new BitmapImage(new Uri("../../Resource/zapya_common_title_close.png", UriKind.RelativeOrAbsolute));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 点击关闭按钮的事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnCloseClick(object sender, MouseButtonEventArgs e)
        {
            this.OnNo();
        }

        /// <summary>
        /// 点击【是】按钮的事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            this.OnYes();
        }

        /// <summary>
        /// 点击【否】按钮的事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            this.OnNo();
        }

        /// <summary>
        /// 左键单击的处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnDragClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 选择【是】时执行的函数
        /// </summary>
        private void OnYes()
        {
            try
            {
                // The window closes before any check, so it is gone even if a later step throws.
                this.Close();
                // 安装服务
                if (!Utilities.IsServiceRunning("ZapyaService") && !Utilities.IsWindowsXp)
                {
                    // Reached only when the service is not running and the OS is not XP. The
                    // folder is derived by stripping quote characters and cutting at the last
                    // backslash, e.g. C:\App\x.exe gives C:\App.
                    string strPath = Process.GetCurrentProcess().MainModule.FileName;
                    strPath = strPath.Replace("\"", "");
                    int nindex = strPath.LastIndexOf("\\");
                    string strApp = strPath.Substring(0, nindex);//需要文件和文件夹区分
                    try
                    {
                        // The installer is expected beside the executable. Process.Start does not
                        // wait for it, so the dialog below can open while setup is still running;
                        // a launch failure is logged by message only.
                        Process.Start(strApp + "\\ZsSetup.exe");
                    }
                    catch (System.Exception ex)
                    {
                        loggers.loger.Instance.Error(ex.Message);
                    }

                    // Queued on the dispatcher so the modal dialog opens after this handler
                    // returns; it is owned by the main window, and needRepair is set to false
                    // before ShowDialog.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SrvNotStartedDialog srvNotStartedDlg = new SrvNotStartedDialog();
                        srvNotStartedDlg.Owner = Application.Current.MainWindow;
                        srvNotStartedDlg.needRepair = false;
                        srvNotStartedDlg.ShowDialog();
                    }));
                }
                else
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Taken when the service is already running or the OS is XP: the engine is
                        // moved to WlanReady with cause DriverStartHotspotFailed and a null
                        // argument, also queued on the dispatcher.
                        Engine.Instance.Transition(StateID.WlanReady, StateTransitionCause.DriverStartHotspotFailed, null);
                    }));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 选择【否】时执行的函数
        /// </summary>
        private void OnNo()
        {
            try
            {
                // Unlike AlertDialog's refusal path, choosing no here only closes the window and
                // notifies nothing else.
                this.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
