/*
 * Asset holding one DBIXPopupGUI reference that other objects can share.
 */
using LEGO.DBIX;
using UnityEngine;

namespace LEGO.DBIX.UI
{
    [CreateAssetMenu(menuName = "Dependency Links/PopupGUI Link")]
    public class PopupGUILink : ScriptableObject
    {
        public DBIXPopupGUI popupGUI;
    }
}
