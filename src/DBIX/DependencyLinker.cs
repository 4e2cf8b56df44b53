/*
 * On Awake, has every listed setter write its own GameObject into its link, overriding whatever
 * the link held.
 */
using UnityEngine;

namespace LEGO.DBIX
{
    public class DependencyLinker : MonoBehaviour
    {
        [SerializeField] private GameObjectLinkSetter[] gameObjectLinkSetterList;

        private void Awake() 
        {
            for (int i = 0; i < gameObjectLinkSetterList.Length; i++)
            {
                gameObjectLinkSetterList[i].SetLink();
            }
        }
    }
}
