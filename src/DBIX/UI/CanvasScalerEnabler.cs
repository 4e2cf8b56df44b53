/*
 * Disables this object's CanvasScaler once in Awake when width divided by height exceeds 1.45. For
 * example, 1920×1080 (1.78) disables it, while 1024×768 (1.33) keeps it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    public class CanvasScalerEnabler : MonoBehaviour
    {
        void Awake()
        {
            float aspect = (float)Screen.width / Screen.height;
            if (aspect > 1.45f)
            {
                GetComponent<CanvasScaler>().enabled = false;
            }
        }
    }
}
