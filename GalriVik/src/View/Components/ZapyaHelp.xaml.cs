/*
 * Code-behind for a small help window whose girl image reacts to the mouse: entering, pressing and
 * leaving the bordered area swap among three pictures and set the cursor, and releasing the left
 * button opens a compiled help file from the tools folder beside the application. Setlocation
 * places the window on screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace GalriVik.View.Components
{
    /// <summary>
    /// ZapyaHelp.xaml 的交互逻辑
    /// </summary>
    public partial class ZapyaHelp : Window
    {
        public ZapyaHelp()
        {
            InitializeComponent();
        }

        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            img_girl.Source = new BitmapImage(new Uri(@"../../Resource/girl-mouseenter.png", UriKind.RelativeOrAbsolute));
            this.Cursor = Cursors.Hand;
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            img_girl.Source = new BitmapImage(new Uri(@"../../Resource/girl-normal.png", UriKind.RelativeOrAbsolute));
            this.Cursor = Cursors.Arrow;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the pressed picture; MouseLeftButtonUp swaps back to the hover picture, so a
            // full click shows enter, click, then enter again.
            img_girl.Source = new BitmapImage(new Uri(@"../../Resource/girl-mouseclick.png", UriKind.RelativeOrAbsolute));
            this.Cursor = Cursors.Hand;
        }
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Back to the hover picture first, since the pointer is still over the area when the
            // button is released.
            img_girl.Source = new BitmapImage(new Uri(@"../../Resource/girl-mouseenter.png", UriKind.RelativeOrAbsolute));
            try
            {
                // The help folder is under the application's folder, whatever the working
                // directory; TrimEnd avoids a doubled backslash, as the base directory ends in one.
                string helpchmdir = string.Format(@"{0}\tools", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'));
                string helpchmPath = string.Format(@"{0}\helper_zh_cn.chm", helpchmdir);
                // When the help file is missing nothing is launched, and the click only changes
                // the picture.
                if (File.Exists(helpchmPath))
                {
                    Process helplink = new Process();
                    helplink.StartInfo.FileName = helpchmPath;
                    helplink.StartInfo.CreateNoWindow = true;
                    helplink.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    helplink.StartInfo.WorkingDirectory = helpchmdir;
                    // Any exception thrown while building the path or starting the process is
                    // caught below and ignored, so a failed launch leaves the window open and
                    // unchanged apart from the picture.
                    helplink.Start();
                }
            }
            catch (Exception)
            {
            }

            this.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Left and Top take device-independent units, so the values are used as given with no DPI
        /// scaling here.
        /// </summary>
        public void Setlocation(double leftpx, double toppx)
        {
            this.Left = leftpx;
            this.Top = toppx;
        }
    }
}
