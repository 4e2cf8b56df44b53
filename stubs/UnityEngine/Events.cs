// Stand-in for the engine's UnityEngine.Events: the callback delegate types and UnityEvent, a list of
// listeners added at run time and called in order, after the listeners set up in the editor (a
// method of an object with its fixed arguments; the start sets these up through EnginePlayer).
// Instantiate gives the copy only the editor's listeners, pointed at the copy of their object when
// it is in the copied hierarchy, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] List<Delegate> calls;
        internal List<Delegate> Calls => calls ??= new List<Delegate>();
        [NonSerialized] List<(Object target, string method, object[] args)> persistent;

        public void RemoveAllListeners() => Calls.Clear();

        // Each listener in turn on a copy of the list; an exception is logged and the others still run.
        internal void Call(Action<Delegate> invoke)
        {
            foreach (var (target, method, args) in persistent?.ToArray() ?? new (Object, string, object[])[0])
            {
                if (!target) continue;
                MethodInfo m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .First(x => x.Name == method && x.GetParameters().Length == args.Length);
                try { m.Invoke(target, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            foreach (Delegate d in Calls.ToArray())
            {
                try { invoke(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void AddPersistent(Object target, string method, object[] args) =>
            (persistent ??= new List<(Object, string, object[])>()).Add((target, method, args));

        internal UnityEventBase CopyForClone(Func<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            if (persistent != null) copy.persistent = persistent.Select(p => (map(p.target), p.method, p.args)).ToList();
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Calls.Add(call);
        public void RemoveListener(UnityAction call) => Calls.Remove(call);
        public void Invoke() => Call(d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Calls.Remove(call);
        public void Invoke(T0 arg0) => Call(d => ((UnityAction<T0>)d)(arg0));
    }
}
