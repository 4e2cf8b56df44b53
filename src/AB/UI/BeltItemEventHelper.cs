using UnityEngine;
using UnityEngine.EventSystems;


using LEGO.AB.Model;

namespace LEGO.AB.UI
{
	/// <summary>
	/// Defines a class that handles click events from CollisionItems in the AvatarBuilderGUI ItemBelt.
	/// </summary>
	public class BeltItemEventHelper : MonoBehaviour, IPointerClickHandler
	{
		public ItemGUI itemGUI;
		public CollisionItem ci;

		/// <summary>
		/// Forwards the click together with this belt item's CollisionItem and its GameObject.
		/// </summary>
		public void OnPointerClick(PointerEventData data)
		{
			itemGUI.BeltItemPointerClickHandler(ci, this.gameObject);
		}
	}
}
