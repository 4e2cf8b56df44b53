// Stand-in for the engine's UnityEngine.EventSystems: UIBehaviour, EventSystem, the pointer event
// data and the handler interfaces, and PhysicsRaycaster (its mask is kept). Nothing is raycast, so
// EventSystem finds no object under a pointer (EventSystem.current is the last one enabled): the start
// names the object a pointer acts on (EnginePlayer.QueueClickOn, QueueDragOn, QueueTextOn), and each
// event goes, as in the engine, to the handlers of that interface on the object or on its nearest
// parent that has one. The object must be active, and no CanvasGroup above it may have
// blocksRaycasts off.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        protected override void OnEnable() => current = this;
        protected override void OnDisable() { if (current == this) current = null; }

        public bool IsPointerOverGameObject() => false;
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PointerEventData
    {
        public PointerEventData() { }
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
    }

    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public class PhysicsRaycaster : UIBehaviour
    {
        public LayerMask eventMask { get; set; } = -1;
    }

    // What the start queued, one step per frame.
    internal static class PointerQueue
    {
        internal static readonly Queue<Action> steps = new Queue<Action>();

        internal static void Click(Func<GameObject> find)
        {
            var data = new PointerEventData();
            GameObject target = null;
            steps.Enqueue(() =>
            {
                target = find();
                if (target == null) return;
                data.position = target.transform.position;
                Send<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            });
            steps.Enqueue(() =>
            {
                if (target == null || !target.activeInHierarchy) return;
                Send<IPointerUpHandler>(target, h => h.OnPointerUp(data));
                Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
            });
        }

        // Down at `from`, the drag to `to` over `frames` frames, then up there (no click).
        internal static void Drag(Func<GameObject> find, Vector2 from, Vector2 to, int frames)
        {
            var data = new PointerEventData { position = from };
            GameObject target = null;
            steps.Enqueue(() =>
            {
                target = find();
                if (target != null) Send<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            });
            for (int i = 1; i <= Math.Max(frames, 1); i++)
            {
                Vector2 p = Vector2.Lerp(from, to, (float)i / Math.Max(frames, 1));
                bool first = i == 1;
                steps.Enqueue(() =>
                {
                    if (target == null || !target.activeInHierarchy) return;
                    data.position = p;
                    if (first) Send<IBeginDragHandler>(target, h => h.OnBeginDrag(data));
                    Send<IDragHandler>(target, h => h.OnDrag(data));
                });
            }
            steps.Enqueue(() =>
            {
                if (target == null || !target.activeInHierarchy) return;
                Send<IEndDragHandler>(target, h => h.OnEndDrag(data));
                Send<IPointerUpHandler>(target, h => h.OnPointerUp(data));
            });
        }

        // Types text into the input field at the path: its text changes, then editing ends.
        internal static void Text(Func<GameObject> find, string text) => steps.Enqueue(() =>
        {
            TMPro.TMP_InputField field = find()?.GetComponent<TMPro.TMP_InputField>();
            if (field == null) { Debug.LogError("No input field to type into there."); return; }
            field.text = text;
            field.onEndEdit.Invoke(text);
        });

        internal static GameObject Find(string path) => Reachable(GameObject.Find(path), path);

        // The object if pointer events can reach it.
        internal static GameObject Reachable(GameObject g, string path)
        {
            if (g == null || !g.activeInHierarchy) Debug.LogError($"No active object at '{path}' to send pointer events to.");
            else if (g.GetComponentsInParent<CanvasGroup>().Any(c => c.enabled && !c.blocksRaycasts)) { Debug.Log($"Pointer events to '{path}' are blocked."); return null; }
            else return g;
            return null;
        }

        static void Send<T>(GameObject target, Action<T> call) where T : class
        {
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                var handlers = t.gameObject.GetComponents<T>().Where(h => (h as Behaviour)?.isActiveAndEnabled ?? true).ToArray();
                if (handlers.Length == 0) continue;
                foreach (T h in handlers)
                {
                    try { call(h); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                return;
            }
        }

        // Called by the player loop before Update.
        internal static void NextFrame()
        {
            if (steps.Count > 0) steps.Dequeue()();
        }
    }
}
