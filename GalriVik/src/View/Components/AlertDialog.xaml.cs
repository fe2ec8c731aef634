/*
 * A yes/no confirmation window that reports the user's choice to MainFrame.Current and then closes
 * itself. The yes button leads to OnYes, while the no button and the close image both lead to
 * OnNo, so dismissing the window counts as a refusal. Hover handlers swap the close image between
 * its focused and normal bitmaps, and a left-press handler lets the user drag the window around.
 * Every handler that can fail swallows its exception, so no error from this dialog reaches the
 * caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZapyaUtilities;

namespace GalriVik.View.Components
{
    /// <summary>
    /// 选择弹框，点击是，否执行相关函数
    /// </summary>
    public partial class AlertDialog : Window
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public AlertDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 鼠标进入关闭按钮事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnCloseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // A new BitmapImage is built on each hover; if the load throws, Source is not
                // reassigned and the previous image stays visible.
                this.close_img.Source = new BitmapImage(new Uri("../../Resource/zapya_common_title_close_focused.png", UriKind.RelativeOrAbsolute));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 鼠标离开关闭按钮事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnCloseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                this.close_img.Source = new BitmapImage(new Uri("../../Resource/zapya_common_title_close.png", UriKind.RelativeOrAbsolute));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 点击关闭按钮的事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnCloseClick(object sender, MouseButtonEventArgs e)
        {
            // Closing through the title image is treated exactly like choosing no, so MainFrame
            // still receives its refusal callback.
            this.OnNo();
        }

        /// <summary>
        /// 点击【是】按钮的事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            this.OnYes();
        }

        /// <summary>
        /// 点击【否】按钮的事件处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            this.OnNo();
        }

        /// <summary>
        /// 左键单击的处理函数
        /// </summary>
        /// <param name="sender">传入参数</param>
        /// <param name="e">传入参数</param>
        private void OnDragClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left mouse button is down, so the catch turns a stray
                // call into a no-op instead of a crash.
                this.DragMove();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 选择【是】时执行的函数
        /// </summary>
        private void OnYes()
        {
            try
            {
                // MainFrame is notified before Close, so its handler runs while this dialog is
                // still open; if that handler throws, Close is skipped and the dialog stays up.
                MainFrame.Current.ForDialogYes();
                this.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 选择【否】时执行的函数
        /// </summary>
        private void OnNo()
        {
            try
            {
                // Same order as OnYes: the refusal callback runs first, and an exception in it
                // leaves the dialog open.
                MainFrame.Current.ForDialogNo();
                this.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
