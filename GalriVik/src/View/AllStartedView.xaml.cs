/*
 * Renders a QR code on the hotspot "all started" panel and switches the panel between a WLAN-only
 * layout and a two-mode layout. The constructor publishes the instance through the static Current
 * field and immediately renders a 78×78 code. AllStarted reads the hotspot name, the password and
 * the user id from shared singletons and builds a download URL on the local hotspot IP. The Loaded
 * handler blanks several text blocks when the language flag is en-us.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using GalriVik.ToolLayer;
using ZapyaUtilities;
using ZapyaUtilities.ApiClient;
using ZapyaEngine;

namespace GalriVik.View
{
    public partial class AllStartedView : UserControl
    {
        /// <summary>
        /// Holds the most recently constructed instance; each new view replaces it.
        /// </summary>
        public static AllStartedView Current;

        public AllStartedView()
        {
            InitializeComponent();

            Current = this;

            AllStarted(78, 78);
        }

        /// <summary>
        /// Takes every eighth character of key, starting at index 0. For a 32-character input,
        /// indexes 0, 8, 16 and 24 give 4 characters. Shorter input gives fewer characters, an
        /// empty string gives an empty result, and null throws. The capacity of 4 only sets the
        /// starting buffer size.
        /// </summary>
        public static string getKey(string key)
        {
            StringBuilder keyBuilder = new StringBuilder(4);
            for (int i = 0; i < key.Length; i += 8)
            {
                keyBuilder.Append(key[i]);
            }
            return keyBuilder.ToString();
        }

        /// <summary>
        /// Builds the hotspot download URL on the file server's default port and renders it as a QR
        /// code of the given size in pixels.
        /// </summary>
        public void AllStarted(int iwidth, int iheight)
        {
            string url = "";
            try
            {
                HotspotScanWork.Instance.GetHotspotsScanned();
                string ssidname = Engine.Instance.SsidName;
                string key = Uri.EscapeDataString(ZapyaSecureManager.Instance.Base64Encrypt(Engine.Instance.HotspotPwd));
                string ipHashId = getKey(ZapyaSecureManager.Instance.ToMD5(ssidname));
                string userId = ApiConfig.Instance.UserId;
                string query = string.Format("sid={0}&t=4&k={1}&ps={2}&u={3}", Uri.EscapeDataString(ssidname), ipHashId, key, Uri.EscapeDataString(userId));

                // The host is the local hotspot address, so the URL can only be reached by devices
                // on that hotspot.
                url = string.Format("http://{0}:{1}/download/?{2}", LocalIpManager.Instance.GetLocalHotspotIp(), DmTransferConsts.DefaultHttpPort, query);

                this.img_qrcode.Height = iheight;
                this.img_qrcode.Width = iwidth;
                this.img_qrcode.Source = QrCodeTool.CreateQRCode(url, iwidth, iheight);

                // Masks the escaped password in the logged copy only. The match needs "&" on both
                // sides of the value, which holds because the u parameter always follows ps.
                string logUrl = url.Replace("&ps=" + key + "&", "&ps=***&");
                loggers.loger.Instance.Debug(String.Format("****** URL: {0} ******", logUrl));
            }
            catch (Exception e)
            {
                // Any failure leaves the QR image unchanged and is logged.
                loggers.loger.Instance.Error(e.Message);
            }
        }

        /// <summary>
        /// Shows the WLAN-only grid and text and hides the two-mode elements. DoubleMode sets the
        /// exact opposite visibilities.
        /// </summary>
        public void OnlyWlan()
        {
            this.grd_onlywlan.Visibility = Visibility.Visible;
            this.grd_onlywlan_1.Visibility = Visibility.Hidden;
            this.grd_onlywlan_2.Visibility = Visibility.Hidden;
            this.tb_double.Visibility = Visibility.Hidden;           
            this.tb_onlywlan.Visibility = Visibility.Visible;
        }

        public void DoubleMode()
        {
            this.grd_onlywlan.Visibility = Visibility.Hidden;
            this.grd_onlywlan_1.Visibility = Visibility.Visible;
            this.grd_onlywlan_2.Visibility = Visibility.Visible;
            this.tb_double.Visibility = Visibility.Visible;
            this.tb_onlywlan.Visibility = Visibility.Hidden;            
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string lang = IniFile.Instance.GetLanguageFlag();
            // The comparison ignores case because of ToLower. A null language flag would throw
            // here.
            if (lang.ToLower().Equals("en-us"))
            {
                this.tb_cto_2.Text = "";
                this.tb_cto_3.Text = "";
                this.tb_cto_4.Text = "";

                this.tb_ctos_2.Text = "";
                this.tb_ctos_3.Text = "";
                this.tb_ctos_4.Text = "";

                this.tb_ctos_22.Text = "";
            }
           
        }
    }
}
