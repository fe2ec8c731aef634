/*
 * Drives a WPF panel that shows a scan folder and a display name, both kept through the IniFile
 * singleton, and reacts to Engine state changes. The constructor fills the folder label, picks the
 * name layout through InitEnv, paints the full-screen border and subscribes to engine state entry,
 * which toggles the AllFailed overlay on the UI thread. The name has three views in one place: an
 * empty-name prompt (TBlName), the saved name (TBlNameS) and the edit box (TBxName). Mouse and key
 * handlers swap their Visibility and write edits back to the ini store as they happen. The
 * full-screen border reads m_btnenable on every mouse event to choose its colour and whether a
 * click opens a QRFullScreen dialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using ZapyaUtilities;
using ZapyaEngine;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalriVik.View
{
    /// <summary>
    /// ScanLifeControl.xaml 的交互逻辑
    /// </summary>
    public partial class ScanLifeControl : UserControl
    {
        /// <summary>
        /// Foreground of the notice text as it was at construction; the name handlers restore it
        /// after turning the notice red for a name that was cut short.
        /// </summary>
        public Brush m_oldbrush = null;
        /// <summary>
        /// Each construction overwrites this, so it holds the most recently created instance.
        /// </summary>
        public static ScanLifeControl Current;
        /// <summary>
        /// Gates the full-screen border: while false, every border handler paints it gray and a
        /// click opens nothing. It is public, so after changing it, call InitFullScreenButton so
        /// the resting colour matches.
        /// </summary>
        public bool m_btnenable = false;

        public ScanLifeControl()
        {
            // Named elements exist only after this call, so every later step depends on it.
            InitializeComponent();

            ScanLifeControl.Current = this;

            m_btnenable = false;

            pathlb.Content = IniFile.Instance.GetScanfold();

            this.InitEnv();

            InitFullScreenButton();

            Engine eng = Engine.Instance;
            // The handler runs for every state the engine enters, and most states leave the
            // overlay alone.
            eng.OnStateEnterDelegate += EngineStateChangedHandler;
            // Captured last, after InitEnv, so it is the notice's starting brush before any edit.
            m_oldbrush = TBLNameDescNotice.Foreground;
        }

        /// <summary>
        /// Uses the same enabled colour as Border_MouseLeave, so the idle look matches what the
        /// border shows after the mouse leaves.
        /// </summary>
        public void InitFullScreenButton()
        {
            if (m_btnenable)
            {
                bd_fullscreen.Background = new SolidColorBrush(Color.FromArgb(255, 0x58, 0x77, 0xe8));
            }
            else
            {
                bd_fullscreen.Background = new SolidColorBrush(Colors.Gray);
            }
        }

        /// <summary>
        /// Engine callbacks may arrive off the UI thread, so the visibility change is queued on
        /// this control's Dispatcher. Any Failed cause shows the failure view, and WlanReady hides
        /// it. Every other state leaves it as it is.
        /// </summary>
        private void EngineStateChangedHandler(StateID currentState, StateTransitionCause cause, Object var)
        {
            // The closure captures currentState and cause, so the whole decision runs later on the
            // UI thread with the values of this call.
            System.Action show = () =>
            {
                switch (currentState)
                {
                    case StateID.WlanReady:
                        FailedHide();
                        break;
                    case StateID.Failed:
                        switch (cause)
                        {
                            case StateTransitionCause.NetCardAllDisabled:
                                FailedShow();
                                break;

                            case StateTransitionCause.StartWlanFailed:
                                FailedShow();
                                break;

                            default:
                                FailedShow();
                                break;
                        }
                        break;

                    default:
                        break;
                }
            };

            // BeginInvoke queues the work and returns at once, so the overlay changes after this
            // handler has returned.
            this.Dispatcher.BeginInvoke(show);
        }

        public void FailedHide()
        {
            AllFailed.Visibility = Visibility.Collapsed;
        }

        public void FailedShow()
        {
            AllFailed.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// An empty saved name shows the prompt with the plain write image. Otherwise both the
        /// prompt and the edit box are hidden, and ShowName displays the saved text beside the "on"
        /// image. Either way the edit box stays collapsed until a click calls ForWrite.
        /// </summary>
        public void InitEnv()
        {
            string name = IniFile.Instance.GetDisplayName();
            if (name.Equals(""))
            {
                WriteImage.Source = new BitmapImage(new Uri("/Zapya;component/Resource/zapya_qr_write.png", UriKind.RelativeOrAbsolute));
                TBxName.Visibility = Visibility.Collapsed;
                TBlName.Visibility = Visibility.Visible;
            }
            else
            {
                WriteImage.Source = new BitmapImage(new Uri("/Zapya;component/Resource/zapya_qr_write_on.png", UriKind.RelativeOrAbsolute));
                TBxName.Visibility = Visibility.Collapsed;
                TBlName.Visibility = Visibility.Collapsed;

                ShowName();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // A cancelled or closed dialog leaves the folder, the engine and the label unchanged.
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.ShowNewFolderButton = false;

            // The WinForms dialog takes an IWin32Window owner, so the handle of the HwndSource
            // hosting this control is wrapped in OldWindow to make the dialog modal to that
            // window.
            System.Windows.Interop.HwndSource source = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            System.Windows.Forms.IWin32Window win = new OldWindow(source.Handle);

            System.Windows.Forms.DialogResult result = dialog.ShowDialog(win);
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // On OK the path goes to three places in order: the ini store for later runs, the
                // running engine, then the label.
                ZapyaUtilities.IniFile.Instance.SetScanfold(dialog.SelectedPath);

                ZapyaEngine.Engine.Instance.ScanFolder = dialog.SelectedPath;

                pathlb.Content = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Adapter that exposes a raw window handle as IWin32Window. Handle is implemented
        /// explicitly, so it can be reached only through the interface.
        /// </summary>
        private class OldWindow : System.Windows.Forms.IWin32Window
        {
            private IntPtr _handle;
            public OldWindow(IntPtr handle)
            {
                _handle = handle;
            }

            #region IWin32Window Members

            IntPtr System.Windows.Forms.IWin32Window.Handle
            {
                get { return _handle; }
            }

            #endregion
        }

        /// <summary>
        /// Re-reads the stored folder when the label loads, so it shows the ini value even if that
        /// changed after construction.
        /// </summary>
        private void pathlb_Loaded(object sender, RoutedEventArgs e)
        {
            pathlb.Content = IniFile.Instance.GetScanfold();
        }

        /// <summary>
        /// Switches to edit mode. Focus and select-all mean the first keystroke replaces the whole
        /// old name.
        /// </summary>
        private void ForWrite()
        {
            TBlName.Visibility = Visibility.Collapsed;
            TBlNameS.Visibility = Visibility.Collapsed;
            TBxName.Visibility = Visibility.Visible;
            TBxName.Focus();
            TBxName.Select(0, TBxName.Text.Length);
        }

        private void WriteImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.ForWrite();
        }

        private void TBlName_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.ForWrite();
        }

        private void TBxName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The colour is restored first, so a red warning from an earlier trim clears on the
            // next edit that fits.
            TBLNameDescNotice.Foreground = m_oldbrush;
            string name = (e.OriginalSource as TextBox).Text;

            if (name.Equals(""))
            {
                WriteImage.Source = new BitmapImage(new Uri("/Zapya;component/Resource/zapya_qr_write.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                WriteImage.Source = new BitmapImage(new Uri("/Zapya;component/Resource/zapya_qr_write_on.png", UriKind.RelativeOrAbsolute));
            }

            // Width in units: a char above 127 counts 2, any other counts 1. Example: "ab" plus
            // two chars above 127 gives 1+1+2+2 = 6. Sixteen chars above 127 score 32, so one is
            // trimmed, leaving 15 chars that score 30 and fit.
            int count = 0;

            foreach (Char c in name)
            {
                if (c > 127)
                {
                    count += 2;
                    continue;
                }
                count += 1;

            }

            loggers.loger.Instance.Debug(String.Format("**** ((((bf Name: {0} )))) ****", name));

            // Over 30 units, one trailing char is dropped. Assigning Text raises TextChanged
            // again, so trimming repeats one char at a time until the name fits; name then takes
            // back the fitted text, so this level saves that and not its own longer name.
            if (count > 30)
            {
                name = name.Substring(0, name.Length - 1);
                loggers.loger.Instance.Debug(String.Format("**** ((((aft Name: {0} )))) ****", name));
                TBxName.Text = name;
                TBxName.Text = name;
                name = TBxName.Text;
                  TBLNameDescNotice.Foreground = new SolidColorBrush(Colors.Red);
                TBxName.Visibility = Visibility.Collapsed;
                TBlName.Visibility = Visibility.Visible;
                TBlNameS.Visibility = Visibility.Visible;

                ShowName();
            }

            // Runs on every change, the empty string included, so the ini store follows the box
            // keystroke by keystroke.
            IniFile.Instance.SetDisplayName(name);
        }

        private void SetBtn(Boolean flag)
        {
            if (!flag)
            {
                downarrow.Source = new BitmapImage(new Uri("/Zapya;component/Resource/zapya_qr_arrow_down_red.png", UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// Leaves edit mode with the same layout rules as InitEnv and saves the box text. An empty
        /// name brings back the prompt.
        /// </summary>
        private void TBxName_LostFocus(object sender, RoutedEventArgs e)
        {
            string name = (e.OriginalSource as TextBox).Text;

            if (name.Equals(""))
            {
                WriteImage.Source = new BitmapImage(new Uri("/Zapya;component/Resource/zapya_qr_write.png", UriKind.RelativeOrAbsolute));
                TBxName.Visibility = Visibility.Collapsed;
                TBlName.Visibility = Visibility.Visible;
            }
            else
            {
                WriteImage.Source = new BitmapImage(new Uri("/Zapya;component/Resource/zapya_qr_write_on.png", UriKind.RelativeOrAbsolute));
                TBxName.Visibility = Visibility.Collapsed;
                TBlName.Visibility = Visibility.Collapsed;

                ShowName();
            }

            IniFile.Instance.SetDisplayName(name);
        }

        private void TBxName_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return confirms; other keys pass through to the box.
            if (e.Key.Equals(System.Windows.Input.Key.Return))
            {
                TBLNameDescNotice.Foreground = m_oldbrush;
                String name = (e.OriginalSource as TextBox).Text;

                // This limit counts chars, not the units TextChanged uses. A name of exactly 30
                // chars is kept whole but still turns the notice red, and one of 31 is cut to 30.
                if (name.Length >= 30)
                {
                    name = name.Substring(0, 30);
                    TBxName.Text = name;
                    // Set after the Text assignment, so the TextChanged that assignment raises
                    // cannot reset the colour back.
                    TBLNameDescNotice.Foreground = new SolidColorBrush(Colors.Red);
                }

                TBxName.Visibility = Visibility.Collapsed;
                TBlName.Visibility = Visibility.Visible;
                TBlNameS.Visibility = Visibility.Visible;

                // ShowName reads the ini store, which TextChanged has already updated on each
                // edit.
                ShowName();
            }
        }

        /// <summary>
        /// Shows the stored name, not the box text, so the label always reflects what was last
        /// saved.
        /// </summary>
        private void ShowName()
        {
            TBlNameS.Text = IniFile.Instance.GetDisplayName();
            TBlNameS.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Re-enters edit mode loaded with the saved name. Unlike ForWrite, it selects nothing, so
        /// typing adds to the existing text.
        /// </summary>
        private void TBlNameS_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (TBxName.Text.Length >= 30)
            {
                TBxName.Text = TBxName.Text.Substring(0, 30);
            }

            TBlName.Visibility = Visibility.Collapsed;
            TBlNameS.Visibility = Visibility.Collapsed;
            TBxName.Visibility = Visibility.Visible;
            TBxName.Text = IniFile.Instance.GetDisplayName();
            TBxName.Focus();
        }

        private void CallFullScreen()
        {
            // Opens only while WarnShow is collapsed. ShowDialog blocks here until the dialog
            // closes.
            if (WarnShow.Visibility == Visibility.Collapsed)
            {
                QRFullScreen qrfullscreen = new QRFullScreen();

                qrfullscreen.ShowDialog();
            }
        }

        /// <summary>
        /// When enabled, the border first takes the same colour as on mouse enter, and then the
        /// dialog opens. When disabled, it stays gray and nothing opens.
        /// </summary>
        private void GotoFullScreen(object sender, MouseButtonEventArgs e)
        {
            if (m_btnenable)
            {
                (sender as Border).Background = new SolidColorBrush(Color.FromArgb(255, 0x5b, 0x7c, 0xf4));
                this.CallFullScreen();
            }
            else
            {
                (sender as Border).Background = new SolidColorBrush(Colors.Gray);
            }
        }

        /// <summary>
        /// Hover colour when enabled. Together with leave, press and click, each mouse event paints
        /// one fixed colour, and gray whenever the button is disabled.
        /// </summary>
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_btnenable)
            {
                (sender as Border).Background = new SolidColorBrush(Color.FromArgb(255, 0x5b, 0x7c, 0xf4));
            }
            else
            {
                (sender as Border).Background = new SolidColorBrush(Colors.Gray);
            }
        }

        /// <summary>
        /// Restores the resting colour that InitFullScreenButton also uses.
        /// </summary>
        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_btnenable)
            {
                (sender as Border).Background = new SolidColorBrush(Color.FromArgb(255, 0x58, 0x77, 0xe8));
            }
            else
            {
                (sender as Border).Background = new SolidColorBrush(Colors.Gray);
            }
        }

        /// <summary>
        /// Press colour when enabled. It stays until the click handler or mouse leave repaints the
        /// border.
        /// </summary>
        private void bd_fullscreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (m_btnenable)
            {
                (sender as Border).Background = new SolidColorBrush(Color.FromArgb(255, 0x4e, 0x6b, 0xd4));
            }
            else
            {
                (sender as Border).Background = new SolidColorBrush(Colors.Gray);
            }
        }
    }
}
