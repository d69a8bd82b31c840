/*
 * Covers the checks and failure paths that a game's calls depend on: a repeated Init, a zero app
 * ID, a server that is down or answers success false, a download that fails and is retried, each
 * refusal of ShowInterstitial in the order its checks come, the reset of seen flags, a video that
 * cannot be prepared, a missing delegate and a video tap on Android. Each test asserts on the
 * captured log text, the recorded delegate events and the requests the campaign server received.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The rules and error paths that a game's calls rest on.</summary>
public class RuleTests : KitTest
{
    [Fact]
    public void A_second_Init_is_refused()
    {
        StartKit();
        manager.Init(this);
        Assert.Contains("Error: You already called GPCManager.Init!", log.ToString());
        // Frames run for 0.3 seconds so that a second SdkReady or campaign request would have had
        // time to appear.
        Wait(() => false, 0.3f);
        Assert.Equal(new[] { "SdkReady" }, events);
        Assert.Single(Received(), r => r.Contains("/campaigns/"));
    }

    [Fact]
    public void An_app_ID_of_0_starts_nothing()
    {
        // The platform is iPhone, set by KitTest, so the zero Apple ID is the one used.
        NewManager(true, 0).Init(this);
        Wait(() => false, 0.3f);
        Assert.Contains("You didn't specify any appID for this platform", log.ToString());
        Assert.Empty(events);
        Assert.DoesNotContain(Received(), r => r.Contains("/campaigns/"));
    }

    [Fact]
    public void A_server_that_does_not_answer_ends_without_SdkReady()
    {
        // The server is started and disposed at once, leaving a URL where nothing listens. The
        // request fails with HttpRequestException, responseCode stays 0, and the kit logs Error 0.
        using (CampaignServer stopped = CampaignServer.Start())
            System.Environment.SetEnvironmentVariable("UNITY_STUB_SERVER", stopped.Url);
        manager.Init(this);
        Assert.True(Wait(() => log.ToString().Contains("Error: Error 0 : ")));
        Assert.Empty(events);
    }

    [Fact]
    public void A_success_false_answer_ends_without_SdkReady()
    {
        // This test relies on the campaign server answering success false for app ID 9999.
        NewManager(true, 9999).Init(this);
        Assert.True(Wait(() => log.ToString().Contains("Error: Could not load kit's config")));
        Assert.Empty(events);
    }

    [Fact]
    public void A_failed_download_is_tried_again()
    {
        StartKit();
        // Only the square download goes to the dead address, since the kit was already started
        // against the live server.
        using (CampaignServer stopped = CampaignServer.Start())
            System.Environment.SetEnvironmentVariable("UNITY_STUB_SERVER", stopped.Url);
        GPCPlacement square = manager.CreateSquareVideoPlacement("square");
        Wait(() => false, 0.5f);
        // Half a second of failed attempts leaves the placement not ready.
        Assert.False(square.IsReady());

        // No new call is made after the server comes back, so PlacementReady shows that the kit
        // retried the download on its own.
        System.Environment.SetEnvironmentVariable("UNITY_STUB_SERVER", server.Url);
        Assert.True(Wait(() => events.Contains("PlacementReady 31")));
    }

    [Fact]
    public void ShowInterstitial_refuses_what_it_cannot_show()
    {
        // Built by hand, so no server data holds ID 99 or the name nope.
        GPCPlacement unknown = new GPCPlacement(99, GPCPlacement.GPCPlacementType.FULLSCREEN, "nope");
        // The refusals are checked in this order: a null placement, no Init, no SdkReady, then a
        // placement that is not ready or unknown, and last, no Internet.
        Assert.False(manager.ShowInterstitial(null));
        Assert.Contains("Invalid placement", log.ToString());
        Assert.False(manager.ShowInterstitial(unknown));
        Assert.Contains("You have to call GPCManager.init before anything else", log.ToString());
        manager.Init(this);
        Assert.False(manager.ShowInterstitial(unknown));
        Assert.Contains("Please wait for delegate.SdkReady() before showing interstitial", log.ToString());
        Assert.True(Wait(() => events.Contains("SdkReady")));

        GPCPlacement menu = manager.CreateFullscreenPlacement("menu");
        // Right after creation the menu's files are not downloaded yet, so it is refused.
        Assert.False(manager.ShowInterstitial(menu));
        Assert.Contains("Cannot show placement menu : no visual is ready", log.ToString());
        Assert.False(manager.ShowInterstitial(unknown));
        Assert.Contains("Cannot show : unknown placement 'nope'", log.ToString());

        Assert.True(Wait(() => menu.IsReady()));
        // With no connection, even a ready placement is refused before WillShowAd fires.
        Application.internetReachability = NetworkReachability.NotReachable;
        Assert.False(manager.ShowInterstitial(menu));
        Assert.Contains("Without Internet", log.ToString());
        Assert.DoesNotContain(events, e => e.StartsWith("WillShowAd"));
    }

    [Fact]
    public void Once_every_placement_of_a_name_was_seen_their_seen_flags_start_over()
    {
        StartKit();
        GPCPlacement menu = manager.CreateFullscreenPlacement("menu");
        Assert.True(Wait(() => Received().Count(r => r.Contains("/media/")) == 4));
        Wait(() => false, 0.5f);
        // Three shows over the two menu placements: the first two differ, and the third finds
        // every placement seen and clears their flags.
        for (int i = 0; i < 3; i++)
        {
            Assert.True(manager.ShowInterstitial(menu));
            GameObject.Find("PanelFullscreen(Clone)").GetComponent<Button>().onClick.Invoke();
        }
        Assert.Equal(2, events.Where(e => e.StartsWith("DidShowAd")).Take(2).Distinct().Count());
        Assert.Contains("Refreshing all 'seen' flags for menu placements", log.ToString());
    }

    [Fact]
    public void A_video_that_cannot_be_prepared_closes_its_panel()
    {
        StartKit();
        GPCPlacement video = manager.CreateFullscreenPlacement("level_end");
        Assert.True(Wait(() => video.IsReady()));
        // Deleting the downloaded video makes the player report an error when it tries to prepare
        // on a later frame.
        File.Delete(Directory.GetFiles(Application.persistentDataPath, "*.mp4").Single());
        Assert.True(manager.ShowInterstitial(video));
        Assert.True(Wait(() => events.Contains("DidCloseAd 13")));
        Assert.Null(GameObject.Find("PanelFullscreenVideo(Clone)"));
        // The panel closes without the ad ever being reported as shown.
        Assert.DoesNotContain("DidShowAd 13", events);
    }

    [Fact]
    public void Without_a_delegate_placements_are_still_made_shown_and_tracked()
    {
        manager.Init(null);
        // With no delegate, readiness is polled through IsReady instead of waiting for SdkReady.
        Assert.True(Wait(() => manager.IsReady()));
        Assert.NotNull(manager.CreateSquareVideoPlacement("square"));
        GPCPlacement menu = manager.CreateFullscreenPlacement("menu");
        Assert.True(Wait(() => menu.IsReady()));
        Assert.True(manager.ShowInterstitial(menu));
        Assert.True(Wait(() => Received().Any(r => r.Contains("/track/impression"))));
    }

    [Fact]
    public void Tapping_a_video_on_Android_tracks_the_click_without_a_store_or_a_close()
    {
        // On Android the level_end placement is 41 rather than 13.
        Application.platform = RuntimePlatform.Android;
        StartKit();
        GPCPlacement video = manager.CreateFullscreenPlacement("level_end");
        Assert.True(Wait(() => video.IsReady()));
        manager.ShowInterstitial(video);
        Assert.True(Wait(() => events.Contains("DidShowAd 41")));
        Picture("PanelFullscreenVideo(Clone)").GetComponent<Button>().onClick.Invoke();
        Assert.Equal("DidClickOnAd 41", events.Last());
        Assert.True(Wait(() => Received().Any(r => r.Contains("/track/click") && r.EndsWith("placementId=41"))));
        // A full second more shows that the tap neither closes the panel nor opens a store.
        Wait(() => false, 1);
        Assert.DoesNotContain("DidCloseAd 41", events);
        Assert.DoesNotContain("Application.OpenURL", log.ToString());
    }
}
