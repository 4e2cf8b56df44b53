using UnityEngine;

namespace LEGO.DBIX
{
	/// <summary>
	/// Glow composite: used to add the previously blurred image on top of the camera rendering.
	/// </summary>
	[ExecuteInEditMode]
	[RequireComponent(typeof(Camera))]
	public class GlowComposite : MonoBehaviour
	{
		private Material _compositeMat;

		/// <summary>
		/// Initialize the resources
		/// </summary>
		void OnEnable()
		{
			// The material is created once and kept across disable and enable, so toggling the
			// component does not leak materials.
			if (_compositeMat == null)
				_compositeMat = new Material(Shader.Find(Base.Constants.SN_GLOW_COMPOSITE));
		}

		/// <summary>
		/// Apply the glow. (If the script enabled flag is active only)
		/// </summary>
		void OnRenderImage(RenderTexture src, RenderTexture dst)
		{
			// Unity can still call this while disabled in some editor cases, so the blit is
			// skipped unless the component is enabled.
			if (this.enabled)
				Graphics.Blit(src, dst, _compositeMat, 0);
		}
	}
}
