/*
 * Sends the clipboard contents into the open chat as an outgoing message whenever HandleClipboard
 * is called while a window named ChatMessageDialog exists. Text is sent and added to the history.
 * Image files from a copied file list are sent by path. A bitmap is first saved as a JPEG under
 * the save folder and then sent by its new path. After each send the dialog gets a notice with a
 * NEW_ prefix, which it strips before drawing the bubble. The IsClipBoardEnable flag and a 200 ms
 * one-shot timer let through at most one call per interval.
 */
using System;
using ZapyaUtilities;
using System.Windows;
using ZapyaEngine;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Media.Imaging;
using loggers;
using System.Drawing.Imaging;
using GalriVik.DataLayer;

namespace GalriVik.ToolLayer 
{
    public class ClipbordTool
    {
        //剪切板消息
        public const int WM_DRAWCLIPBOARD = 0x308;
        public const int WM_CHANGECBCHAIN = 0x030D;
        /// <summary>
        /// Handle of the next viewer in the clipboard chain; it is public and not assigned within
        /// this class.
        /// </summary>
        public IntPtr mNextClipboardViewerHnd;

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int SetClipboardViewer(int hWndNewViewer);

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage (IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);

      

        /// <summary>
        /// Gate shared by HandleClipboard and the timer callback: it is false from an accepted call
        /// until that call's timer fires.
        /// </summary>
        private bool IsClipBoardEnable = true;

        /// <summary>
        /// Runs on a thread pool thread when the one-shot timer fires, and reopens the gate.
        /// </summary>
        void EnableClipBoard(object source, System.Timers.ElapsedEventArgs e)
        {
            IsClipBoardEnable = true;
        }

        public IntPtr HandleClipboard()
        {
            try
            {
                // Calls are dropped while the gate is closed or the dialog is absent; with copies
                // at 0 ms and 150 ms only the first is sent, while one at 250 ms goes through.
                if (IsClipBoardEnable && ProcessMessageHelper.WindowExists("ChatMessageDialog") != IntPtr.Zero)
                {
                    IsClipBoardEnable = false;

                    // A new timer is made for each accepted call; AutoReset false makes it fire
                    // once, 200 ms later.
                    System.Timers.Timer tm = new System.Timers.Timer(200);
                    tm.AutoReset = false;
                    tm.Elapsed += EnableClipBoard;
                    tm.Enabled = true;
                    tm.Start();

                    // Text is checked first, so when the clipboard holds both text and an image
                    // only the text is sent.
                    if (Clipboard.ContainsText())
                    {
                        Engine.Instance.Execute(new UICmdSendChatMsg(Clipboard.GetText(), DmChatTransferItem.TypeText, 1));
                        // Only text goes into the history here; files and images are sent without
                        // an AddHistory call.
                        DmChatTransferManager.Instance.AddHistory(Clipboard.GetText(), TransferDirection.DIRECTION_SEND);
                        if (ProcessMessageHelper.WindowExists("ChatMessageDialog") != IntPtr.Zero)
                        {
                            ProcessMessageHelper.SendMessage("ChatMessageDialog",
                                                        string.Format("NEW_{0}", Clipboard.GetText()));
                        }
                    }
                    else
                    {
                        if (Clipboard.ContainsFileDropList())
                        {
                            string[] filesPath = (string[])Clipboard.GetData(System.Windows.DataFormats.FileDrop);
                            foreach (string directFilePath in filesPath)
                            {
                                // Files outside the image category are skipped without notice.
                                if(DmTransferManager.GetZapyaCategoryByName(directFilePath) == DmTransferConsts.LocalFileCategoryImage)
                                {
                                    Engine.Instance.Execute(new UICmdSendChatMsg(directFilePath, DmChatTransferItem.TypeFile, 1));
                                    if (ProcessMessageHelper.WindowExists("ChatMessageDialog") != IntPtr.Zero)
                                    {
                                        ProcessMessageHelper.SendMessage("ChatMessageDialog",
                                                                string.Format("NEW_{0}", directFilePath));
                                    }
                                }
                            }
                        }
                        else if (Clipboard.ContainsImage())
                        {
                            BitmapSource bmpsrc = Clipboard.GetImage();
                            Bitmap bitmap = WpfBitmapSourceToBitmap(bmpsrc);

                            // Spaces, colons and slashes become hyphens so the time string fits in
                            // one file name, where a slash would otherwise be read as a folder
                            // separator.
                            string nowTime = Utilities.GetTimeFromMillis(Utilities.CurrentTimeMillis()).ToString();
                            nowTime = nowTime.Replace(" ", "-");
                            nowTime = nowTime.Replace(":", "-");
                            nowTime = nowTime.Replace("/", "-");

                            string fileName = "zapya-clipboard-"+ nowTime + ".jpeg";
                            string filepath;
                            // Guarantees a single backslash before the subfolder: both C:\Data and
                            // C:\Data\ give C:\Data\Clipboard\.
                            if (Engine.Instance.FileSavePath.EndsWith("\\"))
                            {
                                filepath = Engine.Instance.FileSavePath + "Clipboard\\";
                            }
                            else
                            {
                                filepath = Engine.Instance.FileSavePath + "\\Clipboard\\";
                            }

                            if (!Directory.Exists(filepath))
                            {
                                Directory.CreateDirectory(filepath);
                            }

                            filepath = filepath + fileName;
                            bitmap.Save(filepath, ImageFormat.Jpeg);
                            bitmap.Dispose();
                            Engine.Instance.Execute(new UICmdSendChatMsg(filepath, DmChatTransferItem.TypeFile, 1));
                            if (ProcessMessageHelper.WindowExists("ChatMessageDialog") != IntPtr.Zero)
                            {
                                ProcessMessageHelper.SendMessage("ChatMessageDialog",
                                                        string.Format("NEW_{0}", filepath));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so the caller only ever sees IntPtr.Zero.
                loger.Instance.Error(e.Message + e.StackTrace);
            }
            return IntPtr.Zero;
        }


        /// <summary>
        /// Copies the WPF pixels straight into a new 32-bit premultiplied ARGB GDI+ bitmap that the
        /// caller must dispose. The buffer size is Height × Stride, so a 100 × 50 image has a
        /// stride of 400 bytes and needs 20,000 bytes.
        /// </summary>
        private Bitmap WpfBitmapSourceToBitmap(BitmapSource s)
        {
            Bitmap bitmap = new System.Drawing.Bitmap(s.PixelWidth, s.PixelHeight,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            var data = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // Int32Rect.Empty copies the whole source, and the bitmap stays locked only for this
            // copy.
            s.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
            bitmap.UnlockBits(data);

            return bitmap;
        }
 


    }
}
