/*
 * Blits each rendered frame through mat. When the target is a render texture, it marks that target
 * as expecting a restore.
 */
using UnityEngine;

namespace LEGO.Base
{
    public class OutputTransparency : MonoBehaviour
    {
        public Material mat;

        private void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            Graphics.Blit(src, dst, mat);
            if (dst != null)
            {
                dst.MarkRestoreExpected();
            }
        }
    }
}
