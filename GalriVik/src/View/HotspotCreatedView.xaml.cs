using System.Windows.Controls;

namespace GalriVik.View
{
    /// <summary>
    /// Interaction logic for HotspotCreatedView.xaml
    /// </summary>
    public partial class HotspotCreatedView : UserControl
    {
        /// <summary>
        /// The view has no code-behind logic beyond loading its XAML.
        /// </summary>
        public HotspotCreatedView()
        {
            InitializeComponent();
        }
    }
}
