using UnityEngine;
using LEGO.Base;

namespace LEGO.DBIX.UI
{
    /// <summary>
    /// A simple script that will make sure this game object will have the specified physical size on screen.
    /// </summary>
    public class PhysicalSizeRect : MonoBehaviour
    {
        /// <summary>
        /// The target size is the same in both axes and is given in inches, then converted to
        /// pixels using the screen DPI.
        /// </summary>
        Vector2 physicalSizeInch = new Vector2(0.393f, 0.393f);

        void Start()
        {
            RectTransform rectTransform = GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                // Dividing by lossyScale cancels parent scaling, so the on-screen size stays
                // physical. At 326 dpi with unit scale, each side is about 128.
                rectTransform.sizeDelta = physicalSizeInch * Utils.GetScreenDpi() / transform.lossyScale;
            }
        }
    }
}
