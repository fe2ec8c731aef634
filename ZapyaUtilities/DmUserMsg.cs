using System;
using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// The group-membership notice the host sends with command type 4:
  /// {"command":"UserProtocol","oper":op,"contents":[user,...]}. Oper 1 = joined, 2 = left,
  /// 3 = changed.
  /// </summary>
  public class DmUserMsg
  {
    private const string Command = "UserProtocol";
    private readonly int oper;
    private readonly JArray contents;
    private readonly bool valid;

    /// <summary>A notice to build (host side).</summary>
    public DmUserMsg(int opCode)
    {
      oper = opCode;
      contents = new JArray();
      valid = true;
    }

    /// <summary>A received notice (client side); an unreadable body gives IsUserProtocol() == false.</summary>
    public DmUserMsg(string metaData)
    {
      try
      {
        JObject jo = JObject.Parse(metaData);
        if ((string)jo["command"] == Command && jo["oper"] != null)
        {
          oper = (int)jo["oper"];
          contents = jo["contents"] as JArray;
          valid = true;
        }
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Debug("DmUserMsg: not a user message, " + e.Message);
      }
    }

    public void AppendBody(JObject user)
    {
      contents.Add(user);
    }

    public string Packetize()
    {
      JObject jo = new JObject();
      jo.Add("command", Command);
      jo.Add("oper", oper);
      jo.Add("contents", contents);
      return jo.ToString();
    }

    public bool IsUserProtocol()
    {
      return valid;
    }

    /// <summary>The user objects of the notice; null when there are none.</summary>
    public JArray GetContents()
    {
      return contents;
    }

    public int GetOper()
    {
      return oper;
    }
  }
}
