/*
 * Plays the avatar reveal effect. ToggleRevealer turns on the sprite mask, moves this object to
 * the avatar's position from WardrobeGUI and passes the particle systems to
 * SharedFXManager.ToggleParticles with true. OnParticlesStopped deactivates the whole object.
 */
using UnityEngine;
using LEGO.AB.Model;
using LEGO.AB.UI;
using LEGO.Base;
using Avatar = LEGO.AB.Model.Avatar;

namespace LEGO
{
    public class VFXAvatarRevealController : MonoBehaviour 
    {
        [SerializeField]
        private ParticleSystem[] psAvatarReveal;
        [SerializeField]
        private SpriteMask shapeMaskPSReveal;

        public void ToggleRevealer(Avatar a)
        {      
            TogglePSRevealMask(true);
            transform.position = WardrobeGUI.GetAvatarPos(a).position;
            SharedFXManager.ToggleParticles(psAvatarReveal, true);
        }

        public void TogglePSRevealMask(bool isOn)
        {
            shapeMaskPSReveal.enabled = isOn;
        }

        public void OnParticlesStopped()
        {
            gameObject.SetActive(false);
        }
        
    }

}
