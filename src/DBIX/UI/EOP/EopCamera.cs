using System.Collections;
using System.Collections.Generic;
using LEGO.Base;
using UnityEngine;

namespace LEGO.DBIX.UI.EOP
{
    public class EopCamera : MonoBehaviour
    {
        public Camera Camera { get; private set; }
        public float CameraAngle { get { return cameraAngle; } }
        /// <summary>
        /// Viewport y grows upward, so this gives the rect's distance from the bottom measured
        /// downward: y 0.3 gives 0.7.
        /// </summary>
        public float SmallEopRectY { get { return 1.0f - _smallEopRect.y; } }
        public float EopViewportScaleFactor { get { return this._smallEopScaleFactor; } }

        [SerializeField] private Rect fullscreenEOPRect;
        private Rect _defaultSmallEopRect;
        private Rect _smallEopRect;
        private float _smallEopScaleFactor;
        [SerializeField] private CanvasGroupSO fullscreenCanvasGroup;
        [SerializeField] float smallEOPRectMarginOffset = 50.0f;

        [SerializeField, Range(0.01f, 1.0f)] private float relativeFontsSize = 0.2f; //Relative size of the text based on the camera size (z axis distance)
        [SerializeField, Range(0.0f, 1.0f)] private float margin = 0.15f;
        [SerializeField, Range(0.0f, 1.0f)] private float smallMargin = 0.42f;
        [SerializeField] private float editorSafeAreaSimulation = 0.8f;

        [SerializeField, Range(0, 90)] private float cameraAngle = 31.0f;
        [SerializeField, Range(0.5f, 10.0f)] private float minCameraSize = 2.5f;

        private Bounds _areaBounds;
        private List<StepBrickEop> stepBrickUIs;

        void Awake()
        {
            Camera = GetComponent<Camera>();
            // Orthographic sorting along z sorts transparent items by depth along the forward axis
            // instead of by distance to the camera.
            Camera.transparencySortMode = TransparencySortMode.Orthographic;
            Camera.transparencySortAxis = new Vector3(0, 0, 1);
            InputManager.Instance.AddInputZone(new InputManager.InputZone(InputManager.Zone.EOP, Camera));
            
            var safeArea = Screen.safeArea;
            
            this._defaultSmallEopRect = Camera.rect;
            
            var canvas = this.fullscreenCanvasGroup.canvasGroup.GetComponent<Canvas>();
            // Offsets the small view from the corner by half the unsafe screen area plus the
            // margin offset, in viewport units; y is set so the top edge sits that far below the
            // top.
            this._defaultSmallEopRect.position = new Vector2(
                (canvas.pixelRect.width - safeArea.width + smallEOPRectMarginOffset) / canvas.pixelRect.width  * 0.5f, 
                1.0f - (canvas.pixelRect.height - safeArea.height + smallEOPRectMarginOffset - safeArea.y) / canvas.pixelRect.height * 0.5f - this._defaultSmallEopRect.height);

            Camera.rect = this._defaultSmallEopRect;
        }

        public void PositionCamera(List<StepBrickEop> eopBrickList)
        {
            this.stepBrickUIs = eopBrickList;

            // Bounds start from the first brick instead of a zero box so the origin isn't pulled
            // into the area.
            bool boundsInitialized = false;

            // Collect all brick bounds to compute where we should position the camera
            for (int i = 0; i < eopBrickList.Count; ++i)
            {
                eopBrickList[i].StepBrick.CalculateBounds();
                if (boundsInitialized)
                    _areaBounds.Encapsulate(eopBrickList[i].StepBrick.BrickBounds);
                else
                {
                    _areaBounds = eopBrickList[i].StepBrick.BrickBounds;
                    boundsInitialized = true;
                }

                var counterText = eopBrickList[i].CounterText;

                var brickBounds = eopBrickList[i].StepBrick.BrickBounds;
                var correctedTextPosition = brickBounds.center;
                // Places the counter text at the brick bounds' minimum corner, tilted to match the
                // camera angle.
                correctedTextPosition.x -= brickBounds.size.x / 2;
                correctedTextPosition.y -= brickBounds.size.y / 2;
                correctedTextPosition.z -= brickBounds.size.z / 2;

                counterText.transform.position = correctedTextPosition;                
                counterText.transform.eulerAngles = new Vector3(cameraAngle, 0, 0);
            }

            // Positiong the camera and calculate fonts size
            SetupCamera(this._areaBounds);

            // Font scales with the framed size, e.g. 0.2 × size 5 × factor 1 gives 1; the first
            // SetupCamera call must come first so the size is current.
            var fontSize = this.relativeFontsSize * Camera.orthographicSize * this._smallEopScaleFactor;
            for (int i = 0; i < eopBrickList.Count; ++i)
            {
                eopBrickList[i].CounterText.fontSize = fontSize;
                
                // Forces the mesh rebuild so the text bounds read below reflect the new font size.
                eopBrickList[i].CounterText.ForceMeshUpdate();

                if (eopBrickList[i].eopStickerLayer != null)
                {
                    eopBrickList[i].eopStickerLayer.Setup(eopBrickList[i], cameraAngle, fontSize);
                }
            }
            
            // Update area bounds to consider text size and reposition camera
            for (int i = 0; i < eopBrickList.Count; ++i)
            {
                var textPosition = eopBrickList[i].CounterText.transform.position +
                                   eopBrickList[i].CounterText.bounds.center;
                // Takes the text centre lowered by half its height, so the lower edge of each
                // label is included in the framing.
                var pos = new Vector3(textPosition.x, textPosition.y - eopBrickList[i].CounterText.bounds.extents.y,
                    textPosition.z);
                _areaBounds.Encapsulate(pos);
                
                //Also encapsulate the sticker bounds if there is any sticker
                if (eopBrickList[i].eopStickerLayer != null)
                {
                    this._areaBounds.Encapsulate(eopBrickList[i].eopStickerLayer.StickerLabelExtraPadding);
                }
            }

            // Second framing with labels and sticker padding included.
            SetupCamera(this._areaBounds);
            
            //Now that we've got every piece in view we can determine if we want the small margins in order to better use the space
            //Otherwise we will use the normal space
            var useSmallMargins = true;
            for (int i = 0; i < eopBrickList.Count; ++i)
            {
                // Any label past 80% of the viewport width switches to the other margin.
                if (Camera.WorldToViewportPoint(eopBrickList[i].CounterText.transform.position).x > 0.8f)
                {
                    //If a single text is to the right of the area these smaller margins won't work, so we will revert to sing the full screen
                    useSmallMargins = false;
                }
            }
            
            var tempMargin = this.margin;
            
            if (useSmallMargins == false)
            {
                // The other margin is only used for this one framing; the serialized margin is
                // restored right after so later calls start from it again.
                this.margin = this.smallMargin;
                SetupCamera(this._areaBounds);
            }
            
            this.margin = tempMargin;
        }

        //Sets up the camera to see all the brick in the provided area bounds
        private void SetupCamera(Bounds bounds)
        {
            //We keep the camera size small here so that we can read out the right distance in world units for where to place it
            Camera.orthographicSize = 1f;

            //Not the cleanest way to do this, but our current constants for this is, brick area height = bounds.magnitude;
            //brick area width = 2*bounds.magnitude;
            //camera vertical disatance from center of brick target (inverted as camera is looking the opposite way) = bounds.magnitude*TAN(cameraAngle)
            //camera horizontal distance from center of brick target (inverted as camera is looking the opposite way) = same as horizontal distance, from 
            var bigOne = bounds.size.magnitude;
            // The camera sits one bounds-diagonal back in z and diagonal × tan(angle) up, so e.g.
            // diagonal 4 at 31 degrees puts it about 2.4 higher; it then looks at the centre.
            var moveBackDistance = bigOne * Mathf.Tan(cameraAngle * Mathf.Deg2Rad);

            transform.position = new Vector3(bounds.center.x,
                bounds.center.y + moveBackDistance, bounds.center.z - bigOne);
            transform.LookAt(bounds.center);


            //Checking the world space points of the Camera since it might have moved due to the rotation
            var viewPortBounds = CameraTricks.BoundsToViewPortBounds(bounds, Camera);
            var topLeft = new Vector2(viewPortBounds.center.x - viewPortBounds.size.x / 2,
                viewPortBounds.center.y + viewPortBounds.size.y / 2);
            var topRight = new Vector2(viewPortBounds.center.x + viewPortBounds.size.x / 2,
                viewPortBounds.center.y + viewPortBounds.size.y / 2);
            var bottomLeft = new Vector2(viewPortBounds.center.x - viewPortBounds.size.x / 2,
                viewPortBounds.center.y - viewPortBounds.size.y / 2);

            var v1 = Camera.ViewportToWorldPoint(topLeft);
            var v2 = Camera.ViewportToWorldPoint(topRight);
            var v3 = Camera.ViewportToWorldPoint(bottomLeft);

            //Finding the distance between the edges 
            var distH = Vector3.Distance(v1, v2);
            var distW = Vector3.Distance(v1, v3);

            //Adapting the camera orthographic size to properly frame the bounds, using the larger distance
            var downSize = Camera.orthographicSize;
            // Frames whichever side is the limit: width is compared after dividing by aspect, and
            // the result is a half-height because orthographicSize is half the view height.
            if (distH / Camera.aspect > distW)
            {
                downSize = distH / Camera.aspect / 2f;
            }
            else
            {
                downSize = distW / 2;
            }
            
            //Small EOP area is set to how it is defined in the editor variable per default. But if it needs to be bigger it gets bigger, and also adjusts the rect.
            this._smallEopRect = this._defaultSmallEopRect;
            this._smallEopScaleFactor = 1.0f;

            //Position and size the camera according to the margins
            float distanceWithMargin = downSize * (1.0f + this.margin); // distance in meter
            // Below the minimum size the view zooms to minCameraSize/size and the rect shrinks by
            // the same factor, e.g. min 2.5 with size 1.25 halves width and height.
            if (distanceWithMargin < this.minCameraSize)
            {
                this._smallEopScaleFactor = this.minCameraSize / distanceWithMargin;
                this._smallEopRect.width /= this._smallEopScaleFactor;
                this._smallEopRect.height /= this._smallEopScaleFactor;
                this._smallEopRect.y += this._defaultSmallEopRect.height - this._smallEopRect.height; //Add the difference of height, so that the top left will still be the same.
                // Adds margin again, scaled by the factor, on top of the enlarged size.
                distanceWithMargin *= (1 + margin * this._smallEopScaleFactor);
            }

            Camera.orthographicSize = distanceWithMargin;
            // Remove top an bottom bars by limiting camera rect

            Camera.rect = this._smallEopRect;
        }

        public IEnumerator AnimateViewport(bool fullscreen, float duration, System.Action endAction)
        {
            float progress = 0;

            Rect startRect;
            Rect targetRect;
            if (fullscreen)
            {
                startRect = _smallEopRect;
                targetRect = fullscreenEOPRect;
            }
            else
            {
                startRect = fullscreenEOPRect;
                targetRect = _smallEopRect;
            }

            // Clamp01 ends at exactly 1, so this stops; duration 0 gives infinity, clamps to 1 and
            // finishes after one frame.
            while (progress != 1.0f)
            {
                yield return null;
                progress += Time.deltaTime / duration;
                progress = Mathf.Clamp01(progress);
                Camera.rect = new Rect(
                    startRect.x + (targetRect.x - startRect.x) * progress,
                    startRect.y + (targetRect.y - startRect.y) * progress,
                    startRect.width + (targetRect.width - startRect.width) * progress,
                    startRect.height + (targetRect.height - startRect.height) * progress
                );
            }

            if (endAction != null) endAction();
        }

        /// <summary>
        /// Back to the default small rect; the computed small rect is kept until the next framing.
        /// </summary>
        public void Reset()
        {
            Camera.rect = _defaultSmallEopRect;
        }

        void OnDrawGizmos()
        {
            // Draws nothing until bounds have been computed, but an area of exactly zero size at
            // the origin is also skipped.
            if (this._areaBounds == new Bounds())
                return;

            var defaultColor = Gizmos.color;

            Gizmos.color = Color.cyan;
            Gizmos.DrawWireCube(this._areaBounds.center, this._areaBounds.size);
            Gizmos.color = defaultColor;

            if (stepBrickUIs != null)
            {
                foreach (var stepBrickUI in stepBrickUIs)
                {
                    Gizmos.color = Color.blue;
                    var globalPosition = stepBrickUI.CounterText.transform.position;
                    Gizmos.DrawWireCube(globalPosition + stepBrickUI.CounterText.bounds.center, stepBrickUI.CounterText.bounds.size);
                }

                Gizmos.color = defaultColor;
            }
        }
    }
}
