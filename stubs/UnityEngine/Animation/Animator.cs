// Stand-in for the engine's Animator and Animation: plain state, nothing is animated. Triggers and the state
// asked for by Play are kept as set; names become numbers with StringToHash (a fixed hash, the same
// every run). An Animator's animation events (set up by the start through EnginePlayer, as a clip
// holds them) call a function of the scripts on its object, so many seconds after the trigger they
// belong to is set or their state is played.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        internal readonly HashSet<int> triggers = new HashSet<int>();
        internal (int state, int layer, float normalizedTime) playing;

        public float speed { get; set; } = 1f;

        // FNV-1a over the UTF-16 code units.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }

        internal readonly List<(int id, float seconds, string function)> events = new List<(int, float, string)>();

        public void SetTrigger(int id) { triggers.Add(id); Fire(id); }
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public bool GetBool(int id) => false; // no bool parameter is ever set
        public void Play(int stateNameHash, int layer, float normalizedTime) { playing = (stateNameHash, layer, normalizedTime); Fire(stateNameHash); }

        void Fire(int id)
        {
            if (!isActiveAndEnabled) return;
            foreach (var (eventId, seconds, function) in events)
                if (eventId == id)
                    foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
                        if (MonoBehaviour.FindMethod(mb.GetType(), function) != null) mb.Invoke(function, seconds);
        }
    }
}

namespace UnityEngine
{
    // The legacy Animation component, plain as well: a state asked for by name is made on first
    // use and keeps its speed and normalizedTime as set; nothing plays, so time does not advance.
    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

        public bool playAutomatically { get; set; } = true;
        public AnimationState this[string name] => states.TryGetValue(name, out var s) ? s : states[name] = new AnimationState { name = name };

        public bool Play(string animation) { this[animation].enabled = true; return true; }
        public void CrossFade(string animation, float fadeLength) => Play(animation);
        public void Stop() { foreach (var s in states.Values) s.enabled = false; }
    }

    public class AnimationState
    {
        public string name { get; set; }
        public bool enabled { get; set; }
        public float speed { get; set; } = 1f;
        public float normalizedTime { get; set; }
    }
}

// The engine's animation constraints: the sources are kept; nothing is moved.
namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public class PositionConstraint : Behaviour
    {
        readonly List<ConstraintSource> sources = new List<ConstraintSource>();

        public int AddSource(ConstraintSource source) { sources.Add(source); return sources.Count - 1; }
        public ConstraintSource GetSource(int index) => sources[index];
        public void SetSource(int index, ConstraintSource source) => sources[index] = source;
    }
}
