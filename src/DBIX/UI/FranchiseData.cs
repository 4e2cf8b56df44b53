/*
 * Data-only asset for one franchise: a name, theme colors including the loading bar's empty and
 * full colors, and a background texture name.
 */
using UnityEngine;

namespace LEGO.DBIX.UI
{
    [CreateAssetMenu(menuName = "FranchiseDataHolder")]
    public class FranchiseData : ScriptableObject
    {
        public string franchiseName;
        public Color primaryColor;
        public Color secondaryColor;
        public Color EOPBackgroundColor;
        public string backgroundTextureName;
        public Color loadingBarEmptyColor;
        public Color loadingBarFullColor;
    }
}
