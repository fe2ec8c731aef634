/*
 * Hotspot-joined state built on StateGroupJoined: its worker reports "HotSpot joined" through
 * Context.Update, and leaving the state runs the base Exit, then RecoveryPoint's
 * RecoverConnectionStatusSync.
 */
using System.Net.NetworkInformation;
using ZapyaUtilities;

namespace ZapyaEngine
{
  /// <summary>
  /// hot spot joined state
  /// </summary>
  public class StateHotSpotJoined : StateGroupJoined
  {
    public StateHotSpotJoined(IStateContext stateContext) : base(StateID.HotSpotJoined, stateContext)
    {

    }

    public override void Exit(StateTransitionCause cause, object var = null)
    {
      base.Exit(cause, var);
      RecoveryPoint.Instance.RecoverConnectionStatusSync();
    }

    protected override void Worker_DoWork(StateTransitionCause cause, object var)
    {
      Context.Update("HotSpot joined");
    }
  }
}
