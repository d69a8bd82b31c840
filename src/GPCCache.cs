/*
 * Stores the downloaded config as JSON in PlayerPrefs under one key and reads it back. When that
 * key holds nothing, LoadPreviousConfig returns default(MyConfig), whose string and array fields
 * are all null.
 */
using UnityEngine;

internal class GPCCache 
{
    private const string nativeKey = "gpcnatives";
    private const string fullscreenKey = "gpcfullscreens";
    
    public GPCDownloader.MyConfig LoadPreviousConfig()
    {
        string str = PlayerPrefs.GetString(nativeKey);

        if (str != null && str.Length > 0)
        {
            return JsonUtility.FromJson<GPCDownloader.MyConfig>(str);
        }

        return default(GPCDownloader.MyConfig);
    }

    public void WriteCurrentConfig(GPCDownloader.MyConfig config)
    {
        PlayerPrefs.SetString(nativeKey, JsonUtility.ToJson(config));
        PlayerPrefs.Save();
    }
}
