// Stand-in for the TextMeshPro text component (namespace TMPro): for now only its text; the UI part
// of the stand-in gives it its place among the UI graphics.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
