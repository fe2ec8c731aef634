/*
 * Collects a PIN to bind the device identified by args.id through BackupManager's certifyCenter.
 * OK, Enter and Retry pass a non-empty PIN to BindFrom, and the close and cancel paths call
 * CancelBind before closing. Four grids (normal, failed, success, authing) act as view states, and
 * InitUI starts in the normal one. The caller must set args before the user can click or type,
 * because each bind and cancel path dereferences it. After the window closes, the pin field holds
 * the last text that was submitted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ZapyaUtilities.CamelLib;

namespace GalriVik.View
{
    /// <summary>
    /// InputPinView.xaml 的交互逻辑
    /// </summary>
    public partial class InputPinView : Window
    {
        public ZapyaAuth.AuthEventArgs args;
        DoubleAnimation story = new DoubleAnimation();
        Storyboard storyboard = new Storyboard();
        DoubleAnimation Imagestory = new DoubleAnimation();
        Storyboard Imagestoryboard = new Storyboard();
        /// <summary>
        /// Public so the caller can read the submitted PIN after the window closes.
        /// </summary>
        public string pin = "";

        public InputPinView()
        {
            InitializeComponent();
            InitUI();
        }
        /// <summary>
        /// Resets the cover to the gray prompt, then hides it and focuses the real text box.
        /// onPinTextCoverMouseDown repeats the same steps.
        /// </summary>
        void PinFocus()
        {
            bd_cover.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            PinTextCover.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            PinTextCover.Text = Application.Current.TryFindResource("InputPinTitle") as string;
            PinTextCover.Visibility = Visibility.Hidden;
            PinText.Visibility = Visibility.Visible;
            PinText.Focus();
        }
        public void InitUI()
        {
            this.grd_autobackup_normal.Visibility = System.Windows.Visibility.Visible;
            this.grd_auth_failed.Visibility = System.Windows.Visibility.Hidden;
            this.grd_auth_success.Visibility = System.Windows.Visibility.Hidden;
            this.grd_authing.Visibility = System.Windows.Visibility.Hidden;
           
            img_qst.Source = new BitmapImage(new System.Uri(@"..\Resource\zapya_common_title_help.png", UriKind.RelativeOrAbsolute));
          
           
          
           this.img_doing_auth.Source = new BitmapImage(new System.Uri(@"..\Resource\zapya_auth_doing.png", UriKind.RelativeOrAbsolute));
            // Runs last, so the window opens with the PIN box already focused.
            PinFocus();
        }

        void onDragMoveWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left mouse button is held down.
            this.DragMove();
        }

        void onCloseWindow(object sender, MouseButtonEventArgs e)
        {
            // Closing from the title bar cancels the pending bind, just as the Cancel button does.
            BackupManager.Instance.certifyCenter.CancelBind(args.id);
            this.Close();
        }

        void onPinInput(object sender, TextChangedEventArgs e)
        {
        }

        void onPinTextCoverMouseDown(object sender, MouseButtonEventArgs e)
        {
            bd_cover.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            PinTextCover.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            PinTextCover.Text = Application.Current.TryFindResource("InputPinTitle") as string;
            PinTextCover.Visibility = Visibility.Hidden;
            PinText.Visibility = Visibility.Visible;
            PinText.Focus();
        }

        /// <summary>
        /// Clicking the cover hides the cover border as well, unlike PinFocus, so the text box is
        /// left unframed after this path.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (PinTextCover.Visibility == Visibility.Visible)
            {
                PinTextCover.Visibility = Visibility.Hidden;
                this.bd_cover.Visibility = Visibility.Hidden;
                PinText.Visibility = Visibility.Visible;
                PinText.Focus();
            }
        }

        private void bd_help_MouseEnter(object sender, MouseEventArgs e)
        {
            // The help icon swaps between normal, focused and pressed images as the pointer
            // enters, presses and leaves.
            this.img_qst.Source = new BitmapImage(new System.Uri(@"..\Resource\zapya_common_title_help_focused.png", UriKind.RelativeOrAbsolute));
        }

        private void bd_help_MouseLeave(object sender, MouseEventArgs e)
        {
            this.img_qst.Source = new BitmapImage(new System.Uri(@"..\Resource\zapya_common_title_help.png", UriKind.RelativeOrAbsolute));
        }

        private void bd_help_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.img_qst.Source = new BitmapImage(new System.Uri(@"..\Resource\zapya_common_title_help_pressed.png", UriKind.RelativeOrAbsolute));
        }

        private void bd_help_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button returns the icon to the focused image, because the pointer is
            // still over it.
            this.img_qst.Source = new BitmapImage(new System.Uri(@"..\Resource\zapya_common_title_help_focused.png", UriKind.RelativeOrAbsolute));
        }

        void NormalFailedChange()
        {
            // Colors the border and prompt pink-red and shows the "pinerr" text. It does not make
            // the cover visible, so the caller must do that.
            bd_cover.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 64, 129));
            PinTextCover.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 64, 129));
            PinTextCover.Text = Application.Current.TryFindResource("pinerr") as string;
        }
        void onOkbtnClick(object sender, RoutedEventArgs e)
        {
            pin = PinText.Text;
            // An empty PIN is ignored and the window stays open.
            if (pin.Length ==0)
            {
                return;
            }
            BackupManager.Instance.certifyCenter.BindFrom(args.id, pin);
            this.Close();
        }

        void onCancelbtnClick(object sender, RoutedEventArgs e)
        {

            BackupManager.Instance.certifyCenter.CancelBind(args.id);
            this.Close();
        }

        private void btn_cancle_authing_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling while authorization is in progress also withdraws the bind request.
            BackupManager.Instance.certifyCenter.CancelBind(args.id);
            this.Close();
        }

        private void btn_sure_auth_success_Click(object sender, RoutedEventArgs e)
        {
            // Success needs no cancel call; it only closes the window.
            this.Close();
        }

        /// <summary>
        /// Unlike OK, Retry keeps the window open and switches to the authing grid so the result
        /// can be shown later.
        /// </summary>
        private void btn_retry_auth_Click(object sender, RoutedEventArgs e)
        {
            pin = PinText.Text;
            if (pin.Length == 0)
            {
                return;
            }
            BackupManager.Instance.certifyCenter.BindFrom(args.id, pin);
            this.grd_autobackup_normal.Visibility = System.Windows.Visibility.Hidden;
            this.grd_auth_failed.Visibility = System.Windows.Visibility.Hidden;
            this.grd_auth_success.Visibility = System.Windows.Visibility.Hidden;
            this.grd_authing.Visibility = System.Windows.Visibility.Visible;
        }
        public void CenterWindowToScreen() { 

        }

        private void PinText_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter behaves the same as the OK button, including the empty-PIN check and closing
            // the window.
            if (e.Key == Key.Enter)
            {
                pin = PinText.Text;
                if (pin.Length == 0)
                {
                    return;
                }
                BackupManager.Instance.certifyCenter.BindFrom(args.id, pin);
                this.Close();
            }
        }
        
    }
}
