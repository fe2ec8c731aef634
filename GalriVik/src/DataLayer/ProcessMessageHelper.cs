/*
 * Sends a text message to another top-level window, found by its title, through the Win32
 * WM_COPYDATA message. The static helpers are called directly, and the singleton instance carries
 * no state.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows;

namespace GalriVik.DataLayer
{
  class ProcessMessageHelper
  {
    private static ProcessMessageHelper instance;
    public const int WM_COPYDATA = 0x004A;
    [DllImport( "User32.dll", EntryPoint = "FindWindow" )]
    extern public static IntPtr FindWindow( string lpClassName, string lpWindowName );

    [DllImport( "User32.dll", EntryPoint = "SendMessage" )]
    extern private static int SendMessage( IntPtr hWnd, int Msg, int wParam, ref CopyDataStruct lParam );

    private ProcessMessageHelper()
    {

    }
    

    public static ProcessMessageHelper Instance
    {
      get
      {
        if ( instance == null )
        {
          CreateInstance();
        }
        return instance;
      }
    }

    public static void CreateInstance()
    {
      instance = new ProcessMessageHelper();
    }

    /// <summary>
    /// 发送消息到外部进程
    /// </summary>
    /// <param name="windowName">外部进程的标题</param>
    /// <param name="strMsg">要发送的Message; </param>
    /// <returns>如果成功，返回0，失败返回-1</returns>
    public static int SendMessage( string windowName, string strMsg )
    {
      int retVal = -1;
      if ( strMsg == null )
        return retVal;

      // A null class name makes FindWindow match on the window title alone; IntPtr.Zero means no
      // such window exists, and -1 is returned.
      IntPtr hWnd = ProcessMessageHelper.FindWindow( null, windowName );
      if ( hWnd != IntPtr.Zero )
      {
        CopyDataStruct cds;
        cds.dwData = IntPtr.Zero;
        cds.lpData = strMsg;
        // The string is marshalled as an ANSI null-terminated buffer, so the size is its byte
        // count in the default code page plus one for the terminator; for example
        // "raltero_opt_over" (16 characters) gives 17.
        cds.cbData = Encoding.Default.GetBytes(strMsg).Length + 1;
        // SendMessage blocks until the target window has handled the message, and its return value
        // is passed back to the caller as it is.
        retVal = SendMessage( hWnd, WM_COPYDATA, 0, ref cds );        
      }
      return retVal;
    }

    public static IntPtr WindowExists( string windowname )
    {
      return ProcessMessageHelper.FindWindow( null, windowname );
    }

    /// <summary>
    /// Field order must match the native COPYDATASTRUCT layout: data word, byte size, then pointer
    /// to the data.
    /// </summary>
    public struct CopyDataStruct
    {
      public IntPtr dwData;
      public int cbData;
      [MarshalAs( UnmanagedType.LPStr )]
      public string lpData;
    }

  }
}
