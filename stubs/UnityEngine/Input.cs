// Stand-in for the engine's Input (touches and keys), Touch, TouchPhase and KeyCode. There is no
// device: the start queues input through EnginePlayer (QueueTouches, QueueKey) and each frame takes
// the next queued set of touches and the next queued key. A finger stays on the screen, Stationary,
// where it was last, until a queued touch ends it. Touch is the device: touchSupported is true and
// the mouse stays at the origin with no button pressed.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public enum KeyCode { None = 0, Return = 13, Escape = 27, C = 99, KeypadEnter = 271 }

    public static class Input
    {
        internal static readonly Queue<Touch[]> queuedTouches = new Queue<Touch[]>();
        internal static readonly Queue<KeyCode> queuedKeys = new Queue<KeyCode>();
        static readonly Dictionary<int, Vector2> held = new Dictionary<int, Vector2>();
        static Touch[] current = new Touch[0];
        static KeyCode down, up;

        public static bool multiTouchEnabled { get; set; } = true;
        public static Touch[] touches => (Touch[])current.Clone();
        public static int touchCount => current.Length;
        public static bool touchSupported => true;
        public static Touch GetTouch(int index) => current[index];

        public static Vector3 mousePosition => Vector3.zero;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;

        // A queued key is down for one frame: GetKeyDown that frame, GetKeyUp the next.
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && down == key;
        public static bool GetKeyUp(KeyCode key) => key != KeyCode.None && up == key;

        // Called by the player loop at the start of each frame.
        internal static void NextFrame()
        {
            up = down;
            down = queuedKeys.Count > 0 ? queuedKeys.Dequeue() : KeyCode.None;
            var next = (queuedTouches.Count > 0 ? queuedTouches.Dequeue() : new Touch[0]).ToList();
            foreach (var h in held.Where(h => next.All(t => t.fingerId != h.Key)).ToList())
                next.Add(new Touch { fingerId = h.Key, position = h.Value, phase = TouchPhase.Stationary });
            next = next.OrderBy(t => t.fingerId).Take(multiTouchEnabled ? int.MaxValue : 1).ToList();
            foreach (Touch t in next)
                if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) held.Remove(t.fingerId);
                else held[t.fingerId] = t.position;
            current = next.ToArray();
        }
    }
}
