namespace ZapyaUtilities
{
  /// <summary>
  /// Notices from the transfer and backup code to the UI. The members are public delegate fields
  /// (not events), because the engine invokes OnDeleteCmdExecute from outside this class.
  /// </summary>
  public class BackupNotifyToUI
  {
    public delegate void DeleteCmdExute();

    public delegate void DeleteTransfer(DmTransferHistory transfer);

    private static readonly BackupNotifyToUI instance = new BackupNotifyToUI();

    public static BackupNotifyToUI Instance
    {
      get { return instance; }
    }

    /// <summary>An incoming file was dropped because its destination disk check failed.</summary>
    public DeleteCmdExute OnDeleteCmdExecute;

    /// <summary>A backup transfer has to be cancelled (its destination is not usable).</summary>
    public DeleteTransfer OnDeleteTransfer;

    private BackupNotifyToUI()
    {
    }
  }
}
