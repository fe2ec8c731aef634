/*
 * A borderless confirmation window: the continue button sets DialogResult to true, the cancel
 * button sets it to false, and the title-bar close image closes it without setting a result. A "no
 * reminder" checkbox image stores Yes or No in IniFile. Which setting it writes depends on the
 * title text, so setTitle should be given one of the two resource strings before the checkbox is
 * used.
 */
using loggers;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ZapyaUtilities;

namespace GalriVik.View.Components
{
    public partial class ICSWarn : Window
    {
        public ICSWarn()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException if the window was not opened with
        /// ShowDialog. The exception is logged and Close is skipped.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = false;
                Close();
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }

        /// <summary>
        /// Same guard as the cancel handler: if assigning DialogResult throws, the window stays
        /// open.
        /// </summary>
        private void OnContinueCloseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }

        private void OnCloseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("../../Resource/zapya_common_title_close_focused.png", UriKind.RelativeOrAbsolute));
        }

        private void OnCloseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("../../Resource/zapya_common_title_close.png", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false, the same result as
        /// cancel.
        /// </summary>
        private void OnCloseClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// DragMove throws when the left mouse button is not pressed, and that exception is
        /// ignored.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The checkbox state is read from the text of the image's source URI, and the target
        /// setting is chosen by comparing the title with the two resources. If the title matches
        /// neither, only the image changes.
        /// </summary>
        private void OnNoReminderClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.img_noremind.Source.ToString().Contains("zapya_common_checkbox_selected"))
            {
                this.img_noremind.Source = new BitmapImage(new Uri("../../Resource/zapya_common_checkbox_default.png", UriKind.RelativeOrAbsolute));
                if (this.tb_title.Text.Equals(Application.Current.TryFindResource("icswarn") as string))
                {
                    IniFile.Instance.SetNoRemindTurnoffHotspotWarn("No");
                    return;
                }
                if (this.tb_title.Text.Equals(Application.Current.TryFindResource("icswarn_close_zapya") as string))
                {
                    IniFile.Instance.SetNoRemindCloseWindowWarn("No");
                    return;
                }
            }
            else if (this.img_noremind.Source.ToString().Contains("zapya_common_checkbox_default"))
            {
                this.img_noremind.Source = new BitmapImage(new Uri("../../Resource/zapya_common_checkbox_selected.png", UriKind.RelativeOrAbsolute));
                if (this.tb_title.Text.Equals(Application.Current.TryFindResource("icswarn") as string))
                {
                    IniFile.Instance.SetNoRemindTurnoffHotspotWarn("Yes");
                    return;
                }
                if (this.tb_title.Text.Equals(Application.Current.TryFindResource("icswarn_close_zapya") as string))
                {
                    IniFile.Instance.SetNoRemindCloseWindowWarn("Yes");
                }
            }
        }

        /// <summary>
        /// Sets the title text, which also selects the setting OnNoReminderClick writes; any
        /// exception is logged.
        /// </summary>
        public void setTitle(string title)
        {
            try
            {
                this.tb_title.Text = title;
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }
    }
}
