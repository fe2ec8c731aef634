using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TransCmd
{
  public enum TransCmdType
  {
    CMD_TYPE_NOTIFY = 1,
    TAC_Shuttdown = 2,
  }

  public delegate void CmdReceivedDelegate(TransCmdType type, string data);

  /// <summary>
  /// The command channel between this PC's processes: each process listens on its own port of
  /// 127.0.0.1 and sends (type, data) to another process's port. On the wire a command is one
  /// line, "&lt;type number&gt; &lt;data&gt;", UTF-8, on a connection of its own.
  /// </summary>
  public class TransCmdManager
  {
    private static TransCmdManager instance;
    private readonly int port;
    private TcpListener listener;
    private Thread acceptThread;

    /// <summary>Each received command, on the listener's thread.</summary>
    public event CmdReceivedDelegate CmdReceived;

    private TransCmdManager(int port)
    {
      this.port = port;
    }

    public static void CreateInstance(int port)
    {
      if (instance != null)
        instance.StopCmdServer();
      instance = new TransCmdManager(port);
    }

    public static TransCmdManager Instance
    {
      get { return instance; }
    }

    /// <summary>
    /// Listens on the manager's port. A port another copy of the program already holds is logged
    /// and left to that copy.
    /// </summary>
    public void StartCmdServer()
    {
      if (listener != null)
        return;
      try
      {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
      }
      catch (SocketException e)
      {
        listener = null;
        loggers.loger.Instance.Error("TransCmd: cannot listen on " + port + ": " + e.Message);
        return;
      }
      TcpListener current = listener;
      acceptThread = new Thread(() => AcceptLoop(current)) { IsBackground = true, Name = "TransCmd" + port };
      acceptThread.Start();
    }

    public void StopCmdServer()
    {
      TcpListener current = listener;
      listener = null;
      if (current != null)
        current.Stop();
    }

    /// <summary>Sends one command to the process listening on port; throws when nobody listens.</summary>
    public void SendCmdToRemote(int port, TransCmdType type, string data)
    {
      using (TcpClient client = new TcpClient())
      {
        client.Connect(IPAddress.Loopback, port);
        byte[] bytes = Encoding.UTF8.GetBytes((int)type + " " + (data ?? "").Replace("\n", " ") + "\n");
        client.GetStream().Write(bytes, 0, bytes.Length);
      }
    }

    private void AcceptLoop(TcpListener server)
    {
      while (true)
      {
        TcpClient client;
        try
        {
          client = server.AcceptTcpClient();
        }
        catch (Exception)
        {
          return; // stopped
        }
        using (client)
        {
          try
          {
            string line = new StreamReader(client.GetStream(), Encoding.UTF8).ReadLine();
            int space = line == null ? -1 : line.IndexOf(' ');
            if (space > 0)
            {
              TransCmdType type = (TransCmdType)int.Parse(line.Substring(0, space));
              CmdReceived?.Invoke(type, line.Substring(space + 1));
            }
          }
          catch (Exception e)
          {
            loggers.loger.Instance.Error("TransCmd: bad command: " + e.Message);
          }
        }
      }
    }
  }
}
