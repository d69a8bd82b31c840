using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

internal static class GPCTools
{
    internal static bool IsAndroid()
    {
        return Application.platform == RuntimePlatform.Android;
    }
    
    internal static bool IsLandscape()
    {
        return Screen.orientation == ScreenOrientation.LandscapeLeft || Screen.orientation == ScreenOrientation.LandscapeRight;
    }
    
    /// <summary>
    /// Tablets have squarer screens than phones: 4:3 or 16:10 against 16:9 and longer.
    /// </summary>
    internal static bool IsTablet()
    {
        float longSide = System.Math.Max(Screen.width, Screen.height);
        float shortSide = System.Math.Min(Screen.width, Screen.height);
        return longSide / shortSide < 1.7f;
    }
    
    internal static string GetUDID()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }
    
    internal static string GetLanguage()
    {
        return CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
    }
    
    internal static string GetCountry()
    {
        return RegionInfo.CurrentRegion.TwoLetterISORegionName;
    }
    
    /// <summary>
    /// The file in persistentDataPath that keeps a download: the URL with every character other
    /// than letters, digits and dots made an underscore.
    /// </summary>
    internal static string FilenameFromURL(string url)
    {
        return Path.Combine(Application.persistentDataPath, Regex.Replace(url, "[^A-Za-z0-9.]", "_"));
    }
    
    /// <summary>
    /// The placement of the list that handed out these infos; null when none did.
    /// </summary>
    internal static GPCPlacement FindPlacementsByInfos(List<GPCPlacement> placements, GPCPlacement.AppInfos infos)
    {
        return placements.Find(placement => placement.GetAppInfos(false) == infos);
    }
}
