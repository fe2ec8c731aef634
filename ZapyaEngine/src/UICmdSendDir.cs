using System.Collections.Generic;
using ZapyaUtilities;

namespace ZapyaEngine
{
  public class UICmdSendDir : UICmd
  {
    /// <summary>
    /// Stores one directory path; the SendDir handler sends the files under it to every remote.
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
