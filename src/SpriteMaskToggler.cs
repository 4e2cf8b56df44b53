/*
 * When the particle system stops, sends a TogglePSRevealMaskEvent(false) through EventManager, if
 * an instance exists.
 */
using UnityEngine;
using UnityEngine.UI;

using LEGO.Base;

public class SpriteMaskToggler : MonoBehaviour
{

    public void OnParticleSystemStopped()
    {
        if(EventManager.Instance != null)
        {
            EventManager.Instance.TriggerEvent(new TogglePSRevealMaskEvent(false));
        }
    } 
}
