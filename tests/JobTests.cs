/*
 * Drives the kit through GPCManager the way a game would, one test per feature. Each test calls
 * the manager, then lets engine frames run with Wait until the delegate's recorded events, the
 * captured console log or the server's request list show the expected outcome. Requests are
 * matched as text, so paths such as /media/, /track/impression and /track/click, with a trailing
 * placementId, identify what the kit sent. The placement IDs in the assertions come from the
 * campaign server's data: 11 and 12 for "menu", 13 on iPhone or 41 on Android for "level_end", 31
 * for "square", and IDs beginning with 2 for natives.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

/// <summary>One test for each thing a game asks of the kit, through GPCManager as a game calls it.</summary>
public class JobTests : KitTest
{
    /// <summary>
    /// Reads the ID from the latest DidShowAd event, so "DidShowAd 12" gives 12. It throws when no
    /// ad has been shown yet, because Last finds no match.
    /// </summary>
    private int LastShown() => int.Parse(events.Last(e => e.StartsWith("DidShowAd")).Split(' ')[1]);

    /// <summary>
    /// Returns the "menu" placement only once its media are downloaded, so tests that show it never
    /// hit the not-ready refusal.
    /// </summary>
    private GPCPlacement ReadyMenu()
    {
        StartKit();
        GPCPlacement menu = manager.CreateFullscreenPlacement("menu");
        // Both "menu" placements are in once their four files are served and read.
        Assert.True(Wait(() => Received().Count(r => r.Contains("/media/")) == 4));
        // The condition never holds, so frames run for the whole half second, which gives the kit
        // time to read the last downloaded file.
        Wait(() => false, 0.5f);
        return menu;
    }

    /// <summary>
    /// Each row pairs a server choice with a platform: the production URL on iPhone must send
    /// appleAppID 1001, and the preproduction URL on Android must send androidAppID, which
    /// NewManager always sets to 2002.
    /// </summary>
    [Theory]
    [InlineData(true, RuntimePlatform.IPhonePlayer, "crosspromo.example", 1001)]
    [InlineData(false, RuntimePlatform.Android, "preprod-crosspromo.example", 2002)]
    public void Init_posts_the_form_and_loads_the_campaigns(bool prodURL, RuntimePlatform platform, string host, int appId)
    {
        Application.platform = platform;
        NewManager(prodURL, 1001).Init(this);
        // Init itself fires nothing; SdkReady comes only after frames run and the server has
        // answered.
        Assert.Empty(events);
        Assert.True(Wait(() => events.Contains("SdkReady")));
        Assert.True(manager.IsReady());
        // The recorded request gives the method, the asked host, the path and the form fields in
        // order; lang's value is left unchecked, and country is only checked to be present.
        Assert.StartsWith("POST " + host + "/api/v2/campaigns/placements udid=" + SystemInfo.deviceUniqueIdentifier
            + " appId=" + appId + " device=phone lang=", Received().Single(r => r.Contains("/campaigns/")));
        Assert.Contains(" country=", Received().Single(r => r.Contains("/campaigns/")));
        Assert.NotNull(manager.CreateNativePlacement("more_games"));
        // The native placements are also kept in PlayerPrefs under "gpcnatives", which a later
        // Init can start from.
        Assert.Contains("\"storeId\":\"100000001\"", PlayerPrefs.GetString("gpcnatives"));
    }

    [Fact]
    public void A_later_Init_starts_from_the_cache_and_drops_the_server_placements()
    {
        Application.platform = RuntimePlatform.Android;
        StartKit();
        GPCPlacement video = manager.CreateFullscreenPlacement("level_end");
        GPCPlacement square = manager.CreateSquareVideoPlacement("square");
        List<GPCPlacement.AppInfos> natives = null;
        manager.GetNativeInfos(manager.CreateNativePlacement("more_games"), 2, (placement, infos) => natives = infos);
        // Waits until fullscreen, square and native data are all loaded, so the first run leaves
        // them cached.
        Assert.True(Wait(() => video.IsReady() && square.IsReady() && natives != null));

        // The next run, with the cached natives renamed so that the server's can be told apart.
        StubEngine.Reset();
        events.Clear();
        // The test relies on PlayerPrefs outlasting StubEngine.Reset, since it reads the first
        // run's value after the reset.
        PlayerPrefs.SetString("gpcnatives", PlayerPrefs.GetString("gpcnatives").Replace("more_games", "old_games"));
        NewManager(true, 1001).Init(this);
        // This is checked before any frame runs, so SdkReady fired inside Init itself and came
        // from the cache, not from the server's answer.
        Assert.Equal(new[] { "SdkReady" }, events);
        // Waits for the square count to be logged, which needs frames to run, before checking
        // which natives were kept.
        Assert.True(Wait(() => log.ToString().Contains("Found 1 square placements")));
        Assert.NotNull(manager.CreateNativePlacement("old_games"));
        // The server's natives, still named more_games, were not taken in this run.
        Assert.Null(manager.CreateNativePlacement("more_games"));
        // There is still one SdkReady, so handling the server's answer does not fire it a second
        // time.
        Assert.Equal(new[] { "SdkReady" }, events);
    }

    [Fact]
    public void CreateFullscreenPlacement_downloads_each_file_once_and_fires_PlacementReady()
    {
        // Init only starts loading, and placements are refused until SdkReady.
        manager.Init(this);
        Assert.Null(manager.CreateFullscreenPlacement("menu"));
        Assert.Contains("Please wait for delegate.SdkReady() before creating placements", log.ToString());
        Assert.True(Wait(() => events.Contains("SdkReady")));
        // An unknown name returns null and is logged rather than thrown.
        Assert.Null(manager.CreateFullscreenPlacement("nope"));
        Assert.Contains("Fullscreen placement nope doesn't exist", log.ToString());

        GPCPlacement menu = manager.CreateFullscreenPlacement("menu");
        Assert.True(Wait(() => events.Contains("PlacementReady 11")));
        Assert.True(menu.IsReady());
        // Placements 11 and 12 share their icon.
        Assert.Single(Received(), r => r.Contains("/media/icon-puzzle.png"));
    }

    [Fact]
    public void ShowInterstitial_opens_the_picture_fitted_in_the_canvas_and_posts_the_impression()
    {
        GPCPlacement menu = ReadyMenu();
        Assert.True(manager.ShowInterstitial(menu));
        // The kit picks 11 or 12 itself, so the checks below branch on the ID that was shown.
        int id = LastShown();
        Assert.Equal(new[] { "WillShowAd " + id, "DidShowAd " + id }, events.Skip(events.Count - 2));
        // Picture() is the panel's first child, so its grandparent must be the canvas.
        Assert.Equal("GPCCanvas", Picture().parent.parent.gameObject.name);
        // Placement 11's portrait image is 768x1024 and 12's is 600x1000; whichever was shown is
        // expected to be fitted as Fitted computes.
        Assert.Equal(id == 11 ? Fitted(768, 1024) : Fitted(600, 1000), Size(Picture()));
        // The impression is posted asynchronously, so the request is waited for rather than
        // checked at once.
        Assert.True(Wait(() => Received().Any(r => r.Contains("/track/impression") && r.EndsWith("placementId=" + id))));
    }

    [Fact]
    public void Tapping_the_picture_opens_the_store_and_tapping_beside_it_closes_the_panel()
    {
        GPCPlacement menu = ReadyMenu();
        manager.ShowInterstitial(menu);
        int id = LastShown();
        // Invoking onClick runs the button's persistent calls read from the prefab, as a tap
        // would.
        Picture().GetComponent<Button>().onClick.Invoke();
        Assert.Equal("DidClickOnAd " + id, events.Last());
        // A click on the picture closes the panel as well as opening the store.
        Assert.Null(GameObject.Find("PanelFullscreen(Clone)"));
        // Whichever of 11 and 12 was shown, the store link is for app 100000001, and it must
        // appear exactly once in the log.
        Assert.Single(log.ToString().Split('\n'), l => l.StartsWith("Application.OpenURL: https://apps.apple.com/app/id100000001"));
        Assert.True(Wait(() => Received().Any(r => r.Contains("/track/click") && r.EndsWith("placementId=" + id))));

        manager.ShowInterstitial(menu);
        id = LastShown();
        // The panel's own button stands for a tap beside the picture; it fires DidCloseAd instead
        // of a click.
        GameObject.Find("PanelFullscreen(Clone)").GetComponent<Button>().onClick.Invoke();
        Assert.Equal("DidCloseAd " + id, events.Last());
        Assert.Null(GameObject.Find("PanelFullscreen(Clone)"));
    }

    [Fact]
    public void Rotating_refits_the_panel_with_the_landscape_image_when_there_is_one()
    {
        GPCPlacement menu = ReadyMenu();
        manager.ShowInterstitial(menu);
        int first = LastShown();
        // The orientation change takes effect at once: the canvas and the picture are checked
        // without running a frame.
        Screen.orientation = ScreenOrientation.LandscapeLeft;
        Assert.Equal(new Vector2(1024, 768), GameObject.Find("GPCCanvas").GetComponent<CanvasScaler>().referenceResolution);
        // Placement 11 has a 1024x768 landscape image and is refitted with it; 12 has none and
        // keeps its 600x1000 picture, fitted to the new screen.
        Assert.Equal(first == 11 ? Fitted(1024, 768) : Fitted(600, 1000), Size(Picture()));

        GameObject.Find("PanelFullscreen(Clone)").GetComponent<Button>().onClick.Invoke();
        manager.ShowInterstitial(menu);
        int second = LastShown();
        // The second show picks the placement that has not been seen yet.
        Assert.NotEqual(first, second);
        Assert.Equal(second == 11 ? Fitted(1024, 768) : Fitted(600, 1000), Size(Picture()));
    }

    [Fact]
    public void A_video_interstitial_plays_the_downloaded_file_and_closes_when_it_ends()
    {
        StartKit();
        GPCPlacement video = manager.CreateFullscreenPlacement("level_end");
        Assert.True(Wait(() => video.IsReady()));
        Assert.True(manager.ShowInterstitial(video));
        // DidShowAd waits for the video to be prepared on a later frame, so it is waited for.
        Assert.True(Wait(() => events.Contains("DidShowAd 13")));
        VideoPlayer player = GameObject.Find("PanelFullscreenVideo(Clone)").GetComponentInChildren<VideoPlayer>();
        Assert.EndsWith("farm_trailer.mp4", player.url);
        // The player reads the downloaded copy on disk, not the server's URL.
        Assert.True(File.Exists(player.url));
        // The prepared video's texture is 1920x1080, so that size is the one fitted.
        Assert.Equal(Fitted(1920, 1080), Size(Picture("PanelFullscreenVideo(Clone)")));
        Screen.orientation = ScreenOrientation.LandscapeRight;
        // After the rotation, the same texture is refitted to the new screen size.
        Assert.Equal(Fitted(1920, 1080), Size(Picture("PanelFullscreenVideo(Clone)")));

        // Once the player has run through its frames, the kit closes the panel and fires
        // DidCloseAd.
        Assert.True(Wait(() => events.Contains("DidCloseAd 13")));
        Assert.Null(GameObject.Find("PanelFullscreenVideo(Clone)"));
    }

    [Fact]
    public void Natives_come_with_their_icons_unseen_first_and_their_clicks_open_the_store()
    {
        StartKit();
        GPCPlacement natives = manager.CreateNativePlacement("more_games");
        List<GPCPlacement.AppInfos> first = null, second = null;
        manager.GetNativeInfos(natives, 2, (placement, infos) => first = infos);
        // The infos arrive on a later frame, not inside GetNativeInfos.
        Assert.Null(first);
        Assert.True(Wait(() => first != null));
        Assert.Equal(2, first.Count);
        // Each info carries its downloaded icon, 128 pixels wide.
        Assert.All(first, infos => Assert.Equal(128, infos.iconTexture.width));
        // Handing out two infos posts one impression for each.
        Assert.True(Wait(() => Received().Count(r => r.Contains("/track/impression")) == 2));

        // All three native icons are downloaded, not just the two handed out; the half second
        // after this gives time for the third to be read.
        Assert.True(Wait(() => Received().Count(r => r.Contains("/media/icon-")) == 3));
        Wait(() => false, 0.5f);
        manager.GetNativeInfos(natives, 1, (placement, infos) => second = infos);
        Assert.Single(second);
        // The one handed out now was not in the first batch.
        Assert.DoesNotContain(second[0], first);

        manager.HandleNativeClick(first[0]);
        // Native placement IDs begin with 2; the exact ID is taken from this event below.
        Assert.StartsWith("DidClickOnAd 2", events.Last());
        Assert.Contains("Application.OpenURL: https://apps.apple.com/app/id" + first[0].storeId, log.ToString());
        // "DidClickOnAd " is 13 characters, so Substring(13) leaves the ID; for example
        // "DidClickOnAd 21" gives "21", and the click request must end with it.
        Assert.True(Wait(() => Received().Any(r => r.Contains("/track/click") && r.EndsWith(events.Last().Substring(13)))));
    }

    [Fact]
    public void Square_video_infos_carry_their_texts_and_the_downloaded_file()
    {
        StartKit();
        GPCPlacement square = manager.CreateSquareVideoPlacement("square");
        // Readiness of 31 means its video file has been downloaded.
        Assert.True(Wait(() => events.Contains("PlacementReady 31")));
        GPCPlacement.SquareInfos infos = manager.GetSquareVideoInfos(square);
        // The four server values are compared at once as a tuple; urgent is a number, 1 here.
        Assert.Equal(("A year on the farm", "Farm Tales", "Play now", 1), (infos.video_title, infos.video_app_name, infos.call_to_action, infos.urgent));
        Assert.True(File.Exists(infos.videoPath));
        Assert.True(Wait(() => Received().Any(r => r.Contains("/track/impression") && r.EndsWith("placementId=31"))));

        // A square video tap fires the click and opens the store for app 100000003.
        manager.HandleVideoClick(infos);
        Assert.Equal("DidClickOnAd 31", events.Last());
        Assert.Contains("Application.OpenURL: https://apps.apple.com/app/id100000003", log.ToString());
        Assert.True(Wait(() => Received().Any(r => r.Contains("/track/click") && r.EndsWith("placementId=31"))));
    }

    [Fact]
    public void Only_messages_at_or_above_the_log_level_print()
    {
        // At NONE, even the warning about creating a placement too early is not printed.
        GPCLogs.SetLevel(GPCLogs.LogLevel.NONE);
        manager.CreateFullscreenPlacement("menu");
        Assert.Equal("", log.ToString());

        GPCLogs.SetLevel(GPCLogs.LogLevel.FEW_EVENTS);
        StartKit();
        Assert.Contains("Using iOs ID for this session", log.ToString());
        Assert.Contains("Found 3 native placements", log.ToString());
        // At FEW_EVENTS, the native count prints but the interstitial count does not.
        Assert.DoesNotContain("Found 3 interstitial placements", log.ToString());

        GPCLogs.SetLevel(GPCLogs.LogLevel.ALL_EVENTS);
        // Reset starts a new run, so a second Init is allowed; at ALL_EVENTS its cache check is
        // printed.
        StubEngine.Reset();
        NewManager(true, 1001).Init(this);
        Assert.Contains("Checking cache...", log.ToString());
    }
}
