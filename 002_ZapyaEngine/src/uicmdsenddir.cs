using System.Collections.Generic;
using ZapyaUtilities;

namespace ZapyaEngine
{
  public class UICmdSendDir : UICmd
  {
    /// <summary>
    /// Stores one directory path; the SendDir handler does nothing with it and returns false.
    /// </summary>
    public UICmdSendDir(string path) : base(UICmdType.SendDir, null, null)
    {
      Dictionary<string, object> parameters = new Dictionary<string, object>();
      parameters[UICmdParametersKey.SendDirPath] = path;
      Parameters = parameters;
      ExecutionDelegate = UICmdDelegates.SendDir;
    }
  }
}
