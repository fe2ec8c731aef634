using System;

namespace ZapyaUtilities
{
  /// <summary>
  /// The app's name for the hotspot scan: it keeps no result of its own and reads the one
  /// NetworkManager keeps.
  /// </summary>
  public class HotspotScanWork
  {
    private static readonly Lazy<HotspotScanWork> instance = new Lazy<HotspotScanWork>(() => new HotspotScanWork());

    public static HotspotScanWork Instance
    {
      get { return instance.Value; }
    }

    private HotspotScanWork()
    {
    }

    /// <summary>The hotspots of the last scan (NetworkManager.GetHotspotsScanned).</summary>
    public string[] GetHotspotsScanned()
    {
      return NetworkManager.Instance.GetHotspotsScanned();
    }
  }
}
