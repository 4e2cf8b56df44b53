/*
 * A UserSettings subtype distinguished only by the featurePath value it sets.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
    public class CheckmarkSetting : UserSettings
    {
        public CheckmarkSetting()
        {
            featurePath = "DBIX_Checkmark";
        }
    }
}
