/*
 * Builds a sprite from the whole texture at startup and assigns it to the image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.AB.UI
{
    public class MainBackgroundSprite : MonoBehaviour
    {
        public int referencePPU;
        public Texture2D mainTexture;
        public Image image;

        void Start()
        {
            // Pixels per unit is divided by the horizontal screen scale. For example, 100 at scale
            // 2 gives 50, so the sprite covers twice the units.
            var fixedPPU = referencePPU / AvatarBuilder.Instance.AvatarBuilderGUI.ScreenScale.x;
            var background = Sprite.Create(mainTexture, new Rect(0, 0, mainTexture.width, mainTexture.height), Vector2.zero, fixedPPU);
            image.sprite = background;
        }
    }
}
