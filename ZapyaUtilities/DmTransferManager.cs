using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// File transfer: describes the files this PC offers (served by <see cref="DmHttpServer"/>),
  /// downloads the files peers offer into the save folder with resume, and keeps every transfer's
  /// status in <see cref="DmTransferHistoryManager"/>.
  /// </summary>
  public class DmTransferManager
  {
    private static readonly DmTransferManager instance = new DmTransferManager();
    private static readonly HttpClient http = CreateHttpClient();
    private const int ChunkSize = 64 * 1024;
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Transfers added this session (the engine rolls it back for refused ones).</summary>
    public static int TotalTransferNum;

    // Files this PC offers: key -> full path.
    private readonly Dictionary<string, string> offers = new Dictionary<string, string>();
    // Uploads deleted on this side: "deviceId|key" pairs the server refuses from now on.
    private readonly HashSet<string> revoked = new HashSet<string>();

    /// <summary>Raised when the transfer list or a transfer's status changed.</summary>
    public event EventHandler DataSetChanged;

    public static DmTransferManager Instance
    {
      get { return instance; }
    }

    private static HttpClient CreateHttpClient()
    {
      HttpClientHandler handler = new HttpClientHandler();
      handler.UseProxy = false;
      handler.AllowAutoRedirect = false;
      HttpClient client = new HttpClient(handler);
      client.Timeout = TimeSpan.FromSeconds(30);
      return client;
    }

    #region Offers

    /// <summary>
    /// The JSON that describes one file to the peers: name, size, category, key, this PC's device
    /// id and the URL where the HTTP server serves it. With share set the file is offered, so the
    /// server hands it out. Null when the file can't be read.
    /// </summary>
    public static JObject CreateFileTransferObject(string path, bool share)
    {
      try
      {
        if (string.IsNullOrEmpty(path))
          return null;
        FileInfo fi = new FileInfo(path);
        if (!fi.Exists)
          return null;
        string key = Guid.NewGuid().ToString("N");
        JObject o = new JObject();
        o[DmTransferConsts.KeyName] = fi.Name;
        o[DmTransferConsts.KeySize] = fi.Length;
        o[DmTransferConsts.KeyCategory] = GetZapyaCategoryByName(fi.Name);
        o[DmTransferConsts.KeyKey] = key;
        o[DmTransferConsts.KeyDeviceId] = Utilities.GetImei();
        // Loopback until a send puts in the address this PC has facing the receiver.
        o[DmTransferConsts.KeyUrl] = MakeUrl(IPAddress.Loopback.ToString(), key, fi.Name);
        o[DmTransferConsts.KeyTime] = Utilities.CurrentTimeMillis();
        o[DmTransferConsts.KeyIsDir] = false;
        if (share)
        {
          lock (instance.offers)
          {
            instance.offers[key] = fi.FullName;
          }
        }
        return o;
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Error("CreateFileTransferObject " + path + ": " + e.Message);
        return null;
      }
    }

    /// <summary>
    /// One object for a batch of files of one category; each file is offered on its own and listed
    /// under "files". Unreadable files are left out; null when none is readable.
    /// </summary>
    public JObject CreateDirTransferObject(string[] paths, string category)
    {
      if (paths == null)
        return null;
      JArray files = new JArray();
      long total = 0;
      foreach (string p in paths)
      {
        JObject f = CreateFileTransferObject(p, true);
        if (f == null)
          continue;
        files.Add(f);
        total += f.Value<long>(DmTransferConsts.KeySize);
      }
      if (files.Count == 0)
        return null;
      JObject o = new JObject();
      o[DmTransferConsts.KeyName] = string.Format("{0} ({1})", category, files.Count);
      o[DmTransferConsts.KeySize] = total;
      o[DmTransferConsts.KeyCategory] = category;
      o[DmTransferConsts.KeyKey] = Guid.NewGuid().ToString("N");
      o[DmTransferConsts.KeyDeviceId] = Utilities.GetImei();
      o[DmTransferConsts.KeyTime] = Utilities.CurrentTimeMillis();
      o[DmTransferConsts.KeyIsDir] = true;
      o[DmTransferConsts.KeyFiles] = files;
      return o;
    }

    /// <summary>"image", "audio", "video", "app", "doc" or "other", by the name's extension.</summary>
    public static string GetZapyaCategoryByName(string name)
    {
      string ext = "";
      try
      {
        ext = Path.GetExtension(name ?? "").ToLowerInvariant();
      }
      catch (ArgumentException)
      {
      }
      switch (ext)
      {
        case ".jpg": case ".jpeg": case ".png": case ".gif": case ".bmp": case ".webp": case ".tif":
        case ".tiff": case ".heic": case ".ico":
          return DmTransferConsts.LocalFileCategoryImage;
        case ".mp3": case ".wav": case ".wma": case ".aac": case ".flac": case ".ogg": case ".m4a":
        case ".amr": case ".ape": case ".mid":
          return DmTransferConsts.LocalFileCategoryAudio;
        case ".mp4": case ".avi": case ".mkv": case ".mov": case ".wmv": case ".flv": case ".3gp":
        case ".rmvb": case ".rm": case ".mpg": case ".mpeg": case ".webm": case ".m4v":
          return DmTransferConsts.LocalFileCategoryVideo;
        case ".apk": case ".exe": case ".msi": case ".ipa": case ".xap":
          return DmTransferConsts.LocalFileCategoryApp;
        case ".txt": case ".doc": case ".docx": case ".xls": case ".xlsx": case ".ppt": case ".pptx":
        case ".pdf": case ".rtf": case ".csv": case ".epub":
          return DmTransferConsts.LocalFileCategoryDoc;
        default:
          return DmTransferConsts.LocalFileCategoryOther;
      }
    }

    internal bool TryGetOffer(string key, out string path)
    {
      lock (offers)
      {
        return offers.TryGetValue(key ?? "", out path);
      }
    }

    internal bool IsRevoked(string deviceId, string key)
    {
      lock (revoked)
      {
        return revoked.Contains((deviceId ?? "") + "|" + key);
      }
    }

    private static string MakeUrl(string host, string key, string name)
    {
      return string.Format("http://{0}:{1}{2}{3}/{4}", host, DmHttpServer.Instance.Port,
        DmTransferConsts.FileUrlPrefix, key, Uri.EscapeDataString(name ?? ""));
    }

    /// <summary>
    /// The offer's URL with its host set to the address this PC has facing remoteIp (the offer and
    /// its batch entries are copied, not changed).
    /// </summary>
    internal static JObject ForReceiver(JObject offer, string remoteIp)
    {
      JObject copy = (JObject)offer.DeepClone();
      string host = LocalIpManager.Instance.ChooseLocalIpByRemote(remoteIp);
      if (string.IsNullOrEmpty(host))
        return copy;
      SetHost(copy, host);
      JArray files = copy[DmTransferConsts.KeyFiles] as JArray;
      if (files != null)
      {
        foreach (JObject f in files)
          SetHost(f, host);
      }
      return copy;
    }

    private static void SetHost(JObject o, string host)
    {
      string url = o.Value<string>(DmTransferConsts.KeyUrl);
      Uri uri;
      if (url != null && Uri.TryCreate(url, UriKind.Absolute, out uri))
      {
        UriBuilder b = new UriBuilder(uri);
        b.Host = host;
        o[DmTransferConsts.KeyUrl] = b.Uri.AbsoluteUri;
      }
    }

    /// <summary>Records that this PC offered offer to the peer remoteDeviceId (one upload task).</summary>
    internal DmTransferHistory AddUploadTask(JObject offer, string remoteDeviceId, string remoteNick)
    {
      DmTransferHistory h = DmTransferHistory.FromReceivedMsg(offer);
      h.TransType = TransferType.Send;
      h.RemoteDeviceId = remoteDeviceId;
      h.RemoteNick = remoteNick;
      string path;
      if (TryGetOffer(h.Key, out path))
        h.TargetPath = path;
      else if (h.Items.Count > 0 && TryGetOffer(h.Items[0].Key, out path))
        h.TargetPath = Path.GetDirectoryName(path);
      DmTransferHistoryManager.Instance.Add(h);
      Interlocked.Increment(ref TotalTransferNum);
      return h;
    }

    /// <summary>The upload of key to deviceId, when this PC recorded one (a batch's file counts as its batch).</summary>
    internal DmTransferHistory FindUpload(string deviceId, string key)
    {
      if (string.IsNullOrEmpty(deviceId))
        return null;
      foreach (DmTransferHistory h in DmTransferHistoryManager.Instance.GetAll())
      {
        if (h.TransType != TransferType.Send || h.RemoteDeviceId != deviceId)
          continue;
        if (h.Key == key)
          return h;
        foreach (DmTransferHistory.Item i in h.Items)
        {
          if (i.Key == key)
            return h;
        }
      }
      return null;
    }

    #endregion

    #region Downloads

    /// <summary>
    /// Adds a download of a peer's offer and starts it on a background thread. The file goes into
    /// history.SaveFolder, or the file save path when that is null.
    /// </summary>
    public void AddDownloadTask(DmTransferHistory history, bool notifyUi)
    {
      if (history == null)
        return;
      history.TransType = TransferType.Receive;
      history.Status = TransferStatus.Waiting;
      DmTransferHistoryManager.Instance.Add(history);
      Interlocked.Increment(ref TotalTransferNum);
      StartBackground(history);
      if (notifyUi)
        NotifyDataSetChanged();
    }

    /// <summary>Restarts a stopped or failed download where it left off.</summary>
    public void StartDownloadTask(DmTransferHistory history)
    {
      if (history == null || history.TransType != TransferType.Receive || history.Status == TransferStatus.Done)
        return;
      if (Volatile.Read(ref history.Running) != 0 && !history.StopRequested)
        return;
      DmTransferHistoryManager.Instance.Add(history);
      history.Deleted = false;
      history.Status = TransferStatus.Waiting;
      StartBackground(history);
      NotifyDataSetChanged();
    }

    /// <summary>Pauses a transfer on this side; the part already downloaded is kept for a restart.</summary>
    public void StopDownloadTask(DmTransferHistory history)
    {
      if (history == null)
        return;
      RequestStop(history);
      if (history.Status == TransferStatus.Running || history.Status == TransferStatus.Waiting)
        history.Status = TransferStatus.Paused;
      NotifyDataSetChanged();
    }

    /// <summary>Stops serving a file the receiver paused; it is served again when the receiver asks again.</summary>
    public void StopUploadTask(DmTransferHistory history)
    {
      if (history == null)
        return;
      RequestStop(history);
      if (history.Status != TransferStatus.Done)
        history.Status = TransferStatus.STATUS_CANCELED;
      NotifyDataSetChanged();
    }

    /// <summary>
    /// Stops a transfer and removes it from the list. With deletePartial, an unfinished download's
    /// partial data is deleted; finished files are always kept. A deleted upload is not served to
    /// that peer again.
    /// </summary>
    public void DeleteTask(DmTransferHistory history, bool deletePartial)
    {
      if (history == null)
        return;
      history.Deleted = deletePartial;
      RequestStop(history);
      if (history.Status != TransferStatus.Done)
        history.Status = TransferStatus.STATUS_CANCELED;
      if (history.TransType == TransferType.Send && !string.IsNullOrEmpty(history.RemoteDeviceId))
      {
        lock (revoked)
        {
          revoked.Add(history.RemoteDeviceId + "|" + history.Key);
          foreach (DmTransferHistory.Item i in history.Items)
            revoked.Add(history.RemoteDeviceId + "|" + i.Key);
        }
      }
      DmTransferHistoryManager.Instance.Remove(history);
      if (deletePartial && history.TransType == TransferType.Receive && Volatile.Read(ref history.Running) == 0)
        DeletePartials(history);
      NotifyDataSetChanged();
    }

    public void DeleteAllTask(bool asHost)
    {
      foreach (DmTransferHistory h in DmTransferHistoryManager.Instance.GetAll())
        DeleteTask(h, true);
    }

    /// <summary>Ends every unfinished transfer when the group goes away; they count as failed.</summary>
    public void DisconnectAllTask()
    {
      foreach (DmTransferHistory h in DmTransferHistoryManager.Instance.GetAll())
      {
        if (h.Status == TransferStatus.Running || h.Status == TransferStatus.Waiting)
        {
          RequestStop(h);
          h.Status = TransferStatus.Failed;
        }
      }
      NotifyDataSetChanged();
    }

    public void NotifyDataSetChanged()
    {
      DataSetChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void RequestStop(DmTransferHistory h)
    {
      h.StopRequested = true;
      h.Cancel?.Cancel();
    }

    private void StartBackground(DmTransferHistory h)
    {
      Thread t = new Thread(() =>
      {
        // A restart right after a stop waits for the stopped run to let go of the file.
        for (int i = 0; i < 100 && Volatile.Read(ref h.Running) != 0; i++)
          Thread.Sleep(50);
        RunDownload(h);
      });
      t.IsBackground = true;
      t.Name = "download " + h.Key;
      t.Start();
    }

    /// <summary>
    /// Downloads history synchronously (resuming what is on disk) and returns true when the file,
    /// or every file of a batch, is complete. False when it failed, was stopped, or is already
    /// being downloaded.
    /// </summary>
    internal bool RunDownload(DmTransferHistory h)
    {
      if (Interlocked.CompareExchange(ref h.Running, 1, 0) != 0)
        return false;
      bool ok = false;
      // Not disposed: a stop may still cancel it after the run ends.
      CancellationTokenSource cts = new CancellationTokenSource();
      try
      {
        h.StopRequested = false;
        h.Cancel = cts;
        h.Status = TransferStatus.Running;
        NotifyDataSetChanged();
        string folder = ZapyaFolderManager.FolderFor(h);
        Directory.CreateDirectory(folder);
        if (h.IsDir || h.Items.Count > 0)
        {
          if (h.TargetPath == null)
            h.TargetPath = folder;
          if (h.Size <= 0)
          {
            foreach (DmTransferHistory.Item i in h.Items)
              h.Size += i.Size;
          }
          ok = true;
          long before = 0;
          for (int i = 0; i < h.Items.Count && ok; i++)
          {
            DmTransferHistory.Item item = h.Items[i];
            string path;
            if (!h.ItemPaths.TryGetValue(i, out path))
            {
              path = UniquePath(folder, SafeName(item.Name));
              h.ItemPaths[i] = path;
            }
            if (!h.DoneItems.Contains(i))
            {
              ok = DownloadOne(h, item.Url, path, item.Size, before, cts.Token);
              if (ok)
                h.DoneItems.Add(i);
            }
            before += item.Size;
          }
        }
        else
        {
          if (h.TargetPath == null)
            h.TargetPath = UniquePath(folder, SafeName(h.FileName));
          ok = DownloadOne(h, h.Url, h.TargetPath, h.Size, 0, cts.Token);
        }
      }
      catch (Exception e)
      {
        if (h.StopRequested)
          loggers.loger.Instance.Debug("download " + h.FileName + " stopped");
        else
          loggers.loger.Instance.Error("download " + h.FileName + ": " + e.Message);
        ok = false;
      }
      finally
      {
        h.Cancel = null;
        if (ok)
        {
          h.Status = TransferStatus.Done;
          SetProgress(h, h.Size);
          TransferLogManager.Instance.RecordFile(TransferType.Receive, h.Size, true);
        }
        else if (!h.StopRequested)
        {
          h.Status = TransferStatus.Failed;
          TransferLogManager.Instance.RecordFile(TransferType.Receive, h.TransferredSize, false);
        }
        if (h.Deleted)
          DeletePartials(h);
        Volatile.Write(ref h.Running, 0);
        NotifyDataSetChanged();
      }
      return ok;
    }

    /// <summary>Downloads url into target, continuing a partial file; before = bytes of the batch already done.</summary>
    private bool DownloadOne(DmTransferHistory h, string url, string target, long size, long before, CancellationToken token)
    {
      if (string.IsNullOrEmpty(url))
        return false;
      string part = target + DmTransferConsts.PartialSuffix;
      long have = File.Exists(part) ? new FileInfo(part).Length : 0;
      if (size > 0 && have > size)
      {
        File.Delete(part);
        have = 0;
      }
      h.LastStartOffset = have;
      SetProgress(h, before + have);

      HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
      req.Headers.TryAddWithoutValidation(DmTransferConsts.DeviceIdHeader, Utilities.GetImei());
      if (have > 0)
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
      using (req)
      using (HttpResponseMessage resp = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult())
      {
        FileMode mode;
        if (resp.StatusCode == HttpStatusCode.PartialContent && have > 0)
        {
          mode = FileMode.Append;
        }
        else if (resp.StatusCode == HttpStatusCode.OK)
        {
          mode = FileMode.Create;
          have = 0;
          h.LastStartOffset = 0;
        }
        else if ((int)resp.StatusCode == 416 && size > 0 && have == size)
        {
          return Finish(part, target, h);
        }
        else
        {
          loggers.loger.Instance.Error(string.Format("download {0}: HTTP {1}", url, (int)resp.StatusCode));
          return false;
        }

        using (Stream src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
        using (FileStream dst = new FileStream(part, mode, FileAccess.Write, FileShare.Read))
        {
          byte[] buf = new byte[ChunkSize];
          while (true)
          {
            if (h.StopRequested)
              return false;
            Task<int> read = src.ReadAsync(buf, 0, buf.Length, token);
            if (!read.Wait(IdleTimeout))
            {
              loggers.loger.Instance.Error("download " + url + ": no data for " + IdleTimeout.TotalSeconds + " s");
              return false;
            }
            int n = read.Result;
            if (n <= 0)
              break;
            dst.Write(buf, 0, n);
            have += n;
            SetProgress(h, before + have);
          }
        }
      }
      if (h.StopRequested)
        return false;
      if (size > 0 && have != size)
      {
        loggers.loger.Instance.Error(string.Format("download {0}: got {1} of {2} bytes", url, have, size));
        return false;
      }
      return Finish(part, target, h);
    }

    private static bool Finish(string part, string target, DmTransferHistory h)
    {
      string final = target;
      if (File.Exists(final))
      {
        final = UniquePath(Path.GetDirectoryName(target), Path.GetFileName(target));
        if (!h.IsDir && h.Items.Count == 0)
          h.TargetPath = final;
      }
      File.Move(part, final);
      return true;
    }

    /// <summary>Records bytes done and passes a changed percentage on to NetworkManager.FileTransferProgress.</summary>
    internal static void SetProgress(DmTransferHistory h, long done)
    {
      h.TransferredSize = done;
      int pct = h.Size > 0 ? (int)Math.Min(100, done * 100 / h.Size) : (h.Status == TransferStatus.Done ? 100 : 0);
      if (pct == h.Progress)
        return;
      h.Progress = pct;
      NetworkManager.Instance.FileTransferProgress = pct;
    }

    private static void DeletePartials(DmTransferHistory h)
    {
      try
      {
        if (h.IsDir || h.Items.Count > 0)
        {
          foreach (KeyValuePair<int, string> p in h.ItemPaths)
          {
            if (!h.DoneItems.Contains(p.Key) && File.Exists(p.Value + DmTransferConsts.PartialSuffix))
              File.Delete(p.Value + DmTransferConsts.PartialSuffix);
          }
        }
        else if (h.TargetPath != null && File.Exists(h.TargetPath + DmTransferConsts.PartialSuffix))
        {
          File.Delete(h.TargetPath + DmTransferConsts.PartialSuffix);
        }
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Warn("delete partial of " + h.FileName + ": " + e.Message);
      }
    }

    /// <summary>A plain file name from a peer's name: no folders, no characters Windows refuses.</summary>
    internal static string SafeName(string name)
    {
      string n = (name ?? "").Replace('\\', '/');
      n = n.Substring(n.LastIndexOf('/') + 1);
      char[] bad = "<>:\"|?*".ToCharArray();
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      foreach (char c in n)
      {
        if (c < 32 || Array.IndexOf(bad, c) >= 0)
          sb.Append('_');
        else
          sb.Append(c);
      }
      n = sb.ToString().Trim().TrimEnd('.');
      if (n.Length == 0 || n == "." || n == "..")
        n = "file";
      return n;
    }

    /// <summary>folder/name, or "name (n).ext" when that file (or its partial) exists.</summary>
    private static string UniquePath(string folder, string name)
    {
      string path = Path.Combine(folder, name);
      string stem = Path.GetFileNameWithoutExtension(name);
      string ext = Path.GetExtension(name);
      for (int n = 1; File.Exists(path) || File.Exists(path + DmTransferConsts.PartialSuffix) || Directory.Exists(path); n++)
        path = Path.Combine(folder, string.Format("{0} ({1}){2}", stem, n, ext));
      return path;
    }

    #endregion
  }
}
