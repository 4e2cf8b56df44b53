using UnityEngine;
using LEGO.Base;
namespace LEGO.AB.Model
{
    /// <summary>
    /// The CollisionPart is a Monobehaviour that serves as a callback for collision events for
    /// a collision part. It is used in powering the CollisionItem API
    /// </summary>
    public class CollisionPart : MonoBehaviour
    {
        // The CollisionItem associated with this asset
        public CollisionItem parentItem;

        /// <summary>
        /// Records the BaseItem found above the other collider in this part's item set. The HashSet
        /// ignores repeats. The local variable shadows the field, which must already be assigned.
        /// Nothing here ever removes an entry.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            var parentItem = Utils.FindRecursivelyUpward<BaseItem>(other.transform);
            if (parentItem != null)
            {
                this.parentItem.collidingItems.Add(parentItem.CollisionItem);
            }
        }
    }
}
