/*
 * Gives this object a public method that plays the bag-appear sound through the application's
 * shared audio manager.
 */
using UnityEngine;

namespace LEGO.DBIX
{
    public class BagAnimationHelper : MonoBehaviour
    {
        public void PlayBagShakeSound()
        {
            DbixApplication.Instance.AudioManager.PlayBagAppearSound();
        }
    }
}
