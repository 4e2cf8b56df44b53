/*
 * Makes the object follow another transform, keeping the offset it had at startup.
 */
using UnityEngine;

namespace LEGO.AB.UI
{
    public class SetPositionToTransform : MonoBehaviour
    {
        public Transform parent;
        public Vector3 localPos;

        void Start()
        {
            var currentParent = transform.parent;
            // Reparenting while keeping world position turns the current position into the
            // target's local space. This replaces any localPos set in the inspector.
            transform.SetParent(parent, true);
            localPos = transform.localPosition;
            transform.SetParent(currentParent, true);
        }

        void LateUpdate()
        {
            // Runs after Update, so the parent's movement this frame is already applied.
            transform.position = parent.TransformPoint(localPos);
        }
    }
}
