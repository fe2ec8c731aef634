using System.Windows.Controls;

namespace GalriVik.View
{
    /// <summary>
    /// The failure notice ScanLifeControl shows while the engine is in Failed; hidden at first.
    /// </summary>
    public partial class AllFailedView : UserControl
    {
        public AllFailedView()
        {
            InitializeComponent();
        }
    }
}
