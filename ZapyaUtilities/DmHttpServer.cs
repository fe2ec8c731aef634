/*
 * Serves offered files over raw TCP with a hand-written HTTP/1.1 request reader. StartServer binds
 * the listener and starts an accept thread; every accepted connection gets its own thread, which
 * reads one request, answers it, and closes the connection. Handle checks the URL key against
 * DmTransferManager's offers and revocations, then streams the requested byte range in chunks
 * while moving the matching upload's progress and status. StopServer stops the listener, which
 * ends the accept loop, and closes the connections kept in clients. sync guards listener and port,
 * and the clients list is locked on itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZapyaUtilities
{
  /// <summary>
  /// A small HTTP/1.1 server that lets peers download the files this PC offers
  /// (GET/HEAD {FileUrlPrefix}{key}/{name}, with Range for resume). Anything not offered is
  /// refused. Listens on the HTTP port of the settings (9876 by default) on every interface.
  /// </summary>
  public class DmHttpServer
  {
    private static readonly DmHttpServer instance = new DmHttpServer();
    /// <summary>
    /// Size of each read from the file and each write to the socket.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    /// <summary>
    /// Cap on the request head; a longer head makes the connection close without any response.
    /// </summary>
    private const int MaxHeaderBytes = 16 * 1024;

    private readonly object sync = new object();
    private readonly List<TcpClient> clients = new List<TcpClient>();
    /// <summary>
    /// Non-null exactly while the server runs; IsRunning and Port both rely on this.
    /// </summary>
    private TcpListener listener;
    /// <summary>
    /// The port actually bound, read back from the listener, which can differ from the configured
    /// value when that value is 0 and the system picks one.
    /// </summary>
    private int port;

    /// <summary>Delay after each chunk sent; 0 in normal use (tests slow transfers down with it).</summary>
    internal int ThrottleDelayMs;

    public static DmHttpServer Instance
    {
      get { return instance; }
    }

    /// <summary>The port listened on, or the configured one while stopped.</summary>
    public int Port
    {
      get
      {
        lock (sync)
        {
          return listener != null ? port : IniFile.Instance.GetHttpPort();
        }
      }
    }

    public bool IsRunning
    {
      get
      {
        lock (sync)
        {
          return listener != null;
        }
      }
    }

    public void StartServer()
    {
      lock (sync)
      {
        // A second start while the server is running does nothing.
        if (listener != null)
          return;
        TcpListener l = new TcpListener(IPAddress.Any, IniFile.Instance.GetHttpPort());
        try
        {
          // If Start fails, for example because the port is taken, the server stays stopped and
          // the failure is only logged; callers can check IsRunning.
          l.Start();
        }
        catch (SocketException e)
        {
          loggers.loger.Instance.Error("DmHttpServer: cannot listen on " + l.LocalEndpoint + ": " + e.Message);
          return;
        }
        listener = l;
        port = ((IPEndPoint)l.LocalEndpoint).Port;
        // The loop gets this listener rather than the field, so it ends with its own listener even
        // after a stop and a new start.
        Thread t = new Thread(() => AcceptLoop(l));
        t.IsBackground = true;
        t.Name = "DmHttpServer";
        t.Start();
        loggers.loger.Instance.Info("DmHttpServer listening on port " + port);
      }
    }

    public void StopServer()
    {
      TcpListener l;
      TcpClient[] open;
      lock (sync)
      {
        // The field is cleared under sync before the slow stop, so IsRunning turns false at once
        // and a new StartServer can create a fresh listener.
        l = listener;
        listener = null;
      }
      if (l == null)
        return;
      try
      {
        // Stopping the listener makes the blocked AcceptTcpClient throw, which ends AcceptLoop.
        l.Stop();
      }
      catch (Exception)
      {
      }
      lock (clients)
      {
        // The list is copied and cleared under its lock and the connections are closed outside it;
        // each Serve's finally then finds nothing to remove, and Close tolerates a second close.
        open = clients.ToArray();
        clients.Clear();
      }
      foreach (TcpClient c in open)
        Close(c);
      loggers.loger.Instance.Info("DmHttpServer stopped");
    }

    private void AcceptLoop(TcpListener l)
    {
      while (true)
      {
        TcpClient c;
        try
        {
          c = l.AcceptTcpClient();
        }
        catch (Exception)
        {
          // Any accept failure ends the loop; this is the normal way out after StopServer.
          return;
        }
        // Tracked so StopServer can cut downloads that are still running.
        lock (clients)
        {
          clients.Add(c);
        }
        Thread t = new Thread(() => Serve(c));
        t.IsBackground = true;
        t.Start();
      }
    }

    private void Serve(TcpClient c)
    {
      try
      {
        // A peer gets 10 s between request bytes and 30 s per blocked send; a timeout throws and
        // lands in the catch below.
        c.ReceiveTimeout = 10000;
        c.SendTimeout = 30000;
        NetworkStream s = c.GetStream();
        string method, target;
        Dictionary<string, string> headers;
        // A malformed or oversized request closes the connection with no response.
        if (!ReadRequest(s, out method, out target, out headers))
          return;
        Handle(s, method, target, headers, ((IPEndPoint)c.Client.RemoteEndPoint).Address);
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Debug("DmHttpServer: " + e.Message);
      }
      finally
      {
        // Runs whether the request was served, refused or failed, so every connection is dropped
        // from the list and closed.
        lock (clients)
        {
          clients.Remove(c);
        }
        Close(c);
      }
    }

    private static void Close(TcpClient c)
    {
      try
      {
        c.Close();
      }
      catch (Exception)
      {
      }
    }

    private static bool ReadRequest(Stream s, out string method, out string target, out Dictionary<string, string> headers)
    {
      method = target = null;
      headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      List<byte> buf = new List<byte>();
      while (true)
      {
        // Reads one byte at a time so nothing past the blank line is consumed, stopping at the
        // first CRLF CRLF; end of stream or a head over MaxHeaderBytes gives false.
        int b = s.ReadByte();
        if (b < 0 || buf.Count > MaxHeaderBytes)
          return false;
        buf.Add((byte)b);
        int n = buf.Count;
        if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n')
          break;
      }
      // lines[0] is the request line; the trailing empty lines have no colon and are skipped
      // below.
      string[] lines = Encoding.ASCII.GetString(buf.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
      string[] first = lines[0].Split(' ');
      // The request line must hold method, target and version.
      if (first.Length < 3)
        return false;
      method = first[0];
      target = first[1];
      for (int i = 1; i < lines.Length; i++)
      {
        // colon > 0 skips lines without a name; a repeated header keeps its last value, and
        // lookups ignore case.
        int colon = lines[i].IndexOf(':');
        if (colon > 0)
          headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
      }
      return true;
    }

    private void Handle(Stream s, string method, string target, Dictionary<string, string> headers, IPAddress peer)
    {
      bool head = method == "HEAD";
      if (method != "GET" && !head)
      {
        WriteStatus(s, 405, "Method Not Allowed");
        return;
      }
      string key = KeyOf(target);
      string path;
      string deviceId;
      headers.TryGetValue(DmTransferConsts.DeviceIdHeader, out deviceId);
      // Refuses when the target has no key, the key is not offered, it is revoked for the
      // requesting device (the id header may be missing, leaving deviceId null) or the file is
      // gone; every one of these gets the same 403.
      if (key == null || !DmTransferManager.Instance.TryGetOffer(key, out path)
        || DmTransferManager.Instance.IsRevoked(deviceId, key) || !File.Exists(path))
      {
        loggers.loger.Instance.Info(string.Format("DmHttpServer: refused {0} {1} from {2}", method, target, peer));
        WriteStatus(s, 403, "Forbidden");
        return;
      }

      // FileShare.ReadWrite lets the file be read even while another process has it open for
      // writing.
      using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        long length = fs.Length;
        // The whole file by default; an empty file gives to = -1 and so a count of 0.
        long from = 0, to = length - 1;
        bool partial = false;
        string range;
        if (headers.TryGetValue("Range", out range))
        {
          if (!ParseRange(range, length, out from, out to))
          {
            WriteHead(s, 416, "Range Not Satisfiable", 0, "Content-Range: bytes */" + length + "\r\n");
            return;
          }
          partial = true;
        }
        // Example: length 1000 and "Range: bytes=200-" give from 200, to 999, count 800 and
        // "Content-Range: bytes 200-999/1000".
        long count = to - from + 1;
        string extra = "Accept-Ranges: bytes\r\n";
        if (partial)
          extra += string.Format(CultureInfo.InvariantCulture, "Content-Range: bytes {0}-{1}/{2}\r\n", from, to, length);
        WriteHead(s, partial ? 206 : 200, partial ? "Partial Content" : "OK", count, extra);
        // HEAD gets the same headers with no body and leaves the upload untouched.
        if (head)
          return;

        // With no matching upload the file is still served, just without progress or status.
        DmTransferHistory upload = DmTransferManager.Instance.FindUpload(deviceId, key);
        // A batch's file counts after the batch's files already served in full; the batch is Done
        // when every one of them was.
        int item = -1;
        long before = 0;
        if (upload != null)
        {
          // Clears an earlier stop so a new download of the same upload can run.
          upload.StopRequested = false;
          upload.Status = TransferStatus.Running;
          // item is -1 when the key is not among the upload's items.
          item = upload.Items.FindIndex(i => i.Key == key);
          lock (upload.DoneItems)
          {
            // before sums the sizes of the items already served in full, leaving out this item so
            // serving it again does not count it twice. Example: sizes 100, 200 and 300 with items
            // 0 and 1 done, serving item 2, give before = 300.
            foreach (int d in upload.DoneItems)
              before += d != item ? upload.Items[d].Size : 0;
          }
          DmTransferManager.Instance.NotifyDataSetChanged();
        }
        bool served = false;
        try
        {
          fs.Seek(from, SeekOrigin.Begin);
          byte[] buf = new byte[ChunkSize];
          long left = count;
          while (left > 0)
          {
            // A stop request set while sending ends the download here; served stays false, so the
            // finally marks the upload canceled.
            if (upload != null && upload.StopRequested)
              return;
            // Never reads past the range; a read of 0 (the file shrank) ends the loop early with
            // left above 0.
            int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
            if (n <= 0)
              break;
            s.Write(buf, 0, n);
            left -= n;
            if (upload != null)
              DmTransferManager.SetProgress(upload, before + from + count - left);
            int delay = ThrottleDelayMs;
            if (delay > 0)
              Thread.Sleep(delay);
          }
          s.Flush();
          // Served only when the whole range went out and it reached the last byte of the file; a
          // range ending short of the end does not finish the item.
          served = left == 0 && to == length - 1;
          if (upload != null && served)
          {
            lock (upload.DoneItems)
            {
              if (item >= 0)
                upload.DoneItems.Add(item);
              // Until every item of the batch is done the upload stays Running, waiting for the
              // requests for the other files.
              if (upload.DoneItems.Count < upload.Items.Count)
                return;
            }
            // The finished batch is logged once with the upload's total size.
            upload.Status = TransferStatus.Done;
            TransferLogManager.Instance.RecordFile(TransferType.Send, upload.Size, true);
            DmTransferManager.Instance.NotifyDataSetChanged();
          }
        }
        finally
        {
          // A download that ended early (the receiver stopped it without a message, or the
          // connection broke) leaves the upload as one its receiver stopped.
          if (upload != null && !served && upload.Status == TransferStatus.Running)
          {
            upload.Status = TransferStatus.STATUS_CANCELED;
            DmTransferManager.Instance.NotifyDataSetChanged();
          }
        }
      }
    }

    /// <summary>The offer key in "{prefix}{key}[/name][?query]", or null.</summary>
    private static string KeyOf(string target)
    {
      if (target == null)
        return null;
      // Example: "{prefix}abc/photo.jpg?x=1" gives "abc"; the bare prefix gives null.
      int q = target.IndexOf('?');
      if (q >= 0)
        target = target.Substring(0, q);
      if (!target.StartsWith(DmTransferConsts.FileUrlPrefix, StringComparison.Ordinal))
        return null;
      string rest = target.Substring(DmTransferConsts.FileUrlPrefix.Length);
      int slash = rest.IndexOf('/');
      string key = slash >= 0 ? rest.Substring(0, slash) : rest;
      return key.Length == 0 ? null : key;
    }

    /// <summary>A single "bytes=a-b", "bytes=a-" or "bytes=-n" range within length.</summary>
    private static bool ParseRange(string range, long length, out long from, out long to)
    {
      from = 0;
      to = length - 1;
      range = range.Trim();
      // Only a single range is supported; a list of ranges gets 416.
      if (!range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || range.IndexOf(',') >= 0)
        return false;
      string spec = range.Substring(6).Trim();
      int dash = spec.IndexOf('-');
      if (dash < 0)
        return false;
      string a = spec.Substring(0, dash).Trim(), b = spec.Substring(dash + 1).Trim();
      long x, y;
      if (a.Length == 0)
      {
        // Suffix form, meaning the last y bytes: with length 1000, "bytes=-300" gives 700-999, and
        // y above the length starts at 0. An empty file can never satisfy it.
        if (!long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out y) || y <= 0)
          return false;
        from = Math.Max(0, length - y);
        return length > 0;
      }
      // NumberStyles.None rejects signs and spaces; a start at or past the end of the file cannot
      // be served.
      if (!long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out x) || x >= length)
        return false;
      from = x;
      if (b.Length > 0)
      {
        if (!long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out y) || y < x)
          return false;
        // An end past the file is clamped: "bytes=900-5000" on 1000 bytes gives 900-999.
        to = Math.Min(y, length - 1);
      }
      return true;
    }

    private static void WriteStatus(Stream s, int code, string text)
    {
      // The body is the reason phrase itself, as plain text.
      byte[] body = Encoding.ASCII.GetBytes(text);
      WriteHead(s, code, text, body.Length, "Content-Type: text/plain\r\n");
      s.Write(body, 0, body.Length);
      s.Flush();
    }

    private static void WriteHead(Stream s, int code, string text, long contentLength, string extra)
    {
      // Every response carries Connection: close, matching the one request per connection; only
      // 200 and 206 name a binary content type.
      string head = string.Format(CultureInfo.InvariantCulture,
        "HTTP/1.1 {0} {1}\r\nContent-Length: {2}\r\n{3}{4}Connection: close\r\n\r\n",
        code, text, contentLength, code == 200 || code == 206 ? "Content-Type: application/octet-stream\r\n" : "", extra);
      byte[] bytes = Encoding.ASCII.GetBytes(head);
      s.Write(bytes, 0, bytes.Length);
      s.Flush();
    }
  }
}
