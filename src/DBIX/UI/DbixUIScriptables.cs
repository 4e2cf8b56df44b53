/*
 * ScriptableObject assets, created from the UI asset menu, that each hold one serialized value: a
 * WebBackend environment or a SkuListing franchise.
 */
using LEGO.Base;
using UnityEngine;

namespace LEGO.DBIX.UI
{
    [CreateAssetMenu(menuName = "UI/Environment state")]
    public class EnvironmentUI_SO : ScriptableObject
    {
        public WebBackend backendEnv;
    }

    [CreateAssetMenu(menuName = "UI/Franchise entry")]
    public class FranchiseUI_SO : ScriptableObject
    {
        public TesterDBIX.SkuListing.Franchise franchise;
    }
}
