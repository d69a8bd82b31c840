using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Posts impressions and clicks, with the device infos and the placement's id, to the tracking
/// links of the config. It needs a GPCDownloader on the same GameObject.
/// </summary>
internal class GPCTracker : MonoBehaviour
{
    private string impressionURL;
    private string clickURL;
    
    internal void SetURLs(string impressionURL, string clickURL)
    {
        this.impressionURL = impressionURL;
        this.clickURL = clickURL;
    }
    
    internal void TrackImpression(GPCPlacement placement)
    {
        StartCoroutine(Track(impressionURL, placement));
    }
    
    internal void TrackClick(GPCPlacement placement)
    {
        StartCoroutine(Track(clickURL, placement));
    }
    
    private IEnumerator Track(string url, GPCPlacement placement)
    {
        Dictionary<string, string> body = GetComponent<GPCDownloader>().GetCommonBody();
        body.Add("placementId", string.Empty + placement.GetID());
        
        UnityWebRequest www = UnityWebRequest.Post(url, body);
        yield return www.SendWebRequest();
        
        if (www.isNetworkError || www.isHttpError) {
            GPCLogs.LogError("Tracking " + url + " failed for placement " + placement.GetID() + " : " + www.error);
        }
        www.Dispose();
    }
}
