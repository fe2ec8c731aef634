/*
 * Asks the user to accept a join (or, with join false, a WLAN invite) from the named user. The
 * result is left in Flag: 1 for OK, and 0 for Cancel or when the one-shot 30-second timer closes
 * the dialog on its own. The caller reads Flag after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalriVik.View
{
    public partial class JoinGroupDialog : Window
    {
        public string userName;
        public int Flag = 0;
        System.Timers.Timer timer = null;

        public JoinGroupDialog(string name, bool join = true)
        {
            InitializeComponent();
            userName = name;
            UserName.Text = "“"+name+"”";
            if (!join)
            {            
                string messagePrompt = Application.Current.TryFindResource("WlanInvitePrompt") as string;
                MessagePrompt.Text = messagePrompt;
            }
            // A one-shot timer that fires once after 30000 ms if the dialog is still open.
            timer = new System.Timers.Timer();
            timer.Interval = 30000;
            timer.Enabled = true;
            timer.AutoReset = false;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            timer.Start();
        }

       
        /// <summary>
        /// Closing the timer here keeps a later Elapsed from running against a window that is
        /// already closed.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (timer != null)
                timer.Close();
           
        }


        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Flag = 1;
            this.Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Flag = 0;
            this.Close();
        }

        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so the close is sent to the window's
            // dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() => { this.Flag = 0; this.Close(); }));
        }
    }
}
