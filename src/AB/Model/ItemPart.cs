/*
 * Component linking a part GameObject to its LXFML part data, holding the connection fields under
 * it, and writing its materials, decorations and pose as text.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

using LEGO.Base;

namespace LEGO.AB.Model
{
    public class ItemPart : MonoBehaviour
    {
        public List<ConnectionField> childFields;
        public Lxfml.Brick.Part lxfmlPart;

        void Awake()
        {
            // The list exists only once Awake has run.
            childFields = new List<ConnectionField>();
        }

        public String GetMaterialsString()
        {
            return Utils.IntArrayToString(lxfmlPart.materials);
        }
        public String GetDecorationsString()
        {
            return Utils.IntArrayToString(lxfmlPart.decorations);
        }
        /// <summary>
        /// Outputs 12 comma-separated values: the first three columns of rows 0–3 of the transposed
        /// rotation matrix, with row 3 replaced by the position. The quaternion's x and the
        /// position's x are negated, and XOffset is added after the negation: for position x = 2
        /// and XOffset = 1, the result is -1.
        /// </summary>
        public string GetBoneTransformationString(float XOffset)
        {
            Quaternion q = Quaternion.Euler(transform.eulerAngles);
            q.x = -q.x;
            Matrix4x4 rotationMatrix = Utils.RotationQuarternion(q).transpose;
            Vector4 posVector = new Vector4(-transform.position.x + XOffset, transform.position.y, transform.position.z, 1.0f);
            rotationMatrix.SetRow(3, posVector);
            return Utils.TruncateDecimalFloat(rotationMatrix[0, 0]) + ", " + Utils.TruncateDecimalFloat(rotationMatrix[0, 1]) + ", " + Utils.TruncateDecimalFloat(rotationMatrix[0, 2]) + ", " +
                Utils.TruncateDecimalFloat(rotationMatrix[1, 0]) + ", " + Utils.TruncateDecimalFloat(rotationMatrix[1, 1]) + ", " + Utils.TruncateDecimalFloat(rotationMatrix[1, 2]) + ", " +
                Utils.TruncateDecimalFloat(rotationMatrix[2, 0]) + ", " + Utils.TruncateDecimalFloat(rotationMatrix[2, 1]) + ", " + Utils.TruncateDecimalFloat(rotationMatrix[2, 2]) + ", " +
                Utils.TruncateDecimalFloat(rotationMatrix[3, 0]) + ", " + Utils.TruncateDecimalFloat(rotationMatrix[3, 1]) + ", " + Utils.TruncateDecimalFloat(rotationMatrix[3, 2]);
        }
    }
}
