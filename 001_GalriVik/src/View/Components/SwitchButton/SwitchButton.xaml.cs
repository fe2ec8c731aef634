using System.Windows;
using System.Windows.Controls;

namespace GalriVik.View.Components.SwitchButton
{
    /// <summary>
    /// SwitchButton.xaml 的交互逻辑
    /// </summary>
    public partial class SwitchButton : UserControl
    {

        /// <summary>
        /// Static, shared by all instances; the constructor leaves it null.
        /// </summary>
        public static SwitchButton Current = null;
        public SwitchButton()
        {
            InitializeComponent();

        }
    }
}
