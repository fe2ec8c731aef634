/*
 * Code-behind for a help window that the user moves by dragging with the mouse, closes with a
 * mouse press, and leaves through a hyperlink that opens a help web page.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace GalriVik.View
{
    /// <summary>
    /// Interaction logic for HelpDialog.xaml
    /// </summary>
    public partial class HelpDialog : Window
    {
        public HelpDialog() 
        {
            InitializeComponent();
        }

        private void OnDragMoveWindow(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void OnCloseWindow(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Hyperlink_help(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to launch the page is swallowed, so the dialog stays open and shows
                // no error.
                Process.Start("http://www.helpsite.example/");
            }
            catch
            {
            }
        }
    }
}
