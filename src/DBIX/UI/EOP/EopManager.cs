/*
 * Drives a 3D preview panel of the bricks in the current build step and moves it between hidden,
 * small and fullscreen states. For each step the player reports, the brick list is rebuilt through
 * EopCreator and framed by EopCamera. Taps on the panel or the main zone then animate the camera
 * viewport while the background UI fades and stops taking input. State only changes between SMALL
 * and FULLSCREEN in the camera animation callback, and the shared animating flag blocks further
 * transitions until then. In fullscreen a tapped brick can be isolated in a single view, where
 * pan, pinch and long-press gestures move it, scale it or show its item numbers until the view is
 * closed.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LEGO.DBIX.Model;

namespace LEGO.DBIX.UI.EOP
{
    public class EopManager : MonoBehaviour
    {
        /// <summary>
        /// Public toggle with no reader in this class; it starts as true.
        /// </summary>
        public bool EOPNumbers
        {
            get;
            set;
        } = true;

        public event EOPSmallHandler EOPSmallEvent;
        public event EOPFullscreenHandler EOPFullscreenEvent;
        public event EOPHideHandler EOPHideEvent;
        public event EOPShowHandler EOPShowEvent;
        public event NextButtonHandler NextButtonEvent;

        [SerializeField] private Canvas eopCanvas;
        [SerializeField] private PressButton nextButton;
        [SerializeField] private Button closeSingleViewButton;
        [SerializeField] private TextMeshProUGUI sapNumber;
        [SerializeField] private Button eopButton;
        [SerializeField] private Image backgroundEOPImage;

        [SerializeField] private GameObject nextButtonObject;
        [SerializeField] private CanvasGroup canvasGroup;

        [SerializeField] private Animator panelAnimator;
        [SerializeField] private Animator panelButtonAnimator;

        [SerializeField] private float animationDuration = 0.4f;

        [SerializeField] private byte smallEOPAlpha = 240;
        [SerializeField] private byte colorDarkenOffset = 10;

        [SerializeField] private Onboarding onboarding;

        /// <summary>
        /// When true, the click sound for opening fullscreen is played by EopPanelClicked instead
        /// of ShowFullscreenEop. Closing fullscreen then plays the next-step sound instead of the
        /// click sound.
        /// </summary>
        public bool AutoFullScreenOn { get; private set; }

        private BiPlayer _biPlayer;
        private EopCreator _eopCreator;
        private StepPanelUI _stepPanelUI;
        private EopCamera _eopCamera;
        private List<StepBrick> _bricksList;
        private List<StepBrickEop> _eopBricksList;
        private Bounds _areaBounds;

        /// <summary>
        /// Snapshot taken when a single brick is isolated: the original pose, font size and text
        /// position are restored by AnimateCloseSingleView, and the centred position and scale
        /// bound the pan and pinch handlers.
        /// </summary>
        private StepBrickEop _singleViewBrick;
        private Vector3 _brickOriginalPosition;
        private Vector3 _brickSingleViewPosition;
        private Vector3 _countTextOriginalPosition;
        private Vector3 _brickOriginalScale;
        private float _singleViewScale;
        private float _originalFontSize;

        private float _gestureTimeThreshold = 0.15f; // seconds
        /// <summary>
        /// Time of the last pan or pinch; a fullscreen tap within _gestureTimeThreshold of it is
        /// ignored so the end of a gesture does not close the view.
        /// </summary>
        private float _lastGestureTime;

        /// <summary>
        /// True while a viewport or single-view animation runs; every transition method returns
        /// early while it is set.
        /// </summary>
        private bool animating;
        private bool singleBrickView;
        private Coroutine animatedSingleViewCoroutine;

        /// <summary>
        /// Trigger hashes are computed once so SetTrigger avoids a string lookup on each call.
        /// </summary>
        int GoFullscreenID = Animator.StringToHash("GoFullscreen");
        int GoSmallscreenID = Animator.StringToHash("GoSmallscreen");



        public enum EopState
        {
            HIDDEN,
            SMALL,
            FULLSCREEN
        }

        public EopState State { get; private set; }

        /// <summary>
        /// Must run before the step events arrive, because OnPreprocessStep and SetActive use the
        /// components and list set here. Listeners are removed before being added, so calling it
        /// again does not stack handlers.
        /// </summary>
        public void Initialize(StepPanelUI stepPanelUI)
        {
            _stepPanelUI = stepPanelUI;
            State = EopState.SMALL;

            gameObject.SetActive(true);
            _biPlayer = DbixApplication.Instance.BiPlayer;
            _eopCreator = GetComponent<EopCreator>();
            _eopCamera = GetComponent<EopCamera>();
            _eopCreator.Initialize(_eopCamera);
            _eopBricksList = new List<StepBrickEop>();

            // Without franchise info the camera keeps its current background colour.
            if(DbixApplication.Instance.DbixUI.FranchiseInfo != null)
            {
                _eopCamera.Camera.backgroundColor = DbixApplication.Instance.DbixUI.FranchiseInfo.EOPBackgroundColor;
            }

            _biPlayer.OnPreprocessStep += OnPreprocessStep;
            DbixApplication.Instance.OnExitBiPlayer += OnExitBiPlayer;

            eopButton.onClick.RemoveAllListeners();
            eopButton.onClick.AddListener(EopPanelClicked);

            nextButton.onClick.RemoveAllListeners();
            nextButton.SetupClickListener();
            nextButton.onClick.AddListener(() => CloseFullscreenEop());

            closeSingleViewButton.onClick.RemoveAllListeners();
            closeSingleViewButton.onClick.AddListener(CloseSingleBrickView);
            closeSingleViewButton.gameObject.SetActive(false);

            sapNumber.gameObject.SetActive(false);
            canvasGroup.blocksRaycasts = false;
        }

        public void SetAutoFullScreenFlag(bool enabled)
        {
            AutoFullScreenOn = enabled;
        }

        /// <summary>
        /// Unsubscribes from both player events so a later session does not call into this
        /// instance, then resets the camera if it was left in fullscreen and hides the panel.
        /// </summary>
        private void OnExitBiPlayer()
        {
            _biPlayer.OnPreprocessStep -= OnPreprocessStep;
            DbixApplication.Instance.OnExitBiPlayer -= OnExitBiPlayer;

            if (State == EopState.FULLSCREEN)
            {
                _eopCamera.Reset();
            }

            _eopCreator.CleanUp();

            SetActive(false);
            gameObject.SetActive(false);
        }

        private void BackButtonPressed()
        {
            CloseFullscreenEop();
        }

        /// <summary>
        /// Rebuilds the preview for each step. A step with no bricks, or one the player marks as
        /// not shown, clears the old preview and hides the panel. Any single-brick flag is dropped
        /// because the previous bricks are replaced.
        /// </summary>
        private void OnPreprocessStep(int stepIndex)
        {
            bool isMinibuildEop = _biPlayer.IsMinibuildEopStep(stepIndex);
            bool isDontShowEopStep = _biPlayer.IsDontShowEopStep(stepIndex);

            _bricksList = _biPlayer.GetBricksInStep(stepIndex);
            singleBrickView = false;

            if (_bricksList.Count > 0 && !isDontShowEopStep)
            {
                _eopBricksList = _eopCreator.Create(_bricksList, isMinibuildEop, onboarding);
                _eopCamera.PositionCamera(_eopBricksList);
                SetActive(true);
            }
            else
            {
                _eopCreator.CleanEopBricks();
                SetActive(false);
            }
        }

        /// <summary>
        /// The requested value is ANDed with "bricks exist", so SetActive(true) with an empty list
        /// still hides the panel. While the bag is showing, the GameObject stays active and
        /// EOPShowEvent fires, but State is HIDDEN, so taps do not open fullscreen.
        /// </summary>
        public void SetActive(bool active)
        {
            active = active && _eopBricksList.Count > 0;
            bool activeShow = active && !_stepPanelUI.ShowingBag;

            State = activeShow ? EopState.SMALL : EopState.HIDDEN;

            gameObject.SetActive(active);
            if (active)
            {
                EOPShowEvent?.Invoke();
            }
            else
            {
                EOPHideEvent?.Invoke();
            }
        }

        /// <summary>
        /// Taps are ignored entirely while onboarding forbids them.
        /// </summary>
        private void EopPanelClicked()
        {
            if (!onboarding.TapAllowed())
            {
                return;
            }
            switch (State)
            {
                case EopState.SMALL:
                    // Only one sound plays on opening: this branch plays it when AutoFullScreenOn
                    // is set, and ShowFullscreenEop plays it otherwise.
                    ShowFullscreenEop(true);
                    if (AutoFullScreenOn)
                    {
                        DbixApplication.Instance.AudioManager.PlayEOPClickSound();
                    }
                    // Tracking
                    Tracking.Instance.TrackCustomSmallEopClicked(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name, _biPlayer.CurrentPathName, _biPlayer.CurrentStep);
                    // End Tracking
                    break;
                case EopState.FULLSCREEN:
                    // Example with threshold 0.15: a pinch ends at 10.00 and a tap comes at 10.10;
                    // 10.15 < 10.10 is false, so the tap is dropped.
                    if (_lastGestureTime + _gestureTimeThreshold < Time.time)
                    {
                        if (!singleBrickView)
                        {
                            CloseFullscreenEop();
                        }

                        // The flag is read again after the first branch; CloseFullscreenEop does
                        // not set it, so at most one of the two branches runs.
                        if (singleBrickView)
                        {
                            CloseSingleBrickView();
                            if (AutoFullScreenOn)
                            {
                                DbixApplication.Instance.AudioManager.PlayEOPClickSound();
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Transitions to the full screen enlarges view
        /// </summary>
        public void ShowFullscreenEop(bool playSound)
        {
            if (animating)
            {
                return;
            }

            // From HIDDEN nothing opens and only EOPSmallEvent is raised; a call while already
            // FULLSCREEN does nothing.
            if (State != EopState.SMALL)
            {
                if (State == EopState.HIDDEN)
                {
                    EOPSmallEvent?.Invoke();
                }
                return;
            }

            // State stays SMALL while the viewport grows; CameraAnimationEnded switches it to
            // FULLSCREEN when the coroutine reports completion, and the button stays
            // non-interactable until then.
            BlockBackgroundUIRaycast(false);
            animating = true;
            _stepPanelUI.ToggleMoreButtonsPanel(false);
            canvasGroup.blocksRaycasts = false;
            eopButton.interactable = false;

            StartCoroutine(FadeUI(false));
            StartCoroutine(_eopCamera.AnimateViewport(true, animationDuration, CameraAnimationEnded));

            panelButtonAnimator.SetTrigger(GoFullscreenID);
            panelAnimator.SetTrigger(GoFullscreenID);

            // Taps are routed through OnTapRecognized while fullscreen, so bricks can be picked
            // and the main zone can close the view.
            EnableTapEvent(true);
            if (!AutoFullScreenOn && playSound)
            {
                DbixApplication.Instance.AudioManager.PlayEOPClickSound();
            }
        }

        /// <summary>
        /// Lets listeners react as if the panel went back to small without changing any state.
        /// </summary>
        public void LetEopUnchanged() => EOPSmallEvent?.Invoke();

        public void CloseFullscreenEop(bool animated = true)
        {
            if (animating)
            {
                return;
            }

            // Any isolated brick is closed before the fullscreen check, so it begins returning to
            // its place in the same frame.
            if (singleBrickView)
            {
                CloseSingleBrickView();
            }

            if (State == EopState.FULLSCREEN)
            {
                animating = true;
                EnableTapEvent(false);
                EnableBrickInteraction(false);
                ResetBricksRotation();

                canvasGroup.blocksRaycasts = false;
                eopButton.interactable = false;

                // The background UI fades back in only after onboarding reports its last step
                // done. Otherwise it stays at the alpha FadeUI left it at until OnDisable restores
                // it.
                if (onboarding.LastStepCompleted())
                {
                    StartCoroutine(FadeUI(true));
                }
                StartCoroutine(_eopCamera.AnimateViewport(false, animationDuration, CameraAnimationEnded));

                panelButtonAnimator.SetTrigger(GoSmallscreenID);
                panelAnimator.SetTrigger(GoSmallscreenID);

                if (AutoFullScreenOn)
                {
                    DbixApplication.Instance.AudioManager.PlayNextOrBackStepSound(true, true);
                }
                else
                {
                    DbixApplication.Instance.AudioManager.PlayEOPClickSound();
                }
                // Raised right away, before the closing animation finishes.
                NextButtonEvent?.Invoke();
            }
        }

        /// <summary>
        /// Removing before adding keeps at most one subscription, however often fullscreen is
        /// entered.
        /// </summary>
        private void EnableTapEvent(bool enable)
        {
            InputManager.Instance.TapRecognized -= OnTapRecognized;
            if (enable)
            {
                InputManager.Instance.TapRecognized += OnTapRecognized;
            }
        }

        public void SetFranchiseColor(DbixUI.Franchise franchise)
        {
            // Each channel is darkened by colorDarkenOffset and floored at 0; the byte subtraction
            // is done in int, so it cannot wrap. Example: r = 5, offset 10 gives -5, clamped to 0.
            // Alpha is fixed to smallEOPAlpha.
            backgroundEOPImage.color = new Color32(
                (byte)Mathf.Max(0, franchise.EOPBackgroundColor.r - colorDarkenOffset), 
                (byte)Mathf.Max(0, franchise.EOPBackgroundColor.g - colorDarkenOffset), 
                (byte)Mathf.Max(0, franchise.EOPBackgroundColor.b - colorDarkenOffset), 
                smallEOPAlpha);
        }

        /// <summary>
        /// Called when the viewport animation ends; the state still holds the value from before the
        /// transition. FULLSCREEN means a close has finished, and SMALL means an open has finished.
        /// The back-button action and the locked input zone are swapped to match. From HIDDEN only
        /// the button and the animating flag are reset.
        /// </summary>
        private void CameraAnimationEnded()
        {
            switch (State)
            {
                case EopState.FULLSCREEN:
                    State = EopState.SMALL;
                    DbixApplication.Instance.DbixUI.BackButtonHandler.RemoveBackButtonAction(BackButtonPressed);
                    BlockBackgroundUIRaycast(true);
                    InputManager.Instance.SetLockedZones(InputManager.Zone.EOP);
                    EOPSmallEvent?.Invoke();
                    break;
                case EopState.SMALL:
                    State = EopState.FULLSCREEN;
                    canvasGroup.blocksRaycasts = true;
                    EnableBrickInteraction(true);
                    DbixApplication.Instance.DbixUI.BackButtonHandler.AddBackButtonAction(BackButtonPressed);
                    BlockBackgroundUIRaycast(false);
                    InputManager.Instance.SetLockedZones(InputManager.Zone.MAIN);
                    EOPFullscreenEvent?.Invoke();
                    break;
            }

            eopButton.interactable = true;
            animating = false;
        }

        /// <summary>
        /// The parameter sets interactable and blocksRaycasts directly: true re-enables the
        /// background UI groups and false disables them. Entries with no canvas group are skipped.
        /// </summary>
        private void BlockBackgroundUIRaycast(bool block)
        {
            CanvasGroupSO[] uiCanvasGroups = InputManager.Instance.CanvasGroupUI;

            for (int i = 0; i < uiCanvasGroups.Length; i++)
            {
                if (uiCanvasGroups[i].canvasGroup != null)
                {
                    uiCanvasGroups[i].canvasGroup.interactable = block;
                    uiCanvasGroups[i].canvasGroup.blocksRaycasts = block;
                }
            }
        }

        /// <summary>
        /// Progress grows by deltaTime / animationDuration each frame after the first yield and is
        /// clamped, so the loop ends exactly at 1. Example: duration 0.4 at 0.1 s per frame takes 4
        /// frames. Fading in sets alpha to progress, and fading out sets it to 1 - progress.
        /// </summary>
        private IEnumerator FadeUI(bool fadeIn)
        {
            float progress = 0;
            CanvasGroupSO[] uiCanvasGroups = InputManager.Instance.CanvasGroupUI;

            while (progress != 1)
            {
                yield return null;
                progress += Time.deltaTime / animationDuration;
                progress = Mathf.Clamp01(progress);
                float progressValue = fadeIn ? progress : 1 - progress;

                for (int i = 0; i < uiCanvasGroups.Length; i++)
                {
                    if (uiCanvasGroups[i].canvasGroup != null)
                    {
                        uiCanvasGroups[i].canvasGroup.alpha = progressValue;
                    }
                }
            }
        }

        /// <summary>
        /// Brick colliders are on only in fullscreen, so the raycast in OnTapRecognized can hit
        /// bricks only there.
        /// </summary>
        private void EnableBrickInteraction(bool enable)
        {
            for (int i = 0; i < _eopBricksList.Count; i++)
            {
                _eopBricksList[i].boxCollider.enabled = enable;
            }
        }

        private void ResetBricksRotation()
        {
            for (int i = 0; i < _eopBricksList.Count; i++)
            {
                _eopBricksList[i].ResetRotation();
            }
        }

        /// <summary>
        /// Returns 0 until Initialize has fetched the camera.
        /// </summary>
        public float GetEopViewportY()
        {
            if (_eopCamera != null)
            {
                return _eopCamera.SmallEopRectY;
            }                

            return 0;
        }

        #region Single Brick UI methods

        /// <summary>
        /// The other bricks are hidden at once; the chosen one moves while animating is set, so
        /// other transitions wait for it.
        /// </summary>
        private void ShowSingleBrickView(StepBrickEop stepBrickUI, bool playSound)
        {
            if (singleBrickView)
            {
                return;
            }
            singleBrickView = true;
            _singleViewBrick = stepBrickUI;

            foreach (StepBrickEop brickUI in _eopBricksList)
            {
                if (brickUI != stepBrickUI)
                {
                    brickUI.SetVisible(false);
                }
            }

            StartCoroutine(AnimateShowSingleView());
            if (playSound)
            {
                DbixApplication.Instance.AudioManager.PlayEOPClickSound();
            }
        }

        /// <summary>
        /// The flag is cleared before the close animation finishes, but animating still blocks
        /// other transitions until it does.
        /// </summary>
        private void CloseSingleBrickView()
        {
            if (animating || !singleBrickView)
            {
                return;
            }

            StartCoroutine(AnimateCloseSingleView());
            singleBrickView = false;
            if (!AutoFullScreenOn)
            {
                DbixApplication.Instance.AudioManager.PlayEOPClickSound();
            }
        }

        /// <summary>
        /// The brick moves to the centre of the viewport at its current distance from the camera.
        /// The target scale is the orthographic size divided by the length of the brick bounds
        /// diagonal. Example: size 2, diagonal 1 gives 2; with original scale 0.5, targetScale is 4
        /// on each axis, 2 &gt; 0.5 turns scaling on, and _singleViewScale becomes 4. If the target
        /// is not larger, the scale is left alone.
        /// </summary>
        private IEnumerator AnimateShowSingleView()
        {
            Camera cam = _eopCamera.Camera;
            animating = true;

            _brickOriginalPosition = _singleViewBrick.Pivot.position;
            _brickOriginalScale = _singleViewBrick.Pivot.localScale;
            float brickDistance = Vector3.Distance(cam.transform.position, _brickOriginalPosition);
            Vector3 targetBrickPosition = cam.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, brickDistance));
            _brickSingleViewPosition = targetBrickPosition;

            float targetBrickScale = cam.orthographicSize / _singleViewBrick.StepBrick.BrickBounds.size.magnitude;
            Vector3 targetScale = new Vector3(targetBrickScale / _brickOriginalScale.x, targetBrickScale / _brickOriginalScale.y, targetBrickScale / _brickOriginalScale.z);

            bool scale = false;

            if (targetBrickScale > _brickOriginalScale.x)
            {
                scale = true;
                _singleViewScale = targetScale.x;
            }
            else
            {
                _singleViewScale = _brickOriginalScale.x;
            }

            _originalFontSize = _singleViewBrick.CounterText.fontSize;
            _countTextOriginalPosition = _singleViewBrick.CounterText.transform.position;

            // Converts the text height into a viewport fraction, corrected by the viewport scale
            // factor, so the counter sits at the lower left, just above its own height.
            float textPosY = 0.01f + _singleViewBrick.CounterText.bounds.size.y / (cam.orthographicSize *2) / _eopCamera.EopViewportScaleFactor;

            Vector3 targetTextPosition = cam.ViewportToWorldPoint(new Vector3(0.01f, textPosY, cam.nearClipPlane + 0.1f));

            float progress = 0;

            while (progress != 1)
            {
                yield return null;
                progress += Time.deltaTime / animationDuration;
                progress = Mathf.Clamp01(progress);

                _singleViewBrick.Pivot.position = _brickOriginalPosition + (targetBrickPosition - _brickOriginalPosition) * progress;
                _singleViewBrick.CounterText.transform.position = _countTextOriginalPosition + (targetTextPosition - _countTextOriginalPosition) * progress;
                _singleViewBrick.CounterText.fontSize = _originalFontSize + ((_originalFontSize / _eopCamera.EopViewportScaleFactor) - _originalFontSize) * progress;

                if (scale)
                {
                    _singleViewBrick.Pivot.localScale = _brickOriginalScale + (targetScale - _brickOriginalScale) * progress;
                }
            }

            // The close button and the gesture handlers are enabled only after the move ends, so
            // pan and pinch never act on a brick that is still animating.
            closeSingleViewButton.gameObject.SetActive(true);

            InputManager.Instance.LongPressRecognized += OnLongPressRecognized;
            InputManager.Instance.FullscreenPanGestureRecognized += OnPanRecognized;
            InputManager.Instance.FullscreenPinchGestureRecognized += OnPinchRecognized;
            animating = false;
        }

        /// <summary>
        /// Gestures are detached first so they cannot move the brick while it returns. It
        /// interpolates from the current pose, which pan or pinch may have changed, back to the
        /// values stored when the view opened. The other bricks reappear only at the end.
        /// </summary>
        private IEnumerator AnimateCloseSingleView()
        {
            animating = true;

            InputManager.Instance.LongPressRecognized -= OnLongPressRecognized;
            InputManager.Instance.FullscreenPanGestureRecognized -= OnPanRecognized;
            InputManager.Instance.FullscreenPinchGestureRecognized -= OnPinchRecognized;

            closeSingleViewButton.gameObject.SetActive(false);
            sapNumber.gameObject.SetActive(false);

            Vector3 startBrickPosition = _singleViewBrick.Pivot.position;

            Vector3 startTextPosition = _singleViewBrick.CounterText.transform.position;

            Vector3 startBricksScale = _singleViewBrick.Pivot.localScale;
            float startFontSize = _singleViewBrick.CounterText.fontSize;
            // Rotation snaps back at once; only position, scale and font size are interpolated.
            _singleViewBrick.ResetRotation();
            float progress = 0;

            while (progress != 1)
            {
                yield return null;
                progress += Time.deltaTime / animationDuration;
                progress = Mathf.Clamp01(progress);

                _singleViewBrick.Pivot.position = startBrickPosition + (_brickOriginalPosition - startBrickPosition) * progress;

                _singleViewBrick.CounterText.transform.position = startTextPosition + (_countTextOriginalPosition - startTextPosition) * progress;
                _singleViewBrick.CounterText.fontSize = startFontSize + (_originalFontSize - startFontSize) * progress;

                _singleViewBrick.Pivot.localScale = startBricksScale + (_brickOriginalScale - startBricksScale) * progress;
            }

            foreach (StepBrickEop brickUI in _eopBricksList)
            {
                brickUI.SetVisible(true);
            }

            animating = false;
        }

        /// <summary>
        /// The null check allows calls before Initialize has created the list.
        /// </summary>
        public void SetStickerLayers(bool on)
        {
            if(_eopBricksList != null)
            {
                foreach (StepBrickEop stepBrickEop in _eopBricksList)
                {
                    stepBrickEop.SetStickerLayer(on);
                }
            }
        }

        public void SetCounters(bool on)
        {
            if(_eopBricksList != null)
            {
                foreach (StepBrickEop stepBrickEop in _eopBricksList)
                {
                    stepBrickEop.SetCounter(on);
                }
            }
        }

        # endregion

        #region Gesture recognizers

        private void OnTapRecognized(InputManager.Zone zone, Vector2 position)
        {
            if (animating || !onboarding.TapAllowed())
            {
                return;
            }

            // A collider's grandparent carries the StepBrickEop, so a hit on any brick part
            // resolves to its brick. A brick is isolated only in fullscreen.
            if (zone.HasFlag(InputManager.Zone.EOP))
            {
                RaycastHit hitInfo;
                Ray ray = _eopCamera.Camera.ScreenPointToRay(position);

                if (Physics.Raycast(ray, out hitInfo))
                {
                    Transform parent = hitInfo.collider.transform.parent;
                    StepBrickEop brickUI = parent?.parent.GetComponent<StepBrickEop>();

                    if (State == EopState.FULLSCREEN && brickUI != null)
                    {
                        ShowSingleBrickView(brickUI, true);
                    }
                }
            }

            // Zone is a flag set, so a tap matching both zones can isolate a brick and also run
            // the panel click.
            if (zone.HasFlag(InputManager.Zone.MAIN))
            {
                EopPanelClicked();
            }
        }

        private void OnPanRecognized(InputManager.Zone zone, Vector2 delta)
        {
            if (!onboarding.PanAllowed())
            {
                return;
            }

            // The brick may drift at most half the orthographic size from its centred position.
            // Example: size 2 allows 1 unit, so a movement of (1.5, 0, 0) is clamped to (1, 0, 0).
            // The screen delta is scaled by half of _singleViewScale.
            float offset = (_eopCamera.Camera.orthographicSize) / 2;

            Vector3 brickTargetPosition = _singleViewBrick.Pivot.position + new Vector3(delta.x, delta.y, 0) * _singleViewScale / 2;

            Vector3 movement = brickTargetPosition - _brickSingleViewPosition;
            Vector3 clampedMovement = Vector3.ClampMagnitude(movement, offset);

            _singleViewBrick.Pivot.position =  _brickSingleViewPosition + clampedMovement;
            _lastGestureTime = Time.time;
        }

        private void OnPinchRecognized(InputManager.Zone zone, float delta)
        {
            if (!onboarding.PinchAllowed())
            {
                return;
            }
            // Uniform scale is kept between _singleViewScale and twice that value. Example:
            // _singleViewScale 4, current 4, delta 0.3 gives 4 + 1.2 = 5.2, inside [4, 8].
            var sizeDelta = Mathf.Clamp(_singleViewBrick.Pivot.localScale.x + delta * _singleViewScale, _singleViewScale, _singleViewScale * 2);
            _singleViewBrick.Pivot.localScale = new Vector3(sizeDelta, sizeDelta, sizeDelta);
            _lastGestureTime = Time.time;
        }

        /// <summary>
        /// Shows the brick's item numbers until the single view closes.
        /// </summary>
        private void OnLongPressRecognized(InputManager.Zone zone, Vector2 position)
        {
            sapNumber.text = _singleViewBrick.StepBrick.Brick.ItemNos;
            sapNumber.gameObject.SetActive(true);
        }

        #endregion

        // If Onboarding is not configured it is possible to toggle between fullscreen and small modes
        // too fast causing the buttons to be in an invalidate state of animation.
        private void OnDisable()
        {
            // Unity stops this behaviour's coroutines when its GameObject is deactivated, so a
            // fade or move can stop part way. Alpha, input and the animating flag are reset here
            // so the next activation starts from a usable state.
            CanvasGroupSO[] uiCanvasGroups = InputManager.Instance.CanvasGroupUI;

            for (int i = 0; i < uiCanvasGroups.Length; i++)
            {
                if (uiCanvasGroups[i].canvasGroup != null)
                {
                    uiCanvasGroups[i].canvasGroup.alpha = 1;
                }
            }

            BlockBackgroundUIRaycast(true);
            animating = false;
        }

        /// <summary>
        /// Parameterless delegates for the panel events; listeners get no state and must read State
        /// if they need it.
        /// </summary>
        public delegate void EOPSmallHandler();
        public delegate void EOPFullscreenHandler();
        public delegate void EOPHideHandler();
        public delegate void EOPShowHandler();
        public delegate void NextButtonHandler();
    }
}
