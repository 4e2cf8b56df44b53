/*
 * Static helpers that play clips on a caller-supplied AudioSource, logging and returning early
 * when the source or clip is null. The one-shot variants can randomise pitch on each call, while
 * PlaySound restarts the source with the new clip assigned.
 */
namespace LEGO.Base {
    using UnityEngine;

    public class AudioUtils {
        // defines the +- range for pitch shifting when playing a sound.
        private const float minPitch = .75f;
        private const float maxPitch = 1.15f;

        public static void PlayASound(AudioSource source, AudioClip clip, bool hasPitch = true) {
            if (source == null) {
                Debug.Log("No Audio Source Given");
                return;
            }

            if (clip == null) {
                Debug.Log("No Audio Clip Given");
                return;
            }

            // With hasPitch the pitch is drawn from 0.75 to 1.15, otherwise it is reset to 1,
            // because the pitch stays on the source for later plays.
            source.pitch = hasPitch ? Random.Range(minPitch, maxPitch) : 1f;
            source.PlayOneShot(clip);
        }

        public static void PlayASound(AudioSource source, AudioClip[] clips, bool hasPitch = true) {
            if (source == null) {
                Debug.Log("No Audio Source Given");
                return;
            }

            if (clips == null) {
                Debug.Log("No Audio Clip Given");
                return;
            }

            source.pitch = hasPitch ? Random.Range(minPitch, maxPitch) : 1f;

            // Integer Random.Range excludes its upper bound, so three clips give an index of 0, 1
            // or 2.
            var index = Random.Range(0, clips.Length);
            source.PlayOneShot(clips[index]);
        }

        public static void PlaySound(AudioSource source, AudioClip clip, bool hasPitch = true) {
            if (source == null) {
                Debug.Log("No Audio Source Given");
                return;
            }

            if (clip == null) {
                Debug.Log("No Audio Clip Given");
                return;
            }

            // Stopping first makes the new clip replace whatever this source was playing, instead
            // of layering it as PlayOneShot does.
            source.Stop();
            source.clip = clip;
            source.Play();
        }

        public static void StopSound(AudioSource source) {
            if (source == null) {
                return;
            }

            source.Stop();
        }
    }
}
