using System.Windows.Controls;
using ZapyaUtilities;

namespace GalriVik.View
{
    /// <summary>
    /// A received chat bubble, on the left.
    /// </summary>
    public partial class msg_recv : UserControl
    {
        public msg_recv()
        {
            InitializeComponent();
        }

        public void InitData(DmChatTransferItem item)
        {
            ContentText.Text = item.Content;
        }
    }
}
