/*
 * Wraps two power controls. EnableNoAwake keeps the machine and display awake, or releases that
 * request, through SetThreadExecutionState. ShutdownWindows starts the shutdown command with a
 * delay. Both log any exception instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using loggers;
using System.Diagnostics;

namespace GalriVik.ToolLayer 
{
    class SystemTools
    {

        //设置待机状态
        const UInt32 ES_AWAYMODE_REQUIRED =  0x00000040;
        const UInt32 ES_CONTINUOUS = 0x80000000;
        const UInt32 ES_DISPLAY_REQUIRED = 0x000002;//设置显示要求
        const UInt32 ES_SYSTEM_REQUIRED = 0x00000001;
        //关机
        const UInt32 EWX_HYBRID_SHUTDOWN = 0x00400000;
        const UInt32 EWX_LOGOFF = 0x00000000;
        const UInt32 EWX_POWEROFF = 0x00000008;
        const UInt32 EWX_REBOOT = 0x00000002;
        const UInt32 EWX_RESTARTAPPS = 0x00000040;
        const UInt32 EWX_SHUTDOWN = 0x00000001;
        const UInt32 EWX_FORCE = 0x00000004;
        const UInt32 EWX_FORCEIFHUNG = 0x00000010;

        [DllImport("kernel32.dll")]
        static extern UInt32 SetThreadExecutionState(UInt32 esFlags);

        [DllImport("user32.dll")]
        static extern Int32 ExitWindowsEx(UInt32 uFlags, Int32 dwReserved);

        public static void EnableNoAwake(Boolean flag)
        {
            try
            {
                if (flag)
                {
                    // ES_CONTINUOUS keeps the requirement in force until the next call, rather
                    // than only resetting the idle timers once.
                    SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED); //阻止系统睡眠和关闭显示器
                }
                else
                {
                    // ES_CONTINUOUS alone clears the display and system requirements set earlier.
                    SetThreadExecutionState(ES_CONTINUOUS);
                }
            }
            catch (System.Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }

        public static void ShutdownWindows()
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "shutdown";
                // /s powers off, and /t 100 waits 100 seconds before doing so.
                p.StartInfo.Arguments = "/s /t 100";
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                // Dispose frees only the Process object; the started command keeps running.
                p.Dispose();
            }
            catch (System.Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }
        }
    }
}
