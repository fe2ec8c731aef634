using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using loggers;
using ZapyaAuth;

namespace ZapyaUtilities.CamelLib
{
  /// <summary>
  /// Phone backup to this PC. A device binds first (<see cref="HandleXAuthMsg"/> and the certify
  /// center's PIN check); then it can send its backup list (13003), ask for the list of its files
  /// kept here (13004) and ask for some of them back (13005). Every answer goes back to the device
  /// as an FSP MESSAGE whose content has the same "function" and a "result":
  /// auth: {"function":13002,"id":"&lt;device id&gt;","pin":"&lt;pin the device shows&gt;"}
  ///   answer "result": "ok" | "already_authed" | "wrong_password" | "refused", "device_id": this PC's id;
  /// backup: {"function":13003,"platform":"...","list":[file offers]}
  ///   answer "result": "done" | "not_authed", "count", "failed";
  /// restore list: {"function":13004} answer "result", "list":[{"id","name","path","size","time"}];
  /// get files: {"function":13005,"list":[ids from the restore list]} answer "result", "count",
  ///   and the files come as a file offer (INVITE).
  /// A device's id is the IMEI of the group member at its address, or the message's "id" when that
  /// member is not known.
  /// </summary>
  public class BackupManager
  {
    internal const string AuthResultOk = "ok";
    internal const string AuthResultAlreadyAuthed = "already_authed";
    internal const string AuthResultWrongPassword = "wrong_password";
    internal const string AuthResultRefused = "refused";
    internal const string ResultNotAuthed = "not_authed";

    private static readonly BackupManager instance = new BackupManager();

    public static BackupManager Instance
    {
      get { return instance; }
    }

    /// <summary>Gets the auth events (see also certifyCenter.RegServerEventHandler).</summary>
    public AuthEventHandleDelegate onAuthEventHandler;

    public readonly CertifyCenter certifyCenter;

    /// <summary>Sends an FSP message (to ip, method, contents); tests catch the answers here.</summary>
    internal Action<string, string, JArray> sendFspMessage =
      (ip, method, contents) => NetworkManager.Instance.SendFspMessage(ip, method, contents);

    private BackupManager()
    {
      certifyCenter = new CertifyCenter(this);
    }

    #region device and answers

    private static DmUserHandle FindUser(string fromIp)
    {
      return DmUserHandleManager.Instance.FindUserByIpAddress(fromIp);
    }

    private static string DeviceIdOf(DmUserHandle user, JObject content)
    {
      string imei = user != null && user.UserProfile != null ? user.UserProfile.Imei : null;
      if (!string.IsNullOrEmpty(imei))
        return imei;
      return content == null ? null : (string)content["id"];
    }

    private void Answer(string toIp, XTransferFunc function, JObject answer)
    {
      answer["function"] = (int)function;
      try
      {
        sendFspMessage(toIp, "MESSAGE", new JArray(answer));
      }
      catch (Exception ex)
      {
        loger.Instance.Error("backup: answer to " + toIp + " failed: " + ex.Message);
      }
    }

    internal void AnswerAuth(string toIp, string result)
    {
      Answer(toIp, XTransferFunc.FUNC_AUTH, new JObject { ["result"] = result, ["device_id"] = Utilities.GetImei() });
    }

    private static bool IsBound(string deviceId)
    {
      try
      {
        return DmBackupData.Instance.IsBound(deviceId);
      }
      catch (Exception ex)
      {
        loger.Instance.Error("backup: bound check failed: " + ex.Message);
        return false;
      }
    }

    private bool CheckBound(string fromIp, string deviceId, XTransferFunc function)
    {
      bool bound = IsBound(deviceId);
      if (!bound)
      {
        loger.Instance.Info("backup: refused " + (int)function + " from unbound device at " + fromIp);
        Answer(fromIp, function, new JObject { ["result"] = ResultNotAuthed });
      }
      return bound;
    }

    #endregion

    /// <summary>
    /// A device asks to bind. A bound device is told so (ALREADY_AUTHED); a new one waits for the
    /// PC user to type the PIN it shows (NO_ERROR opens the PIN dialog).
    /// </summary>
    public void HandleXAuthMsg(string fromIp, JObject content)
    {
      string id = DeviceIdOf(FindUser(fromIp), content);
      if (string.IsNullOrEmpty(id))
      {
        loger.Instance.Warn("backup: auth request without a device id from " + fromIp);
        return;
      }
      if (IsBound(id))
      {
        AnswerAuth(fromIp, AuthResultAlreadyAuthed);
        certifyCenter.Raise(AuthErrorCode.ALREADY_AUTHED, id);
        return;
      }
      certifyCenter.AddPending(id, fromIp, (string)content["pin"]);
      certifyCenter.Raise(AuthErrorCode.NO_ERROR, id);
    }

    /// <summary>
    /// A name made safe as one folder name: no separators, no characters Windows refuses, no dots
    /// alone.
    /// </summary>
    private static string SafeName(string name)
    {
      char[] bad = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
      string s = new string((name ?? "").Where(c => Array.IndexOf(bad, c) < 0 && !char.IsControl(c)).ToArray()).Trim();
      return s.Trim('.');
    }

    /// <summary>The device's backup folder: SubFolder["Backup"]\&lt;platform&gt;_&lt;first 4 of IMEI&gt;.</summary>
    internal static string BackupFolderFor(string platform, string imei)
    {
      string prefix = imei == null ? "" : imei.Substring(0, Math.Min(4, imei.Length));
      return Path.Combine(ZapyaFolderManager.SubFolder["Backup"], SafeName(platform) + "_" + SafeName(prefix));
    }

    /// <summary>
    /// A bound device's backup list: each offered file is downloaded into the device's backup
    /// folder and recorded in the backup history. Runs on the caller's thread (the engine calls it
    /// on a pool thread).
    /// </summary>
    public void HandleXBackupMsg(string fromIp, JObject content)
    {
      DmUserHandle user = FindUser(fromIp);
      string id = DeviceIdOf(user, content);
      if (!CheckBound(fromIp, id, XTransferFunc.FUNC_START_BACKUP))
        return;

      string platform = (string)content["platform"];
      if (platform != null)
        platform = platform.Trim().Replace(" ", "");
      else if (user != null && user.UserProfile != null)
        platform = user.UserProfile.ZapyaPlatform;
      string imei = user != null && user.UserProfile != null && !string.IsNullOrEmpty(user.UserProfile.Imei)
        ? user.UserProfile.Imei : id;

      JArray list = (content["list"] ?? content["files"]) as JArray;
      int done = 0, failed = 0;
      string folder = null;
      try
      {
        folder = BackupFolderFor(platform, imei);
        Directory.CreateDirectory(folder);
      }
      catch (Exception ex)
      {
        loger.Instance.Error("backup: no backup folder: " + ex.Message);
        folder = null;
      }

      foreach (JToken t in list ?? new JArray())
      {
        JObject offer = t as JObject;
        if (offer == null)
          continue;
        DmTransferHistory h;
        try
        {
          h = DmTransferHistory.FromReceivedMsg(offer);
        }
        catch (Exception ex)
        {
          loger.Instance.Warn("backup: bad file offer: " + ex.Message);
          failed++;
          continue;
        }
        h.TransType = TransferType.TransferDownloadTask;
        h.RemoteDeviceId = h.OwnerDeviceId;
        h.RemotePlatform = platform;
        if (user != null)
          h.RemoteNick = user.DecodedName;
        h.SaveFolder = folder;

        if (folder == null || !ZapyaFolderManager.CheckDestDisk(h))
        {
          // The destination cannot take the file: the UI cancels the transfer and warns.
          failed++;
          BackupNotifyToUI.DeleteTransfer onDelete = BackupNotifyToUI.Instance.OnDeleteTransfer;
          if (onDelete != null)
            onDelete(h);
          continue;
        }

        bool ok = false;
        try
        {
          ok = DmTransferManager.Instance.RunDownload(h);
        }
        catch (Exception ex)
        {
          loger.Instance.Error("backup: download failed: " + ex.Message);
        }
        if (!ok)
        {
          failed++;
          continue;
        }
        try
        {
          Record(id, platform, h);
          done++;
        }
        catch (Exception ex)
        {
          loger.Instance.Error("backup: cannot record " + h.TargetPath + ": " + ex.Message);
          failed++;
        }
      }

      loger.Instance.Info(string.Format("backup from {0}: {1} done, {2} failed", fromIp, done, failed));
      Answer(fromIp, XTransferFunc.FUNC_START_BACKUP, new JObject { ["result"] = "done", ["count"] = done, ["failed"] = failed });
    }

    /// <summary>Records a finished download: the file, or each file of a downloaded batch.</summary>
    private static void Record(string deviceId, string platform, DmTransferHistory h)
    {
      long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
      if (h.IsDir || h.Items.Count > 0)
      {
        for (int i = 0; i < h.Items.Count; i++)
        {
          string local;
          if (h.ItemPaths.TryGetValue(i, out local))
            files.Add(new KeyValuePair<string, string>(local, h.Items[i].Name));
        }
      }
      else
      {
        files.Add(new KeyValuePair<string, string>(h.TargetPath, h.FileName));
      }

      foreach (KeyValuePair<string, string> f in files)
      {
        if (string.IsNullOrEmpty(f.Key) || !File.Exists(f.Key))
          throw new FileNotFoundException("the downloaded file is missing", f.Key);
        DmBackupData.Instance.AddBackupRecord(new DmBackupRecord
        {
          DeviceId = deviceId,
          Platform = platform ?? "",
          FileName = Path.GetFileName(f.Key),
          LocalPath = f.Key,
          RemotePath = f.Value ?? "",
          Size = new FileInfo(f.Key).Length,
          BackupTime = now,
        });
      }
    }

    /// <summary>The files kept for a device that are still on disk.</summary>
    private static List<DmBackupRecord> KeptFiles(string deviceId)
    {
      return DmBackupData.Instance.GetBackupRecords(deviceId).Where(r => File.Exists(r.LocalPath)).ToList();
    }

    /// <summary>A bound device asks which of its files are kept here.</summary>
    public void HandleXRestoreFileListMsg(string fromIp, JObject content)
    {
      string id = DeviceIdOf(FindUser(fromIp), content);
      if (!CheckBound(fromIp, id, XTransferFunc.FUNC_GET_REMOTE_LIST))
        return;
      JArray list = new JArray();
      try
      {
        foreach (DmBackupRecord r in KeptFiles(id))
        {
          list.Add(new JObject
          {
            ["id"] = r.Id,
            ["name"] = r.FileName,
            ["path"] = r.RemotePath,
            ["size"] = r.Size,
            ["time"] = r.BackupTime,
          });
        }
      }
      catch (Exception ex)
      {
        loger.Instance.Error("backup: cannot read the backup history: " + ex.Message);
      }
      Answer(fromIp, XTransferFunc.FUNC_GET_REMOTE_LIST, new JObject { ["result"] = "ok", ["list"] = list });
    }

    /// <summary>A bound device asks for some of its kept files (by the ids of the restore list).</summary>
    public void HandleXGetRestoreFilesMsg(string fromIp, JObject content)
    {
      DmUserHandle user = FindUser(fromIp);
      string id = DeviceIdOf(user, content);
      if (!CheckBound(fromIp, id, XTransferFunc.FUNC_GET_FILE))
        return;

      HashSet<long> wanted = new HashSet<long>();
      foreach (JToken t in (content["list"] ?? content["files"]) as JArray ?? new JArray())
      {
        JToken v = t is JObject o ? o["id"] : t;
        long n;
        if (v != null && long.TryParse(v.ToString(), out n))
          wanted.Add(n);
      }

      List<JObject> offers = new List<JObject>();
      try
      {
        foreach (DmBackupRecord r in KeptFiles(id))
        {
          if (!wanted.Contains(r.Id))
            continue;
          JObject offer = DmTransferManager.CreateFileTransferObject(r.LocalPath, true);
          if (offer != null)
            offers.Add(offer);
        }
      }
      catch (Exception ex)
      {
        loger.Instance.Error("backup: cannot read the backup history: " + ex.Message);
      }

      if (offers.Count > 0)
      {
        if (user == null)
        {
          loger.Instance.Warn("backup: restore target " + fromIp + " is not in the group");
          offers.Clear();
        }
        else
        {
          NetworkManager.Instance.SendFilesToTarget(offers.ToArray(), user, null);
        }
      }
      Answer(fromIp, XTransferFunc.FUNC_GET_FILE, new JObject { ["result"] = "ok", ["count"] = offers.Count });
    }
  }
}
