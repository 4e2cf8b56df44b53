/*
 * Publishes this object's CanvasGroup into the asset on Awake; OnDestroy clears it even if another
 * setter has since replaced it.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
    public class CanvasGroupSOSetter : MonoBehaviour
    {
        [SerializeField] CanvasGroupSO canvasGroupSO;
        
        private void Awake() 
        {
            canvasGroupSO.canvasGroup = GetComponent<CanvasGroup>();
        }
        private void OnDestroy() 
        {
            canvasGroupSO.canvasGroup = null;
        }
    }
}
