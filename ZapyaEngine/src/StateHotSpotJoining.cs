/*
 * Joins a group hosted on a hotspot. The worker takes the scanned user and, for secured networks,
 * the password from its parameters, and connects the wireless adapter to that SSID unless it is
 * already connected. It may then pin a static address and waits for the adapter to gain a new
 * address. Finally it asks NetworkManager to join the group on the SSID's subnet and port. A
 * failed connect or a timeout restores the saved connection status through RecoveryPoint before
 * moving to Failed, and Exit restores it when leaving with UserCancelJoin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NativeWifi;
using ZapyaUtilities;
using loggers;

namespace ZapyaEngine
{
	public class StateHotSpotJoining : StateGroupJoining
	{
		public StateHotSpotJoining(IStateContext stateContext) : base(StateID.HotSpotJoining, stateContext)
		{
		}

		/// <summary>
		/// Expects var to be a dictionary with "user" holding a DmScannedUser and, when the hotspot
		/// reports security enabled, "pass" holding the key; an open network leaves key null.
		/// </summary>
		protected override void Worker_DoWork(StateTransitionCause cause, object var)
		{
			bool isOldIpGood = false;
			Dictionary<string, object> param = (Dictionary<string, object>)var;
			DmScannedUser user = (DmScannedUser)param["user"];
			connectingHostName = user.Name;
			string ssid = user.Ssid;
			string key = null;
			Wlan.WlanAvailableNetwork hotspot = NetworkManager.Instance.GetHotspotStruct(ssid);
			if (hotspot.securityEnabled) {
				key = (string)param["pass"];
			}
			
			Int32 subnet = user.ZssidInfo.staticIpSubnet;
			Int32 port = user.ZssidInfo.port;
			// Addresses taken before connecting are the baseline that step 3 compares against to
			// spot the address the new connection adds.
			String[] oldIps = LocalIpManager.Instance.GetLocalWlanIp();
			string oldIpText = "";
            foreach (string ip in oldIps){
                oldIpText += ip + ",";
            }
			loger.Instance.Info("wlan old ip = " + oldIpText);
			
			String[] newIps = oldIps;
			String staticIp = "";
			string newIpText = "";
			
			//step 1: connect ap
			string connectedHot = VirtualWifi.GetConnectedHotspot();
			// Already on this SSID: connecting, the static address and renewal are all skipped,
			// and the worker goes straight to joining.
			if (connectedHot == ssid) {
				loger.Instance.Info("already connected to " + ssid);
				isOldIpGood = true;
			} else {
				VirtualWifi.ConnectResult result = VirtualWifi.ConnectToWifi(hotspot, key);
				if (result != VirtualWifi.ConnectResult.COMPLETED) {
					loger.Instance.Info(string.Format("AP {0} connected failed. {1}", ssid, result));
					// Connection status is restored before entering Failed; KEY_MISMATCH is
					// reported as JoinGroupKeyMismatch and every other result as
					// JoinGroupHotFailed.
					RecoveryPoint.Instance.RecoverConnectionStatusSync();
					
					if (result == VirtualWifi.ConnectResult.KEY_MISMATCH) {
						Transition(StateID.Failed, StateTransitionCause.JoinGroupKeyMismatch, user.Name);
					} else {
						Transition(StateID.Failed, StateTransitionCause.JoinGroupHotFailed, user.Name);
					}	
					return;
				}

				loger.Instance.Info(string.Format("AP {0} connected success", ssid));
				RecoveryPoint.Instance.SaveZapyaAp(ssid);

				//step 2: set static ip
				if (IniFile.Instance.IsStaticIP() && !Utilities.IsWindowsXp && subnet > 0) {
					Random random = new Random();
					int rand = random.Next(200) + 40;
					string wantedIp = "192.168." + subnet + "." + rand;
					bool success = VirtualWifi.SetStaticIpToWlan(wantedIp);
					if (success) {
						staticIp = wantedIp;
					} else {
						loger.Instance.Info("set static ip may fail");
					}
				}

				// step 3: renew ip, compare ip
				for (int i = 0; i < 10; i ++) {
					if (this.Cancel) {
						break;
					}
					
					LocalIpManager.Instance.FreshLocalIp();
					
					newIps = LocalIpManager.Instance.GetLocalWlanIp();
					// The static address being present at all ends the wait, even if it was
					// already there before connecting.
					if (staticIp != "" && newIps.Contains(staticIp)) {
						loger.Instance.Debug("static ip already in the ip array");
						isOldIpGood = true;
						break;
					}
					IEnumerable<string> addedIps = newIps.Except(oldIps);
					if (addedIps == null || addedIps.Count() <= 0) {
						loger.Instance.Info(string.Format("no new wlan IP. retry {0}", i));
						Thread.Sleep(4000);
						continue;
					}
					newIpText = "";
					foreach (string ip in addedIps){
						newIpText += ip + ",";
					}
					loger.Instance.Info(string.Format("new wlan IP are {0}", newIpText));
					// With a static address requested, only that address among the new ones ends
					// the wait; other new addresses start another pass at once, without sleeping.
					if (staticIp != "") {
						foreach (string ip in addedIps){
							if (ip == staticIp)
							{
								isOldIpGood = true;
								break;
							}
						}
						if (!isOldIpGood)
							continue;
						break;
					}
                    isOldIpGood = true;
                    break;
				}
			}

			// step 4: join group
			isOldIpGood = true;
			if (isOldIpGood) {
				// Waits in 1 s steps until Cancel is set; once cnt reaches 30, about 30 s after
				// JoinGroup, the connection is restored and Failed is requested with
				// JoinGroupTimeout.
				NetworkManager.Instance.JoinGroup(subnet, port);
				int cnt = 0;
				while (true) {
					if (Cancel)
						return;

					if (cnt++ >= 30) {
						RecoveryPoint.Instance.RecoverConnectionStatusSync();
						Transition(StateID.Failed, StateTransitionCause.JoinGroupTimeout, user.Name);
					}

					Thread.Sleep(1000);
				}
			} else {
				loger.Instance.Error("VirtualWifi.ConnectToWifi() failed");
				RecoveryPoint.Instance.RecoverConnectionStatusSync();
				Transition(StateID.Failed, StateTransitionCause.JoinGroupHotFailed, user.Name);
			}
		}

		protected override void TransitionToJoinedState()
		{
			Transition(StateID.HotSpotJoined, StateTransitionCause.UserJoinHot);
		}

		/// <summary>
		/// The base Exit runs first; the connection is restored only when var is exactly a
		/// StateTransitionCause equal to UserCancelJoin.
		/// </summary>
		public override void Exit(StateTransitionCause cause, object var = null)
		{
			base.Exit(cause, var);
			if (var != null && var.GetType() == typeof(StateTransitionCause))
			{
				StateTransitionCause transitionCause = (StateTransitionCause)var;
				if (transitionCause == StateTransitionCause.UserCancelJoin)
				{
					RecoveryPoint.Instance.RecoverConnectionStatusSync();
				}
			}
		}
	}
}
