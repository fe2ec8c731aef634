using System.Windows.Controls;
using GalriVik.DataLayer;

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

        private swstate state = swstate.em_off;

        /// <summary>
        /// The state shown on the switch: on, off, or on the way to one of them.
        /// </summary>
        public swstate State
        {
            get { return state; }
            set
            {
                state = value;
                StateText.Text = value == swstate.em_on ? "On" : value == swstate.em_off ? "Off" : "...";
            }
        }
    }
}
