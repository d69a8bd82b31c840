using UnityEngine;

internal class AppstoreHandler : MonoBehaviour
{
    /// <summary>
    /// Opens the app's App Store page.
    /// </summary>
    internal void openAppInStore(string storeId)
    {
        Application.OpenURL("https://apps.apple.com/app/id" + storeId);
    }
}
