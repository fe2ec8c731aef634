using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// The transfer statistics of one group session: begun when the group forms, handed to the
  /// request queue when it ends.
  /// </summary>
  public class TransferLogManager
  {
    /// <summary>The request path the statistics are queued under.</summary>
    private const string RequestPath = "transfer/log";

    private static readonly TransferLogManager instance = new TransferLogManager();
    private readonly object sync = new object();
    private string batchId;
    private long beginMillis;
    private int sentFiles, receivedFiles, failedFiles;
    private long sentBytes, receivedBytes;

    public static TransferLogManager Instance
    {
      get { return instance; }
    }

    public void BeginTransferLog(string transBatchId)
    {
      lock (sync)
      {
        batchId = transBatchId;
        beginMillis = Utilities.CurrentTimeMillis();
        sentFiles = receivedFiles = failedFiles = 0;
        sentBytes = receivedBytes = 0;
      }
    }

    /// <summary>Counts one finished (or failed) file of the current session.</summary>
    internal void RecordFile(TransferType type, long bytes, bool ok)
    {
      lock (sync)
      {
        if (batchId == null)
          return;
        if (!ok)
          failedFiles++;
        else if (type == TransferType.Receive)
        {
          receivedFiles++;
          receivedBytes += bytes;
        }
        else
        {
          sentFiles++;
          sentBytes += bytes;
        }
      }
    }

    /// <summary>Queues the session's statistics with the request manager and closes the session.</summary>
    public void EndTransferLog()
    {
      JObject log;
      lock (sync)
      {
        if (batchId == null)
          return;
        long end = Utilities.CurrentTimeMillis();
        log = new JObject();
        log["batch_id"] = batchId;
        log["begin"] = beginMillis;
        log["end"] = end;
        log["duration_ms"] = end - beginMillis;
        log["sent_files"] = sentFiles;
        log["sent_bytes"] = sentBytes;
        log["received_files"] = receivedFiles;
        log["received_bytes"] = receivedBytes;
        log["failed_files"] = failedFiles;
        log["total_transfer_num"] = DmTransferManager.TotalTransferNum;
        batchId = null;
      }
      ZapyaUtilities.ApiClient.RequestManager.Instance.AddRequest(RequestPath, log.ToString(Newtonsoft.Json.Formatting.None));
    }
  }
}
