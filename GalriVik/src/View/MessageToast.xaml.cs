/*
 * Shows a short-lived, non-modal toast owned by the main window. ShowString does all window work
 * on the application dispatcher: it closes the previous toast if that toast is active, shows a new
 * one, records it in lastToast, and starts a one-shot 2.5-second timer. ToastDisappear closes the
 * toast when the timer fires.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ZapyaUtilities;
using System.Timers;
namespace GalriVik.View
{
    /// <summary>
    /// MessageToast.xaml 的交互逻辑
    /// </summary>
    public partial class MessageToast : Window
    {
        private static MessageToast lastToast = null;

        public MessageToast(string text)
        {
            InitializeComponent();
            MessageText.Text = text;
        }

        /**
         * @param text 对话框中显示的文本
         **/
        public static void ShowString(string text)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only an active previous toast is closed early. An inactive one stays until its
                // own timer fires.
                if (lastToast != null && lastToast.IsActive)
                    lastToast.Close();

                MessageToast t = new MessageToast(text);
                t.Owner = Application.Current.MainWindow;
                t.Show();
                lastToast = t;

                // Elapsed fires on a thread-pool thread after 2500 ms, so ToastDisappear sends the
                // close back to the toast's dispatcher.
                Timer timer = new Timer(2500);
                timer.Elapsed += new ElapsedEventHandler(t.ToastDisappear);
                timer.AutoReset = false;
                timer.Enabled = true;
                timer.Start();
              
            }));
        }

        public static void ShowResource(string key)
        {
            string s = Application.Current.TryFindResource(key) as string;
            if (null == s)
            {
                // A missing resource key produces visible "not found: key" text rather than an
                // empty toast.
                s = "not found: " + key;
            }
            ShowString(s);
        }

        public void ToastDisappear(object source, ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action( () => { this.Close(); }) );
        }
    }
}
