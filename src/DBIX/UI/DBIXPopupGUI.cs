using System.Collections;
using LEGO.Base;
using TMPro;
using UnityEngine;

//----------------------------------
//  This class overrides PopupGUIBase and handles the DBIX specific customizations for it
//----------------------------------

namespace LEGO.DBIX.UI
{
	public class DBIXPopupGUI : PopupGUIBase
	{
        [SerializeField] private PopupGUILink popupGUILink;

        //----------------------------------
        //  Setup the base popup
        //----------------------------------
        protected override void Awake()
        {
            base.Awake();

            // Starts hidden by alpha rather than being disabled, so the popups stay active and can
            // still run OnEnable.
            PopupsCanvasGroup.alpha = 0;
            // Only the first popup GUI to wake claims the link; later ones leave it alone.
            if (popupGUILink.popupGUI == null)
                popupGUILink.popupGUI = this;
        }

        //----------------------------------
        //  Clean up this static class instance so that things are sane when we change scenes
        //----------------------------------
        void OnDestroy()
        {
            // Clears the link unconditionally, even if another instance had claimed it.
            popupGUILink.popupGUI = null;
        }

		//----------------------------------
        //  Iterates down the popups for localization
		//  Looks for the first TMPro component from each object and sets the text
        //----------------------------------
		public override void LocalizePanels(string rootLanguagePath)
		{
			foreach (var item in AllPopupPanels)
			{
				// Only direct children are checked by name, but the text component may sit
				// anywhere below that child.
				foreach (Transform child in item.transform)
				{
					string objectName = child.gameObject.name;
					// Children named "Text..." or "...Button" get localized; the key is
					// rootLanguagePath + panel name + "/" + child name, e.g. root +
					// "Quit/TextTitle".
					if (objectName.StartsWith("Text") || objectName.EndsWith("Button"))
					{
						TextMeshProUGUI txtComponent = child.GetComponentInChildren<TextMeshProUGUI>();
						if (txtComponent != null)
						{
							txtComponent.text = DbixApplication.Instance.LocalizationManger.GetLocalizedString(
								rootLanguagePath + item.name + "/" + objectName);
						}
					}
				}
			}
		}

		//----------------------------------
        //  Slides the panel
		//----------------------------------
		protected override IEnumerator SlidePanel(bool slideIn)
		{
            
            // Set CanvasGroup.alpha to 1 so that the popups are visuble when sliding in.
            // After the slide finishes, there is a check to se if the popups should be hidden by changing CanvasGroup.alpha.
            // The reason for doing it that way is that we need to always have the popups enabled, otherwise OnEnable can not be called.
            PopupsCanvasGroup.alpha = 1;
            
            // Input stays locked for the whole slide so taps can't start another slide
            // mid-animation.
            InputLocked = true;
			yield return StartCoroutine(base.SlidePanel(slideIn));
            InputLocked = false;
            
            // After sliding out the group goes transparent instead of inactive, keeping OnEnable
            // callable.
            PopupsCanvasGroup.alpha = slideIn ? 1 : 0;
		}
	}
}
