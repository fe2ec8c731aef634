/*
 * Window that sets its public IsDialogShow flag when constructed; the IKnow button clears the flag
 * and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
namespace GalriVik.View
{
    /// <summary>
    /// HotspotOccupiedMessageDialog.xaml 的交互逻辑
    /// </summary>
    public partial class HotspotOccupiedMessageDialog : Window
    {
        public bool IsDialogShow = false;
        public HotspotOccupiedMessageDialog()
        {
            this.InitializeComponent();
            IsDialogShow = true;
        }

        private void IKnow_Click(object sender, RoutedEventArgs e)
        {
            // The flag is reset before Close raises the window's closing events.
            IsDialogShow = false;
            Close();
        }
    }
}
