/*
 * Shows a two-line modal message owned by the main window. ShowRes looks up both lines as resource
 * keys and passes them to ShowString, which queues the ShowDialog call on the application
 * dispatcher and returns the dialog at once. The public constructor can also take an action that
 * runs after OK closes the dialog.
 */
using System;
using System.Windows;

namespace GalriVik.View
{
    /// <summary>
    /// MessageDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MessageDialog : Window
    {
        public bool isDialogShow = false;
        public delegate void CloseDelegate();
        private CloseDelegate closeAction;

        /// <summary>
        /// Used by ShowString, so dialogs made that way have no close action.
        /// </summary>
        private MessageDialog(string text, string text2)
        {
            InitializeComponent();
            MessageText1.Text = text;
            MessageText2.Text = text2;
        }

        public MessageDialog(string text, string text2, CloseDelegate c)
        {
            InitializeComponent();
            MessageText1.Text = text;
            MessageText2.Text = text2;
            this.closeAction = c;
        }


        /**
         * 读取resources中的string，遇到不存在的会显示相应的错误信息
         **/
        public static MessageDialog ShowRes(string res, string res2)
        {
            string mt = Application.Current.TryFindResource(res) as string;
            // TryFindResource returns null for a missing key, so a visible "not found: key" text
            // is shown instead.
            if (null == mt)
            {
                mt = "not found: " + res;
            }

            string mt2 = Application.Current.TryFindResource(res2) as string;
            if (null == mt2)
            {
                mt2 = "not found: " + res2;
            }

            return ShowString(mt, mt2);
        }

        /**
         * @param text 对话框中显示的文本
         **/
        public static MessageDialog ShowString(string text, string text2)
        {
            MessageDialog dialog = new MessageDialog(text, text2);
            // BeginInvoke means ShowString returns before the dialog appears. isDialogShow becomes
            // true just before ShowDialog blocks inside the dispatcher callback.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { dialog.Owner = Application.Current.MainWindow; dialog.isDialogShow = true; dialog.ShowDialog(); }));
            return dialog;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            isDialogShow = false;
            this.Close();
            if (this.closeAction != null)
            {
                // Runs only after the window has closed.
                this.closeAction();
            }
        }
	}
}
