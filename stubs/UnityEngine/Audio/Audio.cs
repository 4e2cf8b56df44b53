// Stand-in for the engine's AudioClip, AudioSource and mixer snapshots (UnityEngine.Audio): plain
// values, nothing is played or mixed.
namespace UnityEngine
{
    public sealed class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }

        public void Play() { }
        public void Stop() { }
        public void PlayOneShot(AudioClip clip) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerSnapshot : Object
    {
        public void TransitionTo(float timeToReach) { }
    }
}
