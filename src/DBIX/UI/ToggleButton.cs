/*
 * Button that flips an on/off state on each click and plays the matching animator trigger. Once
 * SetUserSetting has supplied a setting, it also writes the state into it and saves it to player
 * prefs. SetUserSetting loads any saved value or falls back to defaultOn.
 */
using LEGO.Base;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
	public class ToggleButton : Button
	{
		[SerializeField]
		public bool defaultOn = default;
		private UserSettings userSetting = default;
		private Animator myAnimator = default;
		private bool on = default;
		private int buttonOnID = Animator.StringToHash("ButtonOn");
		private int buttonOffID = Animator.StringToHash("ButtonOff");

		protected override void Awake()
		{
			myAnimator = GetComponent<Animator>();
			onClick.AddListener(() => PressButton());
		}

		private void PressButton()
		{
			on = !on;
			SwitchImage(on);
		}

		private void SwitchImage(bool on)
		{
			if (myAnimator == null)
			{
				myAnimator = GetComponent<Animator>();
			}

			if (on)
			{
				if (gameObject.activeInHierarchy && myAnimator != null && myAnimator.enabled)
				{
					myAnimator.SetTrigger(buttonOnID);
				}
			}
			else
			{
				if (gameObject.activeInHierarchy && myAnimator != null && myAnimator.enabled)
				{
					myAnimator.SetTrigger(buttonOffID);
				}
			}

			if (userSetting != null)
			{
				userSetting.SetFeatureOn(on);
				PlayerPrefsSerializer.Save(userSetting.featurePath, userSetting);
			}
		}

		protected override void OnEnable()
		{
			// Replays the trigger on enable, since SwitchImage skips it while the object is
			// inactive; this also saves the setting again.
			SwitchImage(on);
		}

		public void SetUserSetting(UserSettings userSetting)
		{
			this.userSetting = userSetting;

			UserSettings savedFile = PlayerPrefsSerializer.Load<UserSettings>(userSetting.featurePath);
			if (savedFile == null)
			{
				// Set to the opposite so PressButton flips it to the wanted state, playing the
				// trigger and saving in the same step.
				on = !defaultOn;
				PressButton();
			}
			else
			{
				// Only the loaded state is read here; the field still refers to the passed
				// setting, which PressButton then updates and saves.
				userSetting = savedFile;
				on = !userSetting.IsFeatureOn();
				PressButton();
			}
		}

		public bool IsOn()
		{
			return on;
		}
	}
}
