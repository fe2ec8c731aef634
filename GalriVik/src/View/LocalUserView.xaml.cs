/*
 * Code-behind for a Grid whose handlers each come twice, once for routed clicks and once for
 * mouse-button events, to offer two actions: opening the profile dialog modally over the main
 * window, and opening Explorer on the engine's file save path.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZapyaEngine;

namespace GalriVik.View
{
    /// <summary>
    /// Interaction logic for LocalUserView.xaml
    /// </summary>
    public partial class LocalUserView : Grid
    {
        public LocalUserView()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var ownerWindow = Application.Current.MainWindow;
            // ShowDialog blocks until the dialog closes, and setting Owner to the main window
            // keeps the dialog above that window.
            bool? dialogResult = new ModifyProfileDialog { Owner = ownerWindow }.ShowDialog();
            if (dialogResult == true)
            {
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Explorer receives the save path as its argument and opens that folder.
            Process.Start("Explorer.exe", Engine.Instance.FileSavePath);
        }

        private void Button_Click_1(object sender, MouseButtonEventArgs e)
        {
            var ownerWindow = Application.Current.MainWindow;
            bool? dialogResult = new ModifyProfileDialog { Owner = ownerWindow }.ShowDialog();
            if (dialogResult == true)
            {
            }
        }

        private void Button_Click_2(object sender, MouseButtonEventArgs e)
        {
            Process.Start("Explorer.exe", Engine.Instance.FileSavePath);
        }
    }
}
