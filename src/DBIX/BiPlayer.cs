/*
 * Drives playback of a building instruction path in Unity: it loads the path, creates one hidden
 * StepBrick per brick and one BiSubBuild per sub-build, and then moves between steps by showing or
 * hiding bricks and repositioning the camera and model. LoadBI starts loading, and InitializeBi
 * runs after a short delay to build the scene and slide to the saved step. A step change begins in
 * GoToStep, which raises OnPreprocessStep and then waits; the work continues only when
 * FullScreenEopEnded calls ProcessNextStep, and it ends in PostStepBuildingAdjustments. The
 * _processStepRunning flag rejects new step requests while a change is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LEGO.Base;
using LEGO.Base.Model;
using LEGO.DBILib;
using UnityEngine;
using LEGO.DBIX.Model;
using UnityEngine.Animations;
using UnityEngine.UI;
using LEGO.Base.Assets;

namespace LEGO.DBIX
{
    /// <summary>
    /// Main building instruction driver, loads the bi layout, handles camera movement, adds and removes bricks
    /// </summary>
    public class BiPlayer : MonoBehaviour
    {
        #region Event Declaration

        public delegate void BiLoadedWaitingHandler();
        public delegate void BiLoadedEvent();
        public delegate void PreprocessStepEvent(int stepIndex);
        public delegate void PreStepEvent();
        public delegate void PostStepEvent();
        public delegate void FinalizedStepEvent();

        /// <summary>
        /// Static, so it is shared by every BiPlayer; it is raised as soon as loading reports
        /// completion, before the delayed InitializeBi runs.
        /// </summary>
        public static event BiLoadedWaitingHandler BiLoadedWaitingEvent;
        public event BiLoadedEvent OnBiLoaded;
        /// <summary>
        /// Listeners receive the clamped target index; the step change stays pending until
        /// FullScreenEopEnded is called.
        /// </summary>
        public event PreprocessStepEvent OnPreprocessStep;
        public event PreStepEvent OnPreStep;
        public event PostStepEvent OnPostStep;
        public event FinalizedStepEvent OnFinalizedStep;

        #endregion Event Declaration

        #region Public attributes

        public GhostingManager GhostingManager { get; private set; }
        public GlowController GlowController { get; private set; }
        public BoundsTracker BoundsTracker { get; private set; }
        public EffectiveModelTransformationManager EMTManager { get; private set; }

        // Path
        public PathProgress CurrentBiPathProgress { get; private set; }
        /// <summary>
        /// Copied from the saved progress at load time, before this session records any new reached
        /// step.
        /// </summary>
        public bool WasPathCompletedBefore { get; private set; }
        public string CurrentPathName { get; private set; }
        public int CurrentPathIndex { get; private set; }

        public SkuDraft SkuDraft { get; private set; }
        public PathDraft PathDraft { get; private set; }
        public Submodel.Path Path { get; private set; }

        public List<Step> StepsList { get; private set; }
        /// <summary>
        /// Each key maps to its loaded draft; entries with a null draft are logged and get no
        /// StepBrick.
        /// </summary>
        public Dictionary<Brick, BrickDraft> PathBricksMap { get; private set; }
        public List<StepBrick> StepBricksList { get; private set; }
        /// <summary>
        /// Only bricks whose draft was found in PathBricksMap appear here, so direct indexing by a
        /// brick from a step must stay within those.
        /// </summary>
        public Dictionary<Brick, StepBrick> BricksMap { get; private set; }

        public GameObject BricksRoot { get; private set; }

        // Step management
        public int TotalSteps { get; private set; }
        /// <summary>
        /// Starts at -1 after loading so that the first step change counts as forward and adds
        /// every step up to the target.
        /// </summary>
        public int CurrentStep { get; private set; }
        /// <summary>
        /// Always clamped to 0..TotalSteps-1 by GoToStep; it becomes CurrentStep only when the step
        /// change finishes.
        /// </summary>
        public int TargetStep { get; private set; }
        public Step CurrentBiStep { get; private set; }
        public Step TargetBiStep { get; private set; }

        public bool SteppedForward { get; private set; }
        public bool IsModelUpsideDown { get; private set; }

        /// <summary>
        /// IsFirstStep and IsLastStep test the committed CurrentStep, while IsInLastStep tests the
        /// requested TargetStep, so they can differ while a step change is pending.
        /// </summary>
        public bool IsFirstStep { get { return CurrentStep == 0; } }
        public bool IsLastStep { get { return CurrentStep == TotalSteps - 1; } }
        public bool IsInLastStep { get { return TargetStep == TotalSteps - 1; } }

        /// <summary>
        /// Looks up the wrapper by the step's parent sub-build, so it only works after
        /// CreateSubBuilds has filled _biSubBuilds.
        /// </summary>
        public BiSubBuild CurrentSubBuild { get { return _biSubBuilds[CurrentBiStep.Parent]; } }
        public BiSubBuild TargetSubBuild { get { return _biSubBuilds[TargetBiStep.Parent]; } }

        #endregion Public attributes

        #region Private attributes
        private BiLoader BiLoader;
        private ExplosionsManager _explosionMgr;

        private Dictionary<SubBuild, BiSubBuild> _biSubBuilds;
        /// <summary>
        /// Holds the sub-builds currently hidden, keyed like _biSubBuilds, so a later sub-build
        /// change can show them again.
        /// </summary>
        private Dictionary<SubBuild, BiSubBuild> _disabledBiSubBuilds;

        /// <summary>
        /// True from InitializeBi until the first step change finishes; while set, the camera and
        /// model snap into place and no tween is played.
        /// </summary>
        private bool _initialStep;
        /// <summary>
        /// Guards against overlapping step changes; set in GoToStep and cleared only in
        /// PostStepBuildingAdjustments.
        /// </summary>
        private bool _processStepRunning;
        /// <summary>
        /// Set by SlideToStep for one step change; it suppresses animation, progress saving and the
        /// second OnFinalizedStep.
        /// </summary>
        private bool _sliding;
        /// <summary>
        /// Seconds between the loader's completion callback and InitializeBi.
        /// </summary>
        private readonly float _waitFinishLoadingTime = 0.5f;

        private Action _biLoadedAction;
        private StepCamera _stepCamera;

        /// <summary>
        /// Filled by ProcessSteps for the pending change: _addedSteps holds the steps whose bricks
        /// are shown, _removedSteps those whose bricks are hidden.
        /// </summary>
        private List<Step> _addedSteps;
        private List<Step> _removedSteps;

        // cached bricks for step
        private List<StepBrick> _newStepBricks; 
        /// <summary>
        /// The step whose bricks are held in _newStepBricks; compared by reference in
        /// GetBricksInStep.
        /// </summary>
        private Step _newStepBricksCachedStep;
        #endregion Private attributes

           #region Setup methods

        /// <summary>
        /// Must run before LoadBI, since it creates the brick maps, the loader and the
        /// transformation manager that loading and stepping use.
        /// </summary>
        public void Init(StepCamera stepCamera)
        {
            _stepCamera = stepCamera;
            BricksMap = new Dictionary<Brick, StepBrick>();
            StepBricksList = new List<StepBrick>();

            GhostingManager = new GhostingManager(this);
            GlowController = _stepCamera.GetComponent<GlowController>();

            BiLoader = new BiLoader();
            EMTManager = gameObject.AddComponent<EffectiveModelTransformationManager>();

            // Removing before adding keeps a repeated Init from subscribing the handler twice.
            DbixApplication.Instance.OnSubmodelLoaded -= OnSubmodelLoaded;
            DbixApplication.Instance.OnSubmodelLoaded += OnSubmodelLoaded;
        }

        /// <summary>
        /// Triggered after the submodel load is complete
        /// </summary>
        private void OnSubmodelLoaded(Submodel submodel)
        {
            // Unsubscribes itself, so only the first submodel load after Init is handled.
            DbixApplication.Instance.OnSubmodelLoaded -= OnSubmodelLoaded;
            SkuDraft = DbixApplication.Instance.SkuDraft;

            Tracking.Instance.TrackStateModelPathSelectionScreen(SkuDraft.SkuId, submodel.Name);
        }

        /// <summary>
        /// Load submodel
        /// </summary>
        /// <param name="path">path to segment of BI</param>
        /// <param name="onComplete">LoadBI process have been completed.</param>
        /// <param name="onFail">LoadBI process have been aborted.</param>
        public PathDraft LoadBI(Submodel.Path path, Action onComplete, Action<string, bool> onFail)
        {
            Path = path;
            CurrentPathName = path.PathName;
            _biLoadedAction = onComplete;

            // OnLoadedBi is the loader's success callback; onFail is passed on to the loader
            // unchanged.
            PathDraft = BiLoader.LoadBI(path, OnLoadedBi, onFail);
            // Progress is fetched for the current submodel and this path; InitializeBi later reads
            // the saved step from it.
            CurrentBiPathProgress = DbixApplication.Instance.BiProgressTracker.GetPathProgress(DbixApplication.Instance.Submodel, Path);

            return PathDraft;
        }

        private void OnLoadedBi()
        {
            if (BiLoadedWaitingEvent != null)
                BiLoadedWaitingEvent();

            // Defers InitializeBi by _waitFinishLoadingTime seconds through a coroutine on this
            // component.
            StartCoroutine(Utils.WaitAndActionCo(_waitFinishLoadingTime, InitializeBi));
        }

        /// <summary>
        /// Builds the scene for the loaded path and starts the first step change; the order
        /// matters, because CreatePath must fill BricksMap before BiSubBuild constructors read it,
        /// and AddFinalStep must run before TotalSteps is counted.
        /// </summary>
        private void InitializeBi()
        {            
            // Keeps the screen awake while instructions are shown; UnloadBI restores the system
            // setting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            StepsList = PathDraft.PathBI.GetSubBuildSteps();
            // May append one extra step, which then counts in TotalSteps.
            AddFinalStep();
            PathBricksMap = PathDraft.PathBricksMap;

            TotalSteps = StepsList.Count;
            CreatePath();
            CreateSubBuilds();

            _addedSteps = new List<Step>();
            _removedSteps = new List<Step>();

            _newStepBricks = new List<StepBrick>();
            _newStepBricksCachedStep = null;

            // CurrentBiStep points at the first step even though CurrentStep is -1, so
            // CurrentSubBuild can be looked up during the first step change.
            CurrentStep = -1;
            CurrentBiStep = StepsList[0];

            // Resumes at the saved step; StepsList indexing throws if the saved value is outside
            // the list.
            TargetStep = CurrentBiPathProgress.SavedStep;
            TargetBiStep = StepsList[TargetStep];

            // Stores one less than the step count, so the saved total excludes the last entry of
            // StepsList.
            CurrentBiPathProgress.TotalSteps = TotalSteps - 1;
            WasPathCompletedBefore = CurrentBiPathProgress.Completed;


            BoundsTracker = new BoundsTracker(this);

            _stepCamera.Initialize(BoundsTracker);
            GlowController.Init(this, _stepCamera);
            EMTManager.Init(this);

            _explosionMgr = new ExplosionsManager(this);
            _initialStep = true;

            DbixApplication.Instance.BiPlayerLoadedPath(PathDraft);

            if (OnBiLoaded != null)
                OnBiLoaded();

            // Sliding makes the first step change run without animation and without saving
            // progress.
            SlideToStep(TargetStep);
            Tracking.Instance.ResetOneTimeFlags();

            if (TargetStep != 0)
            {
                Tracking.Instance.TrackCustomResumeBuilding(
                    SkuDraft.SkuId,
                    DbixApplication.Instance.Submodel.Name,
                    CurrentPathName,
                    TargetStep);
            }
            else
            {
                Tracking.Instance.TrackStateFirstStep(
                    DbixApplication.Instance.SkuDraft.SkuId,
                    DbixApplication.Instance.Submodel.Name,
                    CurrentPathName,
                    TotalSteps);
            }

            // Hands every created StepBrick to the glow controller found on the application's step
            // camera.
            DbixApplication.Instance.StepCamera.GetComponent<GlowController>().OnPathLoaded(StepBricksList);
        }

        /// <summary>
        /// Add an extra step in the end of BI to keep camera position and model fit.
        /// </summary>
        private void AddFinalStep()
        {
            // Appends a copy of the last step unless that step has no in-brick camera fitting, no
            // explosions, a zero model position and an identity rotation; in that plain case the
            // list is left alone.
            var currentStep = StepsList[StepsList.Count - 1];
            var subBuild = PathDraft.PathBI.Parent;

            // Both fitting corners count as empty when their squared length is within
            // Mathf.Epsilon of zero; any one non-empty property is enough to add the final step.
            if (!(currentStep.InBricksCameraFitting.Min.Value.LengthSquared() > Mathf.Epsilon || currentStep.InBricksCameraFitting.Max.Value.LengthSquared() > Mathf.Epsilon || currentStep.Explosions.Count > 0 || currentStep.ModelTransformation.Position.UnityValue.ToUnityVector3() != Vector3.zero || currentStep.ModelTransformation.Rotation.UnityValue.ToUnityQuaternion() != Quaternion.identity))
            {
                return;
            }

            var finalStep = new Step();
            finalStep.Parent = currentStep.Parent;
            // The copy takes the next chronological index and shares the camera, model
            // transformation and fitting values of the last step.
            finalStep.ChronologicalIndex = currentStep.ChronologicalIndex + 1;
            finalStep.Camera = currentStep.Camera;
            finalStep.ModelTransformation = currentStep.ModelTransformation;
            finalStep.InBricksCameraFitting = currentStep.InBricksCameraFitting;
            finalStep.VisibleElementsCameraFitting = currentStep.VisibleElementsCameraFitting;
            finalStep.SubBuildElementsCameraFitting = currentStep.SubBuildElementsCameraFitting;

            // Explosions are taken from the path's parent and copied into new Explode objects that
            // share the same transformations and parts.
            foreach (var explode in subBuild.Explosions)
            {
                Explode exp = new Explode();
                exp.Parent = explode.Parent;
                exp.Name = explode.Name;
                exp.RigTransformation = explode.RigTransformation;
                exp.ExplodedTransformation = explode.ExplodedTransformation;
                exp.ExplodedParts = explode.ExplodedParts;
                finalStep.Explosions.Add(exp);
            }

            StepsList.Add(finalStep);
        }

        /// <summary>
        /// Create all the StepBrick controls that wraps tbatch renderes for the current path object
        /// </summary>
        private void CreatePath()
        {
            _stepCamera.SetActive(true);
            BricksRoot = new GameObject("BI_Path");
            // Counter appended to each object name, so two bricks with the same design id get
            // distinct names.
            int i = 0;

            foreach (KeyValuePair<Brick, BrickDraft> pair in PathBricksMap)
            {
                if (pair.Value != null)
                {
                    StepBrick newStepBrick;

                    var brick = new GameObject(pair.Key.Design.Id + "-" + i);
                    i++;

                    newStepBrick = brick.AddComponent<StepBrick>();
                    // A failed bag lookup is swallowed and leaves Bag unset on that brick.
                    try
                    {
                        newStepBrick.Bag = DbixApplication.Instance.BuildingInstruction.GetBagForBrick(pair.Key);
                    }
                    catch { }
                    // The brick is registered before Setup runs, in both the list and the map.
                    StepBricksList.Add(newStepBrick);
                    BricksMap.Add(pair.Key, newStepBrick);

                    newStepBrick.Setup(pair.Value, pair.Key, true);
                    newStepBrick.transform.SetParent(BricksRoot.transform, true);
                    // Every brick starts hidden; steps make them visible later through
                    // EnableBricks or BiSubBuild.EnableSubBuild.
                    newStepBrick.ToggleVisible(false);
                }
                else
                {
                    // The brick is skipped, so it has no entry in BricksMap or StepBricksList.
                    LEGOLogger.LogWarning("Could not locate brick draft '{0}' in cache. This should never happen", pair.Key.Design.Id.ToString());
                }
            }
        }

        /// <summary>
        /// Create all the SubBuild controls for the current path object
        /// </summary>
        private void CreateSubBuilds()
        {
            // Creates one wrapper for each sub-build attached to any step, plus one for the path
            // itself, and then links every wrapper to its parent wrapper.
            _biSubBuilds = new Dictionary<SubBuild, BiSubBuild>();
            _disabledBiSubBuilds = new Dictionary<SubBuild, BiSubBuild>();

            // Dictionary.Add throws if the same sub-build is attached to more than one step.
            foreach (var step in StepsList)
            {
                if (step.SubBuilds != null)
                {
                    foreach (var subb in step.SubBuilds)
                    {
                        BiSubBuild bsb = new BiSubBuild(this, step, subb);
                        _biSubBuilds.Add(subb, bsb);
                    }
                }
            }

            // The path wrapper has no parent step and, in the loop below, no parent wrapper.
            var biPath = new BiSubBuild(this, null, PathDraft.PathBI) ;
            _biSubBuilds.Add(PathDraft.PathBI, biPath);

            // Parents are linked only after all wrappers exist, so the lookup below finds wrappers
            // created later in the loop.
            foreach (var bsb in _biSubBuilds)
            {
                BiSubBuild parent = null;
                if (bsb.Key != PathDraft.PathBI)
                {
                    // Key.Parent is the step that holds the sub-build and its Parent is the
                    // sub-build owning that step, whose wrapper becomes the parent.
                    parent = _biSubBuilds[bsb.Key.Parent.Parent];
                }
                bsb.Value.Initialize(parent);
            }
        }
        #endregion Setup methods

        #region Step Handling

        /// <summary>
        /// Perform animation to next step.
        /// </summary>
        public void NextStep()
        {
            // Steps from TargetStep rather than CurrentStep, so calls made while a change is
            // pending would count from the pending target; GoToStep rejects them anyway and clamps
            // at both ends.
            GoToStep(TargetStep + 1);
        }

        /// <summary>
        /// Perform animation to previous step.
        /// </summary>
        public void PrevStep()
        {
            GoToStep(TargetStep - 1);
        }

        /// <summary>
        /// Perform animation to any step.
        /// </summary>
        /// <param name="nextStep">Target step</param>
        public void SlideToStep(int nextStep)
        {
            // The flag stays set until PostStepBuildingAdjustments clears it at the end of this
            // change.
            _sliding = true;
            GoToStep(nextStep);
        }

        // handle target step change
        private void GoToStep(int nextStep)
        {
            // Runs before the busy check, so a running tween is stopped even when the request is
            // then ignored.
            StopEMTAnimation();
            if (_processStepRunning)
            {
                return;
            }
            _processStepRunning = true;

            // Clamping keeps the index valid; for example with 10 steps, a request for 12 becomes
            // 9 and a request for -1 becomes 0.
            TargetStep = Mathf.Clamp(nextStep, 0, TotalSteps - 1);
            TargetBiStep = StepsList[TargetStep];

            // On the first change the camera and model are placed directly at the target, and the
            // LoadBI completion callback runs once and is then dropped.
            if (_initialStep)
            {
                _stepCamera.PlaceBiCamera(TargetBiStep, playAnimation: false);
                EMTManager.ApplyEMTTransformation(Matrix4x4.identity, TargetBiStep.ModelTransformation.ToTRSMatrix4x4());

                _biLoadedAction?.Invoke();
                _biLoadedAction = null;
            }

            // The change continues only when FullScreenEopEnded calls ProcessNextStep; without
            // that call _processStepRunning stays set and later step requests are ignored.
            if (OnPreprocessStep != null)
                OnPreprocessStep(TargetStep);
        }

        /// <summary>
        /// Decides whether a step change animates: it animates within the same sub-build; moving
        /// forward into another sub-build may first snap the camera and model to that sub-build's
        /// previous step and then animate only if something will still move.
        /// </summary>
        private bool ShouldPlayAnimation()
        {
            bool subBuildChanged = CurrentSubBuild != TargetSubBuild;
            bool playAnimation = !subBuildChanged;

            if (SteppedForward)
            {
                // Check if target is in a new subbbuild
                Step prevSubbuildStep = null;
                // Entering a different sub-build without an earlier step in it, or during the
                // first change, leaves playAnimation false because it started as the negation of
                // subBuildChanged.
                if (subBuildChanged)
                {
                    prevSubbuildStep = TargetSubBuild.GetPreviousStep(TargetBiStep);
                    if (prevSubbuildStep != null && !_initialStep)
                    {
                        // Snaps the model and camera to the target sub-build's previous step, so
                        // the animation starts from where that sub-build was last seen.
                        bool prevEMT = EMTManager.ApplyEMTTransformationToPreviousSubbuild(prevSubbuildStep);
                        _stepCamera.PlaceBiCamera(prevSubbuildStep, playAnimation: false);
                        bool cameraWillMove = _stepCamera.WillMove(TargetBiStep.Camera, prevSubbuildStep.Camera);

                        // For example, if neither the camera nor the model transformation changes
                        // between that step and the target, no animation plays.
                        playAnimation = cameraWillMove || prevEMT;
                    }
                }

                // Runs only on the animated forward path; ToggleSubBuild's second argument means
                // disabled.
                if (playAnimation && prevSubbuildStep != null)
                {
                    // Shows the target sub-build again and hides the current one (force mode hides
                    // its bricks from steps before the target step); Dictionary.Add in
                    // ToggleSubBuild throws if that current sub-build is already recorded as
                    // disabled.
                    ToggleSubBuild(prevSubbuildStep.Parent, false);
                    ToggleSubBuild(CurrentBiStep.Parent, true);
                }
            }
            
            return playAnimation;
        }

        /// <summary>
        /// Runs the pending step change after OnPreprocessStep listeners have finished; it fills
        /// the added and removed step lists, then updates bricks, sub-builds and explosions and
        /// moves the camera.
        /// </summary>
        private void ProcessNextStep()
        {
            PreStepBuildingAdjustments();
            // Sliding always snaps, and ShouldPlayAnimation is skipped entirely, including its
            // camera placement and sub-build toggling.
            var playAnimation = _sliding ? false : ShouldPlayAnimation();

            // Going back updates bricks before the camera move, while going forward updates them
            // in OnTweenEMTTransformComplete after the move.
            if (!SteppedForward)
            {
                EnableBricks();
                ProcessSubBuilds();
                DisableBricks();
                _explosionMgr.ProcessExplosions();
            }

            // OnTweenEMTTransformComplete ends the change, either at once or when the tween
            // finishes.
            TweenEMTTransform(playAnimation, OnTweenEMTTransformComplete);
        }

        /// <summary>
        /// Chooses how the camera and model reach the target step: at once when nothing changes,
        /// through a tween when playAnimation is set, or by snapping otherwise; onCompleted runs in
        /// every case.
        /// </summary>
        public void TweenEMTTransform(bool playAnimation, Action onCompleted = null)
        {
            // GoToStep has already placed the camera and model for the first step, so nothing more
            // is moved here.
            if (_initialStep)
            {
                onCompleted?.Invoke();
                return;
            }

            // With no camera move and no change to the model matrix, the step completes at once.
            bool cameraStays = !_stepCamera.WillMove(TargetBiStep.Camera);
            bool emtMatrixChanged = CurrentBiStep.ModelTransformation.ToTRSMatrix4x4() != TargetBiStep.ModelTransformation.ToTRSMatrix4x4();
            if (cameraStays && !emtMatrixChanged)
            {
                _stepCamera.PlaceBiCamera(TargetBiStep, playAnimation: false);
                onCompleted?.Invoke();
            }
            else if (playAnimation)
            {
                // Records the model's world pose before the camera moves, so the tween can start
                // from what the user saw.
                var prevLocPos = BricksRoot.transform.position;
                var prevLocRot = BricksRoot.transform.rotation;

                // Parenting the model to the camera while it jumps to the target keeps the model
                // fixed relative to the view; detaching afterwards leaves it at that new world
                // pose.
                BricksRoot.transform.SetParent(_stepCamera.transform, true);
                _stepCamera.PlaceBiCamera(TargetBiStep, playAnimation: false);
                BricksRoot.transform.SetParent(null, true);

                EMTManager.StartTweenEMTTransform(prevLocPos, prevLocRot, onCompleted);
            }
            else
            {
                _stepCamera.PlaceBiCamera(TargetBiStep, playAnimation: false);
                // Without animation the model transformation is applied immediately and
                // onCompleted runs through the manager.
                EMTManager.ApplyEMTTransformation(onCompleted);
            }
        }

        public void StopEMTAnimation()
        {
            EMTManager.StopTweenEMTTransform();
        }

        public bool IsEmtAnimationRunning()
        {
            return EMTManager.IsEmtAnimationRunning;
        }

        /// <summary>
        /// Forward changes show their new bricks only after the tween, so added bricks appear once
        /// the camera is in place.
        /// </summary>
        private void OnTweenEMTTransformComplete()
        {
            if (SteppedForward)
            {
                EnableBricks();
                ProcessSubBuilds();
                DisableBricks();
                _explosionMgr.ProcessExplosions();
            }

            PostStepBuildingAdjustments();
        }

        /// <summary>
        /// Preprocess the step before rendering it.
        /// </summary>
        private void PreStepBuildingAdjustments()
        {
            // Compares the target with its neighbour in the direction of travel; CurrentStep <
            // TargetStep gives forward, including the first change from -1.
            IsModelUpsideDown = IsStepUpsideDown(TargetBiStep, CurrentStep < TargetStep);

            if (OnPreStep != null)
                OnPreStep();
            
            DbixApplication.Instance.DbixUI.SetRotationIcon(IsModelUpsideDown);

            // Fills _addedSteps or _removedSteps, which the brick updates later in this change
            // rely on.
            ProcessSteps();
        }

        /// <summary>
        /// All processing after model movement and build steps.
        /// </summary>
        private void PostStepBuildingAdjustments()
        {
            // Commits the target as the current step; until here CurrentStep and CurrentBiStep
            // still describe the previous step.
            CurrentStep = TargetStep;
            CurrentBiStep = TargetBiStep;

            // The first change raises OnFinalizedStep here; because InitializeBi slides to it, the
            // unsliding branch below does not raise it a second time.
            if (_initialStep)
            {
                _initialStep = false;
                if (OnFinalizedStep != null)
                    OnFinalizedStep();
            }

            if (OnPostStep != null)
                OnPostStep();

            // Only non-sliding changes are saved as reached progress.
            if (!_sliding)
            {
                CurrentBiPathProgress.SetReachedStep(TargetStep);
                if (OnFinalizedStep != null)
                    OnFinalizedStep();
            }

            _sliding = false;
            _processStepRunning = false;
        }

        // handle new empty subbuilds, and check if we need to show previously hidden subbuilds
        private void ProcessSubBuilds()
        {
            // Runs only when the target lies in a different sub-build: it shows every sub-build
            // hidden by the previous change, then hides each ancestor of the new target sub-build
            // up to the root.
            var newTargetSubBuild = TargetSubBuild;
            var changedSubBuild = newTargetSubBuild != CurrentSubBuild;

            if (changedSubBuild)
            {
                // restore back the previously disabled subbuilds
                foreach (SubBuild subBuild in _disabledBiSubBuilds.Keys)
                {
                    // Re-enabling shows each sub-build's bricks from steps up to the target step.
                    _disabledBiSubBuilds[subBuild].EnableSubBuild();
                }
                _disabledBiSubBuilds.Clear();

                // Walks the parentSubBuild chain, so for a target nested two levels deep two
                // ancestors are hidden; the path wrapper ends the chain because its parent is
                // null.
                List<SubBuild> subBuildsToBeDisabled = new List<SubBuild>();
                var parentSubBuild = newTargetSubBuild.parentSubBuild;
                while (parentSubBuild != null)
                {
                    subBuildsToBeDisabled.Add(parentSubBuild.subBuild);
                    parentSubBuild = parentSubBuild.parentSubBuild;
                }

                // disable new subbuilds
                foreach (SubBuild subBuildToDisable in subBuildsToBeDisabled)
                {
                    // Non-forced mode hides the parent build's bricks placed before the target
                    // sub-build's first step.
                    _biSubBuilds[subBuildToDisable].DisableSubBuild(force: false);
                    _disabledBiSubBuilds.Add(subBuildToDisable, _biSubBuilds[subBuildToDisable]);
                }
            }
            
        }

        /// <summary>
        /// The flag is named disabled: true hides the sub-build in forced mode and records it,
        /// false shows it again and removes the record.
        /// </summary>
        private void ToggleSubBuild(SubBuild subbuild, bool disabled)
        {
            if (disabled)
            {
                _biSubBuilds[subbuild].DisableSubBuild(force: true);
                // Dictionary.Add throws if the sub-build is already recorded as disabled.
                _disabledBiSubBuilds.Add(subbuild, _biSubBuilds[subbuild]);
            }
            else
            {
                _biSubBuilds[subbuild].EnableSubBuild();
                _disabledBiSubBuilds.Remove(subbuild);
            }
        }

        // check all steps we are going through if the targeted state is forward or backward
        private void ProcessSteps()
        {
            // For example, Current 3 to Target 6 adds steps 4, 5 and 6, while Current 6 to Target
            // 3 removes steps 6, 5 and 4; a delta of 0 takes the backward branch and removes
            // nothing.
            var targetStepDelta = TargetStep - CurrentStep;
            SteppedForward = targetStepDelta > 0;

            _addedSteps.Clear();
            _removedSteps.Clear();

            if (SteppedForward)
            {
                ProcessForwardStep();
            }
            else
            {
                ProcessBackwardStep();
            }
        }

        // add new steps into the current added steps list
        private void ProcessForwardStep()
        {
            // Starts after CurrentStep, so from the initial -1 every step from 0 through the
            // target is added.
            for (int i = CurrentStep + 1; i <= TargetStep; i++)
            {
                var step = StepsList[i];
                _addedSteps.Add(step);

            }
        }

        // add new steps into the current removed steps list
        private void ProcessBackwardStep()
        {
            // Includes CurrentStep but stops before TargetStep, so the target's own bricks stay
            // visible.
            for (int i = CurrentStep; i > TargetStep; i--)
            {
                var step = StepsList[i];
                _removedSteps.Add(step);
            }
        }

        // get all the bricks placed up to and including the given step
        private List<StepBrick> GetActiveBricksForStep(Step step)
        {
            // Uses chronological order rather than list position, so bricks from any step with an
            // equal or lower index count, whatever sub-build holds it; missing bricks are skipped.
            var activeBricks = new List<StepBrick>();
            StepBrick brick;
            foreach (var stStep in StepsList)
            {
                if (stStep.ChronologicalIndex <= step.ChronologicalIndex)
                {
                    foreach (var stepBrick in stStep.InBricks)
                    {
                        if (BricksMap.TryGetValue(stepBrick.Brick, out brick))
                        {
                            activeBricks.Add(brick);
                        }
                    }
                }
            }

            return activeBricks;
        }

        // disable all bricks in removed steps
        private void DisableBricks()
        {
            // Indexes BricksMap directly, so every brick of a removed step must have a StepBrick
            // or this throws.
            foreach (var removedStep in _removedSteps)
            {
                foreach (var stepBrick in removedStep.InBricks)
                {
                    BricksMap[stepBrick.Brick].ToggleVisible(false);
                }
            }
        }

        // enable bricks in added steps
        private void EnableBricks()
        {
            foreach (var addedStep in _addedSteps)
            {
                foreach (var stepBrick in addedStep.InBricks)
                {
                    // As in DisableBricks, a brick without a StepBrick makes this throw.
                    BricksMap[stepBrick.Brick].ToggleVisible(true);
                }
            }
        }

        /// <summary>
        /// Called when FS EOP is shown.
        /// </summary>
        public void FullScreenEopEnded()
        {
            // Does nothing unless a step change is pending, so a call without a preceding GoToStep
            // has no effect.
            if (_processStepRunning)
            {
                ProcessNextStep();
            }
        }

        /// <summary>
        /// Searches only PathBI.ChronologicalSteps and returns null when no step has that index.
        /// </summary>
        private Step GetStepByChronologicalIndex(int index)
        {
            return PathDraft.PathBI.ChronologicalSteps.Find(x => x.ChronologicalIndex == index);
        }

        /// <summary>
        /// Returns true when the rotation between the step and its chronological neighbour exceeds
        /// the camera's angle threshold on any axis; when the neighbour is in a different
        /// sub-build, a matching step of the step's own build is used instead, or false is
        /// returned.
        /// </summary>
        private bool IsStepUpsideDown(Step step, bool forward)
        {
            // Forward compares with the step before, backward with the step after; for index 5
            // that is 4 or 6.
            int expIdx = forward ? step.ChronologicalIndex - 1 : step.ChronologicalIndex + 1;
            var prevStep = GetStepByChronologicalIndex(expIdx);

            if (prevStep == null)
            {
                return false;
            }

            var prevTransform = prevStep.ModelTransformation;
            var stepTransform = step.ModelTransformation;

            // The neighbour belongs to a sub-build whose parent step, prevStep.Parent.Parent, must
            // itself lie in the step's own build; otherwise no comparison is made.
            if (prevStep.Parent != step.Parent)
            {
                var subparentStep = prevStep.Parent.Parent;
                // Backward uses the step that holds the neighbour's sub-build; forward uses the
                // step just before the first step of this step's first sub-build.
                if (subparentStep.Parent == step.Parent)
                {
                    if (!forward)
                    {
                        prevTransform = subparentStep.ModelTransformation;
                    }
                    else
                    {
                        if (step.SubBuilds.Count <= 0)
                        {
                            return false;
                        }

                        var prevStep2 = GetStepByChronologicalIndex(step.SubBuilds[0].Steps[0].ChronologicalIndex - 1);
                        if (prevStep2 == null)
                        {
                            return false;
                        }

                        prevTransform = prevStep2.ModelTransformation;
                    }
                }
                else
                {
                    return false;
                }
            }

            var prevRot = prevTransform.Rotation.UnityValue.ToUnityQuaternion();
            var stepRot = stepTransform.Rotation.UnityValue.ToUnityQuaternion();
            // eulerAngles lie in 0..360, so for example 350 and 5 degrees differ by 345 here.
            var diff = prevRot.eulerAngles - stepRot.eulerAngles;

            // For example, with a y threshold of 90, rotations of 0 and 180 on y give 180 and
            // count as upside down.
            if (Mathf.Abs(diff.x) > _stepCamera.AngleThreshold.x ||
                Mathf.Abs(diff.y) > _stepCamera.AngleThreshold.y ||
                Mathf.Abs(diff.z) > _stepCamera.AngleThreshold.z)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Indexes StepsList directly, so the index must be in range.
        /// </summary>
        public List<StepBrick> GetBricksInStep(int stepIndex)
        {
            return GetBricksInStep(StepsList[stepIndex]);
        }

        /// <summary>
        /// Returns all the bricks in a step, the *CURRENT* step by default, but can be used to retrieve anywhere with the pram.
        /// </summary>
        public List<StepBrick> GetBricksInStep(Step step = null)
        {
            // default to the current step if there is no pram
            if (step == null)
            {
                step = CurrentBiStep;
            }

            // to avoid a (probably) very common issue of GetBricksInStep called multiple times without step change,
            // we're caching the last step so we can return a cached value
            if (step == _newStepBricksCachedStep)
            {
                // The same list object is returned each time and is refilled by the next call for
                // a different step, so callers that keep it see it change.
                return _newStepBricks;
            }
            // Indexes BricksMap directly, so every brick in the step must have a StepBrick.
            _newStepBricksCachedStep = step;
            _newStepBricks.Clear();

            foreach (var stepBrick in step.InBricks)
            {
                _newStepBricks.Add(BricksMap[stepBrick.Brick]);
            }
            return _newStepBricks;
        }

        /// <summary>
        /// Returns all the bricks in the sub-builds of a step
        /// </summary>
        /// Carefull performance use. returns a new list each time
        public List<StepBrick> GetBricksInStepSubbuilds(Step step = null)
        {
            // default to the current step if there is no pram
            if (step == null)
            {
                step = CurrentBiStep;
            }

            var bricksList = new List<StepBrick>();

            // include subbuild bricks
            foreach (var subbuild in step.SubBuilds)
            {
                // Builds a new list from the bricks of every sub-build attached to the step; a
                // null SubBuilds list throws here.
                var subBricks = subbuild.GetSubBuildBricks();
                foreach (var sb in subBricks)
                {
                    bricksList.Add(BricksMap[sb]);
                }
            }
            return bricksList;
        }

        #endregion Step Handling

        /// <summary>
        /// Toggle visible of model.
        /// </summary>
        public void ToggleVisibility(bool visible)
        {
            // Deactivating the root hides every brick at once without changing each brick's own
            // visibility.
            BricksRoot.SetActive(visible);
            ToggleOutline(visible);
        }

        /// <summary>
        /// Toggle Outline visible of model.
        /// </summary>
        public void ToggleOutline(bool visible)
        {
            GlowController.ToggleVisible(visible);
        }

        /// <summary>
        /// These helpers index StepsList directly with the given index and forward to the step's
        /// own properties.
        /// </summary>
        public bool IsMinibuildEopStep(int stepIndex)
        {
            return StepsList[stepIndex].MinibuildEopStep();
        }

        public bool IsDontShowEopStep(int stepIndex)
        {
            return StepsList[stepIndex].DontShowEopStep();
        }

        public bool IsDontShootInEye(int stepIndex)
        {
            return StepsList[stepIndex].DontShootInEye;
        }

        public bool StepHasSticker(int stepIndex)
        {
            return StepsList[stepIndex].StepHasSticker();
        }

        /// <summary>
        /// Unload bi.
        /// </summary>
        public void UnloadBI()
        {
            // Stops any running tween before the bricks it moves are destroyed.
            StopEMTAnimation();
            // Restores the screen sleep behaviour that InitializeBi turned off.
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            CurrentPathName = null;
            Destroy(BricksRoot);

            StepsList.Clear();
            PathBricksMap.Clear();
            BricksMap.Clear();
            StepBricksList.Clear();

            EMTManager.Clear();
            _explosionMgr.Clear();

            _stepCamera.RegisterGestures(false);

            if (DbixApplication.Instance.DbixAppConfig.CleanupOnExit)
            {
                AssetCache.ClearCache();
                Resources.UnloadUnusedAssets();
            }
        }

        /// <summary>
        /// Editor-only drawing of the bounds that BoundsTracker reports, in yellow, once loading
        /// has created the tracker.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (BoundsTracker != null)
            {
                var old = Gizmos.color;
                Gizmos.color = Color.yellow;
                var bounds = BoundsTracker.GetBounds(0, false);
                Gizmos.DrawWireCube(bounds.center, bounds.size);
                Gizmos.color = old;
            }
        }
    }
}
