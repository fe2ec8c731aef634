using System;
using System.Collections.Generic;
using System.IO;

namespace ZapyaUtilities
{
  /// <summary>One file shown in the resource browser.</summary>
  public class ResourceItem
  {
    public string Name { get; set; }
    public string FilePath { get; set; }
    public long Size { get; set; }
    public string Category { get; set; }
    public DateTime Time { get; set; }
    /// <summary>For history entries: the transfer.</summary>
    public DmTransferHistory Transfer { get; set; }
  }

  /// <summary>
  /// The lists of the resource browser: the scan folder's files by category (apps, pictures, audio
  /// and video, other files) and the transfer history. Each read looks at the folder again.
  /// </summary>
  public class ResourcesManager
  {
    private const int MaxFiles = 5000;
    private static readonly ResourcesManager instance = new ResourcesManager();

    public static ResourcesManager Instance
    {
      get { return instance; }
    }

    public List<ResourceItem> Apps
    {
      get { return Scan(c => c == DmTransferConsts.LocalFileCategoryApp); }
    }

    public List<ResourceItem> Pictures
    {
      get { return Scan(c => c == DmTransferConsts.LocalFileCategoryImage); }
    }

    public List<ResourceItem> Media
    {
      get { return Scan(c => c == DmTransferConsts.LocalFileCategoryAudio || c == DmTransferConsts.LocalFileCategoryVideo); }
    }

    public List<ResourceItem> CommonFiles
    {
      get { return Scan(c => c == DmTransferConsts.LocalFileCategoryDoc || c == DmTransferConsts.LocalFileCategoryOther); }
    }

    /// <summary>The transfers of this run, newest first.</summary>
    public List<ResourceItem> History
    {
      get
      {
        List<ResourceItem> items = new List<ResourceItem>();
        DmTransferHistory[] all = DmTransferHistoryManager.Instance.GetAll();
        for (int i = all.Length - 1; i >= 0; i--)
        {
          DmTransferHistory h = all[i];
          items.Add(new ResourceItem
          {
            Name = h.FileName,
            FilePath = h.TargetPath,
            Size = h.Size,
            Category = h.Category,
            Time = h.CreateTime,
            Transfer = h,
          });
        }
        return items;
      }
    }

    /// <summary>The scan folder: the setting, else the save path.</summary>
    private static string ScanFolder()
    {
      string folder = IniFile.Instance.GetScanfold();
      if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        folder = ZapyaFolderManager.ZapyaFolder;
      return folder;
    }

    private static List<ResourceItem> Scan(Func<string, bool> wanted)
    {
      List<ResourceItem> items = new List<ResourceItem>();
      Stack<string> dirs = new Stack<string>();
      dirs.Push(ScanFolder());
      int seen = 0;
      while (dirs.Count > 0 && seen < MaxFiles)
      {
        string dir = dirs.Pop();
        try
        {
          foreach (string f in Directory.GetFiles(dir))
          {
            if (++seen > MaxFiles)
              break;
            if (f.EndsWith(DmTransferConsts.PartialSuffix, StringComparison.OrdinalIgnoreCase))
              continue;
            string cat = DmTransferManager.GetZapyaCategoryByName(f);
            if (!wanted(cat))
              continue;
            FileInfo fi = new FileInfo(f);
            items.Add(new ResourceItem { Name = fi.Name, FilePath = fi.FullName, Size = fi.Length, Category = cat, Time = fi.LastWriteTime });
          }
          foreach (string d in Directory.GetDirectories(dir))
            dirs.Push(d);
        }
        catch (Exception)
        {
          // A folder that can't be read is skipped.
        }
      }
      return items;
    }
  }
}
