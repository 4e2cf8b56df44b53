/*
 * Editor-created asset that stores a reference to one camera.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
	[CreateAssetMenu(menuName = "DATA/Step Camera")]
	public class StepCameraSO : ScriptableObject
	{
		[SerializeField] public Camera stepCamera;
	}
}
