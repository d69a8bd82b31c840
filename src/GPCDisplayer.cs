/*
 * Builds a persistent overlay canvas and shows fullscreen ads on it, either a cached image or a
 * streamed video, scaled to fit the screen with the aspect ratio kept. OnEnable must run first: it
 * creates the canvas, works out the screen size in canvas units and loads the panel prefabs.
 * ShowPlacement routes each placement by type. Image panels take their texture from the buffer
 * filled through PutInCache, while video panels wait for the player to prepare and then for the
 * last frame. currentPanel and currentPlacement track the visible ad so HandleRotation can lay it
 * out again, and clicks and endings go to the GPCManager on the same GameObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

internal class GPCDisplayer : MonoBehaviour 
{
    /// <summary>
    /// Loaded from Resources in OnEnable; each ad instantiates a fresh copy.
    /// </summary>
    private GameObject fullscreenPanelPrefab;
    private GameObject fullscreenVideoPrefab;

    private GameObject GPCCanvas;
    /// <summary>
    /// The panel and placement on screen, read by HandleRotation; WaitForVideoEnd sets both back to
    /// null when a video finishes.
    /// </summary>
    private GameObject currentPanel;
    private GPCPlacement currentPlacement;

    /// <summary>
    /// Portrait reference resolution of the CanvasScaler; CheckWidthHeight swaps the two values in
    /// landscape.
    /// </summary>
    private const float CanvasResolutionW = 768;
    private const float CanvasResolutionH = 1024;

    private float canvasScalerRatio = 1f;
    private Vector2 screenSize;

    /// <summary>
    /// Screen size in canvas units for the current orientation; every ad is scaled to fit inside
    /// it.
    /// </summary>
    private float RealCanvasWidth;
    private float RealCanvasHeight;

    /// <summary>
    /// Textures by filename; PutInCache ignores null textures and keeps the first texture added for
    /// a name.
    /// </summary>
    private Dictionary<string, Texture2D> buffer;

    /// <summary>
    /// True while a video plays with no close or click reported yet; WaitForVideoEnd reports a
    /// close only if it is still true.
    /// </summary>
    private bool videoUntracked;

    public void OnEnable()
    {
        // Rebuilt on each enable, so textures cached before a disable are dropped.
        buffer = new Dictionary<string, Texture2D>();
        PrepareCanvas();

        // With match 0.5 the CanvasScaler scales by the geometric mean of the width and height
        // ratios, so the inverse is computed the same way: a 1536x2048 screen gives sqrt(0.5 *
        // 0.5) = 0.5, and the real canvas becomes 768x1024.
        float widthCanvasRatio = CanvasResolutionW / screenSize.x;
        float heightCanvasRatio = CanvasResolutionH / screenSize.y;
        canvasScalerRatio = Mathf.Sqrt(widthCanvasRatio * heightCanvasRatio);

        GPCLogs.Log("CanvasScaler ratio is " + canvasScalerRatio, GPCLogs.LogLevel.ALL_EVENTS);

        // False leaves the portrait reference resolution from PrepareCanvas unchanged.
        CheckWidthHeight(false);

        // Both prefabs must sit under a Resources folder; Resources.Load returns null otherwise,
        // which the log line reports for the image prefab.
        fullscreenPanelPrefab = Resources.Load("Prefabs/PanelFullscreen") as GameObject;
        fullscreenVideoPrefab = Resources.Load("Prefabs/PanelFullscreenVideo") as GameObject;
    
        GPCLogs.Log("GPCdisplayer is ready " + (fullscreenPanelPrefab != null), GPCLogs.LogLevel.ALL_EVENTS);
    }

    internal void PutInCache(string filename, Texture2D toCache) {
        if (toCache != null && !buffer.ContainsKey(filename)) {
            buffer.Add(filename, toCache);
        }
    }

    /// <summary>
    /// screenSize is stored in portrait order, so in landscape it is read crosswise and width takes
    /// the longer side; true also swaps the scaler's reference resolution to match.
    /// </summary>
    private void CheckWidthHeight(bool shouldRefreshCanvasResolution) {
        if (GPCTools.IsLandscape()) {
            RealCanvasWidth = canvasScalerRatio * screenSize.y;
            RealCanvasHeight = canvasScalerRatio * screenSize.x;
        } else {
            RealCanvasWidth = canvasScalerRatio * screenSize.x;
            RealCanvasHeight = canvasScalerRatio * screenSize.y;
        }

        GPCLogs.Log("Real canvas size (landscape " + GPCTools.IsLandscape() +") is " + RealCanvasWidth + "x" + RealCanvasHeight, GPCLogs.LogLevel.ALL_EVENTS);
        if (shouldRefreshCanvasResolution) {
            if (GPCTools.IsLandscape()) {
                GPCCanvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(CanvasResolutionH, CanvasResolutionW);
            } else {
                GPCCanvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(CanvasResolutionW, CanvasResolutionH);
            }   
        }
    }

    private void PrepareCanvas()
    {
        GPCCanvas = new GameObject();
        GPCCanvas.name = "GPCCanvas";
        GPCCanvas.layer = 5;

        // Kept across scene loads, so ads stay on top of whichever scene is loaded.
        DontDestroyOnLoad(GPCCanvas);

        GPCCanvas.AddComponent<RectTransform>();
        RectTransform canvasTransform = GPCCanvas.GetComponent<RectTransform>();
        canvasTransform.position = new Vector3(0, 0, 0);

        GPCCanvas.AddComponent<Canvas>();
        Canvas cv = GPCCanvas.GetComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 1 draws this canvas above overlay canvases left at the default order 0.
        cv.sortingOrder = 1;

        // On determine la resolution d'un Canvas par rapport a la resolution de l'ecran actuel.
        if (!GPCTools.IsLandscape()) {
            screenSize = new Vector2(canvasTransform.rect.width, canvasTransform.rect.height);
        } else {
            screenSize = new Vector2(canvasTransform.rect.height, canvasTransform.rect.width);
        }

        GPCCanvas.AddComponent<CanvasScaler>();
        CanvasScaler cs = GPCCanvas.GetComponent<CanvasScaler>();
        cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        cs.referenceResolution = new Vector2(CanvasResolutionW, CanvasResolutionH);
        cs.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        cs.matchWidthOrHeight = 0.5f;

        GPCCanvas.AddComponent<GraphicRaycaster>();

        GPCOrientation orientationChanger = GPCCanvas.AddComponent<GPCOrientation>();
        // HandleRotation is handed to GPCOrientation as its callback.
        orientationChanger.Init(HandleRotation);
    }

    private void HandleRotation() {
        // Real canvas size and reference resolution are refreshed before any panel is resized
        // against them.
        CheckWidthHeight(true);
        if (currentPanel != null && currentPlacement != null) {
            // A video panel is resized in place so playback goes on; an image panel is destroyed
            // and shown again, which picks the image for the new orientation and passes no
            // callback so didShowCallback does not fire twice.
            if (currentPlacement.GetVideoPath() != null) {
                RectTransform pictureRect = currentPanel.transform.GetChild(0).GetComponent<RectTransform>();
                VideoPlayer videoPlayer = currentPanel.GetComponentInChildren<VideoPlayer>();

                Vector2 videoSize = new Vector2(videoPlayer.texture.width, videoPlayer.texture.height);
                float widthRatio = RealCanvasWidth / videoSize.x;
                float heightRatio =  RealCanvasHeight / videoSize.y;
                // The smaller ratio fits the whole frame on screen: a 1280x720 video on a 1024x768
                // canvas gives min(0.8, 1.07) = 0.8, so 1024x576.
                float ratio = Mathf.Min(widthRatio, heightRatio);
                
                pictureRect.anchorMin = new Vector2(0.5f, 0.5f);
                pictureRect.anchorMax = new Vector2(0.5f, 0.5f);
                pictureRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, videoSize.x * ratio);
                pictureRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, videoSize.y * ratio);
            } else {
                Destroy(currentPanel);
                ShowPlacement(currentPlacement, null);
            }
        }
    }

    public bool ShowPlacement(GPCPlacement placement, UnityEngine.Events.UnityAction didShowCallback)
    {
        // Only a null placement returns false; every shown type returns true, even before a video
        // has started.
        if(placement == null)
        {
            return false;
        }

        switch (placement.GetPlacementType())
        {
            case GPCPlacement.GPCPlacementType.APP_PAGE:
                return ShowAppPagePlacement(placement, didShowCallback);
            case GPCPlacement.GPCPlacementType.EMBED:
                return ShowEmbedPlacement(placement, didShowCallback);
            // Any type other than APP_PAGE and EMBED takes the fullscreen path.
            default:
                return ShowFullscreenPlacement(placement, didShowCallback);
        }
    }

    private bool ShowFullscreenPlacement(GPCPlacement placement, UnityEngine.Events.UnityAction didShowCallback)
    {
        if (placement.GetVideoPath() == null)
            return ShowFullscreenInterstitial(placement, didShowCallback);
        else
            return ShowFullscreenVideo(placement, didShowCallback);
    }

    private bool ShowFullscreenInterstitial(GPCPlacement placement, UnityEngine.Events.UnityAction didShowCallback) {
        GPCLogs.Log("Show fullscreen interstitial " + placement.GetName() + ", ID " + placement.GetID(), GPCLogs.LogLevel.FEW_EVENTS);
        DisplayFullscreenInterstitial(placement, didShowCallback);

        // The image is applied synchronously, so the callback has already run when this returns.
        return true;
    }

    private void DisplayFullscreenInterstitial(GPCPlacement placement, UnityEngine.Events.UnityAction didShowCallback) {
        GameObject panel = Instantiate(fullscreenPanelPrefab);
        RawImage image = panel.transform.GetChild(0).GetComponent<RawImage>();
        bool isLandscapeOrientation = GPCTools.IsLandscape();

        panel.transform.SetParent(GPCCanvas.transform, false);
        panel.GetComponent<RectTransform>().localPosition = new Vector3(0, 0, 0);
        GPCPanelClicks panelClicks = panel.GetComponent<GPCPanelClicks>();
        panelClicks.SetOnAdClickListener(GetAdClickDelegate(placement));
        panelClicks.SetOnVoidClickListener(GetVoidClickDelegate(placement));
        // Recorded so HandleRotation can rebuild this panel after a rotation.
        currentPanel = panel;
        currentPlacement = placement;

        TextureLoadingData data = new TextureLoadingData();
        data.destination = image;
        data.placement = placement;
        data.didShowCallback = didShowCallback;

        // The landscape image is used only in landscape and only if the placement has one;
        // otherwise the portrait image is used.
        string filenameToLoad = (isLandscapeOrientation && data.placement.HasLandscapeImage())?data.placement.GetLandscape():data.placement.GetPortrait();
        TextureLoadingEnded(data, filenameToLoad);
    }

    /// <summary>
    /// Expects filename to be in the buffer already; the dictionary indexer throws
    /// KeyNotFoundException otherwise.
    /// </summary>
    private void TextureLoadingEnded(TextureLoadingData data, string filename) {
        if (data.destination == null)
            return;

        if (data.destination.texture == null)
        {
            data.destination.texture = new Texture2D(1, 1);
        }

        data.destination.texture = buffer[filename];
        data.destination.color = Color.white;
            
        RectTransform pictureRect = data.destination.GetComponent<RectTransform>();

        float widthRatio = RealCanvasWidth / data.destination.texture.width;
        float heightRatio =  RealCanvasHeight / data.destination.texture.height;
        
        // The smaller ratio fits the whole image: a 1536x1024 texture on a 768x1024 canvas gives
        // min(0.5, 1) = 0.5, drawn at 768x512 and centered by the middle anchors.
        float ratio = Mathf.Min(widthRatio, heightRatio);
            
        pictureRect.anchorMin = new Vector2(0.5f, 0.5f);
        pictureRect.anchorMax = new Vector2(0.5f, 0.5f);
        pictureRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, data.destination.texture.width * ratio);
        pictureRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, data.destination.texture.height * ratio);

        // Marked seen only after layout, then the caller's callback runs if one was given.
        data.placement.SetSeen(true);
        if(data.didShowCallback != null)
        {
            data.didShowCallback();
        }
    }

    private bool ShowFullscreenVideo(GPCPlacement placement, UnityEngine.Events.UnityAction didShowCallback) {
        GPCLogs.Log("Show fullscreen video " + placement.GetName() + ", ID " + placement.GetID(), GPCLogs.LogLevel.FEW_EVENTS);
        // Returns true before the video is prepared; if preparation fails, the coroutine reports a
        // close instead of calling the callback.
        StartCoroutine(PlayFullscreenVideo(placement, didShowCallback));

        return true;
    }

    /// <summary>
    /// Polls until the player is prepared, because texture dimensions exist only then. If the panel
    /// is destroyed meanwhile, or the player reports an error, the ad is reported closed and nothing
    /// is shown.
    /// </summary>
    private IEnumerator PlayFullscreenVideo(GPCPlacement placement, UnityEngine.Events.UnityAction didShowCallback) {
        if (fullscreenVideoPrefab == null)
        {
            fullscreenVideoPrefab = Resources.Load("Prefabs/PanelFullscreenVideo") as GameObject;
        }

        GameObject panel = Instantiate(fullscreenVideoPrefab);
        panel.transform.SetParent(GPCCanvas.transform, false);

        RectTransform pictureRect = panel.transform.GetChild(0).GetComponent<RectTransform>();
        RawImage image = pictureRect.gameObject.GetComponent<RawImage>();
        VideoPlayer videoPlayer = pictureRect.gameObject.GetComponent<VideoPlayer>();
        // The AudioSource is added to the panel, so Destroy(panel) removes it too.
        AudioSource audioSource = panel.AddComponent<AudioSource>();
        // Audio track 0 is routed to the AudioSource, which is started together with the player
        // below.
        videoPlayer.EnableAudioTrack(0, true);
        videoPlayer.SetTargetAudioSource(0, audioSource);
        videoPlayer.url = placement.GetVideoPath();
        // Destroying the panel on error makes videoPlayer compare equal to null, which ends the
        // wait below.
        videoPlayer.errorReceived += (source, message) => Destroy(panel);

        videoPlayer.Prepare();

        while (videoPlayer != null && !videoPlayer.isPrepared)
        {
            yield return null;
        }

        if (videoPlayer == null)
        {
            GPCManager manager = gameObject.GetComponent<GPCManager>();
            manager.HandleClosedAd(placement);
            yield break;
        }

        Vector2 videoSize = new Vector2(videoPlayer.texture.width, videoPlayer.texture.height);
        float widthRatio = RealCanvasWidth / videoSize.x;
        float heightRatio =  RealCanvasHeight / videoSize.y;
        float ratio = Mathf.Min(widthRatio, heightRatio);

        pictureRect.anchorMin = new Vector2(0.5f, 0.5f);
        pictureRect.anchorMax = new Vector2(0.5f, 0.5f);
        pictureRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, videoSize.x * ratio);
        pictureRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, videoSize.y * ratio);
        panel.GetComponent<RectTransform>().localPosition = new Vector3(0, 0, 0);

        GPCPanelClicks panelClicks = panel.GetComponent<GPCPanelClicks>();
        // The video handlers also clear videoUntracked so WaitForVideoEnd does not report a second
        // close.
        panelClicks.SetOnAdClickListener(GetVideoClickDelegate(placement));
        panelClicks.SetOnVoidClickListener(GetVideoVoidClickDelegate(placement));
            
        // The RawImage shows the player's output texture, which exists only after preparation.
        image.texture = videoPlayer.texture;
        image.color = Color.white;
        currentPanel = panel;
        currentPlacement = placement;

        videoPlayer.Play();
        audioSource.Play();
        // WaitForVideoEnd runs alongside and destroys the panel when the last frame is reached or
        // the player is gone.
        StartCoroutine(WaitForVideoEnd(placement, videoPlayer, panel));

        // Seen and the callback come after playback starts, so a video that fails to prepare is
        // not marked seen here.
        placement.SetSeen(true);
        if(didShowCallback != null)
        {
            didShowCallback();
        }
    }

    /// <summary>
    /// Only logs and marks the placement seen; no panel is built and the callback is not called.
    /// </summary>
    private bool ShowAppPagePlacement(GPCPlacement placement, UnityEngine.Events.UnityAction didShowCallback)
    {
        GPCLogs.Log("Show app_page " + placement.GetName(), GPCLogs.LogLevel.FEW_EVENTS);

        placement.SetSeen(true);
        return true;
    }

    /// <summary>
    /// Works like the app page path: it logs, marks seen and returns true, and the callback is
    /// unused.
    /// </summary>
    private bool ShowEmbedPlacement(GPCPlacement placement, UnityEngine.Events.UnityAction didShowCallback)
    {
        GPCLogs.Log("Show embed " + placement.GetName(), GPCLogs.LogLevel.FEW_EVENTS);

        placement.SetSeen(true);
        return true;
    }

    /// <summary>
    /// HandleClickedAd tells the delegate, opens the store and records the click.
    /// </summary>
    private GPCPanelClicks.AdClickBehaviour GetAdClickDelegate(GPCPlacement placement) {
        return delegate() {
            GPCLogs.Log("Click on Ad", GPCLogs.LogLevel.SOME_EVENTS);
            GPCManager manager = gameObject.GetComponent<GPCManager>();
			manager.HandleClickedAd(placement);
        };
    }

    /// <summary>
    /// Reports a close to GPCManager for a close button or overlay tap; the panel is not destroyed
    /// here.
    /// </summary>
    private GPCPanelClicks.VoidClickBehaviour GetVoidClickDelegate(GPCPlacement placement) {
        return delegate() {
            GPCLogs.Log("Click on Close/Overlay", GPCLogs.LogLevel.SOME_EVENTS);
            GPCManager manager = gameObject.GetComponent<GPCManager>();
            manager.HandleClosedAd(placement);
        };
    }

    /// <summary>
    /// Same as GetAdClickDelegate, but clears videoUntracked first so the end of the video reports
    /// no extra close.
    /// </summary>
    private GPCPanelClicks.AdClickBehaviour GetVideoClickDelegate(GPCPlacement placement) {
        return delegate() {
            GPCLogs.Log("Click on Ad", GPCLogs.LogLevel.SOME_EVENTS);
            videoUntracked = false;
            GPCManager manager = gameObject.GetComponent<GPCManager>();
			manager.HandleClickedAd(placement);
        };
    }

    /// <summary>
    /// Reports the close itself and clears videoUntracked, so WaitForVideoEnd skips its own close
    /// report.
    /// </summary>
    private GPCPanelClicks.VoidClickBehaviour GetVideoVoidClickDelegate(GPCPlacement placement) {
        return delegate() {
            GPCLogs.Log("Click on Close/Overlay", GPCLogs.LogLevel.SOME_EVENTS);
            videoUntracked = false;
            GPCManager manager = gameObject.GetComponent<GPCManager>();
            manager.HandleClosedAd(placement);
            
        };
    }

    private IEnumerator WaitForVideoEnd(GPCPlacement placement, VideoPlayer currentVideo, GameObject panel) {
        // Set when playback starts; a click or close handler sets it back to false.
        videoUntracked = true;

        // frameCount 0 means the length is not known yet, so waiting continues. Frames are numbered
        // from 0, so the last one is frameCount - 1; frame is a long and is cast to compare with the
        // ulong frameCount.
        while (currentVideo != null && (currentVideo.frameCount == 0UL || !currentVideo.frameCount.Equals((ulong)(currentVideo.frame + 1))))
        {
            yield return null;
        }
     
	    // Clearing these stops HandleRotation from resizing a panel that is about to be destroyed.
	    currentPanel = null;
	    currentPlacement = null;

        // The close is reported here only when no click or close handler has already reported one.
        if (videoUntracked) {
            GPCManager manager = gameObject.GetComponent<GPCManager>();
            if (manager != null) {
                manager.HandleClosedAd(placement);
            }
        }

        GPCLogs.Log("Video ended", GPCLogs.LogLevel.ALL_EVENTS);
        Destroy(panel);
    }

    /// <summary>
    /// Carries the target RawImage, placement and callback into TextureLoadingEnded.
    /// </summary>
    private class TextureLoadingData
    {
        public RawImage destination;
        public GPCPlacement placement;
        public UnityEngine.Events.UnityAction didShowCallback;
        public byte[] texture;
    }
}
