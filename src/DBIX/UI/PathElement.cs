/*
 * Drives one path tile in a list, showing the path's cover, progress bar and completion state, and
 * letting the player reset that path's progress by tapping the checkmark to reveal a trashcan and
 * dragging the checkmark onto it. Init has to run before the other members are used, because
 * OnEnable, UpdateProgress, CheckTriggerConfetti and the reset methods all read the stored Path
 * and PathProgress. ShowTrashcan subscribes to global touches and to the drag controller's events.
 * A main-zone touch that is not part of a drag closes the trashcan, and ShowTrashcanCleanup clears
 * those flags and subscriptions. A drop on the trashcan runs ResetProgress, which clears the
 * progress, saves it and raises ResetProgressEvent.
 */
using System;
using LEGO.Base;
using static LEGO.DBIX.Model.Submodel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    public class PathElement : BaseElement
    {

        #region Variables
        [Space]
        [Header("Specific")]
        [SerializeField]
        private ProgressBar progressSlider;
        [SerializeField]
        private Image sliderBackgroundImage;
        [SerializeField]
        private Button checkMarkButton;
        [SerializeField]
        private TrashcanController trashcan;
        [SerializeField]
        private TextMeshProUGUI pathName;
        [SerializeField]
        private TextMeshProUGUI pathNameShadow;

        private Path _path;
        private PathProgress _pathProgress;

        private bool showingTrashcan;
        private bool checkMarkDragStarted;

        /// <summary>
        /// Holds the saved checkmark-feature flag; once the player has opened the trashcan, it is
        /// saved as on and the shake hint stops appearing.
        /// </summary>
        private CheckmarkSetting checkmarkSetting;    

        /// <summary>
        /// Animator trigger names are hashed once per instance so SetTrigger does not hash the
        /// strings on every call.
        /// </summary>
        private int showTrashcanID = Animator.StringToHash("ShowResetProgress");
        private int closeTrashCanID = Animator.StringToHash("CloseResetProgress");
        private int resetProgressID = Animator.StringToHash("ResetProgress");
        private int checkmarkShakeID = Animator.StringToHash("CheckmarkShake");
        private int checkmarkIdleID = Animator.StringToHash("CheckmarkIdle");

        private CheckMarkDragController checkMarkController;

        /// <summary>
        /// Seconds between the just-completed animation trigger and the completion sound in
        /// CheckTriggerConfetti.
        /// </summary>
        private float _waitBeforeCompletionSound = 0.4f;
        #endregion

        #region Properties

        public GameObject CheckMarkObject
        {
            get
            {
                return checkMark;
            }
        }

        public CheckMarkDragController CheckMarkController
        {
            get
            {
                return checkMarkController;
            }
        }

        public Path SubmodelPath
        {
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// Reads the stored PathProgress, so it is only meaningful after Init.
        /// </summary>
        public bool PathCompleted
        {
            get
            {
                return _pathProgress.Completed;
            }
        }

        public bool ShowingTrashcan
        {
            get
            {
                return showingTrashcan;
            }
        }

        #endregion

        #region Base Methods

        protected override void Awake()
        {
            base.Awake();

            // Arms the checkmark tap so the first tap opens the trashcan.
            EnableCheckmarkButton(true);

            showingTrashcan = false;

            checkMarkController = GetComponent<CheckMarkDragController>();

            // The trashcan's drop calls the parameterless ResetProgress, which animates, tracks
            // and raises ResetProgressEvent.
            trashcan.ItemDroppedEvent += ResetProgress;

            checkmarkSetting = new CheckmarkSetting();
        }

        private void OnEnable()
        {
            checkMarkController.enabled = false;

            // Re-entering the tile shows the completed state directly, without replaying the
            // just-completed animation, but only if that animation has already been played once.
            if (_pathProgress.Completed && _pathProgress.playedCompletedAnimation && animator != null)
            {
                animator.SetTrigger(completeTriggerID);

                var checkmarkToggleValue = PlayerPrefsSerializer.Load<CheckmarkSetting>(checkmarkSetting.featurePath);

                //Show Shake animation if player has never seen the feature or hasn't activated it
                if ((checkmarkToggleValue != null && !checkmarkToggleValue.IsFeatureOn()) ||
                    checkmarkToggleValue == null)
                {
                    animator.SetTrigger(checkmarkShakeID);
                }
            }
        }

        /// <summary>
        /// Stores the path and its progress, then builds the tile from them: colors, a cover sprite
        /// made from the path's cover texture, a click action, and the current progress bar fill.
        /// </summary>
        public void Init(Path path, PathProgress pathProgress, Action<Path, PathProgress, int, Sprite, Vector2, Vector2> buttonAction, Color primaryColor, Color secondaryColor, GameObject particleCamera)
        {
            SetColors(primaryColor, secondaryColor);

            _path = path;
            _pathProgress = pathProgress;

            SetSprite(CreateSpriteFromTexture(path.CoverAsset.Texture));

            // Removing old listeners first keeps a reused tile from firing the previous path's
            // action.
            button.onClick.RemoveAllListeners();
            // The main image's sprite, rect size and position are read when the click happens, not
            // when Init runs, so they match the image's state at click time.
            button.onClick.AddListener(() => buttonAction(_path, _pathProgress, indexInList, mainImage.sprite, mainImage.GetComponent<RectTransform>().rect.size, mainImage.GetComponent<RectTransform>().position));

            pathName.gameObject.SetActive(false);
            pathNameShadow.gameObject.SetActive(false);

            UpdateProgress();

            this.particleCamera = particleCamera;
        }

        /// <summary>
        /// Switches the checkmark between tappable and inert: true makes its image a raycast target
        /// and adds a ShowTrashcan listener, while false turns off raycasts and removes every
        /// onClick listener.
        /// </summary>
        public void EnableCheckmarkButton(bool enable)
        {
            if (enable)
            {
                checkMarkButton.GetComponent<Image>().raycastTarget = true;
                checkMarkButton.onClick.AddListener(() => ShowTrashcan());
            }
            else
            {
                checkMarkButton.GetComponent<Image>().raycastTarget = false;
                checkMarkButton.onClick.RemoveAllListeners();
            }
        }

        protected override void SetColors(Color primaryColor, Color secondaryColor)
        {
            base.SetColors(primaryColor, secondaryColor);
            sliderBackgroundImage.color = secondaryColor;
        }

        #endregion
        #region Specific Methods
        public void UpdateProgress()
        {
            SetProgress(_pathProgress.Progress);
        }

        public void ShowMainImage(bool show)
        {
            mainImage.gameObject.SetActive(show);
        }

        public Vector2 GetMainImagePos()
        {
            return mainImage.GetComponent<RectTransform>().position;
        }

        /// <summary>
        /// ProgressBar snaps the value to its fixed stump widths, so the fill moves in steps.
        /// </summary>
        private void SetProgress(float progress)
        {
            progressSlider.SetProgress(progress);
        }

        /// <summary>
        /// Plays the completion feedback once per path: the playedCompletedAnimation flag is set
        /// and saved before the animation, so later calls and later OnEnable runs use the static
        /// completed state instead.
        /// </summary>
        public override void CheckTriggerConfetti()
        {
            base.CheckTriggerConfetti();

            if (_pathProgress.Completed && !_pathProgress.playedCompletedAnimation)
            {
                _pathProgress.playedCompletedAnimation = true;
                DbixApplication.Instance.BiProgressTracker.SaveSkuProgress();

                animator.SetTrigger(justCompletedTriggerID);

                var checkmarkToggleValue = PlayerPrefsSerializer.Load<CheckmarkSetting>(checkmarkSetting.featurePath);

                //Show Shake animation if player has never seen the feature or hasn't activated it
                if ((checkmarkToggleValue != null && !checkmarkToggleValue.IsFeatureOn()) ||
                    checkmarkToggleValue == null)
                {
                    animator.SetTrigger(checkmarkShakeID);
                }


                // Delays the completion sound by _waitBeforeCompletionSound seconds; the coroutine
                // runs on this component, so disabling or destroying the tile before then stops
                // it.
                StartCoroutine(Utils.WaitAndActionCo(_waitBeforeCompletionSound, () =>
                    {
                        DbixApplication.Instance.AudioManager.PlayOnModelCompleteSound(true);
                    })
                );

            }
        }
        #endregion

        #region Reset animations
        /// <summary>
        /// Handler for a checkmark dropped on the trashcan: an animated, tracked reset, after which
        /// ResetProgressEvent listeners are told.
        /// </summary>
        public void ResetProgress()
        {
            ResetProgress(false, true);

            if (ResetProgressEvent != null)
            {
                ResetProgressEvent();
            }
        }

        /// <summary>
        /// With noAnimation true, only the data is cleared and the checkmark button is left as it
        /// is. Otherwise, the reset animation plays and the checkmark becomes tappable again. Both
        /// the submodel-wide progress for the current submodel and this path's progress are
        /// cleared, then the whole SKU progress is saved.
        /// </summary>
        public void ResetProgress(bool noAnimation, bool track = false)
        {
            if (!noAnimation)
            {
                animator.SetTrigger(resetProgressID);
                EnableCheckmarkButton(true);
            }

            DbixApplication.Instance.BiProgressTracker.GetSubmodelProgress(DbixApplication.Instance.Submodel).ResetProgress();
            _pathProgress.ResetProgress();

            if (track)
            {
                Tracking.Instance.TrackStateResetModelPathProgression(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name, _path.PathName);
            }

            DbixApplication.Instance.BiProgressTracker.SaveSkuProgress();
        }
        #endregion

        #region Show Trashcan
        /// <summary>
        /// Enters trashcan mode only once until ShowTrashcanCleanup clears showingTrashcan, so the
        /// subscriptions here are not added twice.
        /// </summary>
        private void ShowTrashcan()
        {
            if (!showingTrashcan)
            {
                checkMarkController.DragMode(true);
                InputManager.Instance.AnyTouchEnterRecognized += ClickDetected;
                checkMarkController.CheckMarkClickDownEvent += CheckMarkDragStarted;
                checkMarkController.CheckMarkClickUpEvent += CheckMarkDragStopped;
                animator.SetTrigger(showTrashcanID);
                animator.SetTrigger(checkmarkIdleID);
                showingTrashcan = true;
                // Disabling the button stops further taps from calling ShowTrashcan while the
                // trashcan is open.
                EnableCheckmarkButton(false);

                // Persisting the feature as on means the checkmark shake hint in OnEnable and
                // CheckTriggerConfetti no longer fires.
                checkmarkSetting.SetFeatureOn(true);

                PlayerPrefsSerializer.Save<CheckmarkSetting>(checkmarkSetting.featurePath, checkmarkSetting);
            }
        }

        public void AllowDrag()
        {
            checkMarkController.ToggleDrag(true);
        }

        public void DoNotAllowDrag()
        {
            checkMarkController.ToggleDrag(false);
        }

        /// <summary>
        /// Marks a drag in progress so ClickDetected does not close the trashcan mid-drag, and lets
        /// the trashcan accept a drop.
        /// </summary>
        public void CheckMarkDragStarted(CheckMarkDragController checkMarkController, UnityEngine.EventSystems.PointerEventData eventData)
        {
            checkMarkDragStarted = true;
            trashcan.CanDrop(true);
        }

        public void CheckMarkDragStopped(CheckMarkDragController checkMarkController)
        {
            checkMarkDragStarted = false;
        }

        /// <summary>
        /// Closes the trashcan on a touch in the main zone, unless the checkmark is being dragged.
        /// It unsubscribes only from touches, and showingTrashcan stays true until
        /// ShowTrashcanCleanup runs.
        /// </summary>
        private void ClickDetected(InputManager.Zone zone, Vector2 position)
        {
            if (!zone.HasFlag(InputManager.Zone.MAIN))
            {
                return;
            }

            if (showingTrashcan && checkMarkDragStarted)
            {
                return;
            }

            // Re-enabling the button here lets the next tap reopen the trashcan.
            animator.SetTrigger(closeTrashCanID);
            EnableCheckmarkButton(true);
            InputManager.Instance.AnyTouchEnterRecognized -= ClickDetected;
        }

        public delegate void CloseProgressAnimationEndHandler();
        public event CloseProgressAnimationEndHandler CloseProgressAnimationEndEvent;

        public delegate void ResetProgressHandler();
        public event ResetProgressHandler ResetProgressEvent;

        /// <summary>
        /// Raises CloseProgressAnimationEndEvent to whoever listens; nothing in this class calls
        /// it.
        /// </summary>
        public void CloseProgressAnimationEnd()
        {
            if (CloseProgressAnimationEndEvent != null)
            {
                CloseProgressAnimationEndEvent();
            }
        }

        /// <summary>
        /// Leaves trashcan mode: it clears both flags and removes the touch and drag subscriptions
        /// added in ShowTrashcan, so a later ShowTrashcan can run again.
        /// </summary>
        public void ShowTrashcanCleanup()
        {
            showingTrashcan = false;
            checkMarkDragStarted = false;

            InputManager.Instance.AnyTouchEnterRecognized -= ClickDetected;
            checkMarkController.CheckMarkClickDownEvent -= CheckMarkDragStarted;
            checkMarkController.CheckMarkClickUpEvent -= CheckMarkDragStopped;
        }

        /// <summary>
        /// InputManager outlives the tile, so a handler still subscribed while the trashcan is open
        /// is removed here.
        /// </summary>
        private void OnDestroy()
        {
            if (showingTrashcan)
            {
                InputManager.Instance.AnyTouchEnterRecognized -= ClickDetected;
            }
            ResetProgressEvent = null;
        }
        #endregion
    }
}
