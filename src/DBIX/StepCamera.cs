/*
 * Places the building-instruction camera for each step and drives user pan, orbit, pinch-zoom and
 * double-tap reset. PlaceBiCamera picks a fitting box from the step, finds a fitting distance with
 * GetFittingDistance, and either positions the camera directly or hands over to the BiPlayer
 * tween. The gesture handlers share the focus point, the orbit pivot and the clamp bounds set by
 * StepFinished. Start must run before Initialize, and Initialize before any step is placed,
 * because _camera, the bounds tracker and _biPlayer are assigned there.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LEGO.Base;
using DBIExtensions = LEGO.Base.DBIExtensions;
using LEGO.DBILib;
using LEGO.DBIX.UI.EOP;
using UnityEngine.EventSystems;

namespace LEGO.DBIX
{
    public class StepCamera : MonoBehaviour
    {
        #region Constants
        protected const float EPSILON = 0.0001f;
        #endregion
        
        #region Inspector Data
        [Space]
        [Header("Onboarding")]
        [SerializeField]
        private Onboarding onboarding;

        [SerializeField]
        private DBIX.UI.StepCameraSO stepCameraSO;
        #endregion
        
        #region Private Fields
        private const float minimumExtentsForFittingSize = 2f;

        private Camera _camera;
        private DBILib.Step _step;
        private DBILib.CameraInfo _cameraInfo;

        /// <summary>
        /// Distance from the camera to its focus point along its forward axis; pan and zoom keep
        /// the camera at this distance.
        /// </summary>
        private float _focusPointDistance = 0.0f;
        /// <summary>
        /// Set to twice the clamped fitting distance; it is the upper zoom limit and also feeds the
        /// lower one.
        /// </summary>
        private float _maxZoomOutDistance = 0.0f;

        private BoundsTracker _boundsTracker;
        private Bounds _modelBounds;
        private Bounds _extendedBounds;
        /// <summary>
        /// The box pan clamping uses: either _modelBounds, or _extendedBounds when the focus point
        /// started outside the model.
        /// </summary>
        private Bounds _currentBounds;

        private Vector3 _focusPoint = Vector3.zero;

        /// <summary>
        /// Pivot for orbiting: the centre of the fitting box, or of the visible bricks while
        /// ghosting is on.
        /// </summary>
        private Vector3 _rotateAroundPoint;
        private Vector3 _savedRotateAroundPoint;

        private float _fitting;

        private Quaternion _initialAngleCompensation = Quaternion.identity;

        private bool gesturesRegistered = false;
        #endregion

        [Space]
        [Header("Camera Movement Settings")]
        [Range(0, 10.0f)]
        [SerializeField]
        private float boundsExtents = 2f;

        [Space]
        [Range(0, 10.0f)]
        [SerializeField]
        private float panSensitivity = 0.1f;
        
        [Space]
        [Range(0, 200)]
        [SerializeField]
        private float orbitSensitivity = 100f;

        [Range(0, 90.0f)]
        [SerializeField]
        private float orbitYawLimit = 85f;

        [Space]
        [Header("Zoom Settings")]
        [Range(0, 100.0f)]
        [SerializeField]
        private float zoomSensitivity = 40.0f;

        [Range(0.10f, 20.0f)]
        [SerializeField]
        private float zoomInLimit = 5.0f;

        [Range(0.10f, 20.0f)]
        [SerializeField]
        private float zoomOutLimit = 5.0f;

        BiPlayer _biPlayer;

        [SerializeField]
        private Vector3 angleThreshold = new Vector3(90.0f, 90.0f, 90.0f);
        [Range(0.1f, 1f)]
        [SerializeField]
        private float zoomOutBoundBufferPercent = 0.1f;

        [Range(0.25f, 1)]
        [SerializeField]
        private float zoomOutPercentageExtraFromFittingDistance = 0.5f;

        private float deviceScreenSize;
        private float deviceScreenSizeNormalized;

        [SerializeField]
        private float minDeviceScreenSize = 4f;
        [SerializeField]
        private float maxDeviceScreenSize = 23f;
        [SerializeField]
        private float minFittingDistance = 40f;
        [SerializeField]
        private float maxFittingDistance = 1000f;
        #region Public Properties
        public Camera Camera { get { return _camera; } }

        public Vector3 AngleThreshold { get { return angleThreshold; } }
        public float FocusPointDistance { get { return _focusPointDistance; } }
        public DBILib.CameraInfo CameraInfo { get { return _cameraInfo; } }

        public float ZoomOutLimit { get { return zoomOutLimit; } }
        #endregion

        #region Unity Methods
        protected void Awake()
        {
            // Publishes this Camera through the shared object so other code can reach it;
            // OnDestroy clears it again.
            stepCameraSO.stepCamera = GetComponent<Camera>();
            deviceScreenSize = Utils.GetPhysicalScreenDiagonalSize();
            LEGOLogger.LogDebug("Device screen size:" + deviceScreenSize + " inch");
            // Normalized screen size, clamped to 0..1, that later blends between the tight and
            // wide fitting boxes.
            deviceScreenSizeNormalized = Mathf.Clamp01(Utils.Remap(deviceScreenSize, minDeviceScreenSize, maxDeviceScreenSize, 0, 1));
        }

        private void OnDestroy()
        {
            stepCameraSO.stepCamera = null;
        }

        void Start()
        {
            // _camera is assigned here, not in Awake, so PlaceBiCamera and the gesture handlers
            // depend on Start having run.
            _camera = GetComponent<Camera>();
            InputManager.Instance.AddInputZone(new InputManager.InputZone(InputManager.Zone.MAIN, _camera));
        }        
        #endregion

        #region Public Methods
        public void Initialize(BoundsTracker boundsTracker)
        {
            // Unregistered first so RegisterGestures subscribes again without adding handlers
            // twice.
            RegisterGestures(false);
            RegisterGestures();

            _boundsTracker = boundsTracker;
            // Removing before adding keeps a single ghost-toggle subscription across repeated
            // Initialize calls.
            DbixApplication.Instance.BiPlayer.GhostingManager.OnToggleGhostEvent -= GhostingManager_OnToggleGhostEvent;
            DbixApplication.Instance.BiPlayer.GhostingManager.OnToggleGhostEvent += GhostingManager_OnToggleGhostEvent;

            // Set the initial position of the camera to something reasonable
            _cameraInfo = null;
            // Clearing _cameraInfo makes ComputeRotateAroundPivot do nothing until a step with
            // camera data has been placed.
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            _biPlayer = DbixApplication.Instance.BiPlayer;
        }

        public delegate void CameraZoomHandler(float delta);
        public delegate void CameraOrbitHandler(Vector3 delta);

        public event CameraZoomHandler CameraZoomEvent;
        public event CameraOrbitHandler CameraOrbitEvent;

        /// <summary>
        /// Turning ghosting on saves the current pivot and orbits around the visible bricks
        /// instead; turning it off restores the saved pivot.
        /// </summary>
        private void GhostingManager_OnToggleGhostEvent(bool on)
        {
            if (on)
            {
                _savedRotateAroundPoint = _rotateAroundPoint;
                ComputeRotateAroundPivot();
            }
            else
            {
                _rotateAroundPoint = _savedRotateAroundPoint;
            }
        }

        private void ComputeRotateAroundPivot()
        {
            if (_cameraInfo != null)
            {
                _rotateAroundPoint = _boundsTracker.ComputeVisibleBricksBounds().center;
            }
        }

        // This is true by default. While camera has only animated situations, BiPlayer disables gestures
        public void RegisterGestures(bool register = true)
        {
            // Returns early when the state already matches, so repeated calls never add or remove
            // handlers twice.
            if (gesturesRegistered == register)
            {
                return;
            }
            gesturesRegistered = register;
            if (register)
            {
                InputManager.Instance.PanGestureRecognized += PanCamera;
                InputManager.Instance.SwipeGestureRecognized += OrbitCamera;
                InputManager.Instance.PinchGestureRecognized += ZoomCamera;
                InputManager.Instance.DoubleTapRecognized += DoubleTapResetCamera;
            }
            else
            {
                InputManager.Instance.PanGestureRecognized -= PanCamera;
                InputManager.Instance.SwipeGestureRecognized -= OrbitCamera;
                InputManager.Instance.PinchGestureRecognized -= ZoomCamera;
                InputManager.Instance.DoubleTapRecognized -= DoubleTapResetCamera;
            }
        }

        public void SetActive(bool value)
        {
            enabled = value;
        }

        public void UpdateBiCamera(float fitting)
        {
            // Replays placement of the last step with animation; the fitting argument is not read.
            PlaceBiCamera(_step, true);
        }

        /// <summary>
        /// Returns false without changing the transform when the step has no camera info; otherwise
        /// returns whether a tween was started.
        /// </summary>
        public bool PlaceBiCamera(DBILib.Step step, bool playAnimation)
        {
            _step = step;
            _cameraInfo = step.Camera;
            if (_cameraInfo == null)
            {
                return false;
            }
            bool tween = _cameraInfo != null && playAnimation;

            // Camera projection
            float verticalFOV = DBILib.CameraInfo.GetVerticalFieldOfView(_cameraInfo.HorizontalFieldOfView, _camera.aspect);
            _camera.fieldOfView = verticalFOV;
            // GetComponentsInChildren includes this camera itself, so every camera in the
            // hierarchy gets the same vertical FOV.
            Camera[] onClickCameras = _camera.GetComponentsInChildren<Camera>();
            foreach (var onClickCamera in onClickCameras)
            {
                onClickCamera.fieldOfView = verticalFOV;
            }
            
            _camera.orthographic = _cameraInfo.Orthographic;
            _focusPointDistance = _cameraInfo.Distance;

            //Rotation
            Quaternion cameraRotation = _cameraInfo.Transformation.Rotation.UnityValue.ToUnityQuaternion() * Quaternion.AngleAxis(180, Vector3.up);

            Vector3 cameraPosition = _cameraInfo.Transformation.Position.UnityValue.ToUnityVector3();
            // show only the elements that have appeared, without disappearing (for example ebricks down the pipeline)
            var inBricksCameraFitting = _step.InBricksCameraFitting;
            // An all-zero in-bricks box counts as missing, and the visible-elements box is used
            // instead.
            if (_step.InBricksCameraFitting.Min.Value.LengthSquared() <= Mathf.Epsilon)
            {
                if (_step.InBricksCameraFitting.Max.Value.LengthSquared() <= Mathf.Epsilon)
                {
                    inBricksCameraFitting = _step.VisibleElementsCameraFitting;
                }
            }
            // In the last step the sub-build box replaces the in-bricks box whatever was chosen
            // above.
            if (_biPlayer.IsInLastStep)
            {
                inBricksCameraFitting = _step.SubBuildElementsCameraFitting;
            }
            
            // show all visible elements, might disappear at the end of the step (for example ebricks sucked into cpu tube)
            var visibleElementsCameraFitting = _step.VisibleElementsCameraFitting;

            // Small screens (normalized 0) fit the in-bricks box and large screens (1) the wider
            // visible-elements box; values in between interpolate.
            var fitting = Box.Lerp(inBricksCameraFitting, visibleElementsCameraFitting, deviceScreenSizeNormalized);
            float fittingDistance = Mathf.Clamp(GetFittingDistance(fitting, cameraRotation, ref cameraPosition, ScaleCameraDistanceToFitWithUI()), 
                minFittingDistance, maxFittingDistance);
            // zoom out limit changes has the side effect to allow pinch zoom out immediately 
            _maxZoomOutDistance = 2 * fittingDistance;

            // Only a warning: values outside this range are still used.
            if (_maxZoomOutDistance <= 0 || _maxZoomOutDistance > 100.0f * _focusPointDistance)
            {
                LEGOLogger.LogWarning("Wrong or missing fitting information at step {0} with min: {1}, and max: {2}, defaulting to using step distance", 
                    _step.Name,
                    _step.VisibleElementsCameraFitting.Min.UnityValue.ToUnityVector3().ToString(),
                    _step.VisibleElementsCameraFitting.Max.UnityValue.ToUnityVector3().ToString());
			}

            // Captures the roll of the step camera about its view axis, so orbit turns around an
            // up axis tilted by that roll.
            _initialAngleCompensation = Quaternion.AngleAxis(cameraRotation.eulerAngles.z, cameraRotation * Vector3.forward);
			if (tween)
            {
                if (_biPlayer.IsEmtAnimationRunning())
                {
                    _biPlayer.StopEMTAnimation();
                }
                // In the tween branch the BiPlayer animation moves the camera, so no transform is
                // set here.
                _biPlayer.TweenEMTTransform(true);
            }
            else
            {
                // Puts the camera fittingDistance back from the pivot that GetFittingDistance just
                // set, looking along the step rotation.
                transform.position = _rotateAroundPoint - fittingDistance * (cameraRotation * Vector3.forward);
                transform.rotation = cameraRotation;
                PlaceFittingInCenter(fitting, fittingDistance);
                StepFinished();
            }

			// Both branches leave pan and zoom working from the fitting distance rather than the
			// step's stored distance.
			_focusPointDistance = fittingDistance;

            return tween;
        }

        /// <summary>
        /// Moves the camera down by the world height of the bottom safe area at the given distance,
        /// which raises the model above the bottom UI. It then shifts the camera sideways when the
        /// box is off centre.
        /// </summary>
        private void PlaceFittingInCenter(DBILib.Box fittings, float distance)
        {
            Vector3 fittingsMin = fittings.Min.UnityValue.ToUnityVector3();
            Vector3 fittingsMax = fittings.Max.UnityValue.ToUnityVector3();

            float safeAreaHeight = DbixApplication.Instance.DbixUI.BottomAreaSize.y * InputManager.Instance.RestrictedAreaScale.y;
            Vector3 sW0 = _camera.ScreenToWorldPoint(new Vector3(0f, 0, distance));
            Vector3 sW1 = _camera.ScreenToWorldPoint(new Vector3(0f, safeAreaHeight, distance));
            transform.position -= _camera.transform.up * Mathf.Abs(sW1.y - sW0.y);
            
            Vector3 s0 = _camera.WorldToScreenPoint(fittingsMin);
            Vector3 s1 = _camera.WorldToScreenPoint(fittingsMax);

            // Compares the left margin s0.x with the right margin Screen.width - s1.x. With width
            // 1000, s0.x 100 and s1.x 700 the gap is 200, over the 50 allowed, so the camera
            // shifts by half the world x gap between screen centre and box middle.
            if (Mathf.Abs(Screen.width - s1.x - s0.x) > 0.05f * Screen.width)
            {
                // offset the camera to increase the space at the far end
                
                Vector3 sW = _camera.ScreenToWorldPoint(new Vector3(Screen.width / 2, 0f, distance));
                Vector3 fittingsMiddlePoint = (fittingsMin + (fittingsMax - fittingsMin) * 0.5f);
                transform.position -= _camera.transform.right * Mathf.Abs(sW.x - fittingsMiddlePoint.x) * 0.5f;
            }
         }

        /// <summary>
        /// Compares a step's target pose (with the same 180° flip as PlaceBiCamera) to the current
        /// transform, allowing EPSILON in position.
        /// </summary>
        public bool WillMove(CameraInfo cameraInfo)
		{
            Quaternion targetRotation = cameraInfo.Transformation.Rotation.UnityValue.ToUnityQuaternion() * Quaternion.AngleAxis(180, Vector3.up);
            Vector3 targetPosition = cameraInfo.Transformation.Position.UnityValue.ToUnityVector3();
            return (targetPosition - transform.position).magnitude > EPSILON || targetRotation != transform.rotation;
        }

        /// <summary>
        /// The same comparison between two steps' target poses, with no reference to the current
        /// transform.
        /// </summary>
        public bool WillMove(CameraInfo cameraInfoStep, CameraInfo cameraInfoOtherStep)
        {
            Quaternion targetRotationStep = cameraInfoStep.Transformation.Rotation.UnityValue.ToUnityQuaternion() * Quaternion.AngleAxis(180, Vector3.up);
            Vector3 targetPositionStep = cameraInfoStep.Transformation.Position.UnityValue.ToUnityVector3();

            Quaternion targetRotationOtherStep = cameraInfoOtherStep.Transformation.Rotation.UnityValue.ToUnityQuaternion() * Quaternion.AngleAxis(180, Vector3.up);
            Vector3 targetPositionOtherStep = cameraInfoOtherStep.Transformation.Position.UnityValue.ToUnityVector3();

            return (targetPositionStep - targetPositionOtherStep).magnitude > EPSILON || targetRotationStep != targetRotationOtherStep;
        }

        public float GetOrbitSensitivity()
        {
            return orbitSensitivity;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Point cameraDistance ahead of the camera along its forward axis.
        /// </summary>
        private Vector3 ComputeFocusPointPosition(Vector3 cameraPosition, Quaternion cameraRotation, float cameraDistance)
        {
            return cameraPosition + cameraRotation * Vector3.forward * cameraDistance;
        }

        /// <summary>
        /// Resets the pan clamp to padded model bounds. If the focus point lies outside them, the
        /// extended bounds take over so the next pan does not snap the camera back.
        /// </summary>
        private void StepFinished()
        {
            _modelBounds = _boundsTracker.GetBounds(boundsExtents);
            _currentBounds = _modelBounds;
            // Zoom and Orbit will call this, reset the bounds when going to a new step, or if off screen
            if (!_modelBounds.Contains(_focusPoint))
            {
                _extendedBounds = _boundsTracker.GetExtendedBoundsWithPoint(_focusPoint, boundsExtents);
                _currentBounds = _extendedBounds;
            }
        }

        /// <summary>
        /// Negates the delta so the content follows the finger, and scales it by the focus distance
        /// so the pan speed matches the zoom level. Moving the camera by the same offset as the
        /// clamped focus point keeps the distance unchanged.
        /// </summary>
        private void PanCamera(InputManager.Zone zone, Vector2 delta)
        {
            if (!zone.HasFlag(InputManager.Zone.MAIN))
            {
                return;
            }

            if (onboarding.PanAllowed())
            {
                _biPlayer.StopEMTAnimation();
                _focusPoint = ComputeFocusPointPosition(transform.position, transform.rotation, _focusPointDistance);

                // Delta for transform from touches might be huge, reduce it by sensitivity
                var deltaScaled = -delta * panSensitivity * _focusPointDistance;
                Vector3 moveTo = _focusPoint + (transform.right * deltaScaled.x) + (transform.up * deltaScaled.y);

                moveTo = ClampFocusPointPosition(moveTo);
                transform.position += moveTo - _focusPoint;
                _focusPoint = moveTo;
            }
        }

        /// <summary>
        /// Falls back from extended to model bounds once the target is inside the model. It then
        /// grows the box to hold the current focus point, so the present position is always
        /// allowed. The growth persists until StepFinished resets it.
        /// </summary>
        private Vector3 ClampFocusPointPosition(Vector3 position)
        {
            if (_currentBounds == _extendedBounds && _modelBounds.Contains(position))
            {
                _currentBounds = _modelBounds;
            }
            _currentBounds.Encapsulate(_focusPoint);

            if (!_currentBounds.Contains(position))
            {
                position = _currentBounds.ClosestPoint(position);
            }
            return position;
        }

		public void ZoomCamera(InputManager.Zone zone, float delta, Vector2 position)
		{
			ZoomCamera(zone, delta, position, true);
		}

		/// <summary>
		/// Moves the camera along forward by delta times sensitivity, then re-projects it onto the
		/// line to the focus point at a clamped distance.
		/// </summary>
		public void ZoomCamera(InputManager.Zone zone, float delta, Vector2 position, bool callEvent)
        {
            if (!zone.HasFlag(InputManager.Zone.MAIN))
            {
                return;
            }

            if (!onboarding.PinchAllowed())
            {
                return;
            }

            _biPlayer.StopEMTAnimation();
            _focusPoint = ComputeFocusPointPosition(transform.position, transform.rotation, _focusPointDistance);

            var translationOffset = transform.forward * delta * zoomSensitivity;
            var moveTo = transform.position + translationOffset;

            // Lower limit is the smaller of the bounds diagonal times zoomInLimit and a fraction
            // of the maximum. For max 110 and extra 0.5 that fraction is 110/1.5*0.5 ≈ 36.7; with
            // a diagonal of 10 and limit 5, giving 50, the minimum is about 36.7.
            var minZoom = Mathf.Min(_currentBounds.size.magnitude * zoomInLimit, _maxZoomOutDistance / (1 + zoomOutPercentageExtraFromFittingDistance) * (1 - zoomOutPercentageExtraFromFittingDistance));
            var maxZoom = _maxZoomOutDistance;
            if (minZoom > maxZoom)
            {
                minZoom = maxZoom;
            }
            float focusPointDistance = Vector3.Distance(moveTo, _focusPoint);
            focusPointDistance = Mathf.Clamp(focusPointDistance, minZoom, maxZoom);
            _focusPointDistance = focusPointDistance;
            transform.position = _focusPoint - transform.forward * _focusPointDistance;

            // Exact equality holds when Clamp has returned a limit, which is how a clamped zoom is
            // detected.
            bool reached_limit = focusPointDistance == minZoom || focusPointDistance == maxZoom;
            if (!reached_limit)
            {
                // double finger gesture zoom in will move also camera towards the touch
                 var deltaScaled = PixelsToScreenCenter(position) * -2 * Mathf.Abs(delta);
                 PanCamera(InputManager.Zone.MAIN, deltaScaled);
            }

            if (callEvent)
            {
                CameraZoomEvent?.Invoke(delta);
            }
        }

        /// <summary>
        /// Offset from the screen centre as a fraction of half the screen; with width 1000, x = 750
        /// gives 0.5 and x = 250 gives -0.5.
        /// </summary>
        private Vector2 PixelsToScreenCenter(Vector2 position)
        {
            Vector2 delta = new Vector2();

            int midWidth = Screen.width / 2;
            int midHeight = Screen.height / 2;
            if (position.x > midWidth) { 
                delta.x = (position.x - midWidth) / midWidth;
            } else { 
                delta.x = -(midWidth - position.x) / midWidth;
            }

            if(position.y > midHeight)
            {
                delta.y = (position.y - midHeight) / midHeight;
            } else
            {
                delta.y = -(midHeight - position.y) / midHeight;
            }
            
            return delta;
        }

		public void OrbitCamera(InputManager.Zone zone, Vector3 delta)
		{
			OrbitCamera(zone, delta, true);
		}

		/// <summary>
		/// Yaws around the pivot about the roll-compensated up axis, then pitches about the
		/// camera's right axis. Onboarding can zero either axis of the delta first.
		/// </summary>
		public void OrbitCamera(InputManager.Zone zone, Vector3 delta, bool callEvent)
        {
            if (!zone.HasFlag(InputManager.Zone.MAIN))
            {
                return;
            }

            if (!onboarding.DragHorizontallyAllowed())
            {
                delta = new Vector3(0, delta.y, delta.z);
            }
            if (!onboarding.DragVerticallyAllowed())
            {
                delta = new Vector3(delta.x, 0, delta.z);
            }

            _biPlayer.StopEMTAnimation();
            float horizontalAngle = delta.x * orbitSensitivity;
            float verticalAngle = -delta.y * orbitSensitivity;

            transform.RotateAround(_rotateAroundPoint, _initialAngleCompensation * Vector3.up, horizontalAngle);

            // Angle between the up axis and forward is 90 when level. With a limit of 85 it is
            // clamped to 5..175, so at 170 an input of +10 turns only 5.
            float pitchAxisAngle = Vector3.Angle(_initialAngleCompensation * Vector3.up, transform.forward);
            float pitchAngle = pitchAxisAngle + verticalAngle;
            pitchAngle = Mathf.Clamp(pitchAngle, 90 - orbitYawLimit, 90 + orbitYawLimit);
            float compensatedVerticalAngle = pitchAngle - pitchAxisAngle;
            transform.RotateAround(_rotateAroundPoint, transform.right, compensatedVerticalAngle);

            if (callEvent)
            {
                CameraOrbitEvent?.Invoke(delta);
            }
        }

        private void DoubleTapResetCamera(InputManager.Zone zone, Vector2 pos)
        {
            ResetCamera(zone, pos);
        }

        public void ResetCamera(InputManager.Zone zone, Vector2 position)
        {
            if (!zone.HasFlag(InputManager.Zone.MAIN))
            {
                return;
            }

            StartCoroutine(AnimateCameraBackToStart());
        }

        /// <summary>
        /// Locks all input zones while the camera returns, waits for any tween to end, then
        /// refreshes the clamp bounds and unlocks input.
        /// </summary>
        private IEnumerator AnimateCameraBackToStart()
        {
            InputManager.Instance.SetLockedZones(InputManager.Zone.ALL);
            bool tween = PlaceBiCamera(_step, true);
            if (tween)
            {
                yield return new WaitUntil(delegate { return !_biPlayer.IsEmtAnimationRunning(); });
            }
            StepFinished();
            InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);
        }

        /// <summary>
        /// Inflates the vertical fit so the box still fits above the bottom UI. With height 1000
        /// and a 100-pixel safe area the factor is 1.2.
        /// </summary>
        private float ScaleCameraDistanceToFitWithUI()
        {
            // ui doesn't cover the full height/width but a scaled version of it
            float bottomAreaSafeAreaHeight = DbixApplication.Instance.DbixUI.BottomAreaSize.y * InputManager.Instance.RestrictedAreaScale.y;
            float stepPanelScaleY = 0 * DbixApplication.Instance.DbixUI.StepPanelUI.transform.localScale.y;

            // With the zero multiplier above, this equals the safe-area height whenever that
            // height is not negative.
            float bottomAreaScreenExtra = Mathf.Max(stepPanelScaleY, bottomAreaSafeAreaHeight);
            float verticalScaleFactor = (Screen.height + 2 * bottomAreaScreenExtra) / Screen.height;
            return verticalScaleFactor;
        }

        /// <summary>
        /// Calculates the distance to cover a given fitting. The fitting is defined by a set of points in 3D space (bounding volume). 
        /// </summary>
        /// <param name="box">
        /// Includes a fitting volume with points outside of it are not meant to be displayed on screen.
        /// </param>
        /// <param name="stepCameraRotation">
        /// The rotation of the virtual camera.
        /// </param>
        /// <param name="stepCameraPosition">
        /// The origin of the virtual camera.
        /// </param>
        /// <param name="verticalPercentage">
        /// Scale factor applied to the vertical extent of the fitting on screen.
        /// </param>
        /// <returns>
        /// The distance to cover the fitting.
        /// </returns>
        private float GetFittingDistance(DBILib.Box box, Quaternion stepCameraRotation, ref Vector3 stepCameraPosition, float verticalPercentage)
		{
			// Moves the real transform temporarily to project points with this camera; every
			// return path restores the cached pose. As side effects it sets the orbit pivot to the
			// box centre, may update _focusPointDistance, and may update stepCameraPosition.
			Quaternion cachedCameraRotation = transform.rotation;
			Vector3 cachedCameraPosition = transform.position;

            transform.position = stepCameraPosition;
            transform.rotation = stepCameraRotation;

            // Get world coordinates of fitting
            Vector3 fittingsMin = box.Min.UnityValue.ToUnityVector3();
            Vector3 fittingsMax = box.Max.UnityValue.ToUnityVector3();

            _rotateAroundPoint = fittingsMin + (fittingsMax - fittingsMin) * 0.5f;

            // An all-zero box returns 0, which the caller's clamp raises to minFittingDistance.
            if (fittingsMin == Vector3.zero && fittingsMax == Vector3.zero)
            {
				transform.position = cachedCameraPosition;
				transform.rotation = cachedCameraRotation;
				return 0;
            }
            
            Vector2 screenPointMin = Vector2.zero;
            Vector2 screenPointMax = Vector2.zero;

            float distance = _focusPointDistance;
            transform.position = _rotateAroundPoint - distance * (stepCameraRotation * Vector3.forward);
            Vector3 focusPosition = ComputeFocusPointPosition(transform.position, transform.rotation, distance);

            screenPointMin = _camera.WorldToScreenPoint(fittingsMin);
            screenPointMax = _camera.WorldToScreenPoint(fittingsMax);

            if (screenPointMin.x < 0 || screenPointMin.y < 0
                || screenPointMax.x > Screen.width || screenPointMax.y > Screen.height)
            {
	            //if either one of the points is not visible increase the distance
                distance = (screenPointMax - screenPointMin).magnitude / 2 / Mathf.Tan(Mathf.PI * _camera.fieldOfView / 180f);
                transform.position = focusPosition - distance * (focusPosition - transform.position).normalized;

                // update the projected points after the current distance estimation change
                screenPointMin = _camera.WorldToScreenPoint(fittingsMin);
                screenPointMax = _camera.WorldToScreenPoint(fittingsMax);
                stepCameraPosition = transform.position;

                _focusPointDistance = distance;
            }
            
            // Scales the current distance by the fraction of the screen the box covers. For
            // distance 100, a span of 500 of 1000 px wide gives 50, and 300 of 800 px high at
            // factor 1.2 gives 45. With a 0.1 buffer the result is 55.
            float fitX = _focusPointDistance * Mathf.Abs(screenPointMax.x - screenPointMin.x) / Screen.width;
            float fitY = _focusPointDistance * Mathf.Abs(screenPointMax.y - screenPointMin.y) / Screen.height * verticalPercentage;
            float fitting = Mathf.Max(fitX, fitY) * (1 + zoomOutBoundBufferPercent);

			transform.position = cachedCameraPosition;
			transform.rotation = cachedCameraRotation;

            return fitting;
        }

        /// <summary>
        /// Draws the in-bricks, sub-build and visible-elements boxes in red, blue and green, then
        /// restores the gizmo colour.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (_step != null && Camera != null)
            {
                Color originalGizmoColor = Gizmos.color;
                DrawFitting(_step.InBricksCameraFitting, Color.red);
                DrawFitting(_step.SubBuildElementsCameraFitting, Color.blue);
                DrawFitting(_step.VisibleElementsCameraFitting, Color.green);
                Gizmos.color = originalGizmoColor;
            }
        }

        private void DrawFitting(DBILib.Box fitting, Color c)
        {
            // The min corner sphere is always red; only the max sphere and the wire box use the
            // given colour.
            Gizmos.color = Color.red;

            Vector3 min = fitting.Min.UnityValue.ToUnityVector3();
            Vector3 max = fitting.Max.UnityValue.ToUnityVector3();
            Gizmos.DrawSphere(min, 0.25f);
            Gizmos.color = c;
            Gizmos.DrawSphere(max, 0.25f);
            var bounds = max - min;
            var center = min + bounds / 2;
            Gizmos.DrawWireCube(center, new Vector3(max.x - min.x, max.y - min.y, max.z - min.z));
        }
        #endregion
    }
}
