/*
 * Holds tuning values for a scroll view's slide-in animation, editable as an asset from the Create
 * menu. They are an easing curve, a starting offset, a slide duration and several per-item delays.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
    [System.Serializable]
    [CreateAssetMenu(menuName = "DATA/UI/Scroll View Animation Data")]
    public class ScrollViewData : ScriptableObject
    {
        [SerializeField] public AnimationCurve slideInCurve;
        [SerializeField] public float initialOffset = 2000;
        [SerializeField] public float itemsDelay = 0.15f;
        [SerializeField] public float slideInTime = 0.5f;
        [SerializeField] public float delayBeforePerItemSliding = 0.1f;
        [SerializeField] public float delayRealTime = 0.1f;
    }
}
