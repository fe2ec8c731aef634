using System;
using System.Collections.Generic;
using System.IO;

namespace ZapyaUtilities
{
  /// <summary>
  /// The folder received files go into (the file save path) and the sub-folders kept under it.
  /// </summary>
  public static class ZapyaFolderManager
  {
    private static readonly object sync = new object();
    private static string root;
    private static Dictionary<string, string> subFolder = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The names of the sub-folders kept under the save path.</summary>
    private static readonly string[] SubFolderNames = { "Backup", "Clipboard", "Chat" };

    /// <summary>The save path: set by SetZapyaFolder, else read from the settings.</summary>
    public static string ZapyaFolder
    {
      get
      {
        lock (sync)
        {
          if (root == null)
            SetRoot(SavePathFromSettings());
          return root;
        }
      }
    }

    /// <summary>Sub-folder name → full path under the save path ("Backup", "Clipboard", "Chat").</summary>
    public static IDictionary<string, string> SubFolder
    {
      get
      {
        lock (sync)
        {
          if (root == null)
            SetRoot(SavePathFromSettings());
          return new Dictionary<string, string>(subFolder, StringComparer.OrdinalIgnoreCase);
        }
      }
    }

    /// <summary>Makes path the save path and creates it and its sub-folders.</summary>
    public static void SetZapyaFolder(string path)
    {
      if (string.IsNullOrEmpty(path))
        return;
      lock (sync)
      {
        SetRoot(path);
      }
      try
      {
        Directory.CreateDirectory(path);
        foreach (string f in subFolder.Values)
          Directory.CreateDirectory(f);
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Error("SetZapyaFolder " + path + ": " + e.Message);
      }
    }

    private static void SetRoot(string path)
    {
      root = Path.GetFullPath(path);
      Dictionary<string, string> subs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (string name in SubFolderNames)
        subs[name] = Path.Combine(root, name);
      subFolder = subs;
    }

    private static string SavePathFromSettings()
    {
      string path = IniFile.Instance.GetFileSavePath();
      if (string.IsNullOrEmpty(path) || path == "N/A")
        path = Utilities.GetDefaultFileSavePath();
      return path;
    }

    /// <summary>The folder a download goes into: its SaveFolder, else the save path.</summary>
    internal static string FolderFor(DmTransferHistory h)
    {
      return string.IsNullOrEmpty(h.SaveFolder) ? ZapyaFolder : h.SaveFolder;
    }

    /// <summary>False when the disk of the transfer's destination lacks the room for what is left of it.</summary>
    public static bool CheckDestDisk(DmTransferHistory h)
    {
      try
      {
        long needed = Math.Max(0, h.Size - h.TransferredSize);
        long free = FreeSpace(FolderFor(h));
        return free < 0 || needed <= free;
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Warn("CheckDestDisk: " + e.Message);
        return true;
      }
    }

    /// <summary>Free bytes on the disk holding folder (the mount with the longest matching root); -1 when unknown.</summary>
    private static long FreeSpace(string folder)
    {
      string full = Path.GetFullPath(folder);
      DriveInfo best = null;
      foreach (DriveInfo d in DriveInfo.GetDrives())
      {
        string r;
        try
        {
          if (!d.IsReady)
            continue;
          r = d.RootDirectory.FullName;
        }
        catch (Exception)
        {
          continue;
        }
        bool under = full.StartsWith(r, StringComparison.OrdinalIgnoreCase)
          && (full.Length == r.Length || r.EndsWith(Path.DirectorySeparatorChar.ToString()) || full[r.Length] == Path.DirectorySeparatorChar);
        if (under && (best == null || r.Length > best.RootDirectory.FullName.Length))
          best = d;
      }
      return best == null ? -1 : best.AvailableFreeSpace;
    }
  }
}
