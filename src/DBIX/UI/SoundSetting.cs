using UnityEngine;

namespace LEGO.DBIX.UI
{
    /// <summary>
    /// Specific user setting to store the sound setting.
    /// </summary>
    public class SoundSetting : UserSettings
    {
        public SoundSetting() : base()
        {
            // Sets the storage key used by the UserSettings base class.
            featurePath = FeaturePath;
        }

        public static string FeaturePath = "DBIX_Sound";
    }
}
