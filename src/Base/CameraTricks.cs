using UnityEngine;

namespace LEGO.Base
{
    public static class CameraTricks
    {
        /// <summary>
        /// The box in viewport coordinates (0 to 1 across the view, z the distance) that holds the
        /// eight corners of the world bounds as the camera sees them.
        /// </summary>
        public static Bounds BoundsToViewPortBounds(Bounds bounds, Camera camera)
        {
            Vector3 min = bounds.min, max = bounds.max;
            var result = new Bounds(camera.WorldToViewportPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                result.Encapsulate(camera.WorldToViewportPoint(corner));
            }
            return result;
        }
    }
}
