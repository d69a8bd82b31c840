/*
 * Fetches the ad placement config from a remote API and turns it into GPCPlacement objects for
 * GPCManager. SetAppID starts the LoadConfig coroutine only for a positive app ID. LoadConfig
 * posts a form of device and locale fields, to the preprod base when the manager's prodURL is
 * false. On success the raw config is cached through the manager, converted by ParseConfig and
 * handed over with SetLoadedPlacements followed by HandleLoadingEnd. A network error, an HTTP
 * error or a success-false response calls HandleLoadingFailed instead. The nested structs mirror
 * the JSON layout for JsonUtility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

internal class GPCDownloader : MonoBehaviour
{
    /// <summary>
    /// Base addresses of the API; LoadConfig appends the placements path to one of them.
    /// </summary>
    private static readonly string URL_BASE = "https://crosspromo.example/api/v2";
    private static readonly string URL_BASE_PREPROD = "https://preprod-crosspromo.example/api/v2";

    private int appID;

    internal void SetAppID(int appID)
    {
        this.appID = appID;

        // The ID is stored before this check, so GetAppID returns it even when no load is started.
        if (appID <= 0) {
            GPCLogs.LogError("You didn't specify any appID for this platform (or used 0), gpckit won't initialize");
            return;
        }

        // Started by name, so the coroutine method must keep the name LoadConfig.
        StartCoroutine("LoadConfig");
    }

    internal int GetAppID() {
        return appID;
    }

    private IEnumerator LoadConfig() {
        string url = URL_BASE + "/campaigns/placements";
        
        if (!gameObject.GetComponent<GPCManager>().prodURL) {
            url = URL_BASE_PREPROD + "/campaigns/placements";
        }
        
        WWWForm form = GetCommonWWWBody();

        UnityWebRequest www = UnityWebRequest.Post(url, form);
        // Turns off chunked transfer encoding so the form is sent as one body with a
        // Content-Length.
        www.chunkedTransfer = false;

        yield return www.SendWebRequest();
 
        // Both error kinds skip parsing and caching, so the manager gets HandleLoadingFailed and
        // no placements.
        if (www.isNetworkError || www.isHttpError) {
            GPCLogs.LogError("Error " + www.responseCode + " : " + www.error);
            www.Dispose();
            gameObject.GetComponent<GPCManager>().HandleLoadingFailed();
            yield break;
        } 

        // The text is read before Dispose, since disposing the request also releases its download
        // handler.
        string conf = www.downloadHandler.text;
        www.Dispose();
        // JsonUtility matches fields by name, so ConfigBody and the nested struct fields must keep
        // the JSON key names.
        ConfigBody body = JsonUtility.FromJson<ConfigBody>(conf);

        GPCLogs.Log(conf, GPCLogs.LogLevel.ALL_EVENTS);

        // A success-false response gets the same failure report as a network error, and nothing is
        // cached.
        if (body.success) {
            ParseDownloadedConfig(body.results);
        } else {
            GPCLogs.LogError("Could not load kit's config");
            gameObject.GetComponent<GPCManager>().HandleLoadingFailed();
        }
    }

    /// <summary>
    /// Returns the same five fields as GetCommonBody, as a form for UnityWebRequest.Post; appId is
    /// sent as text.
    /// </summary>
    internal WWWForm GetCommonWWWBody() {
        GPCLogs.Log("Preparing WWW request with infos : " +
            "udid=" + GPCTools.GetUDID() +
            ", appId=" + appID +
            ", device=" + (GPCTools.IsTablet() ? "tablet" : "phone") +
            ", lang=" + GPCTools.GetLanguage() +
            ", country=" + GPCTools.GetCountry(), GPCLogs.LogLevel.ALL_EVENTS);

        WWWForm form = new WWWForm();
        form.AddField("udid", GPCTools.GetUDID());
        form.AddField("appId", string.Empty + appID);
        form.AddField("device", (GPCTools.IsTablet() ? "tablet" : "phone"));
        form.AddField("lang", GPCTools.GetLanguage());
        form.AddField("country", GPCTools.GetCountry());

        return form;
    }

    /// <summary>
    /// Returns the same five fields as GetCommonWWWBody in a string dictionary.
    /// </summary>
    internal Dictionary<string, string> GetCommonBody() {
        GPCLogs.Log("Preparing common request with infos : " +
            "udid=" + GPCTools.GetUDID() +
            ", appId=" + appID +
            ", device=" + (GPCTools.IsTablet() ? "tablet" : "phone") +
            ", lang=" + GPCTools.GetLanguage() +
            ", country=" + GPCTools.GetCountry(), GPCLogs.LogLevel.ALL_EVENTS);

        Dictionary<string, string> infos = new Dictionary<string, string>();
        infos.Add("udid", GPCTools.GetUDID());
        infos.Add("appId", string.Empty + appID);
        infos.Add("device", (GPCTools.IsTablet() ? "tablet" : "phone"));
        infos.Add("lang", GPCTools.GetLanguage());
        infos.Add("country", GPCTools.GetCountry());
        
        return infos;
    }

    /// <summary>
    /// Caches the raw config first, then hands over the parsed list and signals that loading has
    /// ended.
    /// </summary>
    private void ParseDownloadedConfig(MyConfig config) {
        List<GPCPlacement> list = ParseConfig(config, false);

        GPCManager manager = gameObject.GetComponent<GPCManager>();
        manager.WriteConfigToCache(config);

        manager.SetLoadedPlacements(list, true);
        manager.HandleLoadingEnd();
    }

    /// <summary>
    /// Tracking links are registered with the manager before placements are built; fromCache
    /// changes only the log messages.
    /// </summary>
    internal List<GPCPlacement> ParseConfig(MyConfig config, bool fromCache) {
        GPCManager manager = gameObject.GetComponent<GPCManager>();

        manager.AddTrackingURLs(config.link_impression, config.link_click);
        
        List<GPCPlacement> list = new List<GPCPlacement>();
        int count = 0;
        for (int i = 0; i < config.interstitials.Length; i++) {
            Interstitial interstitial = config.interstitials[i];
            for (int j = 0; j < interstitial.placements.Length; j++) {
                InterstitialPlacement placement = interstitial.placements[j];
                // A non-empty url_video makes the placement a video; otherwise the portrait and
                // landscape image URLs are used.
                bool video = (placement.media.url_video != null && !placement.media.url_video.Equals(string.Empty));
                GPCPlacement.GPCPlacementType type = GPCPlacement.GetTypeFromString(placement.layout);
                
                // Only interstitial placements whose layout maps to FULLSCREEN are kept and
                // counted. For example, 2 apps with 3 placements each, one of them in another
                // layout, yield 5.
                if (type == GPCPlacement.GPCPlacementType.FULLSCREEN) {                
                    GPCPlacement toAdd = new GPCPlacement(placement.id, type, placement.type);
                    toAdd.setAppData(interstitial);
                    if (video) {
                        toAdd.SetMedia(placement.media.url_video);
                    } else {
                        toAdd.SetMedia(placement.media.url_portrait, placement.media.url_landscape);
                    }
                    list.Add(toAdd);
                    count++;
                }
            }
        }
        if (fromCache) {
            GPCLogs.Log("Loaded " + count + " interstitial placements from cache", GPCLogs.LogLevel.ALL_EVENTS);
        } else {
            GPCLogs.Log("Found " + count + " interstitial placements", GPCLogs.LogLevel.SOME_EVENTS);
        }

        // The counter is reset so each log line reports one section.
        count = 0;
        for (int i = 0; i < config.natives.Length; i++) {
            Native native = config.natives[i];
            for (int j = 0; j < native.placements.Length; j++) {
                NativePlacement placement = native.placements[j];

                // Native placements take every entry, with app data but no media.
                GPCPlacement toAdd = new GPCPlacement(placement.id, GPCPlacement.GPCPlacementType.NATIVE, placement.type);
                toAdd.setAppData(native);
                list.Add(toAdd);
                count++;
            }
        }

        if (fromCache) {
            GPCLogs.Log("Loaded " + count + " native placements from cache", GPCLogs.LogLevel.SOME_EVENTS);
        } else {
            GPCLogs.Log("Found " + count + " native placements", GPCLogs.LogLevel.FEW_EVENTS);
        }

        count = 0;
        for (int i = 0; i < config.square_videos.Length; i++) {
            Square square = config.square_videos[i];
            for (int j = 0; j < square.placements.Length; j++) {
                InterstitialPlacement placement = square.placements[j];
                
                // Square placements always take the video URL as media, even when it is empty.
                GPCPlacement toAdd = new GPCPlacement(placement.id, GPCPlacement.GPCPlacementType.SQUARE, placement.type);
                toAdd.setAppData(square);
                toAdd.SetMedia(placement.media.url_video);
                list.Add(toAdd);
                count++;
            }
        }

        if (fromCache) {
            GPCLogs.Log("Loaded " + count + " square placements from cache", GPCLogs.LogLevel.ALL_EVENTS);
        } else {
            GPCLogs.Log("Found " + count + " square placements", GPCLogs.LogLevel.SOME_EVENTS);
        }

        // The list holds fullscreen, then native, then square placements, each in config order.
        return list;
    }

    /// <summary>
    /// Top-level response: a success flag and the config under results.
    /// </summary>
    [Serializable]
    public struct ConfigBody {
        public bool success;
        public MyConfig results;
    }

    /// <summary>
    /// Also the shape GPCCache writes to PlayerPrefs, so changing these fields changes the cached
    /// format too.
    /// </summary>
    [Serializable]
    public struct MyConfig {
        public string link_click;
        public string link_redirect;
        public string link_impression;
        public Square[] square_videos;
        public Native[] natives;
        public Interstitial[] interstitials;
    }

    [Serializable]
    public struct Interstitial {
        public string title;
        public string link;
        public string impression_link;
        public string icon;
        public string storeId;
        public string developer;
        public string version;
        public float rating;
        public int ratingCount;
        public string description;

        public InterstitialPlacement[] placements;
    }

    /// <summary>
    /// layout selects the GPCPlacementType; type is passed to the GPCPlacement constructor
    /// unchanged.
    /// </summary>
    [Serializable]
    public struct InterstitialPlacement {
        public int id;
        public string type;
        public string layout;

        public InterstitialMedia media;
    }

    /// <summary>
    /// url_video wins over the image URLs when it is non-empty.
    /// </summary>
    [Serializable]
    public struct InterstitialMedia {
        public string url_portrait;
        public string url_landscape;
        public string url_video;
    }

    [Serializable]
    public struct Native {
        public string title;
        public string link;
        public string impression_link;
        public string icon;
        public string storeId;
        public string developer;
        public string version;
        public float rating;
        public int ratingCount;
        public string description;
        
        public NativePlacement[] placements;
    }

    [Serializable]
    public struct NativePlacement {
        public string type;
        public int id;
    }

    /// <summary>
    /// Square entries reuse InterstitialPlacement, but only media.url_video is read from them.
    /// </summary>
    [Serializable]
    public struct Square {
        public string title;
        public string link;
        public string impression_link;
        public string icon;
        public string call_to_action;
        public string video_title;
        public string video_app_name;
        public int urgent;
        public string storeId;
        public string developer;
        public string version;
        public float rating;
        public int ratingCount;
        public string description;
        
        public InterstitialPlacement[] placements;
    }
}
