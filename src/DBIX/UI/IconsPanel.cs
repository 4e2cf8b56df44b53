/*
 * Moves this panel down while the EOP view is shown and back to the origin when it is hidden. It
 * listens to EopManager's show and hide events from Init until it is destroyed.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
	public class IconsPanel : MonoBehaviour
	{
		[SerializeField] RectTransform parentCanvasRect;
		float offsetY;
		
		[SerializeField] float verticalOffset = 14f;

		public void Init()
		{
			// Removing before adding keeps one subscription per event if Init runs again.
			DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.EOPHideEvent -= NoEOP;
			DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.EOPShowEvent -= WithEOP;
			DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.EOPHideEvent += NoEOP;
			DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.EOPShowEvent += WithEOP;

			offsetY = DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.GetEopViewportY();
		}
		
		private void NoEOP()
		{
			GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 0);
		}


		private void WithEOP()
		{
			offsetY = DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.GetEopViewportY();
			// The offset is a fraction of the canvas height: a height of 2000 with offsetY 0.3
			// gives -600 + 14 = -586.
			GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -parentCanvasRect.sizeDelta.y * offsetY + verticalOffset);
		}
		
		void OnDestroy()
		{
			DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.EOPHideEvent -= NoEOP;
			DbixApplication.Instance.DbixUI.StepPanelUI.EopManager.EOPShowEvent -= WithEOP;
		}
	}
}
