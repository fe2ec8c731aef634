/*
 * Reads two things from the Windows registry: whether a named verb exists under
 * HKEY_CLASSES_ROOT\*\shell, and the install folder recorded by the Zapya uninstall entry. The
 * class is a lazily created singleton reached through Instance and holds no other state, so its
 * methods can be called in any order. GetZapyaInstallPath logs lookup errors through
 * loger.Instance instead of throwing, so the logger must exist before that call. IsKeyExists has
 * no catch and lets its exceptions through.
 */
using System;
using Microsoft.Win32;
using loggers;

namespace ZapyaNetSharing
{
    public class RegManager
    {
        private static String InstallDirKeyName = "InstallLocation";       // 注册表路径名

        /// <summary>
        /// Matched with Contains, so an entry key with a suffix after the GUID, such as the _is1
        /// form noted below, also matches.
        /// </summary>
        private static String ZapyaGUID = "{26096B28-1A2B-416E-BC67-B9A0A1CBB10E}";     // 对应着卸载程序的guid

        private static RegManager m_Instance = null;

        private RegManager()
        {
        }

        /// <summary>
        /// Built on first read if CreateInstance has not run.
        /// </summary>
        public static RegManager Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new RegManager();
                }

                return m_Instance;
            }
        }

        /// <summary>
        /// Being an instance method, it can only be reached through an existing instance, for
        /// example Instance.CreateInstance().
        /// </summary>
        public void CreateInstance()
        {
            m_Instance = new RegManager();
        }

        // 检查项是否注册
        public bool IsKeyExists(string strKeyName)
        {
            RegistryKey key = Registry.ClassesRoot;
            RegistryKey subKey = key.OpenSubKey(@"*\shell");
            string[] subNames = subKey.GetSubKeyNames();
            foreach (string name in subNames)
            {
                // Names are compared exactly, case included.
                if (name == strKeyName)
                {
                    subKey.Close();
                    key.Close();
                    return true;
                }
            }

            subKey.Close();
            key.Close();
            return false;
        }

        //得到zapya安装路径
        public string GetZapyaInstallPath()
        {

            string installPath = "";
            try
            {
                // 获取zapya对应的卸载节点
                string zapyaItemName = RegManager.ZapyaGUID;

                RegistryKey localMachine = Registry.LocalMachine;

                //遍历节点{26096B28-1A2B-416E-BC67-B9A0A1CBB10E}_is1
                try
                {
                    // Both the native and the WOW6432Node uninstall lists are scanned, and every
                    // match overwrites installPath. A match in the second list therefore wins, and
                    // the result stays "" when neither list has one.
                    RegistryKey uninstallKey = localMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    string[] subKeysName;
                    try
                    {
                        // If the key is absent, OpenSubKey returns null and this call throws; the
                        // catch logs it and the scan moves on to the other list.
                        subKeysName = uninstallKey.GetSubKeyNames(); //取得所有项

                        foreach (string name in subKeysName)
                        {
                            if (name.Contains(zapyaItemName))
                            {

                                RegistryKey entryKey = uninstallKey.OpenSubKey(name);
                                installPath = (String)entryKey.GetValue(InstallDirKeyName);
                                entryKey.Close();
                            }
                        }
                        uninstallKey.Close();
                    }
                    catch (Exception err)
                    {
                        loger.Instance.Error(err.Message);
                    }

                    // 64位系统操作位置会不一样
                    uninstallKey = localMachine.OpenSubKey(
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\");
                    try
                    {
                        subKeysName = uninstallKey.GetSubKeyNames(); //取得所有项

                        foreach (string name in subKeysName)
                        {
                            if (name.Contains(zapyaItemName))
                            {

                                RegistryKey entryKey = uninstallKey.OpenSubKey(name);
                                installPath = (String)entryKey.GetValue(InstallDirKeyName);
                                entryKey.Close();
                            }
                        }
                        uninstallKey.Close();
                    }
                    catch (Exception err)
                    {
                        loger.Instance.Error(err.Message);
                    }
                }
                catch (Exception err)
                {
                    loger.Instance.Error(err.Message);
                }
            }
            catch (Exception err)
            {
                loger.Instance.Error(err.Message);
            }

            // Empty when nothing matched or every lookup failed.
            return installPath;
        }
    }
}
