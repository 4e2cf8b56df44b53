using UnityEngine;
using UnityEngine.EventSystems;


namespace LEGO.AB.UI
{
	/// <summary>
	/// Defines a class that handles click events for the ItemGUI ItemCategory buttons.
	/// </summary>
	public class ItemCategoryEventHelper : MonoBehaviour, IPointerClickHandler
	{
		public ItemGUI itemGUI;

		/// <summary>
		/// Passes this GameObject so ItemGUI can tell which category button was clicked.
		/// </summary>
		public void OnPointerClick(PointerEventData data)
		{
			itemGUI.ItemCategoryPointerClickHandler(this.gameObject);
		}
	}
}
