/*
 * Shared asset slot holding one GameObject, filled and cleared by GameObjectLinkSetter.
 */
using UnityEngine;

namespace LEGO.DBIX
{
    [CreateAssetMenu(menuName = "Dependency Links/Game Object Link")]
    public class GameObjectLink : ScriptableObject
    {   
        public GameObject gameObject;
    }
}
