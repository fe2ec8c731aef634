using System.Windows.Controls;

namespace GalriVik.View
{
    /// <summary>
    /// A sent chat bubble, on the right.
    /// </summary>
    public partial class msg_send : UserControl
    {
        public msg_send()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the sent text, and the file path under it when one is given.
        /// </summary>
        public void InitData(string content, string filePath)
        {
            ContentText.Text = filePath == null ? content : content + "\n" + filePath;
        }
    }
}
