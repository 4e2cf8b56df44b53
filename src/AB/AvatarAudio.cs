/*
 * Plays short interface sounds that are picked by name from a serialized list of clips, all
 * through one shared AudioSource. A pitch can be randomized to vary repeated sounds.
 */
using System.Linq;
using UnityEngine;

namespace LEGO.AB
{
	// Encapsulates audio for the Avatar Builder scene
	public class AvatarAudio : MonoBehaviour
	{
		public const string CLICK_SOUND = "click";
		public const string DONE_EDITING_SOUND = "done_editing";
		public const string OPEN_DRAWER_SOUND = "open_drawer";
		public const string PRESS_SOUND = "press";
		public const string SWOOSH_SOUND = "swoosh";
        public const string EDIT_OUTFIT_SOUND = "edit_outfit";
        public const string RANDOM_OUTFIT_SOUND = "random_outfit";
		public const string NEW_OUTFIT_SOUND = "new_outfit";
		public const string CELEBRATE_SOUND = "celebrate";
		public const string ROLLOVER_SOUND = "rollover";

		[SerializeField]
		private AudioSource interactionSource;
		[SerializeField]
		private AudioClip[] allAudioClips;

		AudioClip _tempClip;
		float _minPitch = 0.9f, _maxPitch = 1.1f;

		/// <summary>
		/// Returns without playing when the name is empty or the object is inactive in the
		/// hierarchy, and also when no clip has that name. SingleOrDefault throws if two clips
		/// share the same name.
		/// </summary>
		public void PlayUISound(string clipName, bool randomizePitch = false)
		{
			if(string.IsNullOrEmpty(clipName) || !gameObject.activeInHierarchy)
			{
				Base.LEGOLogger.LogWarning("Playing a null audio clip");
				return;
			}

			_tempClip = allAudioClips.SingleOrDefault(d=>d.name.Equals(clipName));
			if (_tempClip == null) return;

			if (randomizePitch)
			{
				interactionSource.pitch = UnityEngine.Random.Range(_minPitch, _maxPitch);
			}
			else
			{
				// The source is shared, so the pitch is reset here; otherwise an earlier
				// randomized pitch would carry over into this sound.
				interactionSource.pitch = 1.0f;
			}

			// PlayOneShot lets this clip overlap clips that are already playing on the same
			// source.
			interactionSource.PlayOneShot(_tempClip);
		}
	}
}
