using System;
using LEGO.Base;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI.EOP
{
    /// <summary>
    /// Main script to handle onboarding functionality and statuses.
    /// </summary>
    public class Onboarding : MonoBehaviour
    {
        /// <summary>
        /// Stores progress of the onboarding. Since we only store a single int, we don't need a constructor tag.
        /// </summary>
        [System.Serializable]
        public class OnboardingProgress
        {
            /// <summary>
            /// Saved step index: 0 is the open-instructions step, 1 to 3 are rotate, tilt and zoom,
            /// and anything past MaxOnboardingStep means finished.
            /// </summary>
            public int currentStep;
            /// <summary>
            /// PlayerPrefs key the progress is saved under; changing it makes every user start the
            /// onboarding again.
            /// </summary>
            public static readonly string featurePath = "DBIX_Onboarding";
        }

        [SerializeField] private GameObject handStep0;
        [SerializeField] private GameObject handOtherSteps;
        [SerializeField] private StepPanelUILink stepPanelLink;
        [SerializeField] private EopManager eopManager;
        [SerializeField] private StepCamera stepCamera;
        [SerializeField] private GameObjectLink okButton;
        [SerializeField] private RectTransform step0TargetTransform;
        [SerializeField] private float step0TravelTime;
        [SerializeField] private AnimationCurve step0SpeedCurve;

        private Animator onboardingAnimatorEOP;
        [SerializeField] private Animator onboardingAnimatorSteps;
        private int currentStep;
        private bool leftMovement;
        private bool rightMovement;
        private float prevDelta;
        private float deltaSum;
        private float prevPosition;
        private float time;
        private bool userInteracted;
        private bool buttonOKPressed;
        private bool step0Wait;
        private RectTransform rt;
        private RectTransform handRT;
        private Vector3 step0StartPosition;
        private Vector3 handOffset;
        private Vector3 targetOffset;

        [SerializeField] private float minMovement = 3f;
        /// <summary>
        /// Trigger hashes are computed once, so the Animator parameter names must match these
        /// strings exactly.
        /// </summary>
        private int stepCompleted = Animator.StringToHash("StepCompleted");
        private int fadeout = Animator.StringToHash("Fadeout");
        private int step0Animation = Animator.StringToHash("Step0");
        private int step0ClickAnimation = Animator.StringToHash("Step0Click");
        private int step1Animation = Animator.StringToHash("Step1");
        private int step2Animation = Animator.StringToHash("Step2");
        private int step3Animation = Animator.StringToHash("Step3");

        private bool tapAllowed = true;
        private bool dragHAllowed = true;
        private bool dragVAllowed = true;
        private bool pinchAllowed = true;
        private bool panAllowed = true;

        private void Awake()
        {
            // Disable the Onboarding if not enabled in the app config
            if (!DbixApplication.Instance.DbixAppConfig.HasOnboarding)
            {
                gameObject.SetActive(false);
                return;
            }

            rt = GetComponent<RectTransform>();

            // Get the onboarding animator from the EOP step completion
            onboardingAnimatorEOP = GetComponent<Animator>();

            // Default for a first run; a saved value read below replaces it.
            currentStep = 0;

            buttonOKPressed = false;
            step0StartPosition = handStep0.transform.localPosition;
            step0Wait = false;

            // Load user's progress
            OnboardingProgress savedData = PlayerPrefsSerializer.Load<OnboardingProgress>(OnboardingProgress.featurePath);
            // Without saved data the onboarding starts again at step 0.
            if (savedData != null)
            {
                currentStep = savedData.currentStep;
            }

            // Only activate events if the first step hasn't been completed already
            if (currentStep == 0)
            {
                // Only step 0 waits for the fullscreen event; later steps are started through the
                // OK button or by CheckOnboardingCompleted directly.
                eopManager.EOPFullscreenEvent += CheckOnboardingCompleted;
            }

            // Apply offsets to the animation objects
            RectTransform hand0RT = handStep0.GetComponent<RectTransform>();
            // Offsets measured from half the rect sizes, so the hand's tip ends at the centre of
            // the target's edge instead of its pivot. Example: a 100x80 hand gives (50, -40, 0).
            handOffset = new Vector3(hand0RT.rect.size.x * 0.5f, -hand0RT.rect.size.y * 0.5f, 0.0f);
            targetOffset = new Vector3(0.0f, step0TargetTransform.rect.size.y * 0.5f, 0.0f);
        }

        private void OkButton()
        {
            // If we press the Ok button, we want the instructions hand to go away as well
            onboardingAnimatorSteps.ResetTrigger(fadeout);

            DbixApplication.Instance.AudioManager.PlayGenericClickSound(true);

            // The object is disabled before the next step is set up; CheckOnboardingCompleted
            // enables it again if steps remain, which runs OnEnable once more.
            gameObject.SetActive(false);
            userInteracted = false;
            buttonOKPressed = true;

            // Remove the listener since we are either going to check again at the end, or deactivate the GameObject if all steps are completed
            if (LastStepCompleted())
            {
                okButton.gameObject.SetActive(false);

                // Since we just finished the last step, we want to show the EOP AsBuilt buttons back
                stepPanelLink.stepPanelUI.ShowUI(true);
                stepPanelLink.stepPanelUI.CheckShowMoreButtons();
            }
            else
            {
                CheckOnboardingCompleted();
            }
        }

        /// <summary>
        /// Check if the final step has been completed.
        /// </summary>
        /// <returns>true if completed, false otherwise.</returns>
        public bool LastStepCompleted()
        {
            // Disabled onboarding counts as completed, so callers never have to check
            // HasOnboarding themselves.
            return !DbixApplication.Instance.DbixAppConfig.HasOnboarding || currentStep > DbixApplication.Instance.DbixAppConfig.MaxOnboardingStep;
        }

        /// <summary>
        /// Checks if the last step has been completed, deactivating this object completely or ready to move on to the next step.
        /// </summary>
        public void CheckOnboardingCompleted()
        {
            // Don't continue if the Onboarding settings are disabled
            if (!DbixApplication.Instance.DbixAppConfig.HasOnboarding) return;

            // Removed before it is added below, so repeated calls never leave OkButton registered
            // twice.
            okButton.gameObject.GetComponent<Button>().onClick.RemoveListener(OkButton);

            // Deactivate this object completely if this has been the last step
            if (LastStepCompleted())
            {
                gameObject.SetActive(false);
                return;
            }

            // Re-enable this object if it's been disabled and we're moving to the next step
            gameObject.SetActive(true);

            // Add the Onboarding class as a listener to the button to continue the onboarding
            okButton.gameObject.GetComponent<Button>().onClick.AddListener(OkButton);

            userInteracted = false;

            prevDelta = 0.0f;
            deltaSum = 0.0f;

            // Each step sets all five gesture flags, so only the gesture being taught gets through
            // while the object is active.
            switch (currentStep)
            {
                case 0:
                    // Set the animations
                    onboardingAnimatorEOP.SetTrigger(step0Animation);

                    time = 0.0f;

                    // Step 0 ends when the EOP next button is pressed, not through the OK button.
                    eopManager.NextButtonEvent += Step0Completed;

                    tapAllowed = false;
                    dragHAllowed = false;
                    dragVAllowed = false;
                    pinchAllowed = false;
                    panAllowed = false;

                    // We have to manually disable this, as this EOP Step transition is manually triggered by us
                    eopManager.EOPFullscreenEvent -= CheckOnboardingCompleted;

                    break;

                case 1:
                    // Canvases may have been faded out; the hand and the OK button have to stay
                    // visible.
                    RestoreCanvasesAlpha();
                    stepPanelLink.stepPanelUI.ShowUI(false);
                    stepPanelLink.stepPanelUI.ShowExitButton(true);

                    onboardingAnimatorSteps.SetTrigger(step1Animation);

                    // A one-second delay before listening, so camera moves made by the hand
                    // animation are not counted as the user's own. The string has to match the
                    // method name.
                    Invoke("SetupStep1Event", 1.0f);

                    tapAllowed = false;
                    dragHAllowed = true;
                    dragVAllowed = false;
                    pinchAllowed = false;
                    panAllowed = false;

                    break;

                case 2:
                    RestoreCanvasesAlpha();
                    stepPanelLink.stepPanelUI.ShowUI(false);
                    stepPanelLink.stepPanelUI.ShowExitButton(true);

                    onboardingAnimatorSteps.SetTrigger(step2Animation);

                    Invoke("SetupStep2Event", 1.0f);

                    tapAllowed = false;
                    dragHAllowed = false;
                    dragVAllowed = true;
                    pinchAllowed = false;
                    panAllowed = false;

                    break;

                case 3:
                    RestoreCanvasesAlpha();
                    stepPanelLink.stepPanelUI.ShowUI(false);
                    stepPanelLink.stepPanelUI.ShowExitButton(true);

                    onboardingAnimatorSteps.SetTrigger(step3Animation);

                    Invoke("SetupStep3Event", 1.0f);

                    tapAllowed = false;
                    dragHAllowed = false;
                    dragVAllowed = false;
                    pinchAllowed = true;
                    panAllowed = false;

                    break;
            }
        }

        private void RestoreCanvasesAlpha()
        {
            // We need to make sure that the canvases have their alpha to fully visible, for the Onboarding to function properly
            CanvasGroupSO[] canvasGroupUIs = InputManager.Instance.CanvasGroupUI;

            for (int i = 0; i < canvasGroupUIs.Length; i++)
            {
                // CanvasGroup entries left empty are skipped, not treated as errors.
                if (canvasGroupUIs[i].canvasGroup != null)
                {
                    canvasGroupUIs[i].canvasGroup.alpha = 1.0f;
                }
            }
        }

        /// <summary>
        /// Manually stablish to make sure the timing of the camera event listener to check if the first interaction for step 1 has been completed.
        /// </summary>
        private void SetupStep1Event()
        {
            // The step may have been left during the delay; listening while inactive would count
            // input for a hidden step.
            if (gameObject.activeInHierarchy)
            {
                stepCamera.CameraOrbitEvent += CheckStep1Completed;
            }
        }

        /// <summary>
        /// Manually stablish to make sure the timing of the camera event listener to check if the first interaction for step 2 has been completed.
        /// </summary>
        private void SetupStep2Event()
        {
            if (gameObject.activeInHierarchy)
            {
                stepCamera.CameraOrbitEvent += CheckStep2Completed;
            }
        }

        /// <summary>
        /// Manually stablish to make sure the timing of the camera event listener to check if the first interaction for step 3 has been completed.
        /// </summary>
        private void SetupStep3Event()
        {
            if (gameObject.activeInHierarchy)
            {
                stepCamera.CameraZoomEvent += CheckStep3Completed;
            }
        }

        private void Step0Completed()
        {
            // Remove this listener as this is no longer needed since the Button has to be clicked by the user.
            eopManager.NextButtonEvent -= Step0Completed;

            currentStep++;
            // Update's first frame for the next step uses prevPosition 0, which gives one large
            // jump.
            prevPosition = 0f;
            userInteracted = false;
            buttonOKPressed = true;
            gameObject.SetActive(false);
            // Camera is reset so the next step starts from a neutral view.
            stepCamera.ResetCamera(InputManager.Zone.MAIN, Vector2.zero);

            SaveProgress();
        }

        private void CheckStep1Completed(Vector3 delta)
        {
            // Any user input fades the demo hand out; Update plays the step again once touches
            // end.
            onboardingAnimatorSteps.SetTrigger(fadeout);

            userInteracted = true;

            // Only the horizontal part counts for rotating. The step is done after a drag past
            // minMovement both ways.
            CheckDelta(delta.x);

            if (leftMovement && rightMovement)
            {
                stepCamera.ResetCamera(InputManager.Zone.MAIN, Vector2.zero);
                // Gestures stay blocked until the OK button moves on to the next step.
                BlockGestures();

                onboardingAnimatorSteps.SetTrigger(stepCompleted);
                leftMovement = false;
                rightMovement = false;

                // Don't listen for the events anymore
                stepCamera.CameraOrbitEvent -= CheckStep1Completed;

                prevPosition = 0f;
                // Progress is saved straight away, so closing the app here still counts the step
                // as done.
                currentStep++;

                SaveProgress();

                DbixApplication.Instance.AudioManager.PlayCheckmarkClick();
                okButton.gameObject.SetActive(true);
                // This keeps Update from playing the step animation again while the OK button is
                // waiting.
                buttonOKPressed = false;
            }
        }

        private void CheckStep2Completed(Vector3 delta)
        {
            onboardingAnimatorSteps.SetTrigger(fadeout);

            userInteracted = true;

            // The vertical part is used for tilting, with the same both-ways rule as step 1.
            CheckDelta(delta.y);

            if (leftMovement && rightMovement)
            {
                stepCamera.ResetCamera(InputManager.Zone.MAIN, Vector2.zero);
                BlockGestures();

                onboardingAnimatorSteps.SetTrigger(stepCompleted);

                // Don't listen for the events anymore
                stepCamera.CameraOrbitEvent -= CheckStep2Completed;

                leftMovement = false;
                rightMovement = false;
                currentStep++;

                prevPosition = 0f;
                SaveProgress();

                DbixApplication.Instance.AudioManager.PlayCheckmarkClick();
                okButton.gameObject.SetActive(true);
                buttonOKPressed = false;
            }
        }

        private void CheckStep3Completed(float delta)
        {
            onboardingAnimatorSteps.SetTrigger(fadeout);

            userInteracted = true;

            // This delta variable is internally divided by DbixConstants.ZOOM_VALUE_DIVIDER, so we have to artificially multiply it
            CheckDelta(delta * 2.0f);

            if (leftMovement && rightMovement)
            {
                stepCamera.ResetCamera(InputManager.Zone.MAIN, Vector2.zero);
                BlockGestures();

                onboardingAnimatorSteps.SetTrigger(stepCompleted);

                // Don't listen for the events anymore
                stepCamera.CameraZoomEvent -= CheckStep3Completed;

                leftMovement = false;
                rightMovement = false;
                currentStep++;

                prevPosition = 0f;
                SaveProgress();

                DbixApplication.Instance.AudioManager.PlayCheckmarkClick();
                okButton.gameObject.SetActive(true);
                buttonOKPressed = false;
            }
        }

        private void SaveProgress()
        {
            OnboardingProgress progress = new OnboardingProgress();
            progress.currentStep = currentStep;
            PlayerPrefsSerializer.Save(OnboardingProgress.featurePath, progress);
        }

        /// <summary>
        /// Adds up movement while it keeps one direction and starts over when it turns. The flags
        /// stay set until the step ends, so both directions may come in separate drags. Example:
        /// with minMovement 3, deltas 2 and 2 reach 4 and set rightMovement.
        /// </summary>
        private void CheckDelta(float delta)
        {
            // We don't do anything if there hasn't been a change in the current delta
            if (Mathf.Abs(delta) < Mathf.Epsilon) return;

            // If the delta switches direction, it means we are now going towards the opposite side, so we reset the delta and its sum
            if (Mathf.Sign(delta) != Mathf.Sign(prevDelta))
            {
                // The current delta and its sum are the same. We don't wan't to add itself
                prevDelta = delta;
                deltaSum = delta;
            }
            else
            {
                deltaSum += delta;
            }

            // Check if we passed the threshold
            if (deltaSum < -minMovement)
            {
                leftMovement = true;
            }

            if (deltaSum > minMovement)
            {
                rightMovement = true;
            }
        }

        // We check these public functions also for not associated Onboarding, because we want to stop the restriction once the no-association animation completes
        /// <summary>
        /// Checks if the Tap gesture is allowed.
        /// </summary>
        /// <returns>true if allowed, false otherwise.</returns>
        public bool TapAllowed()
        {
            // The conditional binds after the ||, so the flag is used when onboarding is off or
            // the object is active, and true when the object is inactive with onboarding on. The
            // same holds for the other four checks.
            return !DbixApplication.Instance.DbixAppConfig.HasOnboarding || gameObject.activeInHierarchy ? tapAllowed : true;
        }

        /// <summary>
        /// Checks if the Horizontal Drag gesture is allowed.
        /// </summary>
        /// <returns>true if allowed, false otherwise.</returns>
        public bool DragHorizontallyAllowed()
        {
            return !DbixApplication.Instance.DbixAppConfig.HasOnboarding || gameObject.activeInHierarchy ? dragHAllowed : true;
        }

        /// <summary>
        /// Checks if the Vertical Drag gesture is allowed.
        /// </summary>
        /// <returns>true if allowed, false otherwise.</returns>
        public bool DragVerticallyAllowed()
        {
            return !DbixApplication.Instance.DbixAppConfig.HasOnboarding || gameObject.activeInHierarchy ? dragVAllowed : true;
        }

        /// <summary>
        /// Checks if the Pinch gesture is allowed.
        /// </summary>
        /// <returns>true if allowed, false otherwise.</returns>
        public bool PinchAllowed()
        {
            return !DbixApplication.Instance.DbixAppConfig.HasOnboarding || gameObject.activeInHierarchy ? pinchAllowed : true;
        }

        /// <summary>
        /// Checks if the Pan gesture is allowed.
        /// </summary>
        /// <returns>true if allowed, false otherwise.</returns>
        public bool PanAllowed()
        {
            return !DbixApplication.Instance.DbixAppConfig.HasOnboarding || gameObject.activeInHierarchy ? panAllowed : true;
        }

        private void BlockGestures()
        {
            tapAllowed = false;
            dragHAllowed = false;
            dragVAllowed = false;
            pinchAllowed = false;
            panAllowed = false;
        }

        private void Update()
        {
            float delta = 0.0f;
            // While the user is idle the hand's movement drives the camera, so the model follows
            // the demo.
            if (!userInteracted)
            {
                switch (currentStep)
                {
                    case 1:
                        // The hand's movement per frame is divided by DPI, so the camera turns the
                        // same on any screen density.
                        delta = (handOtherSteps.transform.position.x - prevPosition) / Utils.GetScreenDpi();
                        prevPosition = handOtherSteps.transform.position.x;
                        stepCamera.OrbitCamera(InputManager.Zone.MAIN, new Vector3(delta, 0f, 0f), false);
                        break;

                    case 2:
                        delta = (handOtherSteps.transform.position.y - prevPosition) / Utils.GetScreenDpi();
                        prevPosition = handOtherSteps.transform.position.y;
                        stepCamera.OrbitCamera(InputManager.Zone.MAIN, new Vector3(0f, delta, 0f), false);
                        break;

                    // This is not the same as the steps above, since this has the Pinch gesture instead of OrbitCamera
                    case 3:
                        delta = (handOtherSteps.transform.position.x - prevPosition) / Utils.GetScreenDpi();
                        prevPosition = handOtherSteps.transform.position.x;
                        // Zoom is centred on the screen.
                        stepCamera.ZoomCamera(InputManager.Zone.MAIN, delta, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), false);
                        break;
                }
            }
            else
            {
                // The demo plays again only after all fingers are lifted and no OK confirmation is
                // pending.
                if (Input.touchCount == 0 && userInteracted && buttonOKPressed)
                {
                    userInteracted = false;
                    onboardingAnimatorSteps.ResetTrigger(fadeout);

                    switch (currentStep)
                    {
                        case 1:
                            onboardingAnimatorSteps.SetTrigger(step1Animation);
                            break;

                        case 2:
                            onboardingAnimatorSteps.SetTrigger(step2Animation);
                            break;

                        case 3:
                            onboardingAnimatorSteps.SetTrigger(step3Animation);
                            break;
                    }
                }
            }
        }

        private void OnEnable()
        {
            // Set to true on enable so the replay in Update is allowed until a step is completed.
            buttonOKPressed = true;
            onboardingAnimatorSteps.gameObject.SetActive(true);
        }

        private void OnDisable()
        {
            // Removing handlers that were never added does nothing, so all three are removed
            // whatever the step.
            stepCamera.CameraOrbitEvent -= CheckStep1Completed;
            stepCamera.CameraOrbitEvent -= CheckStep2Completed;
            stepCamera.CameraZoomEvent -= CheckStep3Completed;

            // Checked because during teardown the animator object may already be destroyed.
            if (onboardingAnimatorSteps != null)
            {
                onboardingAnimatorSteps.gameObject.SetActive(false);
            }
        }

        private void LateUpdate()
        {
            if (currentStep == 0)
            {
                if (!step0Wait)
                {
                    // 0 - 1 is the speed
                    float speed = step0SpeedCurve.Evaluate(time / step0TravelTime);
                    rt.localPosition = Vector2.Lerp(step0StartPosition, step0TargetTransform.localPosition - handOffset - targetOffset, speed);

                    time += Time.deltaTime;

                    if (time > step0TravelTime)
                    {
                        step0Wait = true;
                        onboardingAnimatorEOP.SetTrigger(step0ClickAnimation);
                        // Snapped to the end so the last frame does not stop short of the target.
                        rt.localPosition = step0TargetTransform.localPosition - handOffset - targetOffset;
                    }
                }
                else
                {
                    // Kept pinned every frame while waiting, since the target may move with the
                    // layout.
                    rt.localPosition = step0TargetTransform.localPosition - handOffset - targetOffset;
                }
            }
        }

        /// <summary>
        /// Resets the tiem in the step 0 (The animation that shows the user the EOP button and how to press it)
        /// </summary>
        public void ResetTime()
        {
            // Restarts the step 0 hand movement from its start point.
            time = 0.0f;
            step0Wait = false;
            onboardingAnimatorEOP.SetTrigger(step0Animation);
        }
    }
}
