using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZapyaUtilities
{
  /// <summary>
  /// The group's user list. Every change replaces the list with a new copy, so a list read from
  /// RemoteUserList can be enumerated while other threads add and remove users.
  /// </summary>
  public class DmUserHandleManager
  {
    private static readonly Lazy<DmUserHandleManager> instance = new Lazy<DmUserHandleManager>(() => new DmUserHandleManager());
    private readonly object listLock = new object();
    private volatile ReadOnlyCollection<DmUserHandle> users = new ReadOnlyCollection<DmUserHandle>(new List<DmUserHandle>());
    private volatile DmUserHandle remoteHost;

    public static DmUserHandleManager Instance
    {
      get { return instance.Value; }
    }

    private DmUserHandleManager()
    {
      LanMeType = DmUserHandle.MEMBER_TYPE.LOCAL_USER;
      HotspotMeType = DmUserHandle.MEMBER_TYPE.HOTSPOT;
    }

    /// <summary>The remote members, as a snapshot of this moment.</summary>
    public IList<DmUserHandle> RemoteUserList
    {
      get { return users; }
    }

    /// <summary>The group's host when this PC is a client; null otherwise.</summary>
    public DmUserHandle RemoteHost
    {
      get { return remoteHost; }
      set { remoteHost = value; }
    }

    /// <summary>This PC's member type in a LAN (WLAN) group.</summary>
    public DmUserHandle.MEMBER_TYPE LanMeType { get; set; }

    /// <summary>This PC's member type in a hotspot group.</summary>
    public DmUserHandle.MEMBER_TYPE HotspotMeType { get; set; }

    /// <summary>Adds a user at the end; an equal user already listed is replaced in place.</summary>
    public void AddUser(DmUserHandle user)
    {
      Change(list =>
      {
        int i = list.IndexOf(user);
        if (i >= 0)
          list[i] = user;
        else
          list.Add(user);
      });
    }

    /// <summary>Adds a user at index (0 puts the host first); an equal user already listed is removed first.</summary>
    public void AddUser(int index, DmUserHandle user)
    {
      Change(list =>
      {
        list.RemoveAll(u => u.Equals(user));
        list.Insert(Math.Max(0, Math.Min(index, list.Count)), user);
      });
    }

    /// <summary>Removes every listed user equal to user (a freshly parsed copy will do).</summary>
    public void RemoveUser(DmUserHandle user)
    {
      Change(list => list.RemoveAll(u => u.Equals(user)));
    }

    /// <summary>Empties the list and forgets the host.</summary>
    public void Clear()
    {
      lock (listLock)
      {
        users = new ReadOnlyCollection<DmUserHandle>(new List<DmUserHandle>());
        remoteHost = null;
      }
    }

    public DmUserHandle FindUserByIpAddress(string ip)
    {
      foreach (DmUserHandle u in users)
      {
        if (string.Equals(u.IpAddr, ip, StringComparison.Ordinal))
          return u;
      }
      return null;
    }

    public DmUserHandle FindUserByImei(string imei)
    {
      if (string.IsNullOrEmpty(imei))
        return null;
      foreach (DmUserHandle u in users)
      {
        if (string.Equals(u.UserProfile.Imei, imei, StringComparison.OrdinalIgnoreCase))
          return u;
      }
      return null;
    }

    /// <summary>
    /// This PC's own member handle on the interface that reaches remoteIp: this PC's profile with
    /// the local address facing that IP. Null when no local address reaches it.
    /// </summary>
    public DmUserHandle GetLocalUserByRemote(string remoteIp)
    {
      string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(remoteIp);
      if (string.IsNullOrEmpty(localIp))
        return null;
      DmUserHandle.MEMBER_TYPE type = LanMeType;
      string hotspotIp = LocalIpManager.Instance.GetLocalHotspotIp();
      if (!string.IsNullOrEmpty(hotspotIp) && hotspotIp == localIp)
        type = HotspotMeType;
      return new DmUserHandle(DmUserProfileManager.Instance.GetMe(), localIp, type);
    }

    /// <summary>True when this PC leads the group (it has not joined another's).</summary>
    public bool IsMeHost()
    {
      return remoteHost == null;
    }

    /// <summary>Counts one more missed heartbeat tick for every remote user.</summary>
    public void MarkClientHeartBeatCount()
    {
      foreach (DmUserHandle u in users)
        u.IncreaseConnInactiveCount();
    }

    private void Change(Action<List<DmUserHandle>> edit)
    {
      lock (listLock)
      {
        List<DmUserHandle> copy = new List<DmUserHandle>(users);
        edit(copy);
        users = new ReadOnlyCollection<DmUserHandle>(copy);
      }
    }
  }
}
