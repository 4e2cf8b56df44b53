/*
 * Shared asset slot holding the live BagNumberGenerator, set in its Awake and cleared in its
 * OnDestroy.
 */
using UnityEngine;

namespace LEGO.DBIX 
{
    [CreateAssetMenu(menuName = "Dependency Links/Bag Number Generator Link")]
    public class BagNumberGeneratorLink : ScriptableObject
    {
        public BagNumberGenerator bagNumberGenerator;
    }
}
