/*
 * Keeps this button turned toward the main camera each frame, after all Update calls have run.
 */
using UnityEngine;
using LEGO.AB.Model;
namespace LEGO.AB.UI
{
	public class ConnectionFieldButton : MonoBehaviour
	{
		public ConnectionField targetField;
		public Transform mainCameraTransform;

		private void LateUpdate()
		{
			this.transform.LookAt(mainCameraTransform);
			// LookAt aims local +Z at the camera; this 180-degree spin about local Y points +Z
			// away instead.
			this.transform.Rotate(Vector3.up * 180.0f, Space.Self);
		}
	}
}
