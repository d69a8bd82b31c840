/*
 * Runs the ad SDK for the game. Init adds the downloader, image downloader, tracker, store handler
 * and displayer components to this GameObject, restores placements from the cached config and
 * reports SdkReady through the user's GPCDelegate. Placements live in three lists by type (native,
 * square video, fullscreen), which SetLoadedPlacements replaces wholesale. The Create methods look
 * placements up by name and start their asset downloads, while ShowInterstitial, GetNativeInfos
 * and GetSquareVideoInfos pick ready, preferably unseen, placements at random and record
 * impressions. The Create, Show and Get methods refuse to work before Init or while the state is
 * LOADING.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class GPCManager : MonoBehaviour 
{    
    /// <summary>
    /// Store IDs per platform; Init hands appleAppID to the downloader unless GPCTools reports
    /// Android.
    /// </summary>
    public int androidAppID;
    public int appleAppID;
    public bool prodURL;
    
    private GPCDownloader downloader;
    private GPCImageDownloader imageDownloader;
    private GPCTracker tracker;
    private GPCDisplayer displayer;
    private GPCCache cache;
    
    private GPCDelegate gpcdelegate;
    private AppstoreHandler appstoreHandler;
    
    private List<GPCPlacement> nativePlacements;
    private List<GPCPlacement> fullscreenPlacements;
    private List<GPCPlacement> squarePlacements;
    
    /// <summary>
    /// The order matters: IsReady and LoadPlacementsFromCache compare NONE &lt; LOADING &lt;
    /// READY_CACHE &lt; READY. READY_CACHE means cached placements are usable before the server has
    /// answered.
    /// </summary>
    private enum SDK_STATE {NONE=0, LOADING, READY_CACHE, READY};
    private SDK_STATE state;
    /// <summary>
    /// True when Init already sent SdkReady after a full cache load, so the loading callbacks later
    /// don't send it twice.
    /// </summary>
    private bool readySent;
 
    //native infos wait
    public delegate void HandleNativesInfos(GPCPlacement askedPlacement, List<GPCPlacement.AppInfos> appInfos);
    /// <summary>
    /// State of the single pending GetNativeInfos request, which a newer request overwrites.
    /// pendingNativeCount counts the ready natives of that name and grows as each waiting one
    /// finishes.
    /// </summary>
    private HandleNativesInfos pendingNativeCallback;
    private GPCPlacement pendingNativePlacement;
    private int pendingNativeAskedCount;
    private int pendingNativeCount;

    #region Public_methods
    
    public interface GPCDelegate
    {
        void SdkReady();
        void PlacementReady(GPCPlacement placement );
        void WillShowAd(GPCPlacement placement);
        void DidShowAd(GPCPlacement placement);
        void DidClickOnAd(GPCPlacement placement);
        void DidCloseAd(GPCPlacement placement);
    }
    
    public void Init(GPCDelegate userDelegate)
    {
        // Init runs once; a second call only logs an error.
        if(state != SDK_STATE.NONE)
        {
            GPCLogs.LogError ("You already called GPCManager.Init!");
            return;
        }
        
        state = SDK_STATE.LOADING;
        
        nativePlacements = new List<GPCPlacement>();
        fullscreenPlacements = new List<GPCPlacement>();
        squarePlacements = new List<GPCPlacement>();
        
        cache = new GPCCache();
        
        gpcdelegate = userDelegate;
        
        // The components must exist before the cache load, because LoadPlacementsFromCache parses
        // through the downloader.
        downloader = gameObject.AddComponent<GPCDownloader>();
        imageDownloader = gameObject.AddComponent<GPCImageDownloader>();
        tracker = gameObject.AddComponent<GPCTracker>();
        appstoreHandler = gameObject.AddComponent<AppstoreHandler>();
        displayer = gameObject.AddComponent<GPCDisplayer>();
        
        // A complete cache load sets READY_CACHE, and SdkReady is then sent below right away,
        // without waiting for the server.
        readySent = LoadPlacementsFromCache();
        
        GPCLogs.Log("Using " + (!GPCTools.IsAndroid() ? "iOs" : "Android") + " ID for this session", GPCLogs.LogLevel.FEW_EVENTS); 
        
        downloader.SetAppID(!GPCTools.IsAndroid() ? appleAppID : androidAppID);
        
        if(readySent)
        {
            if(gpcdelegate != null)
                gpcdelegate.SdkReady();
        }
    }
    
    internal bool LoadPlacementsFromCache()
    {
        GPCLogs.Log("Checking cache...", GPCLogs.LogLevel.ALL_EVENTS);
        
        GPCDownloader.MyConfig previousConfig = cache.LoadPreviousConfig();
        
        // A missing natives or interstitials array, or both arrays empty, counts as no cache.
        if(previousConfig.natives == null || previousConfig.interstitials == null || 
            (previousConfig.natives.Length == 0 && previousConfig.interstitials.Length == 0))
        {
            GPCLogs.Log("No cache found", GPCLogs.LogLevel.ALL_EVENTS);
            return false;
        }
        
        GPCLogs.Log("Found previous JSON, loading it", GPCLogs.LogLevel.ALL_EVENTS);
            
        bool placementsLoaded = true;
        List<GPCPlacement> loadedPlacements = downloader.ParseConfig(previousConfig, true);
        
        for(int i=0; i<loadedPlacements.Count; i++)
        {
            // &= does not short-circuit, so every placement still tries LoadFromCache after one
            // fails; the result is true only if all succeed. The placements are installed below
            // either way.
            placementsLoaded &= loadedPlacements[i].LoadFromCache();
        }
        
        SetLoadedPlacements(loadedPlacements, false);
        
        // Never moves the state back from READY to READY_CACHE.
        if(state < SDK_STATE.READY && placementsLoaded)
        {
            state = SDK_STATE.READY_CACHE;
        }
        
        return placementsLoaded;
    }
    
    internal void WriteConfigToCache(GPCDownloader.MyConfig loadedConfig)
    {
        cache.WriteCurrentConfig(loadedConfig);
        GPCLogs.Log("Loaded JSON put in cache", GPCLogs.LogLevel.ALL_EVENTS);
    }
    
    internal void SetLoadedPlacements(List<GPCPlacement> loadedPlacements, bool fromServer)
    {
        // While the SDK runs on cached placements, a list from the server is ignored and the
        // cached lists stay.
        if(fromServer && state == SDK_STATE.READY_CACHE)
        {
            return;
        }
        
        List<GPCPlacement> nativesList = new List<GPCPlacement>();
        List<GPCPlacement> fsList = new List<GPCPlacement>();
        List<GPCPlacement> sqList = new List<GPCPlacement>();

        // Anything that is neither NATIVE nor SQUARE is treated as fullscreen.
        for(int i=0; i< loadedPlacements.Count; i++)
        {
            GPCPlacement placement = loadedPlacements[i];
            if(placement.GetPlacementType() == GPCPlacement.GPCPlacementType.NATIVE)
                nativesList.Add(placement);
            else if(placement.GetPlacementType() == GPCPlacement.GPCPlacementType.SQUARE)
                sqList.Add(placement);
            else
                fsList.Add(placement);
        }
        
        // New lists are built and swapped in instead of editing the old ones in place.
        nativePlacements = nativesList;
        fullscreenPlacements = fsList;
        squarePlacements = sqList;
    }
    
    internal void AddTrackingURLs( string impressionURL, string clickURL )
    {
        tracker.SetURLs(impressionURL, clickURL);
    }
    
    internal void HandleLoadingFailed()
    {
        // If the server load fails but the cache was usable, the game still gets SdkReady, unless
        // it was already sent.
        if(!readySent && state == SDK_STATE.READY_CACHE)
        {
            if(gpcdelegate != null)
                gpcdelegate.SdkReady();
        }
    }
    
    internal void HandleLoadingEnd()
    {
        // Reaching READY also lets later server calls to SetLoadedPlacements take effect again.
        state = SDK_STATE.READY;
        if(!readySent && gpcdelegate != null)
        {
            gpcdelegate.SdkReady();
        }
    }
    
    internal void HandleClickedAd(GPCPlacement placement)
    {
        if(gpcdelegate != null)
        {
            gpcdelegate.DidClickOnAd(placement);
        }
        // The delegate hears of every click, but the click is tracked only when GoToStore reports
        // success.
        if(GoToStore(placement))
        {
            tracker.TrackClick(placement);
        }
    }
    
    public void HandleNativeClick(GPCPlacement.AppInfos appInfos)
    {
        // Looks up the native placement matching the given infos, then follows the same click path
        // as HandleClickedAd.
        GPCPlacement clickedPlacement = GPCTools.FindPlacementsByInfos(nativePlacements, appInfos);
        if(gpcdelegate != null)
        {
            gpcdelegate.DidClickOnAd(clickedPlacement);
        }
        if(GoToStore(clickedPlacement))
        {
            tracker.TrackClick(clickedPlacement);
        }
    }

    
    public void HandleVideoClick(GPCPlacement.SquareInfos appInfos)
    {
        GPCPlacement clickedPlacement = GPCTools.FindPlacementsByInfos(squarePlacements, appInfos);
        if(gpcdelegate != null)
        {
            gpcdelegate.DidClickOnAd(clickedPlacement);
        }
        if(GoToStore(clickedPlacement))
        {
            tracker.TrackClick(clickedPlacement);
        }
    }
    
  
    internal void HandleClosedAd(GPCPlacement placement)
    {
       if(gpcdelegate != null)
        {
            gpcdelegate.DidCloseAd(placement);
        }
    }


    
    public GPCPlacement CreateFullscreenPlacement(string name)
    {
        // Placements can be created only once the state is READY_CACHE or READY.
        if(state == SDK_STATE.NONE)
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return null;
        }
        else if(state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before creating placements");
            return null;
        }
        
        GPCPlacement placement_toReturn = null;
        bool delegateSet = false;
        
        // Several placements may share a name; all of them start downloading and the first is
        // returned. Only the first match gets the PlacementReady callback.
        for(int i = 0; i < fullscreenPlacements.Count; i++)
        {
            GPCPlacement placement = fullscreenPlacements[i];
            if(placement.GetName().Equals(name))
            {
                if(!delegateSet && gpcdelegate != null)
                {
                    delegateSet = true;
                    placement.SetResourceReadyCallback(new GPCPlacement.HandleReadyPlacement(gpcdelegate.PlacementReady));
                }
                imageDownloader.LoadResources(placement);
                if(placement_toReturn == null)
                    placement_toReturn = placement;
            }
        }
        
        if(placement_toReturn == null)
            GPCLogs.LogError("Fullscreen placement " + name + " doesn't exist");

        return placement_toReturn;
    }
    
    public GPCPlacement CreateNativePlacement(string name)
    {
        if(state == SDK_STATE.NONE)
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return null;
        }
        else if(state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before creating placements");
            return null;
        }
        
        GPCPlacement placement_toReturn = null;
        
        // Natives get no ready callback here; GetNativeInfos attaches its own when it has to wait.
        for(int i = 0; i < nativePlacements.Count; i++)
        {
            GPCPlacement placement = nativePlacements[i];
            if(placement.GetName().Equals(name))
            {
                imageDownloader.LoadResources(placement);
                if(placement_toReturn == null)
                    placement_toReturn = placement;
            }
        }
        
        if(placement_toReturn == null)
            GPCLogs.LogError("Native placement " + name + " doesn't exist");

        return placement_toReturn;
    }
    
        public GPCPlacement CreateSquareVideoPlacement(string name)
    {
        if(state == SDK_STATE.NONE)
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return null;
        }
        else if(state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before creating placements");
            return null;
        }
        
        GPCPlacement placement_toReturn = null;
        
        // Unlike the fullscreen case, every square placement of the name gets the PlacementReady
        // callback.
        for(int i = 0; i < squarePlacements.Count; i++)
        {
            GPCPlacement placement = squarePlacements[i];
            if(placement.GetName().Equals(name))
            {
                if(gpcdelegate != null)
                    placement.SetResourceReadyCallback(new GPCPlacement.HandleReadyPlacement (gpcdelegate.PlacementReady));
                imageDownloader.LoadResources(placement);
                if(placement_toReturn == null)
                    placement_toReturn = placement;
            }
        }
        
        if(placement_toReturn == null)
            GPCLogs.LogError("Square placement " + name + " doesn't exist");

        return placement_toReturn;
    }
    
    
    public bool ShowInterstitial( GPCPlacement placement )
    {
        if(placement == null)
        {
            GPCLogs.LogError("Invalid placement");
            return false;
        }
        else if(state == SDK_STATE.NONE)
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return false;
        }
        else if(state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before showing interstitial");
            return false;
        }
        else if(Application.internetReachability == NetworkReachability.NotReachable)
        {
            GPCLogs.LogError("Without Internet, an interstitial click would lead nowhere : cancel show");
            return false;
        }
        
        bool hasSeenSome = false;
        bool hasVisual = false;
        List<GPCPlacement> candidates = new List<GPCPlacement>();
        
        // Sorts the placements of this name: unseen and ready ones become candidates, any seen one
        // sets hasSeenSome, and unseen ones still loading set hasVisual.
        for(int i = 0; i < fullscreenPlacements.Count; i++)
        {
            GPCPlacement candidate = fullscreenPlacements[i];
            if(candidate.GetName().Equals(placement.GetName()))
            {
                if(candidate.AlreadySeen())
                    hasSeenSome = true;
                else
                {
                    if(candidate.IsReady())
                        candidates.Add(candidate);
                    else
                        hasVisual = true;
                }
            }
        }
        
        // With no unseen ready placement, a name shown before starts a new round: every seen flag
        // of the name is cleared and all its ready placements become candidates. Otherwise nothing
        // of the name is ready yet, or no placement has the name.
        if(candidates.Count <= 0)
        {
            if(hasSeenSome)
            {
                GPCLogs.Log("Refreshing all 'seen' flags for " + placement.GetName() + " placements", GPCLogs.LogLevel.SOME_EVENTS);
                for(int i = 0; i < fullscreenPlacements.Count; i++)
                {
                    GPCPlacement candidate = fullscreenPlacements[i];
                    if(candidate.GetName().Equals(placement.GetName()))
                    {
                        candidate.SetSeen(false);
                        if(candidate.IsReady())
                            candidates.Add(candidate);
                    }
                }
            }
            else
            {
                if(hasVisual)
                {
                    GPCLogs.LogError("Cannot show placement " + placement.GetName() + " : no visual is ready");
                    return false;
                }
                else // unknown placement we shouldn't be here
                {
                    GPCLogs.LogError("Cannot show : unknown placement '" + placement.GetName() + "'");
                    return false;
                }
            }
        }
        
        GPCPlacement placementToShow = ChoosePlacement(candidates);

        if(gpcdelegate != null)
        {
            gpcdelegate.WillShowAd(placementToShow);
        }

        // DidShowAd and the impression wait for this callback, which goes to the displayer;
        // WillShowAd has already been sent.
        UnityEngine.Events.UnityAction callback = () => 
        { 
            if(gpcdelegate != null)
                gpcdelegate.DidShowAd(placementToShow); 
            tracker.TrackImpression(placementToShow); 
        };
        
        return displayer.ShowPlacement(placementToShow, callback);
    }
    
    private GPCPlacement ChoosePlacement(List<GPCPlacement> possiblePlacements)
    {
        if(possiblePlacements == null || possiblePlacements.Count <= 0)
        {
            return null;
        }
        else
        {
            // Random.Range with int bounds excludes the maximum, so each index is equally likely;
            // with 3 candidates t is 0, 1 or 2.
            int t = UnityEngine.Random.Range(0, possiblePlacements.Count);
            return possiblePlacements[t];
        }
    }

    public void GetNativeInfos( GPCPlacement placement, int appCount, HandleNativesInfos callback)
    {
        if(placement == null)
        {
            GPCLogs.LogError("Invalid native placement");
            return;
        }
        if(state == SDK_STATE.NONE)
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return;
        }
        if(state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before using natives");
            return;
        }
        
        List<GPCPlacement> nativesToDisplay = new List<GPCPlacement>();
        List<GPCPlacement> nativesWaiting = new List<GPCPlacement>();
        
        for(int i=0; i < nativePlacements.Count; i++)
        {
            GPCPlacement currentPlacement = nativePlacements[i];
            if(currentPlacement.GetName().Equals(placement.GetName()))
            {
                if(currentPlacement.IsReady())
                {
                    nativesToDisplay.Add(currentPlacement);
                    continue;
                }
                nativesWaiting.Add(currentPlacement);    
            }
        }
        
        // With enough ready natives the callback runs at once; otherwise the request is parked
        // until HandleNativeReady has counted enough.
        if(nativesToDisplay.Count >= appCount)
        {
            List<GPCPlacement> chosenNatives = ChooseNativePlacements(nativesToDisplay, appCount);
            foreach(GPCPlacement native in chosenNatives)
            {
                tracker.TrackImpression(native);
                native.SetSeen(true);
            }
            callback(placement, GetInfoList(chosenNatives));
        }
        else
        {
            // Example: asking for 3 with 1 ready and 4 loading stores count 1 and asked 3; the
            // callback fires when the second loading native becomes ready. Any earlier pending
            // request is replaced.
            pendingNativeAskedCount = appCount;
            pendingNativeCount = nativesToDisplay.Count;
            pendingNativeCallback = callback;
            pendingNativePlacement = placement;
            foreach(GPCPlacement native in nativesWaiting)
            {
                native.SetResourceReadyCallback(new GPCPlacement.HandleReadyPlacement(HandleNativeReady));
            }
        }
    }

    /// <summary>
    /// Picks up to appCount placements at random without repeats, unseen ones first. If the unseen
    /// ones fall short, the seen flags of those already picked are cleared and the shortfall is
    /// drawn from seen ones. Example: 2 unseen, 3 seen, appCount 4 gives both unseen plus 2 seen
    /// ones; with only 1 placement in total the list holds 1.
    /// </summary>
    private List<GPCPlacement> ChooseNativePlacements(List<GPCPlacement> possiblePlacements, int appCount)
    {
        List<GPCPlacement> placementsToDisplay = new List<GPCPlacement>();
        List<GPCPlacement> notSeenPlacements = new List<GPCPlacement>();
        List<GPCPlacement> seenPlacements = new List<GPCPlacement>();
        
        for(int i=0; i < possiblePlacements.Count; i++)
        {
            if(possiblePlacements[i].AlreadySeen())
                seenPlacements.Add(possiblePlacements[i]);
            else
                notSeenPlacements.Add(possiblePlacements[i]);
        }
        
        int countToAskFromNotSeen = Mathf.Min(notSeenPlacements.Count, appCount);
        for(int i=0; i<countToAskFromNotSeen; i++)
        {
            int t = UnityEngine.Random.Range(0, notSeenPlacements.Count);
            placementsToDisplay.Add(notSeenPlacements[t]);
            // Taking the pick out of the pool stops it from being chosen twice.
            notSeenPlacements.RemoveRange(t, 1);
        }
        
        if(placementsToDisplay.Count < appCount)
        {
            for(int i=0; i<placementsToDisplay.Count; i++)
            {
                placementsToDisplay[i].SetSeen(false);
            }
        
            // Only the shortfall is drawn from seen placements, capped by how many there are.
            int countToAskFromSeen = Mathf.Min(seenPlacements.Count, appCount-placementsToDisplay.Count);
            for(int i=0; i<countToAskFromSeen; i++)
            {
                int t = UnityEngine.Random.Range(0, seenPlacements.Count);
                placementsToDisplay.Add(seenPlacements[t]);
                seenPlacements.RemoveRange(t, 1);
            }
        }
        return placementsToDisplay;
    }
    
    void HandleNativeReady(GPCPlacement nativePlacement)
    {
        // Each ready native of the pending request adds one. The test is for equality and the
        // callback is cleared after firing, so it fires once, when the count first reaches the
        // asked number.
        pendingNativeCount++;
        
        if(pendingNativeCount == pendingNativeAskedCount && pendingNativeCallback != null)
        {
            GPCLogs.Log("At least enough natives should be ready", GPCLogs.LogLevel.FEW_EVENTS);
            
            List<GPCPlacement> currentNatives = new List<GPCPlacement>();
        
            for(int i=0; i < nativePlacements.Count; i++)
            {
                GPCPlacement placement = nativePlacements[i];
                // Collects every native of the name ready at this moment, which can be more than
                // were asked for; only the chosen ones are handed on.
                if(placement.GetName().Equals(pendingNativePlacement.GetName()) && placement.IsReady())
                {
                    currentNatives.Add(placement);
                }
            }
            List<GPCPlacement> chosenNatives = ChooseNativePlacements(currentNatives, pendingNativeAskedCount);
            // Chosen natives are tracked and marked seen just as on the immediate path of
            // GetNativeInfos.
            foreach(GPCPlacement native in chosenNatives)
            {
                tracker.TrackImpression(native);
                native.SetSeen(true);
            }
            pendingNativeCallback(pendingNativePlacement, GetInfoList(chosenNatives));
            pendingNativeCallback = null;
            pendingNativePlacement = null;
        }
    }

    public GPCPlacement.SquareInfos GetSquareVideoInfos ( GPCPlacement placement ){
        if(placement == null)
        {
            GPCLogs.LogError("Invalid native placement");
            return null;
        }
        if(state == SDK_STATE.NONE)
        {
            GPCLogs.LogError("You have to call GPCManager.init before anything else");
            return null;
        }
        if(state == SDK_STATE.LOADING)
        {
            GPCLogs.LogError("Please wait for delegate.SdkReady() before using natives");
            return null;
        }
        
        // Same selection and seen-flag reset as ShowInterstitial, over square placements and
        // without the connectivity check.
        bool hasSeenSome = false;
        bool hasVisual = false;
        List<GPCPlacement> candidates = new List<GPCPlacement>();
        
        for(int i = 0; i < squarePlacements.Count; i++)
        {
            GPCPlacement candidate = squarePlacements[i];
            if(candidate.GetName().Equals(placement.GetName()))
            {
                if(candidate.AlreadySeen())
                    hasSeenSome = true;
                else
                {
                    if(candidate.IsReady())
                        candidates.Add(candidate);
                    else
                        hasVisual = true;
                }
            }
        }
        
        if(candidates.Count <= 0)
        {
            if(hasSeenSome)
            {
                GPCLogs.Log("Refreshing all 'seen' flags for " + placement.GetName() + " placements", GPCLogs.LogLevel.SOME_EVENTS);
                for(int i = 0; i < squarePlacements.Count; i++)
                {
                    GPCPlacement candidate = squarePlacements[i];
                    if(candidate.GetName().Equals(placement.GetName()))
                    {
                        candidate.SetSeen(false);
                        if(candidate.IsReady())
                            candidates.Add(candidate);
                    }
                }
            }
            else
            {
                if(hasVisual)
                {
                    GPCLogs.LogError("Cannot show placement " + placement.GetName() + " : no visual is ready");
                    return null;
                }
                else // unknown placement we shouldn't be here
                {
                    GPCLogs.LogError("Cannot show : unknown placement '" + placement.GetName() + "'");
                    return null;
                }
            }
        }
        
        GPCPlacement placementToShow = ChoosePlacement(candidates);

        if(gpcdelegate != null)
        {
            gpcdelegate.WillShowAd(placementToShow);
        }

        // Unlike interstitials, the impression is counted and the placement marked seen as soon as
        // its infos are handed out, and DidShowAd is never sent.
        tracker.TrackImpression(placementToShow); 
        placementToShow.SetSeen(true);
        
        return placementToShow.GetSquareInfos();
    }
    
    private List<GPCPlacement.AppInfos> GetInfoList(List<GPCPlacement> placementList)
    {
        List<GPCPlacement.AppInfos> toReturn = new List<GPCPlacement.AppInfos>();
        foreach(GPCPlacement placement in placementList)
        {
           // Keeps the order of the chosen placements.
           toReturn.Add(placement.GetAppInfos(true));
        }
        return toReturn;
    }
    
    public bool IsReady()
    {
        // True in both READY_CACHE and READY.
        return (state >= SDK_STATE.READY_CACHE ) ;
    }

    #endregion

    #region Private_methods


    internal bool GoToStore(GPCPlacement placement)
    {
        // On Android this returns true without opening a store, so callers still track the click.
        if(GPCTools.IsAndroid())
        {
            return true;
	 	}
		if(placement == null || placement.GetAppInfos(false) == null)
        {
            GPCLogs.LogError("Could not open store");
            return false;
        }
        
        GPCLogs.Log("Go To Store : " + placement.GetAppInfos(false).title + " ; ID " + placement.GetAppInfos(false).storeId, GPCLogs.LogLevel.ALL_EVENTS);
        
			// Off Android, the store page for storeId is opened through AppstoreHandler.
			appstoreHandler.openAppInStore ( placement.GetAppInfos(false).storeId );
		
        return true;
    }
    
    #endregion
}
