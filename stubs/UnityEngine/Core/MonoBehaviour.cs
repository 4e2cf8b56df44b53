// Stand-in for the engine's MonoBehaviour: the script base class. The player loop (EnginePlayer)
// calls its messages (Awake, OnEnable, Start, Update, ...) by name; coroutines and Invoke run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started, tornDown;

        // Calls Awake the first time the object is active, then OnEnable/OnDisable as the
        // object's active state and `enabled` demand.
        internal void Sync()
        {
            if (tornDown || EnginePlayer.deferSync) return;
            if (!awoken && gameObject.activeInHierarchy)
            {
                awoken = true;
                SendMessageByName("Awake");
                if (tornDown) return;
            }
            bool should = awoken && enabledFlag && gameObject.activeInHierarchy;
            if (should && !live) { live = true; SendMessageByName("OnEnable"); }
            else if (!should && live)
            {
                live = false;
                SendMessageByName("OnDisable");
                if (!gameObject.activeInHierarchy) StopAllCoroutines();
            }
        }

        internal void Teardown()
        {
            if (tornDown) return;
            if (live) { live = false; SendMessageByName("OnDisable"); }
            tornDown = true;
            if (awoken) SendMessageByName("OnDestroy");
            StopAllCoroutines();
            CancelInvoke();
            EnginePlayer.behaviours.Remove(this);
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return methods[(type, name)] = m;
        }

        // Calls a message method by name (any access level); exceptions are logged, as the engine does.
        internal object SendMessageByName(string name)
        {
            MethodInfo m = FindMethod(GetType(), name);
            if (m == null) return null;
            try
            {
                object result = m.Invoke(this, new object[m.GetParameters().Length]);
                if (result is IEnumerator routine) StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        public Coroutine StartCoroutine(IEnumerator routine) => StartCoroutine(routine, null);
        /// <summary>
        /// Unity gives value a default of null, so StartCoroutine called with a method name alone
        /// compiles against Unity but not against this stub.
        /// </summary>
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = FindMethod(GetType(), methodName);
            if (m == null) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            return StartCoroutine((IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }), methodName);
        }

        Coroutine StartCoroutine(IEnumerator routine, string methodName)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine, methodName);
            EnginePlayer.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine) => StopWhere(c => c.root == routine);
        public void StopCoroutine(string methodName) => StopWhere(c => c.methodName == methodName);
        public void StopAllCoroutines() => StopWhere(c => true);
        void StopWhere(Func<Coroutine, bool> match)
        {
            foreach (Coroutine c in EnginePlayer.coroutines.ToArray())
                if (c.owner == this && match(c)) c.Stop();
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EnginePlayer.invokes.Add(new EnginePlayer.Invocation { owner = this, method = methodName, due = Time.time + time, rate = repeatRate, frame = Time.frameCount });
        /// <summary>
        /// Unity also has CancelInvoke(string) to cancel a single method by name; this stub has
        /// only the overload that cancels every pending call of this behaviour.
        /// </summary>
        public void CancelInvoke() => EnginePlayer.invokes.RemoveAll(i => i.owner == this);
    }

    // A running coroutine: a stack of nested IEnumerators and what the innermost one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly string methodName;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitFor;
        int waitFrame;
        float waitUntil;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner;
            root = routine;
            this.methodName = methodName;
            stack.Push(routine);
        }

        internal void Stop() { done = true; EnginePlayer.coroutines.Remove(this); }

        internal bool Ready(bool endOfFrame) => waitFor switch
        {
            WaitForEndOfFrame _ => endOfFrame,
            _ when endOfFrame => false,
            WaitForSeconds _ => Time.time >= waitUntil && Time.frameCount > waitFrame,
            AsyncOperation op => op.isDone,
            Coroutine c => c.done,
            _ => Time.frameCount > waitFrame
        };

        // Runs the innermost routine to its next yield, entering nested IEnumerators at once.
        internal void Step()
        {
            while (!done)
            {
                if (stack.Count == 0) { Stop(); return; }
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waitFor = y;
                waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                return;
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // A yield value that keeps its coroutine waiting while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    // A background operation (a scene load, a web request); `completed` fires once it is done.
    // An operation finishing off the main thread sets finishedWhen: it completes when isDone is read.
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Unity's AsyncOperation also has progress, priority and allowSceneActivation; this one
        /// has none of them, so a scene load cannot be held back before it activates.
        /// </summary>
        Action<AsyncOperation> completedHandlers;
        bool done;
        internal Func<bool> finishedWhen;

        public bool isDone
        {
            get { if (!done && finishedWhen != null && finishedWhen()) Complete(); return done; }
        }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }

        internal void Complete()
        {
            if (done) return;
            done = true;
            try { completedHandlers?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
