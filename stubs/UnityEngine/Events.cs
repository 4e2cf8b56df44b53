// Stand-in for the engine's UnityEngine.Events: the callback delegate types and UnityEvent, a list of
// listeners added at run time and called in order. Instantiate gives the copy no listeners, as the
// engine copies only listeners set up in the editor (there are none here).
using System;
using System.Collections.Generic;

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

        public void RemoveAllListeners() => Calls.Clear();

        // Each listener in turn on a copy of the list; an exception is logged and the others still run.
        internal void Call(Action<Delegate> invoke)
        {
            foreach (Delegate d in Calls.ToArray())
            {
                try { invoke(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal UnityEventBase CopyWithoutListeners() => (UnityEventBase)Activator.CreateInstance(GetType(), true);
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
