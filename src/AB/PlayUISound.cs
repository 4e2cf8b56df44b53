/*
 * Plays its configured clip when clicked, if the builder has an audio component.
 */
using LEGO.Base;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LEGO.AB
{
	public class PlayUISound : MonoBehaviour, IPointerClickHandler
	{
		public string onPointerClickClipName;

		public void OnPointerClick(PointerEventData eventData)
		{
			// Unity's object test is false for a missing or destroyed component.
			if (AvatarBuilder.Instance.AvatarAudio)
				AvatarBuilder.Instance.AvatarAudio.PlayUISound(onPointerClickClipName);
		}
	}
}
