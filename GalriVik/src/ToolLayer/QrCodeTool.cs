using System;
using System.Windows.Media;
using ZXing;
using ZXing.Common;
using ZXing.Aztec;
using ZXing.Datamatrix;
using ZXing.Maxicode;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.QrCode;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace GalriVik.ToolLayer 
{
    public class QrCodeTool
    {
        [DllImport("gdi32")]
        static extern int DeleteObject(IntPtr o);
        /// <summary>
        /// 制作二维码
        /// </summary>
        /// <param name="content">二维码包含的内容</param>
        /// <param name="width">二维码宽度</param>
        /// <param name="height">二维码高度</param>
        /// <returns>二维码</returns>
        public static ImageSource CreateQRCode(string content, int width, int height)
        {
            // An empty string returns null instead of an image, so callers must handle a null
            // result.
            if (content.Equals(""))
            { return null; }
            //创建二维码
            QrCodeEncodingOptions o = new QrCodeEncodingOptions();
            // No ECI segment is written; the text is encoded as UTF-8 bytes.
            o.DisableECI = true;
            o.CharacterSet = "UTF-8";
            o.Width = width;
            o.Height = height;
            // No quiet-zone border: the code fills the whole width × height.
            o.Margin = 0;
            BarcodeWriter write = new BarcodeWriter();
            write.Format = BarcodeFormat.QR_CODE;
            write.Options = o;
            System.Drawing.Bitmap dimg = write.Write(content);
            IntPtr ip = dimg.GetHbitmap();
            //再将图片显示出来
            var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, 
                IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // GetHbitmap creates an unmanaged GDI bitmap that the garbage collector does not
            // track. The BitmapSource holds its own copy of the pixels, so the handle is deleted
            // and the GDI+ bitmap disposed straight away to avoid leaking them.
            DeleteObject(ip);
            dimg.Dispose();
            return bitmapSource;
        }
    }
}
