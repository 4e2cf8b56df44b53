// Stand-in for the engine's UI graphics (UnityEngine.UI Graphic, RawImage) and CanvasGroup: they
// keep their values; nothing is laid out or drawn.
namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class RawImage : Graphic { }
}
