/*
 * Drives the step-by-step building-instruction screen by linking UI controls to the shared
 * BiPlayer and the EopManager. Setup must run first: it stores both, subscribes Init to
 * BiPlayer.OnBiLoaded and hides the panel. Init then binds buttons, toggles, slider and step
 * events for each loaded instruction. For every step, OnPreprocessStep syncs the slider and
 * decides whether the step is new, and CheckShowBag either plays a bag-opening sequence or goes
 * straight to _bagFinishedAction, which may show the full-screen EOP. OnFinalizedStep then updates
 * buttons and icons and handles path completion. Slider scrubbing is only a preview gated by
 * allowSliderInteraction, and OnExitBiPlayer undoes the per-load subscriptions and returns to the
 * path list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.DBIX.Model;
using LEGO.DBIX.UI.EOP;
using LEGO.DBILib;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{
    public class StepPanelUI : MonoBehaviour
    {
        /// <summary>
        /// Shared asset through which other objects reach this panel; Awake stores this instance in
        /// it and OnDestroy clears it.
        /// </summary>
        [SerializeField] private StepPanelUILink stepPanelUILink;
        [SerializeField] private Button openBagBackButton;
        [SerializeField] private Button prevStepButton;
        [SerializeField] private Button nextStepButton;
        [SerializeField] private Button moreButton;
        [SerializeField] private IconsPanel iconsPanel;
        [SerializeField] private Button pathCompleteButton;
        [SerializeField] private GameObjectLink pathCompleteConfetti;
        [SerializeField] private ToggleButton ghostViewButton;
        [SerializeField] private ToggleButton soundButton;
        /// <summary>
        /// Its on/off state decides whether ShowFullScreenEOP opens the full-screen EOP on new
        /// steps, and it is copied to the EopManager auto-fullscreen flag.
        /// </summary>
        [SerializeField] public ToggleButton alwaysShowEOPButton;
        [SerializeField] private GameObjectLink alwaysOnEOPAnimator;
        [SerializeField] private Slider stepsSlider;
        [SerializeField] private Button exitBiButton;
        [SerializeField] private OpenBag openBag;
        [SerializeField] private GameObject leftBottomPanelImage;
        [SerializeField] private GameObject[] moreButtonsGO;
        [SerializeField] private RectTransform sliderPanel;
        [SerializeField] private MoreButtons moreButtonsPanel;
        [SerializeField] private Image moreButtonsHighlightImage;
        /// <summary>
        /// Awake appends the next button's Image here, so franchise recoloring covers it as well.
        /// </summary>
        [SerializeField] private List<Image> changeFranchisePrimaryColorImages;
        [SerializeField] private GameObjectLink nextButton;
        [SerializeField] private List<Image> changeFranchiseSecondaryColorImages;
        /// <summary>
        /// Awake appends the next button's PressButton here for the same reason.
        /// </summary>
        [SerializeField] private List<PressButton> changeFranchiseSecondaryColorButtons;
        [SerializeField] private StepCameraSO stepCamera;
        [SerializeField] private GameObject infoPanel;
        [SerializeField] private CanvasScaler canvasScaler;
        [SerializeField] private GameObject[] shadowObjects;
        [SerializeField] private GameObjectLink confettiPainter;
        [SerializeField] private RectTransform bottomPanel;
        [SerializeField] private RectTransform topRightPanel;
        [SerializeField] private Image rotateIcon;
        [SerializeField] private Image shooterIcon;
        [SerializeField] private Image stickerIcon;
        [SerializeField] private GameObjectLink onboarding;

        private BiPlayer _biPlayer;
        private DbixUI _dbixUI;
        private EopManager _eopManager;

        private ParticleSystem _confettiParticleSystem;

        /// <summary>
        /// Fetched from stepsSlider the first time Init runs and reused after that.
        /// </summary>
        private ClickSlider stepsClickSlider;
        private readonly int FlashAnimationID = Animator.StringToHash("Flash");
        /// <summary>
        /// Makes the path-completion tracking in ProcessPathComplete run at most once per loaded
        /// instruction; Init sets it back to true.
        /// </summary>
        private bool firstCompleted = true;

        /// <summary>
        /// Index of the last step reached while recordHighestStep was set. A PrevStep also writes
        /// it, so it can go down, and ClickOffSlider returns the player here after a scrub.
        /// </summary>
        private int highestStep;
        /// <summary>
        /// Set by NextStep, PrevStep and Init and consumed by the next OnPreprocessStep, so steps
        /// reached by scrubbing never update highestStep.
        /// </summary>
        private bool recordHighestStep;
        /// <summary>
        /// True when the recorded step index is greater than the previous one; ShowFullScreenEOP
        /// clears it once the EOP is shown.
        /// </summary>
        private bool shouldShowEOPThisStep;
        /// <summary>
        /// Runs once the bag check for a step is done, either at once or after the bag animation;
        /// Setup sets it to ShowFullScreenEOP.
        /// </summary>
        private Action _bagFinishedAction;
        private Action _fullScreenEopFinishedAction;
        /// <summary>
        /// True only between a press on the slider while it already shows the current step and the
        /// release; NextStep and PrevStep are ignored during that time.
        /// </summary>
        private bool allowSliderInteraction;
        /// <summary>
        /// Cached by OnFinalizedStep so that ShowButtons(true) can restore the sticker icon after
        /// the UI was hidden.
        /// </summary>
        private bool currentStepHasSticker;


        public bool QuickStep { get; set; }

        public RectTransform BottomPanel => bottomPanel;
        public RectTransform TopRightPanel => topRightPanel;
        public Image RotateIcon => rotateIcon;
        public Image ShooterIcon => shooterIcon;
        public Image StickerIcon => stickerIcon;

        public EopManager EopManager => _eopManager;

        public bool ShowingBag { get; private set; }

        /// <summary>
        /// Must be called before the panel is used. The panel is deactivated here and the real
        /// per-instruction setup happens in Init when the BiPlayer reports a load.
        /// </summary>
        public void Setup(EopManager eopManager)
        {
            _eopManager = eopManager;
            _eopManager.EOPSmallEvent += EOPSmallEnd;

            _biPlayer = DbixApplication.Instance.BiPlayer;
            _dbixUI = DbixApplication.Instance.DbixUI;


            _bagFinishedAction = ShowFullScreenEOP;

            // Removing before adding keeps exactly one OnExitBiPlayer subscription if Setup runs
            // again; leaving to the parent app drops it.
            DbixApplication.Instance.OnExitBiPlayer -= OnExitBiPlayer;
            DbixApplication.Instance.OnExitBiPlayer += OnExitBiPlayer;

            DbixApplication.Instance.OnExitToParentApp += () =>
            {
                DbixApplication.Instance.OnExitBiPlayer -= OnExitBiPlayer;
            };

            _biPlayer.OnBiLoaded += Init;

            // The search includes inactive children because the confetti object stays inactive
            // until the completion animation; its timings set the wait length in
            // PlayPathCompleteAnimation.
            _confettiParticleSystem = pathCompleteConfetti.gameObject.GetComponentInChildren<ParticleSystem>(true);
            gameObject.SetActive(false);
        }
        private void Awake()
        {
            // Registers the path-complete button's link and this panel's link so other objects can
            // reach them.
            pathCompleteButton.GetComponent<GameObjectLinkSetter>().SetLink();
            stepPanelUILink.stepPanelUI = this;

            // Closing the information panel turns off its canvas scaler and gives input and camera
            // gestures back.
            infoPanel.GetComponent<InformationPanel>().OnExitEvent += () =>
            {
                ToggleInfoPanel(false);
            };
            changeFranchisePrimaryColorImages.Add(nextButton.gameObject.GetComponent<Image>());
            changeFranchiseSecondaryColorButtons.Add(nextButton.gameObject.GetComponent<PressButton>());
        }

        private void OnDestroy()
        {
            stepPanelUILink.stepPanelUI = null;
        }

        /// <summary>
        /// Handler for EopManager.EOPSmallEvent. It reports the end of the full-screen EOP to the
        /// BiPlayer and lets onboarding check whether it is complete.
        /// </summary>
        private void EOPSmallEnd()
        {
            _biPlayer.FullScreenEopEnded();
            onboarding.gameObject.GetComponent<Onboarding>().CheckOnboardingCompleted();
        }

        /// <summary>
        /// Opens the more-buttons panel only once. This happens when no MoreButtonSetting is saved
        /// or it is off, and the setting is then saved as on, so later calls do nothing. Nothing
        /// happens while configured onboarding is active.
        /// </summary>
        public void CheckShowMoreButtons()
        {
            if (!DbixApplication.Instance.DbixAppConfig.HasOnboarding || !onboarding.gameObject.activeInHierarchy)
            {
                MoreButtonSetting moreButtonSetting = new MoreButtonSetting();
                UserSettings userSettings = LEGO.Base.PlayerPrefsSerializer.Load<MoreButtonSetting>(moreButtonSetting.featurePath);
                // Equivalent to userSettings being null or its feature being off.
                if ((userSettings != null && !userSettings.IsFeatureOn()) || userSettings == null)
                {
                    ToggleMoreButtonsPanel(true);
                    moreButtonSetting.SetFeatureOn(true);
                    PlayerPrefsSerializer.Save(moreButtonSetting.featurePath, moreButtonSetting);
                }
            }
        }

        /// <summary>
        /// The back-button action stays registered only while the panel is enabled; OnDisable
        /// removes it.
        /// </summary>
        private void OnEnable()
        {
            if (DbixApplication.Instance.DbixUI != null)
            {
                DbixApplication.Instance.DbixUI.BackButtonHandler.AddBackButtonAction(BackButtonPressed);
            }

            exitBiButton.gameObject.SetActive(true);
            openBagBackButton.gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            if (DbixApplication.Instance.DbixUI != null)
            {
                DbixApplication.Instance.DbixUI.BackButtonHandler.RemoveBackButtonAction(BackButtonPressed);
            }
        }

        /// <summary>
        /// Applies a franchise theme to the camera background, every listed image and button, the
        /// EOP and the confetti colors.
        /// </summary>
        public void SetFranchiseColors(DbixUI.Franchise franchise)
        {
            stepCamera.stepCamera.GetComponent<CameraBackground>().SetTexture(franchise.backgroundTextureName);
            for (int i = 0; i < changeFranchisePrimaryColorImages.Count; i++)
            {
                changeFranchisePrimaryColorImages[i].color = franchise.primaryColor;
            }
            for (int i = 0; i < changeFranchiseSecondaryColorImages.Count; i++)
            {
                changeFranchiseSecondaryColorImages[i].color = franchise.secondaryColor;
            }
            for (int i = 0; i < changeFranchiseSecondaryColorButtons.Count; i++)
            {
                changeFranchiseSecondaryColorButtons[i].SetColor(franchise.secondaryColor);
            }

            _eopManager.SetFranchiseColor(franchise);
            confettiPainter.gameObject.GetComponent<ConfettiPainter>().SetFranchiseColours(franchise.primaryColor, franchise.secondaryColor);
        }

        /// <summary>
        /// Hides or shows the model and the panel controls together.
        /// </summary>
        public void Show(bool show)
        {
            _biPlayer.ToggleVisibility(show);
            ShowUI(show);
        }

        public void ShowExitButton(bool show = true)
        {
            exitBiButton.gameObject.SetActive(show);
        }

        public void ShowUI(bool show)
        {
            ShowButtons(show);
            for (int i = 0; i < shadowObjects.Length; i++)
            {
                shadowObjects[i].SetActive(show);
            }
        }

        /// <summary>
        /// Runs on every BiPlayer.OnBiLoaded. Where a handler is removed and then added, each load
        /// keeps one subscription. The slider click and drag events and OpenBagFinishedEvent are
        /// added without removal and are only removed in OnExitBiPlayer, so an exit must come
        /// between two runs.
        /// </summary>
        private void Init()
        {
            // Clears any input lock left over, for example from the completion animation.
            InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);
            _eopManager.Initialize(this);
            iconsPanel.Init();

            _biPlayer.OnPreStep -= OnPreStep;
            _biPlayer.OnPreprocessStep -= OnPreprocessStep;
            _biPlayer.OnFinalizedStep -= OnFinalizedStep;
            _biPlayer.OnPreStep += OnPreStep;
            _biPlayer.OnPreprocessStep += OnPreprocessStep;
            _biPlayer.OnFinalizedStep += OnFinalizedStep;

            prevStepButton.onClick.RemoveListener(PrevStep);
            prevStepButton.onClick.AddListener(PrevStep);

            nextStepButton.onClick.RemoveListener(NextStep);
            nextStepButton.onClick.AddListener(NextStep);

            exitBiButton.onClick.RemoveAllListeners();
            exitBiButton.onClick.AddListener(BackButtonPressed);

            openBagBackButton.onClick.RemoveAllListeners();
            openBagBackButton.onClick.AddListener(OpenBagBackButtonPressed);

            pathCompleteButton.onClick.RemoveAllListeners();
            pathCompleteButton.onClick.AddListener(PathCompleteButton);
            pathCompleteButton.gameObject.SetActive(false);

            ghostViewButton.onClick.RemoveListener(ToggleGhostMode);
            ghostViewButton.onClick.AddListener(ToggleGhostMode);
            ghostViewButton.SetUserSetting(new GhostSetting());

            soundButton.onClick.RemoveListener(ToggleSound);
            soundButton.onClick.AddListener(ToggleSound);
            soundButton.SetUserSetting(new SoundSetting());

            alwaysShowEOPButton.onClick.RemoveListener(ToggleAlwaysShowEOPMode);
            alwaysShowEOPButton.onClick.AddListener(ToggleAlwaysShowEOPMode);
            alwaysShowEOPButton.SetUserSetting(new EOPSetting());
            // Syncs the EopManager with the restored setting before any step is shown.
            _eopManager.SetAutoFullScreenFlag(alwaysShowEOPButton.IsOn());

            moreButton.onClick.RemoveAllListeners();
            moreButton.onClick.AddListener(() => { ToggleMoreButtonsPanel(); });
            moreButton.GetComponent<HoldButton>().HoldEvent += () => { ToggleInfoPanel(true); };

            stepsSlider.onValueChanged.RemoveAllListeners();
            if (_biPlayer != null)
            {
                // The slider covers step indices 0 to TotalSteps-1; for example, 20 steps give the
                // range 0 to 19.
                stepsSlider.maxValue = _biPlayer.TotalSteps - 1;
            }
            // Setting the value in code also fires this event, and it is ignored unless a scrub is
            // in progress.
            stepsSlider.onValueChanged.AddListener((float value) =>
           {
               if (allowSliderInteraction) MoveSlider(value);
           });

            if (stepsClickSlider == null)
            {
                stepsClickSlider = stepsSlider.GetComponent<ClickSlider>();
            }
            stepsClickSlider.DragEvent += DragSlider;
            stepsClickSlider.ClickOnEvent += ClickOnSlider;
            stepsClickSlider.ClickOffEvent += ClickOffSlider;

            openBag.OpenBagFinishedEvent += OnOpenBagFinished;

            // A value of -1 makes the first preprocessed step (index 0 > -1) count as new, so it
            // can open the full-screen EOP.
            highestStep = -1;
            recordHighestStep = true;
            firstCompleted = true;

            allowSliderInteraction = false;
            _biPlayer.ToggleOutline(true);
            _biPlayer.GhostingManager.ToggleGhostMode(ghostViewButton.IsOn());
        }

        /// <summary>
        /// Ignored while scrubbing. The flag tells the next OnPreprocessStep to record the step it
        /// reaches.
        /// </summary>
        private void NextStep()
        {
            if (allowSliderInteraction) return;
            DbixApplication.Instance.AudioManager.PlayNextOrBackStepSound(true, false);
            recordHighestStep = true;
            _biPlayer.NextStep();
            ToggleMoreButtonsPanel(false);
        }

        private void PrevStep()
        {
            if (allowSliderInteraction) return;
            DbixApplication.Instance.AudioManager.PlayNextOrBackStepSound(false, false);
            recordHighestStep = true;
            _biPlayer.PrevStep();
            ToggleMoreButtonsPanel(false);
        }

        /// <summary>
        /// Leaves the instruction only when onboarding is not configured or not currently active.
        /// </summary>
        private void PathCompleteButton()
        {
            if (!DbixApplication.Instance.DbixAppConfig.HasOnboarding || !onboarding.gameObject.activeInHierarchy)
            {
                BackButtonPressed();
            }
        }

        /// <summary>
        /// Resets the bag camera, records the exit with the current step, exits the player and
        /// hides the confetti.
        /// </summary>
        private void BackButtonPressed()
        {
            DbixApplication.Instance.AudioManager.PlayGenericClickSound(true);
            openBag.ResetCameraSettings();
            Tracking.Instance.TrackCustomExitStep(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name, _biPlayer.CurrentPathName, _biPlayer.CurrentStep, _biPlayer.TotalSteps);
            DbixApplication.Instance.ExitBiPlayer();
            pathCompleteConfetti.gameObject.SetActive(false);
        }

        /// <summary>
        /// Leaving from the bag screen clears ShowingBag and hides its back button; no click sound
        /// or exit tracking happens here.
        /// </summary>
        private void OpenBagBackButtonPressed()
        {
            ShowingBag = false;
            openBagBackButton.gameObject.SetActive(false);
            openBag.ResetCameraSettings();
            DbixApplication.Instance.ExitBiPlayer();
        }

        /// <summary>
        /// Undoes the subscriptions that Init added without removal, hides the bag UI, unloads the
        /// instruction and returns to the path list.
        /// </summary>
        private void OnExitBiPlayer()
        {
            ShowButtons(true);
            _biPlayer.UnloadBI();
            stepsClickSlider.ClickOnEvent -= ClickOnSlider;
            stepsClickSlider.ClickOffEvent -= ClickOffSlider;
            stepsClickSlider.DragEvent -= DragSlider;
            openBag.OpenBagFinishedEvent -= OnOpenBagFinished;
            openBagBackButton.gameObject.SetActive(false);
            openBag.HideBag();
            if (DbixApplication.Instance.DbixAppConfig.HasOnboarding)
            {
                onboarding.gameObject.SetActive(false);
            }
            _dbixUI.ReturnToPaths();
        }

        private void MoveSlider(float value)
        {
            // The float value is truncated, and a step matching the current target is skipped. For
            // example, 7.0 with target 7 does nothing.
            if ((int)value != _biPlayer.TargetStep)
            {
                // Sliding may leave the last step, so the completion button is hidden until
                // ProcessPathComplete decides again.
                pathCompleteButton.gameObject.SetActive(false);
                _biPlayer.SlideToStep((int)value);
                DbixApplication.Instance.AudioManager.PlayNextOrBackStepSound(true, true);
            }
        }

        /// <summary>
        /// Scrubbing is allowed only if the slider already shows CurrentStep. For example, with
        /// value 5 and current step 8, the slider snaps back to 8 and stays locked.
        /// </summary>
        private void ClickOnSlider()
        {
            if (Mathf.Abs((int)stepsSlider.value - _biPlayer.CurrentStep) > 0)
            {
                stepsSlider.value = _biPlayer.CurrentStep;
                allowSliderInteraction = false;
            }
            else
            {
                allowSliderInteraction = true;
                ToggleMoreButtonsPanel(false);
            }
        }

        /// <summary>
        /// On release after a scrub, the player returns to highestStep, so scrubbing only previews
        /// steps. The EOP is shown again and the slider use is tracked.
        /// </summary>
        private void ClickOffSlider()
        {
            if (allowSliderInteraction)
            {
                DbixApplication.Instance.AudioManager.PlayGenericClickSound(true);
                _biPlayer.SlideToStep(highestStep);
                _eopManager.SetActive(true);
                allowSliderInteraction = false;
                Tracking.Instance.TrackCustomSliderWasUsed(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name, _biPlayer.CurrentPathName, _biPlayer.CurrentStep);
            }
        }

        /// <summary>
        /// Without permission the slider is pinned to the current step; during a permitted drag the
        /// EOP is hidden.
        /// </summary>
        private void DragSlider()
        {
            if (!allowSliderInteraction)
            {
                stepsSlider.value = _biPlayer.CurrentStep;
                return;
            }

            _eopManager.SetActive(false);
        }

        /// <summary>
        /// When showing, the rotation, sticker and shooter icons are restored from the current
        /// step. On the last step of a path not completed before, the completion button appears
        /// with a click sound. The more-buttons panel is closed in every case.
        /// </summary>
        public void ShowButtons(bool show = true)
        {
            prevStepButton.gameObject.SetActive(show);
            nextStepButton.gameObject.SetActive(show);
            ghostViewButton.gameObject.SetActive(show);
            alwaysShowEOPButton.gameObject.SetActive(show);
            stepsSlider.gameObject.SetActive(show);
            sliderPanel.gameObject.SetActive(show);
            leftBottomPanelImage.gameObject.SetActive(show);

            exitBiButton.gameObject.SetActive(show);

            if (show)
            {
                DbixApplication.Instance.DbixUI.SetRotationIcon(_biPlayer.IsModelUpsideDown);
                _dbixUI.ShowStickerIcon(currentStepHasSticker);
                _dbixUI.ShowShooterIcon(_biPlayer.CurrentBiStep.DontShootInEye);
                if (_biPlayer.IsLastStep && !_biPlayer.WasPathCompletedBefore)
                {
                    pathCompleteButton.gameObject.SetActive(true);
                    DbixApplication.Instance.AudioManager.PlayCheckmarkClick();
                }
            }
            else
            {
                pathCompleteButton.gameObject.SetActive(false);
                DbixApplication.Instance.DbixUI.SetRotationIcon(false);
                _dbixUI.ShowStickerIcon(false);
                _dbixUI.ShowShooterIcon(false);
            }

            ToggleMoreButtonsPanel(false);

            for (int i = 0; i < moreButtonsGO.Length; i++)
            {
                moreButtonsGO[i].gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// With true, the highlight image is flipped and the panel is sent ToggleOnOff(true); with
        /// false, the highlight is forced on and the panel is sent ToggleOnOff(false).
        /// </summary>
        public void ToggleMoreButtonsPanel(bool toggle = true)
        {
            if (toggle)
            {
                moreButtonsHighlightImage.gameObject.SetActive(!moreButtonsHighlightImage.gameObject.activeInHierarchy);
                moreButtonsPanel.ToggleOnOff(true);
            }
            else
            {
                moreButtonsHighlightImage.gameObject.SetActive(true);
                moreButtonsPanel.ToggleOnOff(false);
            }
        }

        // Called at the very start of a step, before GO placement and prestep stuff
        private void OnPreStep()
        {
        }

        	/// <summary>
        	/// On the last step, the first time in this load for a path not completed before, path
        	/// completion is tracked and the path's playedCompletedAnimation is reset. Model
        	/// completion is also tracked if the submodel is complete and its animation has not
        	/// played. During a scrub only the button appears; otherwise the animation runs,
        	/// including when the last step is reached again later.
        	/// </summary>
        	private void ProcessPathComplete()
	{
		if (_biPlayer.IsLastStep)
		{
			if (firstCompleted && !_biPlayer.WasPathCompletedBefore)
			{
				Tracking.Instance.TrackStateBuildCompletePath(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name, _biPlayer.CurrentPathName, _biPlayer.TotalSteps);
				SubmodelProgress submodelProgress = DbixApplication.Instance.BiProgressTracker.GetSubmodelProgress(DbixApplication.Instance.Submodel);
				_biPlayer.CurrentBiPathProgress.playedCompletedAnimation = false;
				if (submodelProgress.IsSubmodelCompleted() && !submodelProgress.playedCompletedAnimation)
				{
					Tracking.Instance.TrackStateBuildCompleteModel(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name);
				}
				firstCompleted = false;
			}
			if (allowSliderInteraction)
			{
				pathCompleteButton.gameObject.SetActive(true);
			}
			else
			{
				StartCoroutine(PlayPathCompleteAnimation());
			}
		}
		else
		{
			pathCompleteButton.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// All input zones stay locked for the whole sequence. For example, a 0.5 s start delay, 2 s
	/// duration and 1.5 s lifetime give a 4 s confetti wait after the 1 s pause, then the checkmark
	/// and button, and a 0.4 s pause before the unlock.
	/// </summary>
	private IEnumerator PlayPathCompleteAnimation()
	{
		InputManager.Instance.SetLockedZones(InputManager.Zone.ALL);
		DbixApplication.Instance.AudioManager.PlayOnModelCompleteSound(isShort: false);
		yield return LEGO.Base.Utils.WaitCO(1f);
		pathCompleteConfetti.gameObject.SetActive(true);
		float duration = _confettiParticleSystem.main.startDelay.constant + _confettiParticleSystem.main.duration + _confettiParticleSystem.main.startLifetime.constant;
		yield return LEGO.Base.Utils.WaitCO(duration);
		pathCompleteConfetti.gameObject.SetActive(false);
		DbixApplication.Instance.AudioManager.PlayCheckmark();
		pathCompleteButton.gameObject.SetActive(true);
		yield return LEGO.Base.Utils.WaitCO(0.4f);
		InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);
	}

        // Called before the GO of the target step are placed
        private void OnPreprocessStep(int stepIndex)
        {
            // Keeps the slider on the target step. During a scrub this value already matches, so
            // MoveSlider does nothing.
            stepsSlider.value = _biPlayer.TargetStep;

            _dbixUI.ShowShooterIcon(false);
            _dbixUI.ShowStickerIcon(false);
            ShowingBag = false;
            shouldShowEOPThisStep = false;

            // With highestStep 4, NextStep to 5 gives true and 5; PrevStep to 4 gives false and 4;
            // NextStep to 5 gives true again.
            if (recordHighestStep)
            {
                shouldShowEOPThisStep = stepIndex > highestStep;
                highestStep = stepIndex;
                recordHighestStep = false;
            }

            CheckShowBag(stepIndex);
        }

        // Called after the GO of the instructions are placed, but not necessarily the GO of the step
        private void OnFinalizedStep()
        {
            // Previous is disabled on the first step and next on the last.
            prevStepButton.interactable = !_biPlayer.IsFirstStep;
            nextStepButton.interactable = !_biPlayer.IsLastStep;
            currentStepHasSticker = _biPlayer.StepHasSticker(_biPlayer.CurrentStep);
            _dbixUI.ShowStickerIcon(currentStepHasSticker);
            _dbixUI.ShowShooterIcon(_biPlayer.IsDontShootInEye(_biPlayer.CurrentStep));

            ProcessPathComplete();
        }

        /// <summary>
        /// While scrubbing, bags are skipped and the finished action runs at once. On minibuild or
        /// no-EOP steps, every bag among the step's bricks is marked opened without being shown.
        /// Otherwise only the first brick's bag counts: if it is unopened, ShowBag runs and the
        /// finished action waits for OnOpenBagFinished.
        /// </summary>
        private void CheckShowBag(int stepIndex)
        {
            if (allowSliderInteraction)
            {
                _bagFinishedAction?.Invoke();
                return;
            }
            var brickList = _biPlayer.GetBricksInStep(stepIndex);

            if (_biPlayer.IsMinibuildEopStep(stepIndex) || _biPlayer.IsDontShowEopStep(stepIndex))
            {
                foreach (StepBrick brick in brickList)
                {
                    if (brick.Bag != null)
                    {
                        if (!DbixApplication.Instance.BiProgressTracker.IsBagOpened((int)brick.Bag.Number))
                        {
                            DbixApplication.Instance.BiProgressTracker.BagOpened((int)brick.Bag.Number);
                        }
                    }
                }
                _bagFinishedAction?.Invoke();
                return;
            }

            // A step with no bricks has no bag and goes straight to the finished action.
            Bag bag = brickList.Count > 0 ? brickList.First().Bag : null;
            if (bag != null)
            {
                int bagNumber = (int)bag.Number;
                if (!DbixApplication.Instance.BiProgressTracker.IsBagOpened(bagNumber))
                {
                    ShowBag(bagNumber);
                    return;
                }
            }
            _bagFinishedAction?.Invoke();
        }

        /// <summary>
        /// Camera gestures, the EOP and the panel are turned off while the bag plays;
        /// OnOpenBagFinished turns them back on in reverse.
        /// </summary>
        private void ShowBag(int bagNumber)
        {
            ShowingBag = true;
            stepCamera.stepCamera.GetComponent<StepCamera>().RegisterGestures(false);
            _eopManager.SetActive(false);
            Show(false);
            openBagBackButton.gameObject.SetActive(true);
            openBag.ShowBag(bagNumber);
        }

        private void OnOpenBagFinished()
        {
            ShowingBag = false;
            openBagBackButton.gameObject.SetActive(false);
            Show(true);
            stepCamera.stepCamera.GetComponent<StepCamera>().RegisterGestures(true);
            _eopManager.SetActive(true);
            _bagFinishedAction?.Invoke();
        }

        private void ShowFullScreenEOP()
        {
            // Because && binds tighter than ||, the EOP shows when auto-fullscreen is on for a new
            // step whose target step has bricks, or when configured onboarding has not reached its
            // last step.
            if ((alwaysShowEOPButton.IsOn() && shouldShowEOPThisStep && _biPlayer.GetBricksInStep(_biPlayer.TargetBiStep).Count > 0) ||
                DbixApplication.Instance.DbixAppConfig.HasOnboarding &&
                !onboarding.gameObject.GetComponent<Onboarding>().LastStepCompleted())
            {
                // Cleared so that another call on the same step does not open it again.
                shouldShowEOPThisStep = false;
                _eopManager.SetActive(true);
                _eopManager.ShowFullscreenEop(playSound: false);
            }
            else
            {
                _eopManager.LetEopUnchanged();
            }
        }

        private void ToggleGhostMode()
        {
            // Each toggle handler passes its new state to AudioManager.ToggleHiddenButtons,
            // applies the feature and tracks it with the current step.
            var ghostsOn = ghostViewButton.IsOn();
            DbixApplication.Instance.AudioManager.ToggleHiddenButtons(ghostsOn);
            _biPlayer.GhostingManager.ToggleGhostMode(ghostsOn);
            Tracking.Instance.TrackCustomGhostView(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name, _biPlayer.CurrentPathName, _biPlayer.CurrentStep, ghostViewButton.IsOn());
        }

        private void ToggleAlwaysShowEOPMode()
        {
            var autoFullScreenOn = alwaysShowEOPButton.IsOn();
            DbixApplication.Instance.AudioManager.ToggleHiddenButtons(autoFullScreenOn);
            _eopManager.SetAutoFullScreenFlag(autoFullScreenOn);
            Tracking.Instance.TrackCustomBigScreenEOP(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name, _biPlayer.CurrentPathName, _biPlayer.CurrentStep, autoFullScreenOn);
            // Flashes the EOP animator to confirm the mode change.
            alwaysOnEOPAnimator.gameObject.GetComponent<Animator>().SetTrigger(FlashAnimationID);
        }

        private void ToggleSound()
        {
            var isAudioActive = soundButton.IsOn();
            DbixApplication.Instance.AudioManager.ToggleHiddenButtons(isAudioActive);
            DbixApplication.Instance.AudioManager.ToggleAudio(isAudioActive);
            Tracking.Instance.TrackCustomSoundEffect(DbixApplication.Instance.SkuDraft.SkuId, DbixApplication.Instance.Submodel.Name, _biPlayer.CurrentPathName, _biPlayer.CurrentStep, isAudioActive);
        }

        /// <summary>
        /// The canvas scaler is enabled only while the info panel is open. Opening locks the EOP
        /// input zone and camera gestures; closing unlocks all zones and restores gestures.
        /// </summary>
        private void ToggleInfoPanel(bool enable)
        {
            canvasScaler.enabled = enable;
            if (enable)
            {
                InputManager.Instance.SetLockedZones(InputManager.Zone.EOP);
                infoPanel.SetActive(true);
                stepCamera.stepCamera.GetComponent<StepCamera>().RegisterGestures(false);
                Tracking.Instance.TrackStateInfoScreen();
            }
            else
            {
                RegisterGestures();
            }
        }

        private void RegisterGestures()
        {
            InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);
            stepCamera.stepCamera.GetComponent<StepCamera>().RegisterGestures(true);
        }
    }
}
