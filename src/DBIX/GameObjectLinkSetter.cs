/*
 * Publishes this GameObject into a GameObjectLink asset. Awake fills the link only if it is empty,
 * so the first claimant keeps it; SetLink, called by DependencyLinker, overwrites it
 * unconditionally.
 */
using UnityEngine.Events;
using UnityEngine;

namespace LEGO.DBIX
{
    public class GameObjectLinkSetter : MonoBehaviour
    {
        [SerializeField] private GameObjectLink gameObjectLink;

        private void Awake() 
        {
            // Unity's == also treats a destroyed object as null, so a stale reference gets
            // replaced.
            if (gameObjectLink.gameObject == null)
            {
                gameObjectLink.gameObject = gameObject;
            }
        }

        /// <summary>
        /// Clears the link only if this object still holds it.
        /// </summary>
        private void OnDestroy() 
        {
            if (gameObjectLink.gameObject == gameObject)
            {
                gameObjectLink.gameObject = null;
            }
        }

        public void SetLink()
        {
            gameObjectLink.gameObject = gameObject;
        }
    }
}
