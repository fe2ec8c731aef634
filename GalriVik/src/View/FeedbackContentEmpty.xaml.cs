/*
 * Shows a window that closes itself: the constructor starts a worker thread that sleeps 1400 ms,
 * then closes the window through its dispatcher; its mouse-button handler closes it sooner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalriVik.View
{
	/// <summary>
	/// Interaction logic for FeedbackContentEmpty.xaml
	/// </summary>
	public partial class FeedbackContentEmpty : Window
	{
        public FeedbackContentEmpty()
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
            System.Threading.Thread.Sleep(1400);
            // Invoke blocks the worker until the UI thread has run Close.
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        }
	}
}
