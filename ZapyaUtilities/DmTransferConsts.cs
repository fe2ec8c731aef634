namespace ZapyaUtilities
{
  /// <summary>
  /// Fixed values of file transfer: the category names a file offer carries and the names of the
  /// offer's JSON fields.
  /// </summary>
  public class DmTransferConsts
  {
    public const string LocalFileCategoryImage = "image";
    public const string LocalFileCategoryAudio = "audio";
    public const string LocalFileCategoryVideo = "video";
    public const string LocalFileCategoryApp = "app";
    public const string LocalFileCategoryDoc = "doc";
    public const string LocalFileCategoryOther = "other";

    /// <summary>The port the HTTP server listens on unless the settings name another.</summary>
    public const int DefaultHttpPort = 9876;

    /// <summary>The path prefix under which the HTTP server serves offered files.</summary>
    public const string FileUrlPrefix = "/file/";

    /// <summary>Appended to a download's file name until it is complete.</summary>
    public const string PartialSuffix = ".dmtmp";

    /// <summary>The request header a downloader names itself with (its device id).</summary>
    public const string DeviceIdHeader = "X-Device-Id";

    // Fields of a file offer.
    public const string KeyName = "name";
    public const string KeySize = "size";
    public const string KeyCategory = "category";
    public const string KeyKey = "key";
    public const string KeyDeviceId = "device_id";
    public const string KeyUrl = "url";
    public const string KeyTime = "time";
    public const string KeyIsDir = "is_dir";
    public const string KeyFiles = "files";
  }

  /// <summary>
  /// Which end of a transfer this PC is. Receive and TransferDownloadTask are one value, and so are
  /// Send and TransferUploadTask.
  /// </summary>
  public enum TransferType
  {
    TransferUploadTask = 0,
    Send = TransferUploadTask,
    TransferDownloadTask = 1,
    Receive = TransferDownloadTask,
  }

  public enum TransferStatus
  {
    Waiting = 0,
    Running = 1,
    Paused = 2,
    Done = 3,
    Failed = 4,
    /// <summary>Stopped by the peer (an upload whose receiver paused) or deleted.</summary>
    STATUS_CANCELED = 5,
  }

  /// <summary>Who caused a transfer-control message.</summary>
  public enum DmOperateType
  {
    MANUAL = 0,
    AUTO = 1,
  }

  /// <summary>The ids of transfer-control messages (<see cref="DmTransferMessage.mMessageId"/>).</summary>
  public enum XMessageId
  {
    /// <summary>The peer deleted the transfer.</summary>
    FILE_CANCEL_REQUEST = 2,
    /// <summary>The peer paused (stopped) the transfer.</summary>
    FILE_CANCEL_SENDING_REQUEST = 3,
  }
}
