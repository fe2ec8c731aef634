/*
 * Tests cover the user handle's JSON round trip, the singleton user manager's removal and
 * heartbeat counting, IP packing, settings persistence and local IP choice. Tests that use
 * DmUserHandleManager.Instance clear it at the start and again at the end, so no test sees users
 * left by another. The round-trip test changes the shared local user's display name and puts it
 * back in a finally block.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using ZapyaUtilities;

public class UsersTests
{
  /// <summary>
  /// Builds a remote user from a JSON object with handle, ipaddr, imgIndex and imei keys, with the
  /// name encoded through EncodeTo62.
  /// </summary>
  private static DmUserHandle Member(string name, string ip, string imei)
  {
    JObject jo = new JObject();
    jo.Add("handle", Utilities.EncodeTo62(name));
    jo.Add("ipaddr", ip);
    jo.Add("imgIndex", 0);
    jo.Add("imei", imei);
    return new DmUserHandle(jo);
  }

  [Fact]
  public void HandleWrittenAndReadBackIsEqual()
  {
    // The local user comes from a shared manager, so the name change below is visible to other
    // code until it is restored.
    DmUserHandle me = DmUserHandleManager.Instance.GetLocalUserByRemote("127.0.0.1");
    string oldName = me.DecodedName;
    // Accented Latin and CJK characters check that the name encoding keeps non-ASCII text.
    me.UserProfile.DisplayName = "Zoë 的电脑";
    try
    {
      // Both the brief and the full JSON forms must keep equality, name, IP and IMEI.
      foreach (bool brief in new[] { true, false })
      {
        DmUserHandle copy = new DmUserHandle(JObject.Parse(me.ConvertToJsonString(brief)));
        Assert.True(copy.Equals(me));
        Assert.Equal("Zoë 的电脑", copy.DecodedName);
        Assert.Equal(me.IpAddr, copy.IpAddr);
        Assert.Equal(Utilities.GetImei(), copy.UserProfile.Imei);
      }
    }
    finally
    {
      me.UserProfile.DisplayName = oldName;
    }
  }

  [Fact]
  public void RemoveUserMatchesAFreshlyParsedCopy()
  {
    DmUserHandleManager users = DmUserHandleManager.Instance;
    users.Clear();
    DmUserHandle stored = Member("Ann", "192.0.2.5", "imei-ann-1");
    users.AddUser(stored);
    users.AddUser(Member("Bob", "192.0.2.6", "imei-bob-1"));
    // The parsed copy is a separate object, so the removal below must match the stored user by
    // value, not by reference.
    DmUserHandle parsed = new DmUserHandle(JObject.Parse(stored.ConvertToJsonString(true)));
    users.RemoveUser(parsed);
    Assert.Null(users.FindUserByIpAddress("192.0.2.5"));
    Assert.NotNull(users.FindUserByIpAddress("192.0.2.6"));
    // Only Bob should remain after Ann's removal.
    Assert.Single(users.RemoteUserList);
    users.Clear();
  }

  [Fact]
  public void MissedHeartBeatsPassTheMaximum()
  {
    DmUserHandleManager users = DmUserHandleManager.Instance;
    users.Clear();
    DmUserHandle user = Member("Cat", "192.0.2.7", "imei-cat-1");
    users.AddUser(user);
    // If MaxConnInactiveCount were 3, three marks must leave the count at 3 or less, and the
    // fourth must push it above 3.
    for (int i = 0; i < user.MaxConnInactiveCount; i++)
      users.MarkClientHeartBeatCount();
    Assert.False(user.ConnInactiveCount > user.MaxConnInactiveCount);
    users.MarkClientHeartBeatCount();
    Assert.True(user.ConnInactiveCount > user.MaxConnInactiveCount);
    user.ResetConnInactiveCount();
    users.MarkClientHeartBeatCount();
    // After a reset, one mark gives exactly 1, so a reset returns the count to zero and each mark
    // adds one.
    Assert.Equal(1, user.ConnInactiveCount);
    users.Clear();
  }

  [Fact]
  public void IpPacksIntoTheHeaderAndBack()
  {
    // The all-zero and all-255 addresses check both ends of each octet's range through the pack
    // and unpack.
    foreach (string ip in new[] { "192.168.43.1", "10.0.0.255", "0.0.0.0", "255.255.255.255" })
      Assert.Equal(ip, Utilities.IpDisGen(Utilities.IPGen(IPAddress.Parse(ip))));
  }

  [Fact]
  public void SettingsAreReadBackByANewInstance()
  {
    // A GUID directory keeps each run's file apart, and the finally block deletes it recursively.
    string path = Path.Combine(Path.GetTempPath(), "zapya-settings-" + Guid.NewGuid().ToString("N"), "config.ini");
    try
    {
      IniFile first = new IniFile(path);
      // A file with no entries yet returns "N/A" for the save path and an empty display name.
      Assert.Equal("N/A", first.GetFileSavePath());
      Assert.Equal("", first.GetDisplayName());
      first.SetFileSavePath("D:/Received");
      first.SetDisplayName("Ann's PC");
      first.SetScanfold("D:/Share");
      first.SetNoRemindCloseWindowWarn("Yes");

      // A second instance on the same path must read the values back from the file.
      IniFile second = new IniFile(path);
      Assert.Equal("D:/Received", second.GetFileSavePath());
      Assert.Equal("Ann's PC", second.GetDisplayName());
      Assert.Equal("D:/Share", second.GetScanfold());
      // A folder that was never set reads as an empty string.
      Assert.Equal("", second.GetDefaultfold());
      // The raw "Setting" section lookup returns the value written by SetNoRemindCloseWindowWarn.
      Assert.Equal("Yes", second.ReadValue("Setting", "NoRemindCloseWindowWarn"));
    }
    finally
    {
      Directory.Delete(Path.GetDirectoryName(path), true);
    }
  }

  [Fact]
  public void LoopbackRemoteGivesLoopbackLocal()
  {
    string local = LocalIpManager.Instance.ChooseLocalIpByRemote("127.0.0.1");
    Assert.True(IPAddress.IsLoopback(IPAddress.Parse(local)));
  }
}
