/*
 * Builds a UI command whose one parameter is the user to evict; UICmdDelegates.EvictUser passes
 * that user to the current state.
 */
using System.Collections.Generic;
using ZapyaUtilities;

namespace ZapyaEngine
{
  public class UICmdEvictUser : UICmd
  {
    public UICmdEvictUser(DmUserHandle target) : base(UICmdType.EvictUser, null, null)
    {
      Dictionary<string, object> parameters = new Dictionary<string, object>();
      parameters[UICmdParametersKey.EvictTarget] = target;
      Parameters = parameters;
      ExecutionDelegate = UICmdDelegates.EvictUser;
    }
  }
}
