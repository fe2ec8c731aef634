/*
 * Starts the WPF app. It loads the ini settings and the logger, reads an optional language
 * argument and an optional second argument "yes" for always-on-top, loads the matching language
 * resources, and starts the command server on port 8878. It then keeps a single copy running: when
 * two or more processes named ZapyaInternetSharing exist, it brings the other copy's window
 * forward and exits this one. MainWindow's constructor reads topmostflag, so the flags must be set
 * here before the window is built.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows;
using loggers;
using TransCmd;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;


namespace ZapyaNetSharing
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Keeps the first argument exactly as passed; langchange maps unknown values to zh-cn only
        /// for its own use and does not change this field.
        /// </summary>
        public static string languageflag = "zh-cn";   //语言标志
        public static bool topmostflag = false;      // 置顶标志
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            IniFile.CreateInstance();
            // The ini and logger singletons are created before any later step can read settings or
            // log.
            loger.CreateInstance("ZapyaInternetSharing", null);

            if (e.Args.Length > 0)
            {
                // 语言参数
                languageflag = e.Args[0];
                // 置顶参数
                if (e.Args.Length==2 && e.Args[1].ToLower().Equals("yes"))
                {
                    topmostflag = true;
                }
            }
            langchange(languageflag);

            // The server starts before the duplicate check, so a second copy also starts it before
            // exiting.
            TransCmdManager.CreateInstance(8878);
            TransCmdManager.Instance.StartCmdServer();
            // 判断进程是否已经打开
            Process[] processes = Process.GetProcessesByName("ZapyaInternetSharing");
            // The list includes this process, so a count of two or more means another copy is
            // running; of the first two entries, the one whose Id is not ours is passed on.
            if (processes.Length >= 2)
            {
                if (processes[0].Id == Process.GetCurrentProcess().Id)
                {
                    HandleRunningInstance(processes[1]);
                }
                else
                {
                    HandleRunningInstance(processes[0]);
                }
                // 确保单例进程运行
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// The window is found by its title "ZapyaNetSharing", which MainWindow keeps, rather than
        /// through the passed process; it is then shown with nCmdShow 1 and brought to the
        /// foreground.
        /// </summary>
        private static void HandleRunningInstance(Process instance)
        {
            IntPtr ptr = FindWindow(null, "ZapyaNetSharing");
            ShowWindowAsync(ptr, 1);
            SetForegroundWindow(ptr);
        }


        [DllImport("User32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);   //保持窗口到最前
        [DllImport("User32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);    //判断窗口最小化
        [DllImport("User32.dll", EntryPoint = "IsZoomed")]
        private static extern bool IsZoomed(IntPtr hWnd);    //判断窗口最大化
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();  //获取前台窗口
        [DllImport("user32.dll", EntryPoint = "FlashWindow")]
        private static extern bool FlashWindow(IntPtr hWnd, bool bInvert);
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern System.IntPtr FindWindow(string lpClassName, string lpWindowName);  //获得特定窗口句柄

        /// <summary>
        /// Removes every merged dictionary whose Source contains "Languages/" and inserts
        /// Languages/&lt;lang&gt;.xaml at index 0. Any flag other than zh-cn or en-us, in any
        /// casing, becomes zh-cn; for example, "EN-US" loads Languages/en-us.xaml and "fr" loads
        /// zh-cn.xaml.
        /// </summary>
        private void langchange(string langflag)
        {
            if (langflag.ToLower().Equals("zh-cn"))
            {
                langflag = "zh-cn";
            }
            else if (langflag.ToLower().Equals("en-us"))
            {
                langflag = "en-us";
            }
            else
            {
                langflag = "zh-cn";
            }
            Collection<ResourceDictionary> mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            List<int> languageIndices = new List<int>();
            int dictionaryIndex = 0;
            foreach (ResourceDictionary resourceDictionary in mergedDictionaries)
            {
                if (resourceDictionary.Source.ToString().Contains("Languages/"))
                {
                    languageIndices.Add(dictionaryIndex);
                }
                dictionaryIndex++;
            }
            languageIndices.Reverse(); // remove from the end so the earlier indices do not shift
            foreach (int index in languageIndices)
            {
                mergedDictionaries.RemoveAt(index);
            }
            ResourceDictionary languageDictionary = new ResourceDictionary();
            string uriString;
            try
            {
                uriString = string.Format("Languages/{0}.xaml", langflag.ToLower());
            }
            catch (Exception)
            {

                uriString = "Languages/zh-cn.xaml";
            }
            languageDictionary.Source = new Uri(uriString, UriKind.Relative);
            try
            {
                // If inserting the chosen dictionary throws, the zh-cn dictionary is inserted
                // instead.
                mergedDictionaries.Insert(0, languageDictionary);
            }
            catch(Exception)
            {
                languageDictionary.Source = new Uri("Languages/zh-cn.xaml", UriKind.Relative);
                mergedDictionaries.Insert(0, languageDictionary);
            }

        }
    }
}
