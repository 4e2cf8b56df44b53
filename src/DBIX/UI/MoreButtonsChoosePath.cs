/*
 * Adds an info toggle and a delete-progress toggle to the more-buttons panel of the choose-path
 * screen. The delete button stops scrolling, starts the progress-reset animation, and hides itself
 * once that animation ends.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
	public class MoreButtonsChoosePath : MoreButtons
	{
		[SerializeField] private ToggleButton infoButton = default;
		[SerializeField] private GameObject infoPanel = default;
		[SerializeField] private ToggleButton deleteButton = default;
		[SerializeField] private ScrollViewContentsDeleteProgress deleteProgressAnimator = default;
		[SerializeField] private ChoosePathUI choosePathUI = default;

		protected override void Awake()
		{
			base.Awake();

			infoButton.onClick.AddListener(() =>
			{
				infoPanel.SetActive(true);
			});
			deleteButton.onClick.AddListener(() =>
			{
				choosePathUI.StopAnimations();
				deleteProgressAnimator.StartBunchInAnimation();
				DbixApplication.Instance.AudioManager.PlayDeleteButtonClickSound();
			});
			deleteProgressAnimator.BunchInAnimationEndedHandler += () =>
			{
				ShowDeleteProgressButton(false);
			};
		}

		public void ShowDeleteProgressButton(bool show)
		{
			deleteButton.gameObject.SetActive(show);
		}
	}
}
