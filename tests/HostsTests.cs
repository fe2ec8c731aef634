/*
 * Tests three host-side helpers: starting a service by name, the RequestManager send loop as seen
 * through its RequestSent event, and the MD5 helper. Each run uses GUID-based names and markers,
 * so state left by earlier runs cannot make an assertion pass or fail.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Xunit;
using ZapyaUtilities;
using ZapyaUtilities.ApiClient;

public class HostsTests
{
  [Fact]
  public void StartedServiceIsRunning()
  {
    // The GUID suffix makes a name that cannot already be running, so the first assertion checks a
    // real change of state.
    string name = "ZapyaServiceTest" + Guid.NewGuid().ToString("N");
    Assert.False(Utilities.IsServiceRunning(name));
    Assert.True(Utilities.StartService(name));
    Assert.True(Utilities.IsServiceRunning(name));
  }

  [Fact]
  public void QueuedEventsAreSentOnlyWhileTheTaskRuns()
  {
    string sentMarker = "sent-" + Guid.NewGuid().ToString("N");
    string lateMarker = "late-" + Guid.NewGuid().ToString("N");
    var bodies = new BlockingCollection<string>();
    Action<string, string> onSent = (path, body) => bodies.Add(body);
    RequestManager.Instance.RequestSent += onSent;
    try
    {
      RequestManager.Instance.StartRequestTask();
      EventApi.AddEventAsync(1, sentMarker);
      string body;
      bool seen = false;
      // Takes sent bodies until one contains the marker; bodies from other queued events are
      // skipped, and the loop gives up after 5 s with no send at all.
      while (!seen && bodies.TryTake(out body, 5000))
        seen = body.Contains(sentMarker);
      Assert.True(seen);

      RequestManager.Instance.StopRequestTask();
      EventApi.AddEventAsync(2, lateMarker);
      // After the stop, every body still sent must lack the late marker; the loop ends at the
      // first 500 ms gap with nothing sent.
      while (bodies.TryTake(out body, 500))
        Assert.DoesNotContain(lateMarker, body);
    }
    finally
    {
      // RequestManager is a shared singleton, so the handler must be detached or it would keep
      // filling this collection during later tests.
      RequestManager.Instance.RequestSent -= onSent;
    }
  }

  [Fact]
  public void Md5OfAbcIsTheKnownDigest()
  {
    Assert.Equal("900150983cd24fb0d6963f7d28e17f72", ZapyaSecureManager.Instance.ToMD5("abc"));
  }
}
