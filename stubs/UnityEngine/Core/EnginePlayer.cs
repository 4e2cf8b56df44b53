// The stand-in's host hook: what the engine's native player does around the scripts. The start
// (example/) and the tests register scene builders here, queue input (IMGUI clicks by label, touches,
// keys, pointer clicks, drags and typing on objects by path), and run frames one by one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EnginePlayer
    {
        internal sealed class Invocation { public MonoBehaviour owner; public string method; public float due, rate; public int frame; }

        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        internal static readonly List<string> queuedClicks = new List<string>();
        static readonly List<string> buttonsDrawn = new List<string>();
        internal static bool deferSync;

        // Registers the builder that creates a scene's root objects when the scene named `name` loads.
        public static void RegisterScene(string name, Action builder) => sceneBuilders[name] = builder;

        // A prefab asset built by `build` on a new object of this name: the hierarchy is outside every
        // scene and its scripts never run; Instantiate makes live copies.
        public static GameObject BuildPrefab(string name, Action<GameObject> build)
        {
            GameObject root = null;
            Deferred(() => { root = new GameObject(name); build(root); });
            return Prefab.Detach(root);
        }

        // Runs `action` with every Sync held off (objects are built first and woken together), then
        // puts the setting back as it was.
        internal static void Deferred(Action action)
        {
            bool deferred = deferSync;
            deferSync = true;
            try { action(); }
            finally { deferSync = deferred; }
        }

        // Sets up a listener as the editor does: the event calls this method of the target with these
        // fixed arguments, in the scene and in copies made by Instantiate.
        public static void AddPersistentListener(Events.UnityEventBase unityEvent, Object target, string method, params object[] args) =>
            unityEvent.AddPersistent(target, method, args);

        // Sets up an animation event as a clip holds it: once the trigger or state of this name is set
        // or played, the function of the animator's scripts is called that many seconds later.
        public static void AddAnimationEvent(Animator animator, string triggerOrState, float seconds, string function) =>
            animator.events.Add((Animator.StringToHash(triggerOrState), seconds, function));

        // Queues a click on the IMGUI button with this label; the first button drawn with it takes it.
        public static void QueueClick(string label) => queuedClicks.Add(label);

        // Queues one frame of touches: the fingers that come down, move or lift that frame (each
        // finger already down and not named stays where it was). An empty call is a frame of waiting.
        public static void QueueTouches(params Touch[] touches) => Input.queuedTouches.Enqueue(touches);

        // Queues one frame with a single finger on the screen.
        public static void QueueTouch(int fingerId, TouchPhase phase, Vector2 position) =>
            QueueTouches(new Touch { fingerId = fingerId, phase = phase, position = position });

        // Queues a key press: down for the next frame that takes it, up the frame after.
        public static void QueueKey(KeyCode key) => Input.queuedKeys.Enqueue(key);

        // Queues a pointer click on the object at this path (as GameObject.Find takes it): pointer
        // down one frame, then pointer up and click.
        public static void QueueClickOn(string objectPath) => EventSystems.PointerQueue.Click(Reach(objectPath));

        // Queues a pointer click on this object (one of several of the same path, say).
        public static void QueueClickOn(GameObject target) => EventSystems.PointerQueue.Click(Reach(target));

        static Func<GameObject> Reach(GameObject target) => () => EventSystems.PointerQueue.Reachable(target, target.name);
        static Func<GameObject> Reach(string objectPath) => () => EventSystems.PointerQueue.Find(objectPath);

        // The point of the screen where a pointer sets this slider to this value (to aim a drag).
        public static Vector2 PointOnSlider(UI.Slider slider, float value) => slider.PointAt(value);

        // Queues a drag on the object at this path: pointer down at `from`, then the drag to `to`
        // over `frames` frames, then pointer up.
        public static void QueueDragOn(string objectPath, Vector2 from, Vector2 to, int frames = 10) =>
            EventSystems.PointerQueue.Drag(Reach(objectPath), from, to, frames);

        public static void QueueDragOn(GameObject target, Vector2 from, Vector2 to, int frames = 10) =>
            EventSystems.PointerQueue.Drag(Reach(target), from, to, frames);

        // Queues typing into the text input field at this path: its text is set, then editing ends.
        public static void QueueTextOn(string objectPath, string text) => EventSystems.PointerQueue.Text(Reach(objectPath), text);

        public static void QueueTextOn(GameObject target, string text) => EventSystems.PointerQueue.Text(Reach(target), text);

        // The labels of the IMGUI buttons drawn during the last frame, in drawing order.
        public static IReadOnlyList<string> ButtonsDrawn { get; private set; } = new string[0];

        // True when no input, no scene load and no web request waits.
        public static bool IsIdle => queuedClicks.Count == 0 && SceneManager.pendingLoads.Count == 0 && Networking.UnityWebRequest.inFlight == 0
            && Input.queuedTouches.Count == 0 && Input.queuedKeys.Count == 0 && EventSystems.PointerQueue.steps.Count == 0;

        internal static bool TakeClick(string label)
        {
            buttonsDrawn.Add(label);
            return queuedClicks.Remove(label);
        }

        // One frame: scene loads, Start, the frame's input and pointer events, Update, coroutines and
        // invokes, LateUpdate, OnGUI, end-of-frame coroutines, then the destructions due; Time then
        // advances by its fixed step.
        public static void RunFrame()
        {
            SceneManager.ProcessLoads();
            for (int pass = 0; pass < 10; pass++)
            {
                var starting = behaviours.Where(b => b.live && !b.started).ToList();
                if (starting.Count == 0) break;
                foreach (MonoBehaviour b in starting)
                    if (b.live && !b.started) { b.started = true; b.SendMessageByName("Start"); }
            }
            Input.NextFrame();
            EventSystems.PointerQueue.NextFrame();
            Send("Update");
            RunInvokes();
            RunCoroutines(false);
            Send("LateUpdate");
            buttonsDrawn.Clear();
            Send("OnGUI");
            ButtonsDrawn = buttonsDrawn.ToArray();
            RunCoroutines(true);
            var dueNow = pendingDestroys.ToList();
            pendingDestroys.Clear();
            foreach (Object obj in dueNow) Object.DestroyImmediate(obj);
            Time.Advance();
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.live && b.started) b.SendMessageByName(message);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.done && c.Ready(endOfFrame)) c.Step();
        }

        static void RunInvokes()
        {
            foreach (Invocation i in invokes.ToArray())
            {
                if (i.due > Time.time || i.frame >= Time.frameCount || !invokes.Contains(i)) continue;
                if (i.rate > 0f) i.due += i.rate; else invokes.Remove(i);
                i.owner.SendMessageByName(i.method);
            }
        }

        // Brings every behaviour under `root` in line with its active state (Awake, OnEnable, OnDisable).
        internal static void SyncTree(GameObject root)
        {
            if (deferSync) return;
            foreach (GameObject g in root.Tree().ToList())
                foreach (Component c in g.components.ToArray())
                    (c as MonoBehaviour)?.Sync();
        }
    }
}
