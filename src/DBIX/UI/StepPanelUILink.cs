using UnityEngine;

namespace LEGO.DBIX.UI
{
	// Scriptable object taking care of StepPanelUI link
	[CreateAssetMenu(menuName = "Dependency Links/Step PanelUI Link")]
	public class StepPanelUILink : ScriptableObject
	{
		/// <summary>
		/// Filled in by StepPanelUI on Awake and cleared on OnDestroy, so it is null while no panel
		/// exists.
		/// </summary>
		public StepPanelUI stepPanelUI;
	}
}
