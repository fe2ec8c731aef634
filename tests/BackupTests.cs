/*
 * Drives the backup manager's message handlers directly, with no device on the network. Each test
 * builds a device message as a JObject, passes it to a handler, and then checks the answers the
 * manager tried to send and the auth events it raised. The constructor points the backup database,
 * the save folder and the HTTP port at a fresh temp folder. It also swaps the manager's send
 * delegate for one that records answers. Dispose puts the database path and send delegate back and
 * deletes the folder. Binding takes two calls: an auth message raises a PIN event, then BindFrom
 * with the PIN binds or refuses the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using ZapyaAuth;
using ZapyaUtilities;
using ZapyaUtilities.CamelLib;

public class BackupTests : IDisposable
{
  // The device's address is only a label here: answers are caught below, nothing is sent to it.
  private const string DeviceIp = "127.0.0.9";
  /// <summary>
  /// The PIN sent in the auth message. Bind passes the same value to BindFrom, so its binding
  /// succeeds.
  /// </summary>
  private const string Pin = "4821";

  /// <summary>
  /// Per-test temp folder holding the source files, the database and the save folder; Dispose
  /// deletes it.
  /// </summary>
  private readonly string dir;
  private readonly string oldDbPath;
  /// <summary>
  /// The send delegate the manager had before this test replaced it; Dispose restores it so the
  /// shared manager sends normally again.
  /// </summary>
  private readonly Action<string, string, JArray> oldSend;
  /// <summary>
  /// Both lists are filled under their own lock by the handlers installed in the constructor; tests
  /// read the latest answer with answers.Last().
  /// </summary>
  private readonly List<AuthEventArgs> events = new List<AuthEventArgs>();
  private readonly List<JObject> answers = new List<JObject>();

  public BackupTests()
  {
    dir = Path.Combine(Path.GetTempPath(), "backup-tests-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(Path.Combine(dir, "src"));
    oldDbPath = DmBackupData.Instance.DbPath;
    // The path is switched before CreateBackupHistoryTable, so the table is created in this test's
    // own database. IsBound and GetBackupRecords then read only records this test made.
    DmBackupData.Instance.DbPath = Path.Combine(dir, "backup.db");
    DmBackupData.Instance.CreateBackupHistoryTable();

    oldSend = BackupManager.Instance.sendFspMessage;
    // Every outgoing answer must go to the device's address with method MESSAGE. Only its first
    // content object is kept.
    BackupManager.Instance.sendFspMessage = (ip, method, contents) =>
    {
      Assert.Equal(DeviceIp, ip);
      Assert.Equal("MESSAGE", method);
      lock (answers)
        answers.Add((JObject)contents[0]);
    };
    // Registered as the UI does it.
    BackupManager.Instance.onAuthEventHandler = (sender, arg) => { lock (events) events.Add(arg); };
    // Registered with the certify center as the UI does it. Dispose registers null to detach it
    // again.
    BackupManager.Instance.certifyCenter.RegServerEventHandler(BackupManager.Instance.onAuthEventHandler);

    // The save folder and a free HTTP port are set before the server starts, so offers made by
    // Offer can be downloaded during a backup.
    ZapyaFolderManager.SetZapyaFolder(Path.Combine(dir, "save"));
    IniFile.Instance.SetHttpPort(BuildTests.FreePort());
    DmHttpServer.Instance.StartServer();
  }

  public void Dispose()
  {
    DmHttpServer.Instance.StopServer();
    BackupManager.Instance.certifyCenter.RegServerEventHandler(null);
    BackupManager.Instance.onAuthEventHandler = null;
    BackupManager.Instance.sendFspMessage = oldSend;
    DmBackupData.Instance.DbPath = oldDbPath;
    // Releases pooled SQLite connections that keep the database file open, so Directory.Delete can
    // remove it; an IOException from a file still in use is ignored.
    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    try
    {
      Directory.Delete(dir, true);
    }
    catch (IOException)
    {
    }
  }

  private static string NewDeviceId()
  {
    return Guid.NewGuid().ToString("N");
  }

  /// <summary>
  /// Builds {"function": n, "id": id} and merges in the fields of extra. For example, new { pin =
  /// "4821" } adds "pin": "4821".
  /// </summary>
  private static JObject Msg(XTransferFunc function, string id, object extra = null)
  {
    JObject o = new JObject { ["function"] = (int)function, ["id"] = id };
    if (extra != null)
      o.Merge(JObject.FromObject(extra));
    return o;
  }

  /// <summary>
  /// The full binding sequence that RightPinBindsDevice checks: the auth message first, then
  /// BindFrom with the matching PIN.
  /// </summary>
  private void Bind(string id)
  {
    BackupManager.Instance.HandleXAuthMsg(DeviceIp, Msg(XTransferFunc.FUNC_AUTH, id, new { pin = Pin }));
    BackupManager.Instance.certifyCenter.BindFrom(id, Pin);
  }

  /// <summary>A file offer from this PC's HTTP server, addressed over loopback.</summary>
  private JObject Offer(string name, int size)
  {
    byte[] bytes = new byte[size];
    // Seeding Random with the size makes the bytes repeatable for a given size.
    new Random(size).NextBytes(bytes);
    string path = Path.Combine(dir, "src", name);
    File.WriteAllBytes(path, bytes);
    JObject offer = DmTransferManager.CreateFileTransferObject(path, true);
    // Only the host of the offer URL is replaced. Port and path stay, so the manager downloads
    // from this PC's server over loopback.
    UriBuilder url = new UriBuilder((string)offer[DmTransferConsts.KeyUrl]) { Host = "127.0.0.1" };
    offer[DmTransferConsts.KeyUrl] = url.Uri.AbsoluteUri;
    return offer;
  }

  [Fact]
  public void UnboundDeviceAuthAsksForPin()
  {
    string id = NewDeviceId();

    BackupManager.Instance.HandleXAuthMsg(DeviceIp, Msg(XTransferFunc.FUNC_AUTH, id, new { pin = Pin }));

    // A first auth from an unknown device yields exactly one NO_ERROR event carrying its id, which
    // is what prompts for the PIN.
    AuthEventArgs e = Assert.Single(events);
    Assert.Equal(AuthErrorCode.NO_ERROR, e.code);
    Assert.Equal(id, e.id);
  }

  [Fact]
  public void RightPinBindsDevice()
  {
    string id = NewDeviceId();

    Bind(id);

    Assert.Equal("ok", (string)answers.Last()["result"]);
    Assert.True(DmBackupData.Instance.IsBound(id));
    events.Clear();
    // Once bound, a second auth is answered already_authed even with a different PIN.
    BackupManager.Instance.HandleXAuthMsg(DeviceIp, Msg(XTransferFunc.FUNC_AUTH, id, new { pin = "1111" }));
    AuthEventArgs e = Assert.Single(events);
    Assert.Equal(AuthErrorCode.ALREADY_AUTHED, e.code);
    Assert.Equal("already_authed", (string)answers.Last()["result"]);
  }

  [Fact]
  public void WrongPinIsRefused()
  {
    string id = NewDeviceId();
    BackupManager.Instance.HandleXAuthMsg(DeviceIp, Msg(XTransferFunc.FUNC_AUTH, id, new { pin = Pin }));
    events.Clear();

    // BindFrom with a PIN other than the one sent is refused, and the device stays unbound.
    BackupManager.Instance.certifyCenter.BindFrom(id, "0000");

    AuthEventArgs e = Assert.Single(events);
    Assert.Equal(AuthErrorCode.ERROR_WRONG_PASSWORD, e.code);
    Assert.Equal(id, e.id);
    Assert.False(DmBackupData.Instance.IsBound(id));
    Assert.Equal("wrong_password", (string)answers.Last()["result"]);
  }

  [Fact]
  public void BoundDeviceBackupIsFetchedRecordedAndListed()
  {
    string id = NewDeviceId();
    Bind(id);
    JObject offer = Offer("photo.jpg", 200 * 1024);
    string src = Path.Combine(dir, "src", "photo.jpg");

    BackupManager.Instance.HandleXBackupMsg(DeviceIp,
      Msg(XTransferFunc.FUNC_START_BACKUP, id, new { platform = "Android 14", list = new JArray(offer) }));

    // The expected folder joins the platform, with its space removed, to the id's first four
    // characters: "Android 14" and an id starting "3fa2" give "Android14_3fa2".
    string saved = Path.Combine(ZapyaFolderManager.SubFolder["Backup"], "Android14_" + id.Substring(0, 4), "photo.jpg");
    Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(saved));
    DmBackupRecord record = Assert.Single(DmBackupData.Instance.GetBackupRecords(id));
    Assert.Equal(saved, record.LocalPath);

    // The restore list request is answered with the recorded file's name and size.
    BackupManager.Instance.HandleXRestoreFileListMsg(DeviceIp, Msg(XTransferFunc.FUNC_GET_REMOTE_LIST, id));

    JObject answer = answers.Last();
    Assert.Equal((int)XTransferFunc.FUNC_GET_REMOTE_LIST, (int)answer["function"]);
    JObject listed = (JObject)Assert.Single((JArray)answer["list"]);
    Assert.Equal("photo.jpg", (string)listed["name"]);
    Assert.Equal(200 * 1024, (long)listed["size"]);
  }

  [Fact]
  public void UnboundDeviceBackupIsRefused()
  {
    string id = NewDeviceId();
    JObject offer = Offer("notes.txt", 1000);

    BackupManager.Instance.HandleXBackupMsg(DeviceIp,
      Msg(XTransferFunc.FUNC_START_BACKUP, id, new { platform = "Android", list = new JArray(offer) }));

    Assert.Equal("not_authed", (string)answers.Last()["result"]);
    Assert.Empty(DmBackupData.Instance.GetBackupRecords(id));
    // A refused backup must not create the device folder: platform "Android" plus the id prefix.
    Assert.False(Directory.Exists(Path.Combine(ZapyaFolderManager.SubFolder["Backup"], "Android_" + id.Substring(0, 4))));
  }
}
