/*
 * Base of every test class: xUnit builds a new instance for each test, so the constructor gives
 * each test its own campaign server, a new data folder, the iPhone platform, LAN reachability,
 * portrait orientation, SOME_EVENTS logging and a GPCManager that has not been started. Console
 * output is captured in log, and the delegate methods append each callback as "Name id" to events,
 * which tests read together with Wait, Received, Picture and Size. Parallel test runs are turned
 * off because all of this lives in shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts a fresh game: its own server stand-in, a new data folder, the default device,
/// and a GPCManager whose delegate writes down its callbacks.
/// </summary>
public abstract class KitTest : GPCManager.GPCDelegate, IDisposable
{
    protected readonly CampaignServer server = CampaignServer.Start();
    protected readonly List<string> events = new List<string>();
    protected readonly StringWriter log = new StringWriter();
    protected GPCManager manager;

    protected KitTest()
    {
        StubEngine.Reset();
        // Console is redirected so that the kit's messages and the printed request URLs can be
        // searched; the synchronized wrapper lets other threads write to it without corrupting it.
        Console.SetOut(TextWriter.Synchronized(log));
        // Every request to a host that is not loopback now reaches this test's server.
        Environment.SetEnvironmentVariable("UNITY_STUB_SERVER", server.Url);
        // A new GUID folder for each test means no file or cache from an earlier test is found on
        // disk.
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "gpc-tests", Guid.NewGuid().ToString("N"));
        Application.platform = RuntimePlatform.IPhonePlayer;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Screen.orientation = ScreenOrientation.Portrait;
        GPCLogs.SetLevel(GPCLogs.LogLevel.SOME_EVENTS);
        NewManager(true, 1001);
    }

    protected GPCManager NewManager(bool prodURL, int appleAppID)
    {
        // Replaces manager; androidAppID is always 2002, so only the Apple ID varies between
        // callers.
        manager = new GameObject("GPC").AddComponent<GPCManager>();
        manager.appleAppID = appleAppID;
        manager.androidAppID = 2002;
        manager.prodURL = prodURL;
        return manager;
    }

    /// <summary>
    /// Returns false when the condition still fails at the limit, which is five seconds by default.
    /// </summary>
    protected static bool Wait(Func<bool> condition, float seconds = 5) => StubEngine.RunUntil(condition, seconds);

    protected void StartKit()
    {
        manager.Init(this);
        Assert.True(Wait(() => events.Contains("SdkReady")));
    }

    protected string[] Received() => server.Requests;

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Returns null when the panel is not in the scene, because ?. skips GetChild.
    /// </summary>
    protected static RectTransform Picture(string panel = "PanelFullscreen(Clone)") =>
        (RectTransform)GameObject.Find(panel)?.transform.GetChild(0);

    /// <summary>The picture's size when the texture fits inside the real canvas.</summary>
    protected static (float, float) Fitted(float width, float height)
    {
        // ratio is the geometric mean of 768/1080 and 1024/1920: sqrt(0.7111 x 0.5333) =
        // sqrt(0.3793), about 0.6158. fit takes the smaller of the two per-axis scales so both
        // sides fit, and the results are rounded to one decimal, as Size rounds.
        float ratio = Mathf.Sqrt(768f / 1080 * (1024f / 1920));
        float fit = Math.Min(ratio * Screen.width / width, ratio * Screen.height / height);
        return ((float)Math.Round(width * fit, 1), (float)Math.Round(height * fit, 1));
    }

    protected static (float, float) Size(RectTransform rect) => ((float)Math.Round(rect.rect.width, 1), (float)Math.Round(rect.rect.height, 1));

    /// <summary>
    /// Each callback is recorded as its name and placement ID, the form that LastShown and the
    /// Substring(13) check parse.
    /// </summary>
    public void SdkReady() => events.Add("SdkReady");
    public void PlacementReady(GPCPlacement placement) => events.Add("PlacementReady " + placement.GetID());
    public void WillShowAd(GPCPlacement placement) => events.Add("WillShowAd " + placement.GetID());
    public void DidShowAd(GPCPlacement placement) => events.Add("DidShowAd " + placement.GetID());
    public void DidClickOnAd(GPCPlacement placement) => events.Add("DidClickOnAd " + placement.GetID());
    public void DidCloseAd(GPCPlacement placement) => events.Add("DidCloseAd " + placement.GetID());
}
