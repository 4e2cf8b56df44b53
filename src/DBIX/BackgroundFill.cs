/*
 * Places this object farClipOffset before the camera's far clip plane and scales it to cover the
 * whole view. It recomputes only when the field of view changes, so camera movement alone is not
 * followed.
 */
using UnityEngine;

namespace LEGO.DBIX
{
    public class BackgroundFill : MonoBehaviour
    {
        [SerializeField]
        private Camera myCamera;
        private float currentFOV;

        [SerializeField]
        private float farClipOffset = 100f;

        private void LateUpdate()
        {
            if (myCamera.fieldOfView != currentFOV)
            {
                currentFOV = myCamera.fieldOfView;
                float dist = myCamera.farClipPlane - farClipOffset;
                transform.position = myCamera.transform.position + myCamera.transform.forward * dist;
                float vFOV = myCamera.fieldOfView * Mathf.Deg2Rad;
                // Visible height is 2·d·tan(fov/2); for example, a 60° view at d = 900 gives about
                // 1039.2, and the width is that times the aspect ratio.
                float height = Mathf.Tan(vFOV * 0.5f) * dist * 2;
                transform.localScale = new Vector3(height * myCamera.aspect, height, 1f);
            }
        }
    }
}
