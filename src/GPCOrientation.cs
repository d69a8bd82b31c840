/*
 * Calls a listener whenever this RectTransform's size changes while the screen orientation is
 * known; the stored orientation only feeds the log message.
 */
using UnityEngine;

[RequireComponent(typeof(RectTransform))] internal class GPCOrientation : MonoBehaviour
{
    private UnityEngine.Events.UnityAction onOrientationChange;
    private ScreenOrientation orientation;
    
    public void Init(UnityEngine.Events.UnityAction changeListener)
    {
       orientation = Screen.orientation;
        onOrientationChange = changeListener;
    }
    
    private void OnRectTransformDimensionsChange()
    {
        ScreenOrientation current = Screen.orientation;
        // Only Unknown is skipped; a resize notifies even when the orientation stays the same.
        if(current != ScreenOrientation.Unknown)
        {
            GPCLogs.Log("GPCOrientation : Orientation changed from " + orientation + " to " + current, GPCLogs.LogLevel.SOME_EVENTS);
            orientation = current;
            if(onOrientationChange != null)
                onOrientationChange();
        }
    }
}
