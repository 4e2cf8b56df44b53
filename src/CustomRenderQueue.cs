using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

[ExecuteInEditMode]
public class CustomRenderQueue : MonoBehaviour
{
	private Image image;

	private Material renderMaterial;

	public bool apply;

	public CompareFunction comparison = CompareFunction.Always;

	private void OnEnable()
	{
		image = GetComponent<Image>();
	}

	private void Update()
	{
		// The flag is reset every frame without being read, so the override below runs every frame
		// whether or not it is set.
		apply = false;

		Material material = image.materialForRendering;
		// A material copy is made once from the material currently being rendered, then reused.
		if (renderMaterial == null)
		{
			renderMaterial = new Material(material);
		}
		// Sets the UI shader's depth test to the chosen comparison; the default Always draws this
		// image regardless of depth.
		renderMaterial.SetInt("unity_GUIZTestMode", (int)comparison);
		image.material = renderMaterial;
	}
}
