/*
 * Component that holds a brick's design ID and its item parts.
 */
using UnityEngine;

using LEGO.Base;

namespace LEGO.AB.Model
{
    public class ItemBrick: MonoBehaviour
    {
        public ItemPart[] parts { get; set; }
        public int designId { get; set; }
    }
}
