/*
 * A modal error dialog showing a title, a message and a failure reason whose visibility the user
 * toggles by clicking a mark. The static Show builds it and opens it on the UI thread with the
 * main window as owner, and the OK button closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalriVik.View
{
    /// <summary>
    /// DmApFailedDialog.xaml 的交互逻辑
    /// </summary>
    public partial class DmApFailedDialog : Window
    {
        public DmApFailedDialog(string title, string text, string reason)
        {
            InitializeComponent();
            MessageTitle.Text = title;
            MessageText.Text = text;
            FailedReasonText.Text = reason;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public static void Show(string title, string text, string reason)
        {
            // BeginInvoke queues the work on the application dispatcher, so Show can be called
            // from any thread and returns without waiting for the dialog to close.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(delegate
            {
                DmApFailedDialog dlg = new DmApFailedDialog(title, text,reason);
                dlg.Owner = System.Windows.Application.Current.MainWindow;
                dlg.ShowDialog();
            }));
        }

        private void Mark_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any state other than Collapsed, including Hidden, goes to Collapsed on click.
            if (FailedReasonText.Visibility == Visibility.Collapsed)
            {
                FailedReasonText.Visibility = Visibility.Visible;
            }
            else
            {
                FailedReasonText.Visibility = Visibility.Collapsed;
            }
        }
    }
}
