/*
 * Tests file transfer through the DmHttpServer and DmTransferManager singletons. xUnit creates a
 * new instance for each test, so the constructor and Dispose bracket every test. Each test gets a
 * temp folder with a src subfolder for generated files, a save subfolder set as the download
 * target, and a free HTTP port. Transfers run on background threads, so tests poll status fields
 * through WaitFor.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using ZapyaUtilities;

public class TransferTests : IDisposable
{
  private const int WaitMs = 10000;
  private readonly string dir;

  public TransferTests()
  {
    dir = Path.Combine(Path.GetTempPath(), "transfer-tests-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(Path.Combine(dir, "src"));
    // The save folder must be set before any download, because finished files are expected at
    // dir/save/<name>.
    ZapyaFolderManager.SetZapyaFolder(Path.Combine(dir, "save"));
    IniFile.Instance.SetHttpPort(BuildTests.FreePort());
    DmHttpServer.Instance.StartServer();
  }

  public void Dispose()
  {
    // The throttle is shared server state, so it is reset before anything else, or later tests
    // would inherit a slow server. Tasks are deleted before the server stops.
    DmHttpServer.Instance.ThrottleDelayMs = 0;
    DmTransferManager.Instance.DeleteAllTask(false);
    DmHttpServer.Instance.StopServer();
    try
    {
      // An IOException is ignored so that a file still held by a finishing transfer thread does
      // not fail the test.
      Directory.Delete(dir, true);
    }
    catch (IOException)
    {
    }
  }

  private string SourceFile(string name, int size)
  {
    byte[] bytes = new byte[size];
    // Seeding Random with the size gives the same bytes for the same size on every run.
    new Random(size).NextBytes(bytes);
    string path = Path.Combine(dir, "src", name);
    File.WriteAllBytes(path, bytes);
    return path;
  }

  private static void WaitFor(Func<bool> condition, string what)
  {
    // Polls every 10 ms and fails only once the condition is still false after WaitMs (10 s).
    DateTime end = DateTime.UtcNow.AddMilliseconds(WaitMs);
    while (!condition())
    {
      Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
      Thread.Sleep(10);
    }
  }

  [Fact]
  public void OfferedFileIsDownloadedIntoSaveFolder()
  {
    string src = SourceFile("photo.jpg", 300 * 1024);
    // Passing true offers the file for download; the refusal test below builds its object with
    // false.
    JObject offer = DmTransferManager.CreateFileTransferObject(src, true);
    DmTransferHistory h = DmTransferHistory.FromReceivedMsg(offer);

    DmTransferManager.Instance.AddDownloadTask(h, true);

    WaitFor(() => h.Status == TransferStatus.Done || h.Status == TransferStatus.Failed, "download end");
    Assert.Equal(TransferStatus.Done, h.Status);
    string saved = Path.Combine(dir, "save", "photo.jpg");
    Assert.Equal(saved, h.TargetPath);
    Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(saved));
  }

  [Fact]
  public void FileNotOfferedIsRefused()
  {
    string src = SourceFile("secret.txt", 100);
    JObject described = DmTransferManager.CreateFileTransferObject(src, false);
    string server = "http://127.0.0.1:" + DmHttpServer.Instance.Port;
    using (HttpClient client = new HttpClient())
    {
      // The three URLs use the key of a file that was described but not offered, an unknown key,
      // and the source file's absolute path. Each must get 403.
      foreach (string url in new[] {
        server + "/file/" + (string)described["key"] + "/secret.txt",
        server + "/file/" + Guid.NewGuid().ToString("N") + "/secret.txt",
        server + "/" + src.TrimStart('/') })
      {
        Assert.Equal(HttpStatusCode.Forbidden, client.GetAsync(url).Result.StatusCode);
      }
    }
  }

  [Fact]
  public void StoppedDownloadResumesWhereItStopped()
  {
    int size = 4 * 1024 * 1024;
    string src = SourceFile("movie.mp4", size);
    DmTransferHistory h = DmTransferHistory.FromReceivedMsg(DmTransferManager.CreateFileTransferObject(src, true));
    // The 20 ms throttle slows the 4 MiB (4,194,304-byte) transfer enough that the stop arrives
    // mid-file.
    DmHttpServer.Instance.ThrottleDelayMs = 20;

    DmTransferManager.Instance.AddDownloadTask(h, false);
    WaitFor(() => h.TransferredSize > 0, "first bytes");
    DmTransferManager.Instance.StopDownloadTask(h);
    // Running is written by the download thread, hence Volatile.Read; waiting for it to reach 0
    // keeps the partial file's length stable before it is measured.
    WaitFor(() => Volatile.Read(ref h.Running) == 0, "download thread to stop");

    Assert.Equal(TransferStatus.Paused, h.Status);
    long partial = new FileInfo(h.TargetPath + DmTransferConsts.PartialSuffix).Length;
    // A partial file of at least 1 byte and less than the full size shows the stop came
    // mid-transfer.
    Assert.InRange(partial, 1, size - 1);

    DmHttpServer.Instance.ThrottleDelayMs = 0;
    DmTransferManager.Instance.StartDownloadTask(h);
    WaitFor(() => h.Status == TransferStatus.Done || h.Status == TransferStatus.Failed, "download end");

    Assert.Equal(TransferStatus.Done, h.Status);
    // A nonzero start offset shows the second run continued from the partial file instead of
    // starting again.
    Assert.True(h.LastStartOffset > 0, "the second run started from the start");
    Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(h.TargetPath));
  }

  [Fact]
  public void UploadWhoseDownloadEndsEarlyIsNoLongerRunning()
  {
    string src = SourceFile("clip.mp4", 4 * 1024 * 1024);
    JObject offer = DmTransferManager.CreateFileTransferObject(src, true);
    // Registers the sending side of the same offer under this device's own IMEI; the download
    // below then pulls from this process's server.
    DmTransferHistory upload = DmTransferManager.Instance.AddUploadTask(offer, Utilities.GetImei(), "Me");
    DmTransferHistory download = DmTransferHistory.FromReceivedMsg(offer);
    DmHttpServer.Instance.ThrottleDelayMs = 20;

    DmTransferManager.Instance.AddDownloadTask(download, false);
    WaitFor(() => upload.Status == TransferStatus.Running && upload.Progress > 0, "the upload running");
    // The receiver deletes its download without a message, as its delete-all does.
    DmTransferManager.Instance.DeleteTask(download, true);

    // The sender is expected to notice that the receiver went away and to mark the upload canceled
    // without any message.
    WaitFor(() => upload.Status == TransferStatus.STATUS_CANCELED, "the upload no longer running");
  }

  [Fact]
  public void CheckDestDiskRefusesMoreThanTheFreeSpace()
  {
    JObject offer = new JObject { ["name"] = "big.iso", ["key"] = "k", ["url"] = "http://127.0.0.1/" };
    // long.MaxValue / 2 is about 4.6e18 bytes, more than any disk, while 1024 bytes fits anywhere.
    offer["size"] = long.MaxValue / 2;
    DmTransferHistory huge = DmTransferHistory.FromReceivedMsg(offer);
    offer["size"] = 1024;
    DmTransferHistory small = DmTransferHistory.FromReceivedMsg(offer);

    Assert.False(ZapyaFolderManager.CheckDestDisk(huge));
    Assert.True(ZapyaFolderManager.CheckDestDisk(small));
  }

  [Fact]
  public void ChatItemSentAndParsedKeepsTextAndType()
  {
    NetworkManager nm = NetworkManager.Instance;
    int port = BuildTests.FreePort();
    // Same join set-up as WithJoinedClient, written inline so the chat handler can be attached
    // before listening starts.
    IniFile.Instance.SetTcpPort(port);
    var joined = new ManualResetEventSlim();
    DmTcpPacket chat = null;
    var got = new ManualResetEventSlim();
    LoginRequestReceivedEventHandler onLogin = (s, e) => joined.Set();
    ChatMessageReceivedEventHandler onChat = (s, e) => { chat = e.TcpPacket; got.Set(); };
    nm.LoginRequestReceived += onLogin;
    nm.ChatMessageReceived += onChat;
    nm.StartTcpListening();
    try
    {
      nm.JoinWlanGroup(IPAddress.Loopback, port);
      Assert.True(joined.Wait(WaitMs), "no login request");

      nm.SendChatMessage("hello 你好", DmChatTransferItem.TypeText, 0);

      Assert.True(got.Wait(WaitMs), "no chat message");
      DmChatTransferItem item = DmChatTransferItem.FromReceivedMsg(JObject.Parse(chat.MetaData));
      Assert.Equal("hello 你好", item.Content);
      // The parsed item should have Type 1 and be marked as received, because it was built from an
      // incoming message.
      Assert.Equal(1, item.Type);
      Assert.Equal(TransferDirection.DIRECTION_RECEIVE, item.Direction);
    }
    finally
    {
      nm.LoginRequestReceived -= onLogin;
      nm.ChatMessageReceived -= onChat;
      nm.StopTcpListening();
      nm.StopClient();
    }
  }
}
