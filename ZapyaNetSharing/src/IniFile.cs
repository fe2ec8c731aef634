using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.ComponentModel;


namespace ZapyaNetSharing
{
    /// <summary>
    /// Wraps the kernel32 private-profile calls for one file. Every read and write goes to the file
    /// itself, and nothing is cached here.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// The buffer size, in characters, passed to the profile calls. Longer values or name lists
        /// come back truncated by the API.
        /// </summary>
        public const int MaxSectionSize = 32767;

        //
        // P/Invoke declarations
        //
        [SuppressUnmanagedCodeSecurity]
        private static class NativeMethods
        {
            // retrieve the names of the sections in an initialization file
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int GetPrivateProfileSectionNames(
                IntPtr lpszReturnBuffer,
                uint nSize,
                string lpFileName);

            // retrieves a string from the specified section in an
            // initialization file
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern uint GetPrivateProfileString(
                string lpAppName, // points to section name
                string lpKeyName, // points to key name
                string lpDefault, // points to default string
                StringBuilder lpReturnedString, // points to destination buffer
                int nSize, // size of destination buffer
                string lpFileName // points to initialization filename
                );

            // retrieves a string from the specified section in an
            // initialization file
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern uint GetPrivateProfileString(
                string lpAppName, // points to section name
                string lpKeyName, // points to key name
                string lpDefault, // points to default string
                [In, Out] char[] lpReturnedString, // points to destination buffer
                int nSize, // size of destination buffer
                string lpFileName // points to initialization filename
                );

            // retrieves a string from the specified section in an
            // initialization file
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int GetPrivateProfileString(
                string lpAppName, // points to section name
                string lpKeyName, // points to key name
                string lpDefault, // points to default string
                IntPtr lpReturnedString, // points to destination buffer
                uint nSize, // size of destination buffer
                string lpFileName // points to initialization filename
                );

            // Retrieves an integer associated with a key in the specified section in an
            // initialization file.
            // See http://msdn.microsoft.com/en-us/library/ms724345.aspx
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int GetPrivateProfileInt(
                string lpAppName, // points to section name
                string lpKeyName, // points to key name
                int lpDefault, // default value
                string lpFileName // points to initialization filename
                );

            // Retrieves all the keys and values for the specified section of an initialization file.
            // See http://msdn.microsoft.com/en-us/library/ms724346.aspx
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int GetPrivateProfileSection(
                string lpAppName, // section name
                IntPtr lpReturnedString, // return buffer
                uint nSize, // size of return buffer
                string lpFileName // initialization file name
                );

            // copies a string into the specified section of an initialization file
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool WritePrivateProfileString(
                string lpAppName, // pointer to section name
                string lpKeyName, // pointer to key name
                string lpString, // pointer to string to add
                string lpFileName // pointer to initialization filename
                );
        }

        //
        // Fields
        //
        private string m_path;

        //
        // Constructors
        //
        private IniFile(string path)
        {
            // The profile API looks in the Windows directory when given a bare file name, so the
            // path is made absolute here.
            m_path = System.IO.Path.GetFullPath(path);
        }

        //
        // Properties
        //
        public string Path
        {
            get
            {
                return m_path;
            }
        }

        //
        // Member Methods
        // GetString
        //
        public string GetString(string sectionName, string keyName, string defaultValue)
        {
            if (sectionName == null)
            {
                throw new ArgumentNullException("sectionName");
            }
            if (keyName == null)
            {
                throw new ArgumentNullException("keyName");
            }

            StringBuilder sb = new StringBuilder(MaxSectionSize);
            // A missing key and a key with an empty value both give 0 characters, and both return
            // defaultValue.
            UInt32 numChars = NativeMethods.GetPrivateProfileString(
                sectionName, keyName, defaultValue, sb, MaxSectionSize, m_path);
            
            // if the value is not found, return the default value
            if (numChars <= 0)
            {
                return defaultValue;
            }
            return sb.ToString();
        }

        public int GetInt16(string sectionName, string keyName, short defaultValue)
        {
            int returnValue = GetInt32(sectionName, keyName, (int)defaultValue);
            // Throws OverflowException outside -32768..32767; a stored 40000, for example, throws
            // instead of wrapping.
            return Convert.ToInt16(returnValue);
        }

        public int GetInt32(string sectionName, string keyName, int defaultValue)
        {
            if (sectionName == null)
            {
                throw new ArgumentNullException("sectionName");
            }
            if (keyName == null)
            {
                throw new ArgumentNullException("keyName");
            }
            // A missing key returns defaultValue.
            return NativeMethods.GetPrivateProfileInt(sectionName, keyName, defaultValue, m_path);
        }

        public double GetDouble(string sectionName, string keyName, double defaultValue)
        {
            string stringValue = GetString(sectionName, keyName, "");
            if ((stringValue == null) || (stringValue.Length == 0))
            {
                return defaultValue;
            }
            // Invariant culture matches WriteValue(double), so "1.5" reads back the same on any
            // system locale. Text that isn't a number throws FormatException.
            return Convert.ToDouble(stringValue, CultureInfo.InvariantCulture);
        }

        public List<KeyValuePair<string, string>> GetSectionValuesAsList(string sectionName)
        {
            if (sectionName == null)
            {
                throw new ArgumentNullException("sectionName");
            }

            string[] nullSeparatedStrings = null;
            int valLength;
            IntPtr ptr = Marshal.AllocCoTaskMem(MaxSectionSize * Marshal.SystemDefaultCharSize);
            try
            {
                valLength = NativeMethods.GetPrivateProfileSection(sectionName, ptr, MaxSectionSize, m_path);
                nullSeparatedStrings = ConvertNullSeparatedStringToStringArray(ptr, valLength);
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }

            List<KeyValuePair<string, string>> retVal =
                new List<KeyValuePair<string, string>>(nullSeparatedStrings.Length);
            for (int i = 0; i < nullSeparatedStrings.Length; i++)
            {
                // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c".
                // Duplicate keys are kept in file order.
                int equalsIndex = nullSeparatedStrings[i].IndexOf('=');
                if (equalsIndex < 0)
                {
                    // A line without '=' is a key with an empty value.
                    retVal.Add(new KeyValuePair<string, string>(nullSeparatedStrings[i], ""));
                    continue;
                }

                string key = nullSeparatedStrings[i].Substring(0, equalsIndex);
                string val = nullSeparatedStrings[i].Substring(equalsIndex + 1, nullSeparatedStrings[i].Length - equalsIndex - 1);

                retVal.Add(new KeyValuePair<string, string>(key, val));
            }

            return retVal;
        }

        public Dictionary<string, string> GetSectionValues(string sectionName)
        {
            List<KeyValuePair<string, string>> nameValues = GetSectionValuesAsList(sectionName);
            Dictionary<string, string> retVal = new Dictionary<string, string>(nameValues.Count);

            foreach (KeyValuePair<string, string> keyValue in nameValues)
            {
                // With duplicate keys, the first one in the file wins.
                if (!retVal.ContainsKey(keyValue.Key))
                {
                    retVal.Add(keyValue.Key, keyValue.Value);
                }
            }

            return retVal;
        }

        public string[] GetKeyNames(string sectionName)
        {
            if (sectionName == null)
            {
                throw new ArgumentNullException("sectionName");
            }

            string[] keyNames = null;

            IntPtr ptr = Marshal.AllocCoTaskMem(MaxSectionSize * Marshal.SystemDefaultCharSize);
            try
            {
                // A null key name makes the API return every key name in the section. An empty or
                // missing section gives an empty array.
                Int32 valLength = NativeMethods.GetPrivateProfileString(
                    sectionName, null, null, ptr, MaxSectionSize, m_path);
                keyNames = ConvertNullSeparatedStringToStringArray(ptr, valLength);
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }

            return keyNames;
        }

        public string[] GetSectionNames()
        {
            string[] sectionNames = null;

            IntPtr ptr = Marshal.AllocCoTaskMem(MaxSectionSize * Marshal.SystemDefaultCharSize);
            try
            {
                Int32 valLength = NativeMethods.GetPrivateProfileSectionNames(ptr, MaxSectionSize, m_path);
                sectionNames = ConvertNullSeparatedStringToStringArray(ptr, valLength);
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }

            return sectionNames;
        }

        private static string[] ConvertNullSeparatedStringToStringArray(IntPtr ptr, int valLength)
        {
            string[] retVal;

            // A zero length gives an empty array rather than one empty string.
            if (valLength == 0)
            {
                retVal = new string[0];
            }
            else
            {
                // The list ends in a double '\0' and the returned count excludes the final one.
                // For example "a\0b\0\0" returns 4, 3 chars "a\0b" are read, and the split gives
                // {"a","b"}.
                string valString = Marshal.PtrToStringAuto(ptr, valLength - 1); // Don't include the last '\0'

                // Split the array of keynames at the '\0' characters
                retVal = valString.Split(new char[] { '\0' });
            }

            return retVal;
        }

        private void WriteValueInternal(string sectionName, string keyName, string value)
        {
            // SetLastError on the import lets the parameterless Win32Exception pick up the error
            // code from this call.
            if (!NativeMethods.WritePrivateProfileString(sectionName, keyName, value, m_path))
            {
                throw new Win32Exception();
            }
        }

        public void WriteValue(string sectionName, string keyName, string value)
        {
            if (sectionName == null)
            {
                throw new ArgumentNullException("sectionName");
            }
            if (keyName == null)
            {
                throw new ArgumentNullException("keyName");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            WriteValueInternal(sectionName, keyName, value);
        }

        public void WriteValue(string sectionName, string keyName, short value)
        {
            WriteValue(sectionName, keyName, (int)value);
        }

        public void WriteValue(string sectionName, string keyName, int value)
        {
            // All numeric overloads write with the invariant culture so the Get methods parse them
            // back the same way.
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteValue(string sectionName, string keyName, float value)
        {
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteValue(string sectionName, string keyName, double value)
        {
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }

        public void DeleteKey(string sectionName, string keyName)
        {
            if (sectionName == null)
            {
                throw new ArgumentNullException("sectionName");
            }
            if (keyName == null)
            {
                throw new ArgumentNullException("keyName");
            }
            // A null value tells the API to remove the key.
            WriteValueInternal(sectionName, keyName, null);
        }

        public void DeleteSection(string sectionName)
        {
            if (sectionName == null)
            {
                throw new ArgumentNullException("sectionName");
            }
            // A null key name tells the API to remove the whole section.
            WriteValueInternal(sectionName, null, null);
        }

        //
        // IniFile Singleton store database config info
        //
        private static IniFile instance;
        public static IniFile Instance
        {
            get
            {
                return instance;
            }
        }

        public static void CreateInstance()
        {
            // The file lives at <LocalApplicationData>\PelvaDor\Zapya\ics.ini, and each folder
            // level is created if it is missing.
            string configPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            configPath += @"\PelvaDor";
            if (!Directory.Exists(configPath))
            {
                Directory.CreateDirectory(configPath);
            }
            configPath += @"\Zapya";
            if (!Directory.Exists(configPath))
            {
                Directory.CreateDirectory(configPath);
            }

            instance = new IniFile(configPath + @"\ics.ini");
        }

        public string GetVirtualHost()
        {
            // A ';'-separated list of adapter names. The built-in list is returned only while the
            // key is missing from the file.
            return GetString("Info", "VirtualHost",
                "Microsoft Hosted Network Virtual Adapter;" +
                "Microsoft 托管网络虚拟适配器;" +
                "Microsoft Virtual WiFi Miniport Adapter;");
        }

        public void AddVirtualHost(string mynet)
        {
            string myhost = GetVirtualHost();
            
            // A trailing ';' is trimmed first so no empty entry appears. For example "A;B;" plus
            // "C" gives "A;B;C". An existing name is not checked for, so adding it twice stores it
            // twice. On the first call, the built-in list plus the new name is written to the
            // file.
            string newhost = string.Format("{0};{1}", myhost.TrimEnd(new char[] {';'}), mynet);
            WriteValue("Info", "VirtualHost", newhost);
        }
    }

}
