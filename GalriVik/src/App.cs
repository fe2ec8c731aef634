/*
 * Keeps the app to a single running instance through a named mutex; a second launch brings the
 * window whose handle is stored in Settings.w to the front and exits at once. The first instance
 * sets the UI culture, loads user info, starts the request task and records event 1. On exit it
 * records event 2, stops requests, kills managed threads and resets settings.
 */
namespace GalriVik
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using GalriVik.Properties;
    using ZapyaUtilities;
    using ZapyaEngine;
    using ZapyaUtilities.ApiClient;
    using System.Globalization;
    using System.Security.Principal;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field so the named mutex stays referenced while the app runs; the first
        /// instance owns it.
        /// </summary>
        private Mutex mutex;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_RESTORE = 9;
        public const int ExitAndUpdate = 901;

        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsZoomed")]
        private static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "FlashWindow")]
        private static extern bool FlashWindow(IntPtr hWnd, bool bInvert);

        private RequestManager reqMgr = RequestManager.Instance;

        public App()
        {
            // Only the UI culture changes here; the next line logs the thread's formatting
            // culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
            loggers.loger.Instance.Info(Thread.CurrentThread.CurrentCulture.ToString());
            this.Startup += new StartupEventHandler(this.App_Startup);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            bool createdNew;
            // createdNew is false when another process already holds this mutex name.
            mutex = new Mutex(true, "ZapyaPCRunningMutex", out createdNew);

            if (!createdNew)
            {
                Settings settings = new Settings();
                IntPtr hwnd = new IntPtr(settings.w);
                SetForegroundWindow(hwnd);
                // A minimized window needs SW_RESTORE; otherwise SW_SHOWNORMAL is enough.
                if (IsIconic(hwnd))
                {
                    ShowWindowAsync(hwnd, SW_RESTORE);
                }
                else
                {
                    ShowWindowAsync(hwnd, SW_SHOWNORMAL);
                }
                // Environment.Exit ends the process without running OnExit, so this instance sends
                // no exit event and doesn't reset the shared settings.
                Environment.Exit(0);
                return;
            }
            DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

            ApiConfig.Instance.TryLoadUserInfo();
            reqMgr.StartRequestTask();
            // Event 1 marks startup and pairs with event 2 in OnExit.
            EventApi.AddEventAsync(1, null);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            EventApi.AddEventAsync(2, null);
            reqMgr.StopRequestTask();
            DmThreadManager.Instance.KillAll();
            Settings settings = new Settings();
            settings.Reset();
            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            loggers.loger.Instance.Error("Unhandled exception caught: " + e.Exception.Message + e.Exception.StackTrace);
            // Marking it handled stops the crash, and Shutdown then runs the OnExit cleanup.
            e.Handled = true;
            Shutdown();
        }
    }
}
