/*
 * A menu toggle that shows or hides extra buttons through animator triggers. It also swaps the
 * button between its open and closed sprites and passes the new state to the audio manager.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
	public class MoreButtons : MonoBehaviour
	{
		[SerializeField] GameObject moreButtonImage;
		[SerializeField] Sprite menuOpenSprite;
		[SerializeField] Sprite menuClosedSprite;

		bool state;
		Animator animator;

		int showButtonsID = Animator.StringToHash("ShowButtons");
		int hideButtonsID = Animator.StringToHash("HideButtons");

		protected virtual void Awake()
		{
			animator = GetComponent<Animator>();
		}

		public void ToggleOnOff(bool toggle = true)
		{
			if (toggle)
			{
				state = !state;
			}
			else
			{
				// ToggleOnOff(false) only closes the menu; when it is already closed, it returns
				// before firing a hide trigger or calling the audio manager.
				if (!state)
				{
					//it is already off. skip everything
					return;
				}
				else
				{
					state = false;
				}
			}

			if (state)
			{
				//active: turn on
				animator.SetTrigger(showButtonsID);
				moreButtonImage.GetComponent<Image>().sprite = menuOpenSprite;
			}
			else
			{
				//not active: turn off
				animator.SetTrigger(hideButtonsID);
				moreButtonImage.GetComponent<Image>().sprite = menuClosedSprite;
			}
			
			DbixApplication.Instance.AudioManager.ToggleHidden(state);
		}
		
		void OnEnable()
		{
			// Enabling resets the menu to closed without firing the animator.
			state = false;
			moreButtonImage.GetComponent<Image>().sprite = menuClosedSprite;
		}
	}
}
