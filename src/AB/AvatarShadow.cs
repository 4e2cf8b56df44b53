/*
 * Each frame, copies the followed transform's x and z onto this object while keeping its own
 * height.
 */
using UnityEngine;

namespace LEGO.AB
{
	public class AvatarShadow : MonoBehaviour
	{
		public Transform followT;

		private void Update()
		{
			if (followT != null)
			{
				Vector3 position = base.transform.position;
				position.x = followT.position.x;
				position.z = followT.position.z;
				base.transform.position = position;
			}
		}
	}
}
