/*
 * Puts this object and all its descendants on one named layer at Awake, and narrows any camera,
 * light or physics raycaster among them to that layer alone.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace LEGO.DBIX
{
	public class Layerer : MonoBehaviour
	{
		[SerializeField]
		private string layerName = default;

		private void Awake()
		{
			var layer = LayerMask.NameToLayer(layerName);

			// A missing layer is only logged; the recursion still runs with -1.
			if (layer == -1)
				Debug.LogError("There should be a layer named:" + layerName);

			SetLayerRecursively(gameObject, layer);
		}

		private void SetLayerRecursively(GameObject obj, int newLayer)
		{
			obj.layer = newLayer;

			Camera c = obj.GetComponent<Camera>();
			if (c != null)
			{
				// A mask with a single bit: layer 8 gives 256, so the camera renders nothing else.
				c.cullingMask = 1 << newLayer;
			}

			Light l = obj.GetComponent<Light>();
			if (l != null)
			{
				l.cullingMask = 1 << newLayer;
			}

			PhysicsRaycaster p = obj.GetComponent<PhysicsRaycaster>();
			if (p != null)
			{
				p.eventMask = 1 << newLayer;
			}

			for (int i = 0; i < obj.transform.childCount; i++)
			{
				SetLayerRecursively(obj.transform.GetChild(i).gameObject, newLayer);
			}
		}
	}
}
