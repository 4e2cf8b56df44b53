/*
 * Handles Escape on release. First it lets the popup GUI discard an open popup. Only if no popup
 * was discarded and input isn't fully locked does it run the most recently added action, so the
 * list works as a stack. Removal takes out the first equal entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LEGO.DBIX.UI
{
    public class BackButtonHandler : MonoBehaviour
    {
        #region Fields
        List<Action> actionList = new List<Action>();

        private bool inputLocked = false;

        [SerializeField] private PopupGUILink PopupGUILink;
        #endregion Fields

        #region Unity API
        private void Start() 
        {
            InputManager.Instance.OnLockInput += InputLocked;
        }

        void Update()
        {
            if (Input.GetKeyUp(KeyCode.Escape))
            {
                if (!PopupGUILink.popupGUI.DiscardPopup() && !inputLocked)
                {
                    if (actionList.Count > 0)
                    {
                        actionList[actionList.Count - 1]();
                    }
                }                
            }
        }
        #endregion Unity API

        private void InputLocked(InputManager.Zone zone)
        {
            // Any zone other than ALL counts as unlocked, so partial locks don't block the back
            // action.
            inputLocked = zone == InputManager.Zone.ALL;
        }

        public void AddBackButtonAction(Action buttonAction)
        {
            actionList.Add(buttonAction);
        }

        public void RemoveBackButtonAction(Action buttonAction)
        {
            actionList.Remove(buttonAction);
        }
    }
}
