using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// A transfer-control message sent to a peer (pause or delete of one transfer), carried as the
  /// first entry of an FSP MESSAGE.
  /// </summary>
  public class DmTransferMessage
  {
    /// <summary>0 answers a transfer this side receives, 1 one it sends.</summary>
    public int mType;
    public int mMessageId;
    public int mParam;
    /// <summary>The device id of the side that sends the message.</summary>
    public string mDeviceId;
    public string mKey;
    public string mTitle;

    public DmTransferMessage(int kind)
    {
      mType = kind;
    }

    public string ToJson()
    {
      JObject o = new JObject();
      o["tm_type"] = mType;
      o["tm_msg_id"] = mMessageId;
      o["tm_param"] = mParam;
      o["tm_device_id"] = mDeviceId;
      o["tm_key"] = mKey;
      o["tm_title"] = mTitle;
      return o.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>The message in content, or null when content is not a transfer message.</summary>
    public static DmTransferMessage FromJson(JObject content)
    {
      if (content["tm_msg_id"] == null || content["tm_key"] == null)
        return null;
      try
      {
        DmTransferMessage msg = new DmTransferMessage(content.Value<int?>("tm_type") ?? 0);
        msg.mMessageId = content.Value<int>("tm_msg_id");
        msg.mParam = content.Value<int?>("tm_param") ?? 0;
        msg.mDeviceId = content.Value<string>("tm_device_id");
        msg.mKey = content.Value<string>("tm_key");
        msg.mTitle = content.Value<string>("tm_title");
        return msg;
      }
      catch (System.Exception)
      {
        return null;
      }
    }
  }
}
