using System;
using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// An FSP file/session message: {"MsgHdr":{"To":ip,"From":ip,"Method":"INVITE"|"MESSAGE","Contents":[...]}}.
  /// </summary>
  public class DmFspMsg
  {
    public const string Invite = "INVITE";
    public const string Message = "MESSAGE";

    public DmFspMsg(string metaData)
    {
      try
      {
        JObject jo = JObject.Parse(metaData);
        MsgHdr = jo["MsgHdr"] as JObject;
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Debug("DmFspMsg: not an FSP message, " + e.Message);
      }
    }

    /// <summary>A message to send.</summary>
    internal DmFspMsg(string to, string from, string method, JArray contents)
    {
      MsgHdr = new JObject();
      MsgHdr.Add("To", to);
      MsgHdr.Add("From", from);
      MsgHdr.Add("Method", method);
      MsgHdr.Add("Contents", contents);
    }

    /// <summary>The header with To, From, Method and Contents; null if the body was not FSP.</summary>
    public JObject MsgHdr { get; private set; }

    public bool IsFsp()
    {
      return MsgHdr != null && MsgHdr["Method"] != null && MsgHdr["To"] != null;
    }

    internal string Packetize()
    {
      JObject jo = new JObject();
      jo.Add("MsgHdr", MsgHdr);
      return jo.ToString();
    }
  }
}
