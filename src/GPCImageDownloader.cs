/*
 * Downloads a placement's icon, video and portrait or landscape images, and shares one download
 * per URL among every caller waiting on it. LoadResources queues the assets. Load either attaches
 * the caller to a download already running or starts the DownloadAsset coroutine. That coroutine
 * reuses an existing file on its first try, or fetches the URL. Icons and videos are written to
 * disk, other images go into the GPCDisplayer cache on the same GameObject, and the waiting
 * callbacks receive the file name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

internal class GPCImageDownloader : MonoBehaviour 
{
    private delegate void DownloadDelegate(string assetPath);
    
    /// <summary>
    /// Entries being fetched or retried, matched by URL; an entry leaves only on success or on a
    /// first-try cache hit.
    /// </summary>
    List<LoadingInfos> currentLoadings = new List<LoadingInfos>();
    
    internal void LoadResources(GPCPlacement placement)
    {
        Load(new LoadingInfos(placement.GetIconURL(), false, true, new DownloadDelegate(placement.SetIcon)));
        
        // A video replaces the still images: portrait and landscape are fetched only when the
        // placement has no video.
        if(placement.HasVideo())
        {
            Load(new LoadingInfos(placement.GetVideoURL(), true, false, new DownloadDelegate(placement.SetVideo)));
        }
        else
        {
            if(placement.HasPortraitImage())
                Load(new LoadingInfos(placement.GetPortraitURL(), false, false, new DownloadDelegate(placement.SetPortrait)));
            if(placement.HasLandscapeImage())
                Load(new LoadingInfos(placement.GetLandscapeURL(), false, false, new DownloadDelegate(placement.SetLandscape)));
        }
    }
    
    private void Load(LoadingInfos infos)
    {
        for(int i=0; i<currentLoadings.Count; i++)
        {
            if(currentLoadings[i].url.Equals(infos.url))
            {
                // A fresh LoadingInfos holds exactly one callback, so index 0 is this caller's; it
                // joins the download already running instead of starting a second one.
                currentLoadings[i].AddCallback(infos.callbacks[0]);
                return;
            }
        }
        currentLoadings.Add(infos);
        StartCoroutine(DownloadAsset(infos));
    }
    
    private void Reload(LoadingInfos infos)
    {
        StartCoroutine(DownloadAsset(infos));
    }

    private IEnumerator DownloadAsset(LoadingInfos assetInfos)
    {
        string filename;
        // Still images are named by the last path segment of the URL, icons and videos by a name
        // GPCTools derives from the URL.
        if(!assetInfos.icon && !assetInfos.video)
        {
            filename = System.IO.Path.GetFileName(assetInfos.url);
        }
        else
        {
            filename = GPCTools.FilenameFromURL(assetInfos.url);
        }
        if(assetInfos.attempts == 0 && System.IO.File.Exists(filename))        // Only check for existing file at first loading, not after failed attemps.
        {
            foreach(DownloadDelegate callback in assetInfos.callbacks)
            {
                callback( filename );
            }
            assetInfos.callbacks.Clear();
            currentLoadings.Remove(assetInfos);
            GPCLogs.Log("Resource already in cache, no download", GPCLogs.LogLevel.ALL_EVENTS);
            yield break;
        } 

        UnityWebRequest www;
        if(!assetInfos.video)
        {
            www = UnityWebRequestTexture.GetTexture(assetInfos.url);
        }
        else
        {
            www = UnityWebRequest.Get(assetInfos.url);
        }
        
        // Keeps the download handler alive after Dispose below, so its data or texture is still
        // readable.
        www.disposeDownloadHandlerOnDispose = false;
        www.chunkedTransfer = true;

        yield return www.SendWebRequest();
        
        if(www.error == null || www.error.Equals(string.Empty))
        {
            // Save file and call Delegate
            if(assetInfos.icon || assetInfos.video)
            {
                System.IO.File.WriteAllBytes(filename, www.downloadHandler.data);
            }
            else
            {
                GetComponent<GPCDisplayer>().PutInCache(filename, ((DownloadHandlerTexture)www.downloadHandler).texture);
            }
            
            foreach(DownloadDelegate callback in assetInfos.callbacks)
            {
                callback( filename );
            }
            currentLoadings.Remove(assetInfos);
        }
        else
        {
            assetInfos.attempts++;
            // Waits 2, 4, 6 ... seconds after the first, second, third failure; the entry stays in
            // currentLoadings, so later requests for the URL join the retry.
            yield return new WaitForSeconds(2 * assetInfos.attempts);
            Reload(assetInfos); 
        }
        www.Dispose();
    }
    
    internal WWWForm GetSaveBody(string media, string action)
    {
        WWWForm body = new WWWForm();
        body.AddField("deviceid", GPCTools.GetUDID());
        body.AddField("media", media);
        body.AddField("action", action);
        return body;
    }
    
    #region AssetInfos
    
    private class LoadingInfos
    {
        public string url;
        public List<DownloadDelegate> callbacks;
        public bool video;
        public bool icon;
        public int attempts;
        
        public LoadingInfos(string url, bool video, bool icon, DownloadDelegate callback)
        {
            this.url = url;
            this.video = video;
            this.icon = icon;
            attempts = 0;
            callbacks = new List<DownloadDelegate>();
            AddCallback(callback);
        }
        
        public void AddCallback (DownloadDelegate callback) {
            callbacks.Add(callback);
        }
    }
    #endregion
}
