/*
 * Holds the settings in memory as named sections of key/value maps, parsed once from the file when
 * the instance is built. Reads only look in memory and never touch the disk. Each write updates
 * the map and then rewrites the whole file from it, under the same lock that reads take.
 * Partial-class files such as IniFile.Wifi.cs add typed getters and setters on top of ReadValue
 * and WriteValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZapyaUtilities
{
  /// <summary>
  /// The program's settings, kept as an ini-style file ([section] then key=value lines) under the
  /// user's local application data folder. Every setter writes the file at once.
  /// </summary>
  public partial class IniFile
  {
    /// <summary>
    /// Instance loads DefaultPath once, on first access; later changes to the file on disk are
    /// never read back.
    /// </summary>
    private static readonly Lazy<IniFile> instance = new Lazy<IniFile>(() => new IniFile(DefaultPath));
    private readonly object fileLock = new object();
    /// <summary>
    /// Section names and keys compare ignoring case, so "[wifi]" and "[Wifi]" land in one map.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> sections =
      new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    public static string DataFolder
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zapya"); }
    }

    public static string DefaultPath
    {
      get { return Path.Combine(DataFolder, "config.ini"); }
    }

    public static IniFile Instance
    {
      get { return instance.Value; }
    }

    public string FilePath { get; private set; }

    internal IniFile(string path)
    {
      FilePath = path;
      // With no file, every read returns its default until the first write creates the file.
      if (!File.Exists(path))
        return;
      Dictionary<string, string> current = null;
      foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
      {
        string line = raw.Trim();
        // Lines starting with ';' are skipped and, with blank lines, are not written back on the
        // next save.
        if (line.Length == 0 || line.StartsWith(";"))
          continue;
        if (line.StartsWith("[") && line.EndsWith("]"))
        {
          current = Section(line.Substring(1, line.Length - 2));
          continue;
        }
        // The line splits at its first '=', so "a=b=c" stores key "a" with value "b=c". Key/value
        // lines before any header are dropped, and a repeated key keeps its last value.
        int eq = line.IndexOf('=');
        if (current != null && eq > 0)
          current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
      }
    }

    /// <summary>The value of key in section, or def when it is not set.</summary>
    public string ReadValue(string section, string key, string def = "")
    {
      lock (fileLock)
      {
        Dictionary<string, string> keys;
        string value;
        if (sections.TryGetValue(section, out keys) && keys.TryGetValue(key, out value))
          return value;
        return def;
      }
    }

    public void WriteValue(string section, string key, string value)
    {
      lock (fileLock)
      {
        Section(section)[key] = value ?? "";
        StringBuilder text = new StringBuilder();
        foreach (KeyValuePair<string, Dictionary<string, string>> s in sections)
        {
          text.Append('[').Append(s.Key).AppendLine("]");
          foreach (KeyValuePair<string, string> k in s.Value)
            text.Append(k.Key).Append('=').AppendLine(k.Value);
        }
        // This creates the Zapya folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, text.ToString(), Encoding.UTF8);
      }
    }

    /// <summary>
    /// Only WriteValue and loading call this, so a read of an unknown section adds nothing to the
    /// map.
    /// </summary>
    private Dictionary<string, string> Section(string name)
    {
      Dictionary<string, string> keys;
      if (!sections.TryGetValue(name, out keys))
      {
        keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        sections[name] = keys;
      }
      return keys;
    }
  }
}
