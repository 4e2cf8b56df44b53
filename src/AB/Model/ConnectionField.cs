using System.Collections.Generic;
using UnityEngine;
using LEGO.Base;

namespace LEGO.AB.Model
{
    /// <summary>
    /// ConnectionField is a holder for either an empty child game object
    /// that has a single purpose of holding an transformation. It also holds
    /// the pointer to other objects by their identifiers.
    /// </summary>
    public class ConnectionField : MonoBehaviour
    {
        #region Properties

        /// <summary>
        /// Must be set before ID, FieldItemType or WorldPosition are read, since they all
        /// dereference it.
        /// </summary>
        public Storage.ConnectivityDatabase.ConnectionInfo Info { get; set; }

        public int ID { get { return Info.ID;  } }

        public BaseItem.ItemType FieldItemType { get { return Info.itemType; } }

        public Transform ParentTransform
        {
            get { return this.transform.parent; }
        }

        #endregion Properties

        /// <summary>
        /// If there is a parent part on this object, return it
        /// </summary>
        /// <returns>the part</returns>
        public ItemPart GetParentPart()
        {
            return Utils.FindRecursivelyUpward<ItemPart>(transform);
        }

        /// <summary>
        /// Returns the world position of the connection field
        /// </summary>
        public Vector3 WorldPosition
        {
            get
            {
                // Info.localPosition is an offset relative to this field's own transform.
                return this.transform.TransformPoint(Info.localPosition);
            }
        }

        /// <summary>
        /// Searches upward for a BaseItem parent. Returns it if found, null otherwise.
        /// </summary>
        public BaseItem GetParentItem()
        {
            return Utils.FindRecursivelyUpward<BaseItem>(transform);
        }

        /// <summary>
        /// Returns all child BaseItems of this ConnectionField. Used when multiple
        /// base item connections exist (such as with dual arms).
        /// </summary>
        public List<BaseItem> GetAllChildItems()
        {
            var childItems = new List<BaseItem>();
            // Direct children only, unlike GetFirstChildItem. GetComponentInChildren also checks
            // this object itself and any active descendant at any depth.
            foreach (Transform child in transform)
            {
                var bi = child.gameObject.GetComponent<BaseItem>();
                if (bi != null)
                {
                    childItems.Add(bi);
                }
            }
            return childItems;
        }

        /// <summary>
        /// Returns the first child BaseItem found attached to this ConnectionField.
        /// </summary>
        public BaseItem GetFirstChildItem()
        {
            return GetComponentInChildren<BaseItem>();
        }

        #region Connection Transform Getting and
        /// <summary>
        /// Connect an item to this field and apply its saved local position and rotation.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="disconnect">Set to true if the object should be
        /// removed from the new parent after it's been transformed to
        /// the saved local position</param>
        public void Connect(BaseItem item, bool disconnect = false)
        {
            // The old parent is saved first so that it can be restored when disconnect is true.
            Transform parent = item.transform.parent;
            item.transform.parent = this.transform;
            var parentPart = this.GetParentPart();
            // With no part above this field, the saved transformation is looked up under
            // "default".
            var parentPartName = parentPart != null ? parentPart.gameObject.name : "default";

            // Key is the local position and Value the local Euler angles. Both are applied while
            // the item is a child of this field.
            item.transform.localPosition = item.draft.GetTransformation(parentPartName, this.ID).Key;
            item.transform.localEulerAngles = item.draft.GetTransformation(parentPartName, this.ID).Value;

            if (disconnect)
                item.transform.parent = parent;

            // Recorded even when disconnect is true.
            item.baseConnection = this;
        }

        #endregion
    }
}
