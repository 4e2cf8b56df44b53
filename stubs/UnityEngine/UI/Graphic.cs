// Stand-in for the engine's UI graphics and canvases (Canvas, CanvasGroup, UnityEngine.UI Graphic,
// Image, RawImage, Text, Mask, layout groups, CanvasScaler): they keep their values; nothing is laid out
// or drawn. A canvas covers the whole screen.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        // Layout is not computed, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    // Its blocksRaycasts, when false on an object or a parent, keeps queued pointer events from it.
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Material assigned;

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform ?? transform.ToRectTransform();

        public Material material
        {
            get => assigned ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            set => assigned = value;
        }

        public Material materialForRendering => material;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
    }

    public class Mask : UIBehaviour { }

    public class HorizontalLayoutGroup : UIBehaviour { }

    public class CanvasScaler : UIBehaviour
    {
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }
}
