using System;
using System.Windows;
using GalriVik.DataLayer;
using ZapyaEngine;

namespace GalriVik.View
{
    /// <summary>
    /// The hotspot's QR code full screen, built by the same AllStartedView the main window shows,
    /// with the shared files beside it. The title "QRFullScreen" is how QrShareFilesTool finds it.
    /// </summary>
    public partial class QRFullScreen : Window
    {
        private bool showFiles = false;
        private bool closeHotSpot = false;

        public QRFullScreen()
        {
            InitializeComponent();
            QrView.AllStarted(360, 360);
        }

        public void SetTitle(string title)
        {
            TitleText.Text = title;
        }

        /// <summary>
        /// Lists the shared files; closing the window then ends the sharing.
        /// </summary>
        public void IsNeedShowFile(bool show)
        {
            showFiles = show;
            if (show)
            {
                lock (GlobalDataBank.m_obj_filenames)
                {
                    FileList.ItemsSource = GlobalDataBank.Instance.m_filenames.ToArray();
                }
                FileList.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Closing the window then stops the hotspot as well.
        /// </summary>
        public void SetCloseHotSpot()
        {
            closeHotSpot = true;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (showFiles)
            {
                GlobalDataBank.Instance.ResetSharing();
            }
            if (closeHotSpot)
            {
                Engine.Instance.Execute(new UICmdStateTransition(StateID.HotSpotStoping, StateTransitionCause.UserStopHotSpot));
            }
        }
    }
}
