using System;
using System.IO;
using UnityEngine;

/// <summary>
/// One ad slot of the config: the app it promotes, its media URLs, and the files or texture keys
/// that GPCImageDownloader fills in. Its name is the config's placement type.
/// </summary>
public class GPCPlacement
{
    public enum GPCPlacementType {FULLSCREEN, NATIVE, SQUARE, APP_PAGE, EMBED, UNKNOWN};
    
    public delegate void HandleReadyPlacement(GPCPlacement placement);
    
    private int id;
    private GPCPlacementType type;
    private string name;
    private bool seen;
    private HandleReadyPlacement readyCallback;
    
    /// <summary>
    /// One object per placement, handed out each time, so that a game's click leads back here.
    /// </summary>
    private AppInfos appInfos;
    private string iconURL;
    private string videoURL;
    private string portraitURL;
    private string landscapeURL;
    
    private string iconPath;
    private string videoPath;
    private string portrait;
    private string landscape;
    
    public GPCPlacement(int id, GPCPlacementType type, string name)
    {
        this.id = id;
        this.type = type;
        this.name = name;
    }
    
    /// <summary>
    /// Unknown layouts give UNKNOWN.
    /// </summary>
    public static GPCPlacementType GetTypeFromString(string layout)
    {
        switch(layout)
        {
            case "fullscreen": return GPCPlacementType.FULLSCREEN;
            case "native": return GPCPlacementType.NATIVE;
            case "square": return GPCPlacementType.SQUARE;
            case "app_page": return GPCPlacementType.APP_PAGE;
            case "embed": return GPCPlacementType.EMBED;
            default: return GPCPlacementType.UNKNOWN;
        }
    }
    
    public string GetName() { return name; }
    public int GetID() { return id; }
    public GPCPlacementType GetPlacementType() { return type; }
    
    // The infos' fields bear the config's names, so JsonUtility copies them across.
    internal void setAppData(GPCDownloader.Interstitial app) { appInfos = JsonUtility.FromJson<AppInfos>(JsonUtility.ToJson(app)); iconURL = app.icon; }
    internal void setAppData(GPCDownloader.Native app) { appInfos = JsonUtility.FromJson<AppInfos>(JsonUtility.ToJson(app)); iconURL = app.icon; }
    internal void setAppData(GPCDownloader.Square app) { appInfos = JsonUtility.FromJson<SquareInfos>(JsonUtility.ToJson(app)); iconURL = app.icon; }
    
    internal void SetMedia(string videoURL)
    {
        this.videoURL = videoURL;
    }
    
    internal void SetMedia(string portraitURL, string landscapeURL)
    {
        this.portraitURL = portraitURL;
        this.landscapeURL = landscapeURL;
    }
    
    internal string GetIconURL() { return iconURL; }
    internal string GetVideoURL() { return videoURL; }
    internal string GetPortraitURL() { return portraitURL; }
    internal string GetLandscapeURL() { return landscapeURL; }
    
    internal bool HasVideo() { return !string.IsNullOrEmpty(videoURL); }
    internal bool HasPortraitImage() { return !string.IsNullOrEmpty(portraitURL); }
    internal bool HasLandscapeImage() { return !string.IsNullOrEmpty(landscapeURL); }
    
    internal void SetIcon(string path) { iconPath = path; CheckReady(); }
    internal void SetVideo(string path) { videoPath = path; CheckReady(); }
    internal void SetPortrait(string key) { portrait = key; CheckReady(); }
    internal void SetLandscape(string key) { landscape = key; CheckReady(); }
    
    internal string GetPortrait() { return portrait; }
    internal string GetLandscape() { return landscape; }
    
    /// <summary>
    /// The downloaded video file; null for an image placement or before the download.
    /// </summary>
    internal string GetVideoPath() { return videoPath; }
    
    /// <summary>
    /// Ready once the icon and the media it has (the video, or the portrait and any landscape
    /// image) are in.
    /// </summary>
    public bool IsReady()
    {
        if(iconPath == null)
            return false;
        if(HasVideo())
            return videoPath != null;
        return (!HasPortraitImage() || portrait != null) && (!HasLandscapeImage() || landscape != null);
    }
    
    internal void SetResourceReadyCallback(HandleReadyPlacement callback)
    {
        readyCallback = callback;
    }
    
    /// <summary>
    /// The callback is called once, when the placement is ready after a set; it is then cleared.
    /// </summary>
    private void CheckReady()
    {
        if(IsReady() && readyCallback != null)
        {
            HandleReadyPlacement callback = readyCallback;
            readyCallback = null;
            callback(this);
        }
    }
    
    public bool AlreadySeen() { return seen; }
    internal void SetSeen(bool seen) { this.seen = seen; }
    
    /// <summary>
    /// Takes the icon and video files that an earlier run downloaded. Images live only in
    /// GPCDisplayer's memory buffer, so an image placement is never ready from the cache.
    /// </summary>
    internal bool LoadFromCache()
    {
        if(File.Exists(GPCTools.FilenameFromURL(iconURL)))
            iconPath = GPCTools.FilenameFromURL(iconURL);
        if(HasVideo() && File.Exists(GPCTools.FilenameFromURL(videoURL)))
            videoPath = GPCTools.FilenameFromURL(videoURL);
        return IsReady();
    }
    
    /// <summary>
    /// With withIcon the infos carry the downloaded icon, once there is one.
    /// </summary>
    public AppInfos GetAppInfos(bool withIcon)
    {
        if(withIcon && appInfos.iconTexture == null && iconPath != null)
        {
            appInfos.iconTexture = new Texture2D(1, 1);
            appInfos.iconTexture.LoadImage(File.ReadAllBytes(iconPath));
        }
        return appInfos;
    }
    
    public SquareInfos GetSquareInfos()
    {
        SquareInfos infos = GetAppInfos(true) as SquareInfos;
        infos.videoPath = videoPath;
        return infos;
    }
    
    [Serializable]
    public class AppInfos
    {
        public string title;
        public string link;
        public string icon;
        public string storeId;
        public string developer;
        public string version;
        public float rating;
        public int ratingCount;
        public string description;
        [NonSerialized] public Texture2D iconTexture;
    }
    
    [Serializable]
    public class SquareInfos : AppInfos
    {
        public string call_to_action;
        public string video_title;
        public string video_app_name;
        public int urgent;
        [NonSerialized] public string videoPath;
    }
}
