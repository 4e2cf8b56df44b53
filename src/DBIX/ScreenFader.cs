using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX
{
	/// <summary>
	/// Simple screen fader script to animate the fadein/fadeout of the scene.
	///
	/// - Create a Image, disable raycast target and stretch it over your view
	/// - Attach this script to the image
	/// - Set the color and fade duration
	/// </summary>
	public class ScreenFader : MonoBehaviour
    {
		[SerializeField]
		private float fadeDuration = 0.5f;
		[SerializeField]
		private Image image;

		public delegate void OnFadeCompleteType(bool state);
		public OnFadeCompleteType OnFadeComplete;

		/// <summary>
		/// Start fade async operation
		/// </summary>
		/// <param name="fadeOut"> Direction of fade - False for fadein, true for fadeout </param>
		public void StartFading(bool fadeOut)
		{
			gameObject.SetActive(true);
			// Starting a fade while another is running leaves both coroutines writing alpha.
			// StopFading stops them both.
			StartCoroutine(FadeAlpha(fadeOut));
		}

		/// <summary>
		/// Stops the fade if it's in progress.
		/// </summary>
		public void StopFading()
		{
			this.StopAllCoroutines();
			this.gameObject.SetActive(false);
		}

		/// <summary>
		/// Coroutine for alpha color manipulation
		/// </summary>
		IEnumerator FadeAlpha(bool fadeOut)
		{
			// Fading out goes from alpha 1 to 0 and fading in from 0 to 1. The start value is
			// applied on the first frame.
			float targetAlpha = fadeOut ? 0 : 1;
			
			// A fadeDuration of 0 makes t infinite after the first frame, so the loop ends at
			// once.
			for (float t = 0f; t < 1; t += Time.deltaTime / fadeDuration)
			{
				Color newColor = image.color;
				newColor.a = Mathf.Lerp(1-targetAlpha, targetAlpha, t);
				image.color = newColor;
				yield return null;
			}

			// The loop ends before t reaches 1, so the final alpha is not written. The object is
			// deactivated instead.
			gameObject.SetActive(false);

			if (OnFadeComplete != null)
				OnFadeComplete(fadeOut);
		}
	}
}
