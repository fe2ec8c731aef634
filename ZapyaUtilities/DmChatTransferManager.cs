using System.Collections.Generic;
using System.ComponentModel;

namespace ZapyaUtilities
{
  /// <summary>
  /// The chat history of the current group session. Each change raises one PropertyChanged
  /// "ChatTransferHistoryList"; the chat window reads the last item on each.
  /// </summary>
  public class DmChatTransferManager : INotifyPropertyChanged
  {
    private static readonly DmChatTransferManager instance = new DmChatTransferManager();
    private readonly List<DmChatTransferItem> history = new List<DmChatTransferItem>();

    public event PropertyChangedEventHandler PropertyChanged;

    public static DmChatTransferManager Instance
    {
      get { return instance; }
    }

    /// <summary>A snapshot of the history, oldest first.</summary>
    public IList<DmChatTransferItem> ChatTransferHistoryList
    {
      get
      {
        lock (history)
        {
          return history.ToArray();
        }
      }
    }

    public void AddHistory(DmChatTransferItem item)
    {
      lock (history)
      {
        history.Add(item);
      }
      Notify();
    }

    /// <summary>Records a text this PC sent or received.</summary>
    public void AddHistory(string content, TransferDirection direction)
    {
      AddHistory(new DmChatTransferItem(content, DmChatTransferItem.TypeText, direction));
    }

    public void ClearHistory()
    {
      lock (history)
      {
        history.Clear();
      }
      Notify();
    }

    private void Notify()
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
        handler(this, new PropertyChangedEventArgs("ChatTransferHistoryList"));
    }
  }
}
