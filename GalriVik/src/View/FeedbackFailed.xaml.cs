/*
 * Displays a failure window that dismisses itself about 1.4 seconds after construction, or earlier
 * when its mouse-button handler runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace GalriVik.View
{
    /// <summary>
    /// Interaction logic for FeedbackFailed.xaml
    /// </summary>
    public partial class FeedbackFailed : Window
    {
        public FeedbackFailed()
        {
            this.InitializeComponent();

            // The wait runs on a separate thread, so the UI thread stays free to draw the window
            // and handle clicks in the meantime.
            System.Threading.Thread sleepCloseThread = new System.Threading.Thread(SleepCloseProc);
            sleepCloseThread.Start();
        }

        private void OnCloseWindow(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void SleepCloseProc()
        {
            System.Threading.Thread.Sleep(1400);
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        }
    }
}
