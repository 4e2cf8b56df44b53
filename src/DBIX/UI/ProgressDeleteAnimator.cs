/*
 * Caches the Animator on Awake and fires its "Show" trigger when ShowTrashcan is called.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
    public class ProgressDeleteAnimator : MonoBehaviour
    {
        private Animator animator;

        private int ShowID = Animator.StringToHash("Show");

        private void Awake()
        {
            animator = GetComponent<Animator>();
        }

        public void ShowTrashcan()
        {
            animator.SetTrigger(ShowID);
        }
    }
}
