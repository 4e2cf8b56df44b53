// Stand-in for the engine's Animator: plain state, nothing is animated. Triggers and the state
// asked for by Play are kept as set; names become numbers with StringToHash (a fixed hash, the same
// every run).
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

        public void SetTrigger(int id) => triggers.Add(id);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public bool GetBool(int id) => false; // no bool parameter is ever set
        public void Play(int stateNameHash, int layer, float normalizedTime) => playing = (stateNameHash, layer, normalizedTime);
    }
}

// The namespace of the engine's animation constraints; none is called yet beyond this marker.
namespace UnityEngine.Animations
{
    public class PositionConstraint : Behaviour { }
}
