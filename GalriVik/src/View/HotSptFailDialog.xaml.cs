/*
 * Modal message window with two text lines and an OK button. The static helpers turn application
 * resource keys into strings, falling back to a "not found" text. They then queue the window's
 * creation on the application dispatcher, with the main window as owner. Clicking OK closes the
 * window and then runs the optional close callback given to the second constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalriVik.View
{
   /// <summary>
    /// Interaction logic for HotSptFailDialog.xaml
   /// </summary>
    public partial class HotSptFailDialog : Window
    {
        public delegate void CloseDelegate();
        private CloseDelegate closeAction;
        public HotSptFailDialog(string text, string text2)
        {
            InitializeComponent();
            this.MessageText1.Text = text;
            this.MessageText2.Text = text2;
        }
        public HotSptFailDialog(string text, string text2, CloseDelegate c)
        {
            InitializeComponent();
            this.MessageText1.Text = text;
            this.MessageText2.Text = text2;
            this.closeAction = c;
        }

        public static void ShowRes(string res, string res2)
        {
            // The as-cast yields null both for a missing key and for a resource that is not a
            // string, so either case gets the fallback text.
            string t = Application.Current.TryFindResource(res) as string;
            if (t == null)
            {
                t = "not found: " + res;
            }
            string t2 = Application.Current.TryFindResource(res2) as string;
            if (t2 == null)
            {
                t2 = "not found: " + res2;
            }
            ShowString(t, t2);
        }

        public static void ShowString(string text, string text2)
        {
            // BeginInvoke lets this be called from any thread and returns before the dialog is
            // shown.
            Application.Current.Dispatcher.BeginInvoke(
                (Action) (()=>
                    new HotSptFailDialog(text, text2) {Owner = Application.Current.MainWindow}.ShowDialog()));
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            if (this.closeAction != null)
            {
                this.closeAction();
            }
        }
    }
}
