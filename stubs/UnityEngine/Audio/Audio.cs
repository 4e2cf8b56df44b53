// Stand-in for the engine's AudioClip and AudioSource: plain values, nothing is played.
namespace UnityEngine
{
    public sealed class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;

        public void Play() { }
        public void Stop() { }
        public void PlayOneShot(AudioClip clip) { }
    }
}
