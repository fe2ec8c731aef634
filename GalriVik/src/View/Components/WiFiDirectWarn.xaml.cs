using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace GalriVik.View.Components
{
    /// <summary>
    /// Interaction logic for WiFiDirectWarn.xaml
    /// </summary>
    public partial class WiFiDirectWarn : Window
    {
        public WiFiDirectWarn()
        {
            InitializeComponent();
        }

        private void OnCloseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // The relative URI matches the one in the XAML and resolves against the
                // application base. A failed load is swallowed, so the old image stays.
                close_img.Source = new BitmapImage(new System.Uri("../../Resource/zapya_common_title_close_focused.png", System.UriKind.RelativeOrAbsolute));
            }
            catch (System.Exception) { }
        }
        private void OnCloseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                close_img.Source = new BitmapImage(new System.Uri("../../Resource/zapya_common_title_close.png", System.UriKind.RelativeOrAbsolute));
            }
            catch (System.Exception) { }
        }
        /// <summary>
        /// The close button uses button-up rather than a Click event, so it counts as No.
        /// </summary>
        private void OnCloseClick(object sender, MouseButtonEventArgs e)
        {
            OnNo();
        }
        private void OnNo()
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog. The catch
            // keeps both answer paths from failing, but then the window stays open.
            try
            {
                DialogResult = false;
            }
            catch (System.Exception) { }
        }
        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            OnYes();
        }
        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            OnNo();
        }
        private void OnDragClick(object sender, MouseButtonEventArgs e)
        {
            // The close image sits inside this header; a press on it starts no drag, so its
            // release reaches OnCloseClick.
            if (close_img.IsMouseOver) return;
            try
            {
                // Starts a modal drag loop. It throws if the left button is already up, which the
                // catch absorbs.
                DragMove();
            }
            catch (System.Exception) { }
        }
        private void OnYes()
        {
            try
            {
                DialogResult = true;
            }
            catch (System.Exception) { }
        }
    }
}
