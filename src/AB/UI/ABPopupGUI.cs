/*
 * Adds localized panel texts and UI sounds to the base popup; each handler plays a sound, then
 * defers to the base class.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.AB.UI
{
    public class ABPopupGUI : LEGO.Base.PopupGUIBase
    {
        public override void LocalizePanels(string rootLanguagePath)
        {
            foreach (GameObject go in AllPopupPanels)
            {
                foreach (Transform t in go.transform)
                {
                    string name = t.gameObject.name;
                    // Only direct children of each panel are checked: those whose names start with
                    // Text or contain Button. The key is root path, panel name, a slash and child
                    // name, so root Popups/, panel Quit and child ButtonYes give
                    // Popups/Quit/ButtonYes.
                    if (name.StartsWith("Text") || name.Contains("Button"))
                    {
                        Text text = t.GetComponentInChildren<Text>();
                        if (text != null)
                        {
                            text.text = AvatarBuilder.Instance.LocalizationManger.GetLocalizedString(rootLanguagePath + go.name + "/" + name);
                        }
                    }
                }
            }
        }

        protected override IEnumerator ShowPopUpPanelRoutine()
        {
            AvatarBuilder.Instance.AvatarAudio.PlayUISound("done_editing");

            // With no yield here, the sound plays when the routine is requested, and the base
            // routine is returned unchanged.
            return base.ShowPopUpPanelRoutine();
        }

        public override void FirstActionHandler(bool closesPopup)
        {
            AvatarBuilder.Instance.AvatarAudio.PlayUISound("click");
            base.FirstActionHandler(closesPopup);
        }

        public override void SecondActionHandler(bool closesPopup)
        {
            AvatarBuilder.Instance.AvatarAudio.PlayUISound("click");
			base.SecondActionHandler(closesPopup);
		}

        public override void ThirdActionHandler(Object someObj)
        {
            AvatarBuilder.Instance.AvatarAudio.PlayUISound("click");
            base.ThirdActionHandler(someObj);
        }
    }
}
