/*
 * Computes world-space bounding boxes over the BiPlayer's current step bricks. The constructor
 * caches the union of all brick bounds. GetBounds and GetExtendedBoundsWithPoint return padded
 * copies of that cache, and ComputeVisibleBricksBounds builds fresh bounds from active bricks
 * only, without touching the cache.
 */
using LEGO.DBIX.Model;
using UnityEngine;

namespace LEGO.DBIX
{
    public class BoundsTracker
    {
        private Bounds _bounds;
        BiPlayer _biPlayer;

        public BoundsTracker(BiPlayer biPlayer)
        {
            _biPlayer = biPlayer;
            ProcessBounds();
        }

        /// <summary>
        /// Seeds the box with the first brick rather than a default Bounds, so the origin is not
        /// pulled into the union. With no bricks the result is a zero-size box at the origin.
        /// </summary>
        private void ProcessBounds()
        {
            var visualBricksList = _biPlayer.StepBricksList;
            if (visualBricksList.Count > 0)
            {
                _bounds = visualBricksList[0].BrickBounds;
            }
            else
            {
                _bounds = new Bounds();
            }

            for (var i = 1; i < visualBricksList.Count; i++)
            {
                _bounds.Encapsulate(visualBricksList[i].BrickBounds);
            }
        }

        /// <summary>
        /// Bounds is a struct, so the cached box is copied and padding never builds up across
        /// calls. Expand grows the size by the given amount, so a size of (4,2,2) with 2 becomes
        /// (6,4,4).
        /// </summary>
        public Bounds GetBounds(float boundsOverExtent = 0, bool recalculate = false)
        {
            if (recalculate)
            {
                ProcessBounds();
            }

            var bounds = _bounds;
            bounds.Expand(boundsOverExtent);
            return bounds;
        }

        /// <summary>
        /// Refreshes each active brick's bounds before using them, and skips inactive bricks. If
        /// none are active, a zero-size box at the origin is returned.
        /// </summary>
        public Bounds ComputeVisibleBricksBounds()
        {
            var visualBricksList = _biPlayer.StepBricksList;
            var bounds = new Bounds();
            bool init = true;
            if (visualBricksList.Count > 0)
            {
                for (var i = 0; i < visualBricksList.Count; i++)
                {
                    if (visualBricksList[i].gameObject.activeInHierarchy)
                    {
                        visualBricksList[i].CalculateBounds();
                        if (init)
                        {
                            bounds = visualBricksList[i].BrickBounds;
                            init = false;
                        }
                        else
                        {
                            bounds.Encapsulate(visualBricksList[i].BrickBounds);
                        }
                    }
                }
            }

            return bounds;
        }

        /// <summary>
        /// Widens the cached model bounds to include the point, for example a focus point that lies
        /// outside the model, then pads the result.
        /// </summary>
        public Bounds GetExtendedBoundsWithPoint(Vector3 point, float boundsOverExtent = 0)
        {
            var bounds = _bounds;
            bounds.Encapsulate(point);
            bounds.Expand(boundsOverExtent);
            return bounds;
        }
    }
}
