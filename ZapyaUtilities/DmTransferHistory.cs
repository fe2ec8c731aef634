using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// One transfer, sent or received: what the file offer said, where it goes, and how far it got.
  /// A batch offer (several files in one object) is one transfer with <see cref="Items"/>.
  /// </summary>
  public class DmTransferHistory
  {
    /// <summary>One file of a batch offer.</summary>
    public class Item
    {
      public string Name;
      public long Size;
      public string Url;
      public string Key;
    }

    public string Key { get; set; }
    public string FileName { get; set; }
    public long Size { get; set; }
    public string Category { get; set; }
    public string Url { get; set; }
    public bool IsDir { get; set; }
    /// <summary>The files of a batch offer (empty for a single file).</summary>
    public List<Item> Items { get; private set; }
    /// <summary>The device id of the PC or phone that offered the file.</summary>
    public string OwnerDeviceId { get; set; }
    /// <summary>The device id of the other end of this transfer.</summary>
    public string RemoteDeviceId { get; set; }
    public string RemoteNick { get; set; }
    public string RemotePlatform { get; set; }
    public int TransFileType { get; set; }
    public TransferType TransType { get; set; }
    public TransferStatus Status { get; set; }
    /// <summary>
    /// The folder a download goes into; null means the file save path.
    /// </summary>
    public string SaveFolder { get; set; }
    /// <summary>
    /// Where the file is: the local file for an upload, the file (or, for a batch, the folder) a
    /// download writes.
    /// </summary>
    public string TargetPath { get; set; }
    /// <summary>Bytes done so far.</summary>
    public long TransferredSize { get; set; }
    /// <summary>0-100.</summary>
    public int Progress { get; set; }
    public DateTime CreateTime { get; set; }

    // Download control, used by DmTransferManager.
    internal volatile bool StopRequested;
    internal int Running;
    internal CancellationTokenSource Cancel;
    internal volatile bool Deleted;
    // The batch's files downloaded in full, or for an upload served in full.
    internal readonly HashSet<int> DoneItems = new HashSet<int>();
    internal readonly Dictionary<int, string> ItemPaths = new Dictionary<int, string>();
    /// <summary>Where the last download run started in the file (more than 0 when it resumed).</summary>
    internal long LastStartOffset;

    public DmTransferHistory()
    {
      Items = new List<Item>();
      CreateTime = DateTime.Now;
      Status = TransferStatus.Waiting;
    }

    /// <summary>A transfer built from one file offer, as <see cref="DmTransferManager.CreateFileTransferObject"/> writes it.</summary>
    public static DmTransferHistory FromReceivedMsg(JObject offer)
    {
      DmTransferHistory h = new DmTransferHistory();
      h.FileName = offer.Value<string>(DmTransferConsts.KeyName);
      h.Size = offer.Value<long?>(DmTransferConsts.KeySize) ?? 0;
      h.Category = offer.Value<string>(DmTransferConsts.KeyCategory);
      h.Key = offer.Value<string>(DmTransferConsts.KeyKey);
      h.OwnerDeviceId = offer.Value<string>(DmTransferConsts.KeyDeviceId);
      h.Url = offer.Value<string>(DmTransferConsts.KeyUrl);
      h.IsDir = offer.Value<bool?>(DmTransferConsts.KeyIsDir) ?? false;
      JArray files = offer[DmTransferConsts.KeyFiles] as JArray;
      if (files != null)
      {
        foreach (JToken t in files)
        {
          JObject f = t as JObject;
          if (f == null)
            continue;
          h.Items.Add(new Item
          {
            Name = f.Value<string>(DmTransferConsts.KeyName),
            Size = f.Value<long?>(DmTransferConsts.KeySize) ?? 0,
            Url = f.Value<string>(DmTransferConsts.KeyUrl),
            Key = f.Value<string>(DmTransferConsts.KeyKey),
          });
        }
      }
      h.TransType = TransferType.Receive;
      return h;
    }
  }

  /// <summary>The transfers of this run, sent and received.</summary>
  public class DmTransferHistoryManager
  {
    private static readonly DmTransferHistoryManager instance = new DmTransferHistoryManager();
    private readonly List<DmTransferHistory> list = new List<DmTransferHistory>();

    public static DmTransferHistoryManager Instance
    {
      get { return instance; }
    }

    /// <summary>A snapshot, oldest first.</summary>
    public DmTransferHistory[] GetAll()
    {
      lock (list)
      {
        return list.ToArray();
      }
    }

    internal void Add(DmTransferHistory h)
    {
      lock (list)
      {
        if (!list.Contains(h))
          list.Add(h);
      }
    }

    internal bool Remove(DmTransferHistory h)
    {
      lock (list)
      {
        return list.Remove(h);
      }
    }

    /// <summary>
    /// The transfer with this key whose other end is deviceId (any other end when deviceId is
    /// empty), when it is still in the list.
    /// </summary>
    public bool FindRunningHistory(string deviceId, string key, out DmTransferHistory history)
    {
      history = null;
      lock (list)
      {
        foreach (DmTransferHistory h in list)
        {
          if (h.Key != key || (!string.IsNullOrEmpty(deviceId) && h.RemoteDeviceId != deviceId))
            continue;
          // An unfinished transfer wins over a finished one with the same key.
          if (history == null || (history.Status == TransferStatus.Done && h.Status != TransferStatus.Done))
            history = h;
        }
      }
      return history != null;
    }
  }
}
