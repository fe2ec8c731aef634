/*
 * Singleton view model that merges two scans into one ScannedUsers list for the UI: hotspots from
 * NetworkManager and WLAN users from DmWlanUserManager. StartScan clears state under lockObj and
 * starts both scans. Each scan callback rebuilds the whole list from the managers' current
 * results, ORs a completion bit into ScanResultFlag and raises PropertyChanged for it.
 * GetScanResult returns an array copy taken under the same lock. StopScan and PauseScan both stop
 * the scans, but only StopScan resets the flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ZapyaUtilities;

namespace ZapyaEngine.ViewModel
{
    /// <summary>
    /// The ViewModel for the browse network view.
    /// </summary>
	public class BrowseNetworkViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Bit flags ORed into scanResultFlag; for example, a hotspot result followed by a
		/// successful WLAN result gives 1 | 4 = 5, and a WLAN scan reporting FAILED sets bit 2.
		/// </summary>
		public const int ScanResultNone = 0;
		public const int ScanResultHotspotComplete = 1;
		public const int ScanResultWlanBroadcastComplete = 2;
		public const int ScanResultWlanComplete = 4;

		private int scanResultFlag = ScanResultNone;

    	// Declare the event
		public event PropertyChangedEventHandler PropertyChanged; 

		/// <summary>
		/// Created eagerly with the type; the private setter on Instance is the only other way to
		/// replace it.
		/// </summary>
		private static BrowseNetworkViewModel instance = new BrowseNetworkViewModel();

		private List<DmScannedUser> hotspots;
		private List<DmScannedUser> wlanUsers;

    	public static BrowseNetworkViewModel Instance {
    		get { return instance; }
            private set { instance = value; }
    	}

		public int ScanResultFlag
		{
			get { return scanResultFlag; }
		}
		public List<DmScannedUser> ScannedUsers { get; set; }

        private object lockObj = new object();


		private BrowseNetworkViewModel()
		{
			hotspots = new List<DmScannedUser>();
			wlanUsers = new List<DmScannedUser>();
			ScannedUsers = new List<DmScannedUser>();
		}


		public void StartScan()
		{  
			// Reset under the lock so that a callback running on another thread cannot rebuild the
			// lists halfway through the clearing.
			lock (lockObj)
			{
				scanResultFlag = ScanResultNone;
	            NotifyPropertyChanged("ScanResultFlag");
	            ScannedUsers.Clear();
	            hotspots.Clear();
	            wlanUsers.Clear();	
			}

			// Scans start after the lock is released; their callbacks take lockObj themselves in
			// OnScanResult.
			NetworkManager.Instance.StartHotspotsScan(OnHotspotResult);
			WlanManager.Instance.StartWlanScan(OnWlanResult);
		}

		public void StopScan()
		{
			// Clears the flag without taking the lock and leaves the lists as they are.
			scanResultFlag = ScanResultNone;
			NotifyPropertyChanged("ScanResultFlag");
			NetworkManager.Instance.StopHotspotsScan();
			WlanManager.Instance.StopWlanScan();
		}

		public void ResumeScan()
		{
			NetworkManager.Instance.StartHotspotsScan(OnHotspotResult);
			WlanManager.Instance.StartWlanScan(OnWlanResult);
		}

		public void PauseScan()
		{
			NetworkManager.Instance.StopHotspotsScan();
			WlanManager.Instance.StopWlanScan();
		}

		public DmScannedUser[] GetScanResult()
		{
			DmScannedUser[] users = new DmScannedUser[0];
		    lock (lockObj)
		    {
		        users = ScannedUsers.ToArray();
		    }
		    return users;
		}


		private void OnHotspotResult()
		{
			OnScanResult(ScanResultHotspotComplete);
		}

		/// <summary>
		/// Only FAILED and SUCCESS set a bit; any other result value is ignored.
		/// </summary>
		private void OnWlanResult(WlanManager.WlanUserScanResult result)
		{
			if (result == WlanManager.WlanUserScanResult.FAILED)
			{
				OnScanResult(ScanResultWlanBroadcastComplete);
			}
			else if (result == WlanManager.WlanUserScanResult.SUCCESS)
			{
				OnScanResult(ScanResultWlanComplete);
			}
		}

		/// <summary>
		/// Rebuilds hotspots from the scanned SSIDs: each SSID is added once, duplicates are found
		/// by a linear search, and entries whose translated display name is null or empty are
		/// dropped, so a repeat of a dropped SSID is translated and dropped again.
		/// </summary>
		private void prepareHotspots(string[] ssid)
		{
			this.hotspots.Clear();
			for (int i = 0; i < ssid.Length; i++)
			{
				bool alreadyAdded = false;
				foreach (DmScannedUser user in hotspots)
				{
				    if (user.Ssid.Equals(ssid[i]))
				    {
				        alreadyAdded = true;
				        break;
				    }
				}
			    if (!alreadyAdded)
			    {
			        DmScannedUser dmUser = new DmScannedUser();
			        dmUser.Type = DmScannedUser.UserType.INVITING;
			        dmUser.Ssid = ssid[i];
			        dmUser.ZssidInfo = SSIDTranslator.GenerateSsidInfo(dmUser.Ssid);
			        dmUser.Name = dmUser.ZssidInfo.displayName;
			        if (dmUser.Name != null && dmUser.Name != "")
			        	hotspots.Add(dmUser);
			    }
			}
		}
		/// <summary>
		/// Groups WLAN users by GroupIp: no GroupIp makes a FREE user, Ip equal to GroupIp makes
		/// the LEADER of that group, and anything else is a MEMBER filed under its GroupIp. The
		/// result lists each leader with its members attached, then the free users; members whose
		/// group has no leader are left out. Example: A (Ip = GroupIp = X), B (GroupIp = X) and C
		/// (no GroupIp) yield [A with Members [B], C].
		/// </summary>
		private void prepareWlanUsers(DmWlanUser[] users)
		{
			wlanUsers.Clear();
			Dictionary<string, DmScannedUser> leaders = new Dictionary<string, DmScannedUser>();
			Dictionary<string, List<DmScannedUser>> members = new Dictionary<string, List<DmScannedUser>>();
			List<DmScannedUser> array = new List<DmScannedUser>(8);

			for (int i = 0; i < users.Length; i++)
			{
				DmScannedUser newUser = new DmScannedUser();
				newUser.Name = users[i].Nick;
				newUser.Imei = users[i].Imei;
				newUser.WlanUser = users[i];

				if (users[i].GroupIp == null || users[i].GroupIp == "")
				{
					newUser.Type = DmScannedUser.UserType.FREE;
					if (!members.ContainsKey("free"))
					{
						members.Add("free", new List<DmScannedUser>());
					}
					members["free"].Add(newUser);
				}
				else if (users[i].Ip == users[i].GroupIp)
				{
					newUser.Type = DmScannedUser.UserType.LEADER;
					// A later leader with the same GroupIp replaces an earlier one.
					leaders[users[i].GroupIp] = newUser;
				}
				else
				{
					newUser.Type = DmScannedUser.UserType.MEMBER;
					if (!members.ContainsKey(users[i].GroupIp))
					{
						members.Add(users[i].GroupIp, new List<DmScannedUser>());
					}
					members[users[i].GroupIp].Add(newUser);
				}
			}

			string[] keys = leaders.Keys.ToArray();
			for (int i = 0; i < keys.Length; i++)
			{
				if (members.ContainsKey(keys[i]))
				{
					leaders[keys[i]].Members = members[keys[i]];
				}
				array.Add(leaders[keys[i]]);
			}

			if (members.ContainsKey("free"))
			{
				array.AddRange(members["free"]);
			}

			wlanUsers.AddRange(array);
		}


		private bool IsInArray(List<DmScannedUser> array, DmScannedUser u)
		{
			foreach (DmScannedUser user in array)
			{
			    if (u == user)
			    {
			        return true;
			    }
			}
			return false;
		}

		/// <summary>
		/// Each callback rebuilds hotspots, wlanUsers and ScannedUsers from scratch, so a result
		/// from either scan refreshes both halves of the list. The event is raised inside the lock,
		/// so handlers run while lockObj is held.
		/// </summary>
		private void OnScanResult(int result)
		{
			List<DmScannedUser> array = new List<DmScannedUser>(8);
		    lock (lockObj)
		    {
		        prepareHotspots(NetworkManager.Instance.GetHotspotsScanned());
		        prepareWlanUsers(DmWlanUserManager.Instance.GetUsers());
		        array.AddRange(hotspots);
		        array.AddRange(wlanUsers);
		        ScannedUsers.Clear();
		        ScannedUsers.AddRange(array);
		        scanResultFlag |= result;
		        // A FAILED WLAN result raises the change only if WLAN users were found, but its
		        // flag bit is set either way.
		        if (result != ScanResultWlanBroadcastComplete)
		        {
		            NotifyPropertyChanged("ScanResultFlag");
		        }
		        else if (wlanUsers.Count > 0)
		        {
		            NotifyPropertyChanged("ScanResultFlag");
		        }
		    }
		}

		private void NotifyPropertyChanged(String property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}	
		}

	}
}
