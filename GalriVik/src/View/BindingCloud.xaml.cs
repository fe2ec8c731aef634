/*
 * Defines a WPF window whose content comes from its XAML markup, adding no code-side behavior.
 */
namespace GalriVik.View
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;

    /// <summary>
    /// BindingCloud.xaml 的交互逻辑
    /// </summary>
    public partial class BindingCloud : Window
    {
        public BindingCloud()
        {
            // Loads the XAML layout, so named elements exist only after this call.
            InitializeComponent();
        }
    }
}
