using UnityEngine;
using UnityEngine.UI;


using LEGO.Base;
using LEGO.AB.Model;

namespace LEGO.AB.UI
{
	/// <summary>
	/// Defines a class that flashes an outfit toggle button red.
	/// </summary>
	public class FlashRedOutfitActiveToggle : MonoBehaviour
	{
		private Image toggleImage;

		private void Awake()
		{
			toggleImage = GetComponent<Image>();
		}

		private void Update()
		{
			Color c = toggleImage.color;

			// PingPong swings between 0 and 0.5, so pe runs from 1 down to 0.5 and back every
			// second. Realtime is used, so the flash keeps going when timeScale is 0.
			float pe = Mathf.Abs(Mathf.PingPong(Time.realtimeSinceStartup, 0.5f) - 1.0f);

			c.g = pe;
			c.b = pe;

			toggleImage.color = c;
		}

		private void OnDestroy()
		{
			// Restores white on destroy, which discards any original tint.
			toggleImage.color = Color.white;
		}
	}
}
