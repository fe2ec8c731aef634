// Stands in for the program's web service client (sign-in, analytics events, ads). The service is
// not rebuilt: no user is signed in, no ads are served, and queued requests are "sent" by writing
// them to a request log (<LocalApplicationData>/Zapya/log/requests.log) and raising RequestSent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZapyaUtilities.ApiClient
{
  /// <summary>The signed-in user of the web service.</summary>
  public class ApiConfig
  {
    private static readonly Lazy<ApiConfig> instance = new Lazy<ApiConfig>(() => new ApiConfig());

    public static ApiConfig Instance
    {
      get { return instance.Value; }
    }

    private ApiConfig()
    {
      UserId = "";
    }

    /// <summary>The signed-in user's id, "" when nobody is signed in (always, here).</summary>
    public string UserId { get; private set; }

    /// <summary>Loads the stored sign-in; there is none here.</summary>
    public void TryLoadUserInfo()
    {
      UserId = "";
    }
  }

  /// <summary>A background queue that sends requests to the web service one by one.</summary>
  public class RequestManager
  {
    private static readonly Lazy<RequestManager> instance = new Lazy<RequestManager>(() => new RequestManager());
    private readonly object queueLock = new object();
    private readonly Queue<KeyValuePair<string, string>> queue = new Queue<KeyValuePair<string, string>>();
    private Thread worker;
    private bool running;

    public static RequestManager Instance
    {
      get { return instance.Value; }
    }

    private RequestManager()
    {
    }

    /// <summary>Raised on the queue's thread after each request is sent: (path, body).</summary>
    public event Action<string, string> RequestSent;

    /// <summary>Queues one request; it is sent while the task runs.</summary>
    public void AddRequest(string path, string body)
    {
      lock (queueLock)
      {
        queue.Enqueue(new KeyValuePair<string, string>(path ?? "", body ?? ""));
        Monitor.PulseAll(queueLock);
      }
    }

    public void StartRequestTask()
    {
      lock (queueLock)
      {
        if (running)
          return;
        running = true;
        worker = new Thread(Run) { IsBackground = true, Name = "RequestManager" };
        worker.Start();
      }
    }

    /// <summary>Sends what is queued so far, then stops; later requests wait for the next start.</summary>
    public void StopRequestTask()
    {
      Thread t;
      lock (queueLock)
      {
        if (!running)
          return;
        running = false;
        Monitor.PulseAll(queueLock);
        t = worker;
        worker = null;
      }
      if (t != null && t != Thread.CurrentThread)
        t.Join(5000);
    }

    private void Run()
    {
      while (true)
      {
        KeyValuePair<string, string> req;
        lock (queueLock)
        {
          while (running && queue.Count == 0)
            Monitor.Wait(queueLock);
          if (queue.Count == 0)
            return;
          req = queue.Dequeue();
        }
        Send(req.Key, req.Value);
      }
    }

    private void Send(string path, string body)
    {
      try
      {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zapya", "log");
        Directory.CreateDirectory(dir);
        File.AppendAllText(Path.Combine(dir, "requests.log"),
          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + path + " " + body + Environment.NewLine);
      }
      catch (IOException)
      {
      }
      Action<string, string> h = RequestSent;
      if (h != null)
        h(path, body);
    }
  }

  /// <summary>Analytics events and ads, queued on the RequestManager.</summary>
  public static class EventApi
  {
    /// <summary>Queues an analytics event.</summary>
    public static void AddEventAsync(int eventId, string info)
    {
      RequestManager.Instance.AddRequest("event", "{\"id\":" + eventId + ",\"info\":" + Json(info) + ",\"time\":" + Now() + "}");
    }

    /// <summary>Queues a failure report.</summary>
    public static void AddfailedInfoSync(string message, string tag)
    {
      RequestManager.Instance.AddRequest("failed", "{\"tag\":" + Json(tag) + ",\"message\":" + Json(message) + ",\"time\":" + Now() + "}");
    }

    /// <summary>No ads are served here: null, so the caller shows its default image.</summary>
    public static JArray AddRequestAD()
    {
      return null;
    }

    /// <summary>Queues an ad view (4101) or click (4100).</summary>
    public static void AddClickActionAsync(int actionId, long bannerId, string title)
    {
      RequestManager.Instance.AddRequest("click", "{\"action\":" + actionId + ",\"id\":" + bannerId + ",\"title\":" + Json(title) + ",\"time\":" + Now() + "}");
    }

    private static string Now()
    {
      return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
    }

    private static string Json(string s)
    {
      return JsonConvert.ToString(s);
    }
  }
}
