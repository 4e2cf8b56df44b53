/*
 * Asset slot holding a CYP_Base reference, so other objects can read it from the asset.
 */
using UnityEngine;
using UnityEngine.UI;


namespace LEGO.DBIX.UI
{
    [CreateAssetMenu(menuName = "Dependency Links/Choose Your Path Link")]
    public class ChooseYourPathLink : ScriptableObject
    {
        public CYP_Base chooseYourPath;
    }
}
