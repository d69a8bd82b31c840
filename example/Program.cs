// The example: a game's script as a Unity game would write it, run on the engine stand-in against the
// campaign server stand-in. UNITY_STUB_PLATFORM=Android runs it as the Android build of the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implements the kit's delegate. Each callback prints the event with the placement's name and id,
/// and SdkReady also sets the flag that Main polls.
/// </summary>
public class ExampleGame : GPCManager.GPCDelegate
{
    private static GPCManager manager;
    private bool sdkReady;

    public static void Main()
    {
        // The host's part: the server stand-in, and the engine stand-in pointed at it.
        using CampaignServer server = CampaignServer.Start();
        Environment.SetEnvironmentVariable("UNITY_STUB_SERVER", server.Url);

        GameObject go = new GameObject("GPC");
        manager = go.AddComponent<GPCManager>();
        manager.appleAppID = 1001;
        manager.androidAppID = 2002;
        manager.prodURL = true;

        ExampleGame game = new ExampleGame();
        manager.Init(game);
        // Runs engine frames until SdkReady has been called. After five seconds without it, the
        // example ends here.
        if (!StubEngine.RunUntil(() => game.sdkReady, 5))
            return;

        bool android = Application.platform == RuntimePlatform.Android;
        // The Android build asks for the "level_end" fullscreen placement, and any other platform
        // asks for "menu".
        GPCPlacement interstitial = manager.CreateFullscreenPlacement(android ? "level_end" : "menu");
        GPCPlacement natives = manager.CreateNativePlacement("more_games");
        GPCPlacement square = manager.CreateSquareVideoPlacement("square");

        // The infos arrive in a callback while frames run. An info's iconTexture may be null, and
        // the ?. reads then print empty sizes.
        manager.GetNativeInfos(natives, 2, (placement, infos) =>
        {
            foreach (GPCPlacement.AppInfos info in infos)
                Console.WriteLine("Native: " + info.title + " (store " + info.storeId + "), icon " + info.iconTexture?.width + "x" + info.iconTexture?.height);
        });

        // Runs frames until the square placement's icon and video are in, for at most five
        // seconds.
        StubEngine.RunUntil(() => square.IsReady(), 5);
        GPCPlacement.SquareInfos video = manager.GetSquareVideoInfos(square);
        Console.WriteLine("Square video: " + video.video_title + " / " + video.video_app_name + " / " + video.call_to_action + ", file " + video.videoPath);

        StubEngine.RunUntil(() => interstitial.IsReady(), 5);
        manager.ShowInterstitial(interstitial);
        GameObject panel = GameObject.Find("PanelFullscreen(Clone)");
        if (panel != null)
        {
            RectTransform picture = (RectTransform)panel.transform.GetChild(0);
            Console.WriteLine("Picture fitted to " + picture.rect.width + "x" + picture.rect.height);
            // Invoking the click listeners stands in for a tap on the picture.
            picture.GetComponent<Button>().onClick.Invoke();
        }
        // The condition never holds, so this only runs two seconds of frames, letting the
        // coroutines started by the show and the click go on.
        StubEngine.RunUntil(() => false, 2);
    }

    public void SdkReady() { Console.WriteLine("SdkReady"); sdkReady = true; }
    public void PlacementReady(GPCPlacement placement) { Console.WriteLine("PlacementReady: " + placement.GetName() + " " + placement.GetID()); }
    public void WillShowAd(GPCPlacement placement) { Console.WriteLine("WillShowAd: " + placement.GetName() + " " + placement.GetID()); }
    public void DidShowAd(GPCPlacement placement) { Console.WriteLine("DidShowAd: " + placement.GetName() + " " + placement.GetID()); }
    public void DidClickOnAd(GPCPlacement placement) { Console.WriteLine("DidClickOnAd: " + placement.GetName() + " " + placement.GetID()); }
    public void DidCloseAd(GPCPlacement placement) { Console.WriteLine("DidCloseAd: " + placement.GetName() + " " + placement.GetID()); }
}
