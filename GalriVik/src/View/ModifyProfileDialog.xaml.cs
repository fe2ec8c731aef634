using System.Windows;
using ZapyaEngine.ViewModel;

namespace GalriVik.View
{
    /// <summary>
    /// Edits the local user's name and hotspot password; Save stores both through the view model.
    /// </summary>
    public partial class ModifyProfileDialog : Window
    {
        public ModifyProfileDialog()
        {
            InitializeComponent();
            NameBox.Text = LocalUserViewModel.Instance.UserName;
            PasswordBox.Text = LocalUserViewModel.Instance.Password;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            LocalUserViewModel.Instance.UserName = NameBox.Text;
            LocalUserViewModel.Instance.Password = PasswordBox.Text;
            DialogResult = true;
        }
    }
}
