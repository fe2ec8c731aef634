namespace ZapyaUtilities
{
  /// <summary>
  /// The "function" values of the FSP MESSAGE contents a device sends to this PC (and that this PC
  /// puts in its answers).
  /// </summary>
  public enum XTransferFunc
  {
    /// <summary>A PC control command (PcControl.HandleControlCmd).</summary>
    FUNC_PC_CONTROL = 13001,
    /// <summary>A bind (PIN) request, and this PC's answer to it.</summary>
    FUNC_AUTH = 13002,
    /// <summary>A bound device's backup list.</summary>
    FUNC_START_BACKUP = 13003,
    /// <summary>A bound device asks for the list of its files kept here.</summary>
    FUNC_GET_REMOTE_LIST = 13004,
    /// <summary>A bound device asks for some of its kept files back.</summary>
    FUNC_GET_FILE = 13005,
  }
}
