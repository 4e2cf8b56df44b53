// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout, GUISkin, GUIStyle): nothing is
// drawn; a button returns true when the start queued a click on its label (EnginePlayer.QueueClick).
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle button = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool Button(Rect position, string text) => EnginePlayer.TakeClick(text);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static bool Button(string text, params GUILayoutOption[] options) => EnginePlayer.TakeClick(text);
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position comes back unchanged; Unity returns it after any scrolling the user
        /// did, which this stub never simulates.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}
