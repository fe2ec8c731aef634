using System.Windows;

namespace GalriVik.View
{
    /// <summary>
    /// The notice that the service did not start in time.
    /// </summary>
    public partial class SrvRestartTimeOutView : Window
    {
        public SrvRestartTimeOutView()
        {
            InitializeComponent();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
