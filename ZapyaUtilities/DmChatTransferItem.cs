using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// The direction of a chat item.
  /// </summary>
  public enum TransferDirection
  {
    DIRECTION_SEND = 1,
    DIRECTION_RECEIVE = 2,
  }

  /// <summary>
  /// One chat record: a text (Type 1) or a file (Type 2), sent or received. The chat body on the wire
  /// is {"chat":{"type":int,"subtype":int,"content":string,"from":string}}.
  /// </summary>
  public class DmChatTransferItem
  {
    public const int TypeText = 1;
    public const int TypeFile = 2;

    /// <summary>A short title for logs: the start of the content.</summary>
    public string m_title;

    public int Type { get; set; }
    /// <summary>The text, or for a file what the sender wrote (its path or URL).</summary>
    public string Content { get; set; }
    /// <summary>For a file, where it is: a local path for a sent one, the sender's URL or path for a received one.</summary>
    public string FilePath { get; set; }
    public TransferDirection Direction { get; set; }

    public DmChatTransferItem()
    {
      Type = TypeText;
      Direction = TransferDirection.DIRECTION_SEND;
    }

    internal DmChatTransferItem(string content, int type, TransferDirection direction)
      : this()
    {
      Type = type;
      Direction = direction;
      SetContent(content);
    }

    private void SetContent(string content)
    {
      Content = content;
      FilePath = Type == TypeFile ? content : null;
      m_title = content == null ? "" : (content.Length > 32 ? content.Substring(0, 32) : content);
    }

    /// <summary>The received item in a chat body (one with a "chat" property).</summary>
    public static DmChatTransferItem FromReceivedMsg(JObject body)
    {
      DmChatTransferItem item = new DmChatTransferItem();
      item.Direction = TransferDirection.DIRECTION_RECEIVE;
      item.Type = 0;
      JObject chat = body["chat"] as JObject;
      if (chat == null)
        return item;
      item.Type = chat.Value<int?>("type") ?? 0;
      item.SetContent(chat.Value<string>("content"));
      return item;
    }
  }
}
