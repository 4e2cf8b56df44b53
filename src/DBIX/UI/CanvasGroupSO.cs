/*
 * Shared asset slot holding one CanvasGroup, set and cleared by CanvasGroupSOSetter.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
    [CreateAssetMenu(menuName = "Dependency Links/Canvas Group Link")]
    public class CanvasGroupSO : ScriptableObject
    {
        public CanvasGroup canvasGroup;
    }
}
