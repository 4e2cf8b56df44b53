// Stand-in for the TouchKit plug-in (gesture recognizers over the engine's touches): TouchKit keeps
// the recognizers and, every frame, hands them the touches that began, moved and ended (from Input).
// Distances given to recognizers are in inches of screen (Screen.dpi); positions and deltas they
// report are in pixels. A recognizer with a boundaryFrame takes only touches that begin inside it.
// The two enums TKGestureRecognizerState and TKSwipeDirection come with the project.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// A screen rectangle in pixels, from its corner or from its size and centre.
public struct TKRect
{
    public float x, y, width, height;

    public TKRect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public TKRect(float width, float height, Vector2 center) : this(center.x - width * 0.5f, center.y - height * 0.5f, width, height) { }

    internal bool Contains(Vector2 p) => p.x >= x && p.x <= x + width && p.y >= y && p.y <= y + height;
}

// One finger as the recognizers see it.
public sealed class TKTouch
{
    public readonly int fingerId;
    public Vector2 position, startPosition;
    public float startTime;

    internal TKTouch(Touch t) { fingerId = t.fingerId; position = startPosition = t.position; startTime = Time.time; }
}

public abstract class TKAbstractGestureRecognizer
{
    internal readonly List<TKTouch> tracking = new List<TKTouch>();

    public TKRect? boundaryFrame;
    public TKGestureRecognizerState state { get; protected set; } = TKGestureRecognizerState.Possible;

    // The centre of the fingers this recognizer follows.
    public Vector2 touchLocation() =>
        tracking.Count == 0 ? Vector2.zero : tracking.Aggregate(Vector2.zero, (s, t) => s + t.position) / tracking.Count;

    internal static float Inches(float pixels) => pixels / Screen.dpi;

    // A new finger, if it began where this recognizer listens.
    internal void Began(TKTouch t)
    {
        if (boundaryFrame is TKRect frame && !frame.Contains(t.position)) return;
        if (Accepts(t)) { tracking.Add(t); OnBegan(t); }
    }

    internal void Moved(TKTouch t) { if (tracking.Contains(t)) OnMoved(t); }

    internal void Ended(TKTouch t)
    {
        if (!tracking.Contains(t)) return;
        OnEnded(t);
        tracking.Remove(t);
        if (tracking.Count == 0) state = TKGestureRecognizerState.Possible;
    }

    protected virtual bool Accepts(TKTouch t) => true;
    protected virtual void OnBegan(TKTouch t) { }
    protected virtual void OnMoved(TKTouch t) { }
    protected virtual void OnEnded(TKTouch t) { }
    internal virtual void Tick() { }
}

public class TouchKit : MonoBehaviour
{
    static readonly List<TKAbstractGestureRecognizer> recognizers = new List<TKAbstractGestureRecognizer>();
    static TouchKit instance;
    readonly Dictionary<int, TKTouch> fingers = new Dictionary<int, TKTouch>();

    public static void addGestureRecognizer(TKAbstractGestureRecognizer recognizer)
    {
        if (instance == null) instance = new GameObject("TouchKit").AddComponent<TouchKit>();
        recognizers.Add(recognizer);
    }

    // Kept across scene loads (once awake, so that one made while a scene is built wakes with it).
    void Awake() => DontDestroyOnLoad(gameObject);

    public static void removeAllGestureRecognizers() => recognizers.Clear();

    void Update()
    {
        foreach (Touch touch in Input.touches)
        {
            if (touch.phase == TouchPhase.Began)
            {
                var t = fingers[touch.fingerId] = new TKTouch(touch);
                foreach (var r in recognizers.ToArray()) r.Began(t);
                continue;
            }
            if (!fingers.TryGetValue(touch.fingerId, out TKTouch f)) continue;
            f.position = touch.position;
            if (touch.phase == TouchPhase.Moved) foreach (var r in recognizers.ToArray()) r.Moved(f);
            else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
            {
                fingers.Remove(touch.fingerId);
                foreach (var r in recognizers.ToArray()) r.Ended(f);
            }
        }
        foreach (var r in recognizers.ToArray()) r.Tick();
    }
}
