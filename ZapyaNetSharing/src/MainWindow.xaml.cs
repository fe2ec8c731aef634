using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using loggers;
using TransCmd;

namespace ZapyaNetSharing
{
    /// <summary>
    /// The app's one window. Its title stays "ZapyaNetSharing": a second copy of the app finds the
    /// running one by it (App.HandleRunningInstance).
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>The open main window, for Warn's OK.</summary>
        public static MainWindow Current;

        public MainWindow()
        {
            InitializeComponent();
            Current = this;
            Topmost = App.topmostflag;
            // App started the command server on 8878 before this window was made.
            if (TransCmdManager.Instance != null)
            {
                TransCmdManager.Instance.CmdReceived += OnCmdReceived;
            }
        }

        /// <summary>Closes the window and ends the app.</summary>
        public void CloseWindow()
        {
            if (TransCmdManager.Instance != null)
            {
                TransCmdManager.Instance.CmdReceived -= OnCmdReceived;
            }
            Close();
            // Other windows (an open Warn) would keep the app alive; Shutdown closes them too.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Runs on the command server's thread. The engine sends NOTIFY "close window" when it
        /// stops its hotspot, and then there is nothing left to share.
        /// </summary>
        private void OnCmdReceived(TransCmdType type, string data)
        {
            if (type == TransCmdType.CMD_TYPE_NOTIFY && data == "close window")
            {
                loger.Instance.Info("close window: the hotspot stopped");
                Dispatcher.BeginInvoke(new Action(CloseWindow));
            }
        }

        private void OnCloseEnter(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("resources/zapya_common_title_close_focused.png", UriKind.Relative));
        }

        private void OnCloseLeave(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("resources/zapya_common_title_close.png", UriKind.Relative));
        }

        /// <summary>Asks first: Warn's OK calls CloseWindow, its Cancel leaves the window open.</summary>
        private void OnCloseClick(object sender, MouseButtonEventArgs e)
        {
            Warn warn = new Warn();
            warn.Owner = this;
            warn.Topmost = Topmost;
            warn.setTitle(TryFindResource("ns_close_warn") as string);
            warn.ShowDialog();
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
    }
}
