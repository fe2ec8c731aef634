/*
 * A confirmation dialog that MainWindow shows when its close button is clicked. OK tells the
 * service on port 8879 to shut down, then closes the main window and ends the app. Cancel and the
 * title-bar close only close this dialog. The caller supplies the title text through setTitle, and
 * the title-bar image swaps on hover.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using loggers;

namespace ZapyaNetSharing
{
    /// <summary>
    /// Warn.xaml 的交互逻辑
    /// </summary>
    public partial class Warn : Window
    {
        public Warn()
        {
            InitializeComponent();
        }

        private void OnCloseEnter(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("resources/zapya_common_title_close_focused.png", UriKind.Relative));
        }

        private void OnCloseLeave(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("resources/zapya_common_title_close.png", UriKind.Relative));
        }

        private void OnCloseClick(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// The service is told when it can be; a failed send is only logged, and the window and
        /// the dialog close either way.
        /// </summary>
        private void OnBtnCloseClick(object sender, RoutedEventArgs e)
        {
            // 重启服务端，可以连续启动
            try
            {
                // Sent to port 8879, the peer's port, not 8878, where this app's own server
                // listens.
                TransCmd.TransCmdManager.Instance.SendCmdToRemote(8879, TransCmd.TransCmdType.TAC_Shuttdown, "close window");
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
            // Relies on MainWindow.Current, which MainWindow's constructor sets.
            MainWindow.Current.CloseWindow();
            this.Close();
        }

        private void OnBtCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            try
            {
                DragMove();
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }

        }

        public void setTitle(string title)
        {
            try
            {
                // A failure here is logged and not rethrown.
                tb_title.Text = title;
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }
    }
}
