/*
 * Shows a modal message box with a title, a message, two text buttons and a close image, set up
 * through the nested Builder. The Builder holds the texts and optional callbacks. Show builds the
 * window, which copies the texts into its controls and adds the callbacks to private events. Each
 * button handler closes the window first and then raises its event, so a callback runs after the
 * dialog is gone. Show blocks in ShowDialog and returns the window once it has closed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace GalriVik.View.Components
{
    /// <summary>
    /// CommonMessageDialog.xaml 的交互逻辑
    /// </summary>
    public partial class CommonMessageDialog : Window
    {
        /// <summary>
        /// Parameterless callback type used by both the Builder fields and the private events.
        /// </summary>
        public delegate void OnBtnClick();

        private event OnBtnClick leftBtnClick;
        private event OnBtnClick rightBtnClick;
        private event OnBtnClick closeBtnClick;
        
        public CommonMessageDialog(Builder builder)
        {
            InitializeComponent();

            TitleText.Text = builder.titleText;
            MessageText.Text = builder.messageText;
            LeftButton.Content = builder.leftBtnText;
            RightButton.Content = builder.rightBtnText;

            // Each callback is optional; a null Builder field leaves its event empty, and the
            // ?.Invoke in the handler then does nothing.
            if (builder.closeClick != null)
            {
                closeBtnClick += builder.closeClick.Invoke;
            }

            if (builder.leftClick != null)
            {
                leftBtnClick += builder.leftClick.Invoke;
            }

            if (builder.rightClick != null)
            {
                rightBtnClick = builder.rightClick.Invoke;
            }
        }

        #region 事件绑定

        private void OnCloseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // Swaps the close icon for its hover image when the mouse enters; OnCloseLeave
                // puts the normal image back. Any failure to build the image is swallowed.
                close_img.Source = new BitmapImage(new Uri(@"../../Resource/zapya_common_title_close_focused.png", UriKind.RelativeOrAbsolute));
            }
            catch (Exception)
            {
            }
        }

        private void OnCloseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                close_img.Source = new BitmapImage(new Uri(@"../../Resource/zapya_common_title_close.png", UriKind.RelativeOrAbsolute));
            }
            catch (Exception)
            {
            }
        }

        private void OnCloseClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Close runs before the callback, so a callback that opens another dialog does not
                // stack on top of this one; an exception from either call is swallowed.
                Close();
                closeBtnClick?.Invoke();
            }
            catch
            {
            }
        }

        private void OnLeftClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
                leftBtnClick?.Invoke();
            }
            catch
            {
            }
        }

        private void OnRightClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
                rightBtnClick?.Invoke();
            }
            catch
            {
            }
        }

        private void OnDragClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Lets the user drag the window by pressing on it; DragMove throws if the left
                // button is not down, and the catch absorbs that.
                DragMove();
            }
            catch (Exception)
            {
            }
        }
        #endregion
        
        public class Builder
        {
            public Builder(string title, string msg, string leftText, string rightText)
            {
                titleText = title;
                messageText = msg;
                leftBtnText = leftText;
                rightBtnText = rightText;
            }

            public string messageText;
            public string titleText;
            public string leftBtnText;
            public string rightBtnText;

            public OnBtnClick closeClick;
            public OnBtnClick leftClick;
            public OnBtnClick rightClick;

            private CommonMessageDialog Build()
            {
                return new CommonMessageDialog(this);
            }

            /// <summary>
            /// Owner is set before ShowDialog so the dialog stays above the context window. Errors
            /// are only logged, and the dialog object is returned either way.
            /// </summary>
            public CommonMessageDialog Show(Window context)
            {
                CommonMessageDialog dialog = Build();
                try
                {
                    dialog.Owner = context;
                    dialog.ShowDialog();
                }
                catch (Exception e)
                {
                    loggers.loger.Instance.Debug("Show Common Dialog error." + e.Message);
                }
                return dialog;
            }
        }
    }
}
