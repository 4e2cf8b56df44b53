/*
 * Turns raw touches into named gestures and raises them again as events tagged with the screen
 * zone that received them. Init registers TouchKit recognizers in two sets: one bounded by the
 * full screen and one by an area above the bottom UI strip. Each recognizer callback looks up the
 * zone under the touch through GetInputCameraZone and raises the matching event. The zone depends
 * on the input cameras kept by AddInputZone and RemoveInputZone, ordered by depth, and on
 * LockedZone, which SetLockedZones also uses to switch UI raycast blocking. Awake must run before
 * AddInputZone or any gesture callback, since it creates the camera list.
 */
using System.Collections.Generic;
using LEGO.Base;
using UnityEngine;

namespace LEGO.DBIX
{
    public class InputManager: MonoBehaviour
    {
        /// <summary>
        /// Fullscreen variants come from recognizers bounded by the whole screen, the others from
        /// recognizers bounded by the restricted area; every delta is divided by the screen DPI
        /// before it is raised.
        /// </summary>
        public delegate void FullscreenSwipeGestureRecognizedHandler(Zone zone, Vector3 delta);
        public event FullscreenSwipeGestureRecognizedHandler FullscreenSwipeGestureRecognized;

        public delegate void SwipeGestureRecognizedHandler(Zone zone, Vector3 delta);
        public event SwipeGestureRecognizedHandler SwipeGestureRecognized;

        public delegate void FullscreenPanGestureRecognizedHandler(Zone zone, Vector2 delta);
        public event FullscreenPanGestureRecognizedHandler FullscreenPanGestureRecognized;

        public delegate void PanGestureRecognizedHandler(Zone zone, Vector2 delta);
        public event PanGestureRecognizedHandler PanGestureRecognized;

        public delegate void FullscreenPanGestureEndedHandler(Zone zone);
        public event FullscreenPanGestureEndedHandler FullscreenPanGestureEnded;

        /// <summary>
        /// Pinch is the only gesture event that also carries the touch position; the fullscreen
        /// pinch event leaves it out.
        /// </summary>
        public delegate void PinchGestureRecognizedHandler(Zone zone, float delta, Vector2 position);
        public event PinchGestureRecognizedHandler PinchGestureRecognized;

        public delegate void FullscreenPinchGestureRecognizedHandler(Zone zone, float delta);
        public event FullscreenPinchGestureRecognizedHandler FullscreenPinchGestureRecognized;
        
        public delegate void FullscreenPinchGestureEndedHandler(Zone zone);
        public event FullscreenPinchGestureEndedHandler FullscreenPinchGestureEnded;

        /// <summary>
        /// Enter and exit come from one recognizer covering the full screen; exit reports the touch
        /// end point rather than the current touch location.
        /// </summary>
        public delegate void AnyTouchEnterRecognizedHandler(Zone zone, Vector2 position);
        public event AnyTouchEnterRecognizedHandler AnyTouchEnterRecognized;

        public delegate void AnyTouchExitRecognizedHandler(Zone zone, Vector2 position);
        public event AnyTouchExitRecognizedHandler AnyTouchExitRecognized;

        public delegate void TapRecognizedHandler(Zone zone, Vector2 position);
        public event TapRecognizedHandler TapRecognized;

        public delegate void DoubleTapRecognizedHandler(Zone zone, Vector2 position);
        public event DoubleTapRecognizedHandler DoubleTapRecognized;

        public delegate void LongPressRecognizedHandler(Zone zone, Vector2 position);
        public event LongPressRecognizedHandler LongPressRecognized;

        /// <summary>
        /// Raised by SetLockedZones with the new lock mask, before the canvas groups are updated.
        /// </summary>
        public delegate void LockInputHandler(Zone zone);
        public event LockInputHandler OnLockInput;

        /// <summary>
        /// Pairs a zone with the camera whose pixel rectangle marks where that zone is on screen.
        /// Equality compares both zone and camera, and List.Contains in AddInputZone and
        /// RemoveInputZone uses it, so the same pair cannot be listed twice.
        /// </summary>
        public class InputZone : System.IEquatable<InputZone>
        {
            public InputZone(Zone z, Camera cam)
            {
                zone = z;
                camera = cam;
            }
            public Zone zone { get; private set; }
            public Camera camera { get; private set; }

            public bool Equals(InputZone other)
            {
                if ((zone == other.zone) && (camera == other.camera))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Bit flags: ALL equals MAIN | EOP, so one mask can lock or test both zones at once. NONE
        /// is zero, and Enum.HasFlag(NONE) is true for any value, so an input zone registered as
        /// NONE is never returned by GetInputCameraZone.
        /// </summary>
        [System.FlagsAttribute]
        public enum Zone
        {
            NONE = 0,
            MAIN = 1,
            EOP = 2,
            ALL = 3,
        }

        #region GestureRecognitionProperties

        /// <summary>
        /// Init bounds the swipe, pan, pinch and double-tap recognizers by the restricted area. It
        /// bounds the fullscreen swipe, pan and pinch, the tap, the any-touch and the long-press
        /// recognizers by the whole screen.
        /// </summary>
        private TKPanRecognizer _swipeRecognizer = null;
        private TKPanRecognizer _panRecognizer = null;
        private TKPinchRecognizer _pinchRecognizer = null;
        private TKAnyTouchRecognizer _anyTouchRecognizer = null;
        private TKTapRecognizer _tapRecognizer = null;
        private TKTapRecognizer _doubleTapRecognizer = null;

        private TKPanRecognizer _panFullRecognizer = null;
        private TKPinchRecognizer _pinchFullRecognizer = null;

        private TKPanRecognizer _fullScreenSwipeRecognizer = null;
        private TKLongPressRecognizer _longPressRecognizer = null;

        /// <summary>
        /// Read only in Init, as constructor arguments or threshold fields of the recognizers, so
        /// an edit takes effect only when Init runs again.
        /// </summary>
        [SerializeField, Range(0.0f, 1.0f)]
        private float swipeDistance = 0.1f;

        [SerializeField, Range(0.0f, 1.0f)]
        private float panDistance = 0.1f;

        [SerializeField, Range(0.0f, 1.0f)]
        private float pinchDistance = 0.25f;

        /// <summary>
        /// Set in Init from Utils.GetScreenDpi and used to divide pixel deltas; a 160-pixel drag on
        /// a 320 DPI screen is raised as 0.5.
        /// </summary>
        private float _screenDpi;

        #endregion

        /// <summary>
        /// The vertical scale of its transform enters the restricted-area size in Init, and
        /// RestrictedAreaScale exposes its whole local scale.
        /// </summary>
        [SerializeField]
        private UI.CanvasGroupSO restrictedAreaCanvas;

        [SerializeField]
        private UI.CanvasGroupSO[] uiCanvasGroup;

        [SerializeField]
        private CanvasGroup eopCanvasGroup;

        /// <summary>
        /// Mask of zones whose touches GetInputCameraZone passes over; it is set only through
        /// SetLockedZones.
        /// </summary>
        public Zone LockedZone { get; private set; }
        public static InputManager Instance { get; private set; }
        /// <summary>
        /// Input cameras sorted by descending depth, so the camera drawn on top is tested first for
        /// a touch.
        /// </summary>
        private List<InputZone> _camerasList;
        private TKRect _inputRestrictedArea;
        private TKRect _inputFullscreenArea;

        public UI.CanvasGroupSO[] CanvasGroupUI => uiCanvasGroup;
        public CanvasGroup CanvasGroupEOP => eopCanvasGroup;
        public Vector3 RestrictedAreaScale => restrictedAreaCanvas.canvasGroup.transform.localScale;
        
        private void Awake()
        {
            // The first InputManager to wake becomes the shared instance; later ones are not
            // assigned but still create their own camera list.
            if(Instance == null)
            {
                Instance = this;
            }
            _camerasList = new List<InputZone>();
        }

        public void Init()
        {

            // Covers the whole screen in pixels at the size seen when Init runs; a later
            // resolution change is picked up only by calling Init again.
            _inputFullscreenArea = new TKRect(0, 0, Screen.width, Screen.height);


            // Without the application UI the restricted area is not computed here and keeps
            // whatever value it already had.
            if (DbixApplication.Instance != null && DbixApplication.Instance.DbixUI != null)
            {
                float bottomAreSizeY = DbixApplication.Instance.DbixUI.BottomAreaSize.y;
                Vector2 bottomAreaPosition = DbixApplication.Instance.DbixUI.BottomAreaPosition;
                float bottomLineScaleY = restrictedAreaCanvas.canvasGroup.transform.localScale.y;

                // The first value is the screen width and the second is the screen height less the
                // scaled bottom strip and its vertical position. The point sits at half the width,
                // midway between that strip offset and the screen height. For a 1000 by 2000
                // screen with a strip height of 200 at scale 1 and position 100, this gives 1000,
                // 1700 and (500, 1150).
                _inputRestrictedArea = new TKRect(Screen.width, Screen.height-(bottomAreSizeY* bottomLineScaleY) - bottomAreaPosition.y, new Vector2(Screen.width * 0.5f,(Screen.height+ (bottomAreSizeY * bottomLineScaleY) + bottomAreaPosition.y) * 0.5f));

            }



            _screenDpi = Utils.GetScreenDpi();

            // Clears every recognizer TouchKit holds, including ones from an earlier Init, so
            // calling Init again does not stack duplicates next to the new ones.
            TouchKit.removeAllGestureRecognizers();
            _swipeRecognizer = new TKPanRecognizer(swipeDistance);

            _swipeRecognizer.boundaryFrame = _inputRestrictedArea;
            // Swipes take exactly one finger, while the pan recognizers below use the same class
            // with exactly two, which keeps one-finger and two-finger drags on separate events.
            _swipeRecognizer.minimumNumberOfTouches = 1;
            _swipeRecognizer.maximumNumberOfTouches = 1;
            _swipeRecognizer.gestureRecognizedEvent += OnSwipeRecognized;
            TouchKit.addGestureRecognizer(_swipeRecognizer);


            _fullScreenSwipeRecognizer = new TKPanRecognizer(swipeDistance);

            _fullScreenSwipeRecognizer.boundaryFrame = _inputFullscreenArea;
            _fullScreenSwipeRecognizer.minimumNumberOfTouches = 1;
            _fullScreenSwipeRecognizer.maximumNumberOfTouches = 1;
            _fullScreenSwipeRecognizer.gestureRecognizedEvent += OnFullscreenSwipeRecognized;
            TouchKit.addGestureRecognizer(_fullScreenSwipeRecognizer);

            _panRecognizer = new TKPanRecognizer(panDistance);

            _panRecognizer.boundaryFrame = _inputRestrictedArea;
            _panRecognizer.minimumNumberOfTouches = 2;
            _panRecognizer.maximumNumberOfTouches = 2;
            _panRecognizer.gestureRecognizedEvent += OnPanRecognized;
            TouchKit.addGestureRecognizer(_panRecognizer);

            _panFullRecognizer = new TKPanRecognizer(panDistance);

            _panFullRecognizer.boundaryFrame = _inputFullscreenArea;
            _panFullRecognizer.minimumNumberOfTouches = 2;
            _panFullRecognizer.maximumNumberOfTouches = 2;
            _panFullRecognizer.gestureRecognizedEvent += OnFullscreenPanRecognized;
            // Only the fullscreen pan and pinch subscribe to completion; the restricted-area
            // versions raise no end event.
            _panFullRecognizer.gestureCompleteEvent += OnFullscreenPanEnded;
            TouchKit.addGestureRecognizer(_panFullRecognizer);

            _pinchRecognizer = new TKPinchRecognizer();

            _pinchRecognizer.boundaryFrame = _inputRestrictedArea;
            _pinchRecognizer.minimumScaleDistanceToRecognize = pinchDistance;
            _pinchRecognizer.gestureRecognizedEvent += OnPinchRecognized;
            TouchKit.addGestureRecognizer(_pinchRecognizer);

            _pinchFullRecognizer = new TKPinchRecognizer();

            _pinchFullRecognizer.boundaryFrame = _inputFullscreenArea;
            _pinchFullRecognizer.minimumScaleDistanceToRecognize = pinchDistance;
            _pinchFullRecognizer.gestureRecognizedEvent += OnFullscreenPinchRecognized;
            _pinchFullRecognizer.gestureCompleteEvent += OnFullscreenPinchEnded;
            TouchKit.addGestureRecognizer(_pinchFullRecognizer);

            _anyTouchRecognizer = new TKAnyTouchRecognizer(_inputFullscreenArea);
            _anyTouchRecognizer.onEnteredEvent += OnAnyTouchEnterRecognized;
            _anyTouchRecognizer.onExitedEvent += OnAnyTouchExitRecognized;
            TouchKit.addGestureRecognizer(_anyTouchRecognizer);

            // The single tap covers the whole screen, while the double tap below is limited to the
            // restricted area and built with different constructor arguments.
            _tapRecognizer = new TKTapRecognizer(0.25f, 0.25f);
            _tapRecognizer.boundaryFrame = _inputFullscreenArea;
            _tapRecognizer.numberOfTapsRequired = 1;
            _tapRecognizer.numberOfTouchesRequired = 1;
            _tapRecognizer.gestureRecognizedEvent += OnTapRecognized;
            TouchKit.addGestureRecognizer(_tapRecognizer);

            _doubleTapRecognizer = new TKTapRecognizer(0.5f, 0.2f);
            _doubleTapRecognizer.boundaryFrame = _inputRestrictedArea;
            _doubleTapRecognizer.numberOfTapsRequired = 2;
            _doubleTapRecognizer.numberOfTouchesRequired = 1;
            _doubleTapRecognizer.gestureRecognizedEvent += OnDoubleTapRecognized;
            TouchKit.addGestureRecognizer(_doubleTapRecognizer);

            _longPressRecognizer = new TKLongPressRecognizer();
            _longPressRecognizer.boundaryFrame = _inputFullscreenArea;
            _longPressRecognizer.minimumPressDuration = 1.0f;
            _longPressRecognizer.requiredTouchesCount = 1;
            _longPressRecognizer.gestureRecognizedEvent += OnLongPressRecognized;
            TouchKit.addGestureRecognizer(_longPressRecognizer);
        }

        /// <summary>
        /// Adds the pair only when no equal pair is listed, then re-sorts by camera depth, highest
        /// first, because the comparer swaps x and y. With cameras at depths 0 and 5, the depth-5
        /// camera ends up first and wins touches where both rectangles overlap. Depth is read only
        /// at sort time.
        /// </summary>
        public void AddInputZone(InputZone inputCamera)
        {
            if (_camerasList.Contains(inputCamera) == false)
            {
                _camerasList.Add(inputCamera);                
                _camerasList.Sort((InputZone x, InputZone y) => y.camera.depth.CompareTo((x.camera.depth)));
            }
        }

        /// <summary>
        /// Removes the equal pair, then re-sorts so that depth changes made since the last add or
        /// remove are reflected in the order.
        /// </summary>
        public void RemoveInputZone(InputZone inputCamera)
        {
            if (_camerasList.Contains(inputCamera) == true)
            {
                _camerasList.Remove(inputCamera);
                _camerasList.Sort((InputZone x, InputZone y) => y.camera.depth.CompareTo((x.camera.depth)));
            }
        }

        /// <summary>
        /// Replaces the whole lock mask rather than adding to it, so passing NONE unlocks
        /// everything. Listeners are told first. Then every UI canvas group stops blocking raycasts
        /// while MAIN is locked, and the EOP canvas group does the same while EOP is locked.
        /// </summary>
        public void SetLockedZones(Zone zone)
        {
            LockedZone = zone;
            OnLockInput?.Invoke(LockedZone);

            for (int i = 0; i < uiCanvasGroup.Length; i++)
            {
                // Entries whose canvas group is null are skipped.
                if(uiCanvasGroup[i].canvasGroup!=null)
                    uiCanvasGroup[i].canvasGroup.blocksRaycasts = !LockedZone.HasFlag(Zone.MAIN);
            }

            eopCanvasGroup.blocksRaycasts = !LockedZone.HasFlag(Zone.EOP);
        }

        public void UnlockZone(Zone zone)
        {
        }

        #region Callbacks

        /// <summary>
        /// Each callback resolves the touch location to a zone and raises its event; nothing
        /// happens without subscribers, and a zone of NONE is still raised.
        /// </summary>
        private void OnSwipeRecognized(TKPanRecognizer gestureRecognizer)
        {
            SwipeGestureRecognized?.Invoke(GetInputCameraZone(gestureRecognizer.touchLocation()), gestureRecognizer.deltaTranslation / _screenDpi);
        }

        private void OnFullscreenSwipeRecognized(TKPanRecognizer gestureRecognizer)
        {
            FullscreenSwipeGestureRecognized?.Invoke(GetInputCameraZone(gestureRecognizer.touchLocation()), gestureRecognizer.deltaTranslation / _screenDpi);
        }

        private void OnPanRecognized(TKPanRecognizer gestureRecognizer)
        {
            PanGestureRecognized?.Invoke(GetInputCameraZone(gestureRecognizer.touchLocation()), gestureRecognizer.deltaTranslation / _screenDpi);
        }

        private void OnFullscreenPanRecognized(TKPanRecognizer gestureRecognizer)
        {
            FullscreenPanGestureRecognized?.Invoke(GetInputCameraZone(gestureRecognizer.touchLocation()), gestureRecognizer.deltaTranslation / _screenDpi);
        }

        private void OnFullscreenPanEnded(TKPanRecognizer gestureRecognizer)
        {
            // Completion events carry only the zone, taken from the recognizer's touch location
            // when the gesture completes.
            FullscreenPanGestureEnded?.Invoke(GetInputCameraZone(gestureRecognizer.touchLocation()));
        }

        private void OnPinchRecognized(TKPinchRecognizer gestureRecognizer)
        {
            PinchGestureRecognized?.Invoke(GetInputCameraZone(gestureRecognizer.touchLocation()), gestureRecognizer.deltaScale, gestureRecognizer.touchLocation());
        }

        private void OnFullscreenPinchRecognized(TKPinchRecognizer gestureRecognizer)
        {
            FullscreenPinchGestureRecognized?.Invoke(GetInputCameraZone(gestureRecognizer.touchLocation()), gestureRecognizer.deltaScale);
        }
        private void OnFullscreenPinchEnded(TKPinchRecognizer gestureRecognizer)
        {
            FullscreenPinchGestureEnded?.Invoke(GetInputCameraZone(gestureRecognizer.touchLocation()));
        }
        

        private void OnAnyTouchEnterRecognized(TKAnyTouchRecognizer gestureRecognizer)
        {
            Vector2 position = gestureRecognizer.touchLocation();
            AnyTouchEnterRecognized?.Invoke(GetInputCameraZone(position), position);
        }


        private void OnAnyTouchExitRecognized(TKAnyTouchRecognizer gestureRecognizer)
        {
            // EndPoint is used rather than touchLocation, so the zone reflects where the finger
            // was lifted; OpenBag listens to this event with a MAIN zone to start its opening
            // sequence.
            Vector2 position = gestureRecognizer.EndPoint;
            AnyTouchExitRecognized?.Invoke(GetInputCameraZone(position), position);
        }

        private void OnTapRecognized(TKTapRecognizer gestureRecognizer)
        {
            Vector2 position = gestureRecognizer.touchLocation();
            TapRecognized?.Invoke(GetInputCameraZone(position), position);
        }

        private void OnDoubleTapRecognized(TKTapRecognizer gestureRecognizer)
        {
            Vector2 position = gestureRecognizer.touchLocation();
            DoubleTapRecognized?.Invoke(GetInputCameraZone(position), position);
        }

        private void OnLongPressRecognized(TKLongPressRecognizer gestureRecognizer)
        {
            Vector2 position = gestureRecognizer.touchLocation();
            LongPressRecognized?.Invoke(GetInputCameraZone(position), position);
        }

        #endregion

        /// <summary>
        /// Returns the zone of the first active and enabled camera, in depth order, whose pixel
        /// rectangle contains the screen position and whose zone is not locked. If a locked camera
        /// covers the point, lower cameras are still tried. With EOP at depth 5 and MAIN at depth 0
        /// both covering a point and LockedZone set to EOP, the result is MAIN. With no match the
        /// result is NONE.
        /// </summary>
        Zone GetInputCameraZone(Vector2 position)
        {
            for (int i = 0; i < _camerasList.Count; ++i)
            {
                if (_camerasList[i].camera.isActiveAndEnabled)
                {
                    if (_camerasList[i].camera.pixelRect.Contains(position))
                    {
                        if (!LockedZone.HasFlag(_camerasList[i].zone))
                        {
                            return _camerasList[i].zone;
                        }
                    }
                }
            }
            return Zone.NONE;
        }
        /// <summary>
        /// Draws the four edges of the restricted area in blue, using its screen pixel values
        /// directly as world coordinates, then restores the previous gizmo colour.
        /// </summary>
        private void OnDrawGizmos()
        {
            Color c = Gizmos.color;
            Gizmos.color = Color.blue;
            Gizmos.DrawLine(new Vector3(_inputRestrictedArea.x, _inputRestrictedArea.y, 0), new Vector3(_inputRestrictedArea.x+ _inputRestrictedArea.width, _inputRestrictedArea.y, 0));
            Gizmos.DrawLine(new Vector3(_inputRestrictedArea.x, _inputRestrictedArea.y,0), new Vector3(_inputRestrictedArea.x, _inputRestrictedArea.y+_inputRestrictedArea.height, 0));
            Gizmos.DrawLine(new Vector3(_inputRestrictedArea.x, _inputRestrictedArea.y+ _inputRestrictedArea.height, 0), new Vector3(_inputRestrictedArea.x+ _inputRestrictedArea.width, _inputRestrictedArea.y + _inputRestrictedArea.height, 0));
            Gizmos.DrawLine(new Vector3(_inputRestrictedArea.x + _inputRestrictedArea.width, _inputRestrictedArea.y,0), new Vector3(_inputRestrictedArea.x + _inputRestrictedArea.width, _inputRestrictedArea.y + _inputRestrictedArea.height, 0));
            Gizmos.color = c;
        }
    }
}
