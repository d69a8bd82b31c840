/*
 * Passes ad and background clicks on a panel to listeners set by its owner, then removes the
 * panel's GameObject.
 */
using UnityEngine;

internal class GPCPanelClicks : MonoBehaviour
{
    #region Public_methods
    private AdClickBehaviour adClickBehaviour;
    private VoidClickBehaviour voidClickBehaviour;
    
    public delegate void AdClickBehaviour();
    public delegate void VoidClickBehaviour();
    
    public void SetOnAdClickListener(AdClickBehaviour listener)
    {
        adClickBehaviour = listener;
    }
    
    public void SetOnVoidClickListener(VoidClickBehaviour listener)
    {
        voidClickBehaviour = listener;
    }
    
    public void OnAdClick()
    {
        if(adClickBehaviour != null)
            adClickBehaviour();
		// The panel is destroyed whether or not a listener was set.
		Destroy(gameObject);
    }
    public void OnVoidClick()
    {
		if(voidClickBehaviour != null)
            voidClickBehaviour();
		Destroy(gameObject);
    }

    #endregion
}
