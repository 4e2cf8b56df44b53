/*
 * Drives an animated pop-up layer in which a subclass lists its panel roots, and the first show
 * records each panel's start and end slide positions by GameObject name. ShowPopUpPanel allows one
 * active popup at a time, rate-limits each panel by PopupSleepTime, stores the caller's callbacks
 * and starts a slide-in alongside a screen dim. The action handlers either run a stored callback
 * in place or start the hide routine. The hide routine slides the panel back, undims, clears the
 * active popup and only then runs the callback. InputLocked lets subclasses block the first action
 * and discarding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LEGO.Base {
    /// <summary>
    /// Provides core functionality for animating a pop up GUI. To use, inherit from this class and add all the GUI panel roots
    /// to the Inspector.
    /// </summary>
    public abstract class PopupGUIBase : MonoBehaviour {

        /// <summary>
        /// Holds the panel name and callbacks of the single popup being shown; the action handlers
        /// read them through _activePopup.
        /// </summary>
        public class SpawnedPopup {
            public string PanelName;
            public Action FirstCallback;
            public Action SecondCallback;
            public Action<UnityEngine.Object> ThirdCallback;
        }

        public GameObject[] AllPopupPanels;
        public abstract void LocalizePanels(string rootLanguagePath);

        // Inspector exposes
        public CanvasGroup PopupsCanvasGroup;
        public AnimationCurve TweenCurve;
        public float PanelTweenDuration;
        public float TargetDimAlpha;
        public float DimDuration;
        public float PopupSleepTime;

        // Privates
        private Dictionary<string, Tuple<Transform, Tuple<Vector3, Vector3>>> _popupPanels;      // "panelName, placeholderTransform, [start, end]"
        private Dictionary<string, float> _panelSleepTimers;         // "panelName, latestPanelOpenTime"
        protected bool InputLocked = false;
        private SpawnedPopup _activePopup = null;
        private bool _hidingPopup = false;
        private bool setupDone;

        // Code ----------
        protected virtual void Awake() {
            _popupPanels = new Dictionary<string, Tuple<Transform, Tuple<Vector3, Vector3>>>();
            _panelSleepTimers = new Dictionary<string, float>();
        }

        /// <summary>
        /// Each panel root needs a child named "PanelTopBounds", and the offset from that child to
        /// the root sets the slide end. Item1 is the root's authored position and Item2 keeps its
        /// x, uses minus the root-to-bounds y offset and zero z. Example: a root at y 500 with
        /// bounds at y 300 gives an offset of 200 and an end y of -200. Entries are keyed by
        /// GameObject name, so panels sharing a name keep the last one's points.
        /// </summary>
        public void SetupPanels() {
            foreach (var popupPanel in AllPopupPanels) {
                var bounds = popupPanel.transform.Find("PanelTopBounds").GetComponent<RectTransform>();
                var bottomToTopOffset = popupPanel.transform.position - bounds.position;
                _popupPanels[popupPanel.gameObject.name] = new Tuple<Transform, Tuple<Vector3, Vector3>>(popupPanel.transform, new Tuple<Vector3, Vector3>(popupPanel.transform.position, new Vector3(popupPanel.transform.position.x, -bottomToTopOffset.y, 0f)));
            }
        }

        // Fires off the pop up sequence, taking into account if the sequence is being spammed or not. Also swaps in optional custom action handlers.
        // Returns the panel's Transform in case the user wants to modify the panel somehow, e.g. by adding more buttons.
        public Transform ShowPopUpPanel(string panelName, bool ignoreSleepTimer, Action interfaceLockHandler, Action first = null, Action second = null, Action<UnityEngine.Object> third = null) {
            if (!setupDone) {      // This only does anything once. It just makes the Awake() order insensitive.
                SetupPanels();
                setupDone = true;
            }
            // Without an explicit first callback, the lock handler doubles as the first action, so
            // FirstActionHandler and DiscardPopup run it.
            first = first ?? interfaceLockHandler;

            if (_popupPanels.ContainsKey(panelName)) {
                if (_activePopup == null) {
                    var targetPanel = _popupPanels[panelName];
                    // A panel reopens only if it has never opened, ignoreSleepTimer is set, or
                    // more than PopupSleepTime seconds have passed since its last open. Example:
                    // with a sleep of 2, a panel opened at 10.0 refuses a request at 11.5 and
                    // accepts one at 12.1.
                    var checkPanelSleepTimer = ignoreSleepTimer || (_panelSleepTimers.ContainsKey(panelName) ? (Time.time - _panelSleepTimers[panelName]) > PopupSleepTime : true);
                    if (checkPanelSleepTimer) {
                        _activePopup = new SpawnedPopup { PanelName = panelName, FirstCallback = first, SecondCallback = second, ThirdCallback = third };
                        // The timer records the open time, not the close time, so a long-lived
                        // popup can be reopened immediately after it closes.
                        _panelSleepTimers[panelName] = Time.time;
                        StartCoroutine(ShowPopUpPanelRoutine());
                    } else {
                        // Requests that come too soon, or that arrive while another popup is
                        // active, get the lock handler instead of a panel.
                        interfaceLockHandler?.Invoke();
                    }
                } else {
                    interfaceLockHandler?.Invoke();
                }
                // The Transform is returned even when the request was refused, so callers can't
                // tell from it whether the panel is now shown.
                return _popupPanels[panelName].Item1;
            } else {
                LEGOLogger.LogError<System.MissingMemberException>("Couldn't find popup panel with name -> '{0}'", panelName);
                return null;
            }
        }

        // Here's the pop up animation routine that runs the screen dim in parallel
        protected virtual IEnumerator ShowPopUpPanelRoutine() {
            // The dim is not awaited, so raycasts unblock as soon as the slide ends even if
            // DimDuration is longer.
            StartCoroutine(ScreenDim(true));
            yield return StartCoroutine(SlidePanel(true));
            PopupsCanvasGroup.blocksRaycasts = true;
        }

        private IEnumerator ScreenDim(bool state) {
            var elapsed = 0f;
            var elapsedRange = 0f;
            // Needs a RawImage child named "ScreenDim" under the canvas group, and its raycast
            // target stays on while dimmed so clicks behind the popup are caught.
            var dimImage = PopupsCanvasGroup.transform.Find("ScreenDim").GetComponent<UnityEngine.UI.RawImage>();
            var startAlpha = state ? 0f : TargetDimAlpha;
            var targetAlpha = state ? TargetDimAlpha : 0f;

            dimImage.raycastTarget = state;

            // Progress is clamped to 0..1 and the loop ends after the frame that applied 1, so the
            // last alpha is exactly the target. At 60 fps a 0.5 s dim runs about 31 frames.
            while (elapsedRange < 1f) {
                elapsedRange = Mathf.Clamp01(elapsed / DimDuration);
                var col = dimImage.color;
                col.a = Mathf.Lerp(startAlpha, targetAlpha, elapsedRange);
                dimImage.color = col;
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        public bool DiscardPopup() {
            // Discarding behaves like pressing the first button with close, and only when a popup
            // is up and input is unlocked; the return value tells whether it happened.
            if (_activePopup != null && !InputLocked) {
                FirstActionHandler(true);
                return true;
            }
            return false;
        }

        protected virtual IEnumerator SlidePanel(bool slideIn) {
            // The slide reads the active popup's points, so _activePopup must stay set until the
            // slide ends, which is why the hide routine clears it only afterwards.
            var panel = _popupPanels[_activePopup.PanelName].Item1;
            var startEndPoints = _popupPanels[_activePopup.PanelName].Item2;
            var elapsed = 0f;
            var elapsedRange = 0f;
            var startPos = slideIn ? startEndPoints.Item1 : startEndPoints.Item2;
            var targetPos = slideIn ? startEndPoints.Item2 : startEndPoints.Item1;

            while (elapsedRange < 1f) {
                elapsedRange = Mathf.Clamp01(elapsed / PanelTweenDuration);
                // The curve reshapes linear progress, but Vector3.Lerp clamps its factor, so curve
                // values above 1 or below 0 do not overshoot the end points.
                var elapsedCurved = TweenCurve.Evaluate(elapsedRange);
                panel.transform.position = Vector3.Lerp(startPos, targetPos, elapsedCurved);
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        // Overriding this gives you the opportunity to hook up callbacks to existing buttons
        public virtual void FirstActionHandler(bool closesPopup) {
            if (InputLocked) {
                return;
            }
            // When closing, the callback waits until the panel has slid out; otherwise it runs now
            // and the popup stays open.
            if (closesPopup) {
                StartCoroutine(HidePopUpPanelRoutine(_activePopup.FirstCallback));
            } else {
                _activePopup.FirstCallback?.Invoke();
            }
        }

        public virtual void SecondActionHandler(bool closesPopup) {
            if (closesPopup) {
                StartCoroutine(HidePopUpPanelRoutine(_activePopup.SecondCallback));
            } else {
                _activePopup.SecondCallback?.Invoke();
            }
        }

        /// <summary>
        /// The third callback never closes the popup; it only forwards the given object.
        /// </summary>
        public virtual void ThirdActionHandler(UnityEngine.Object someObj) {
            _activePopup.ThirdCallback?.Invoke(someObj);
        }

        public IEnumerator HidePopUpPanelRoutine(Action callback) {
            // A second close while the panel slides out is ignored, so the callback runs once.
            if (_hidingPopup) {
                yield break;
            }
            _hidingPopup = true;
            StartCoroutine(ScreenDim(false));
            yield return StartCoroutine(SlidePanel(false));
            PopupsCanvasGroup.blocksRaycasts = false;
            // The popup is cleared before the callback runs, so the callback can open another
            // popup straight away.
            _activePopup = null;
            _hidingPopup = false;
            callback?.Invoke();
        }
    }
}
