/*
 * Displays a success window that dismisses itself about 1.4 seconds after construction, or earlier
 * on a mouse click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace GalriVik.View
{
    /// <summary>
    /// Interaction logic for FeedbackSuccess.xaml
    /// </summary>
    public partial class FeedbackSuccess : Window
    {
        public FeedbackSuccess()
        {
            this.InitializeComponent();

            System.Threading.Thread sleepCloseThread = new System.Threading.Thread(SleepCloseProc);
            sleepCloseThread.Start();
        }

        private void OnCloseWindow(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void SleepCloseProc()
        {
            // After sleeping, the worker cannot touch the window itself, so it hands Close to the
            // dispatcher that owns the window.
            System.Threading.Thread.Sleep(1400);
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        }
    }
}
