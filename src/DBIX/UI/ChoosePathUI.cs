/*
 * Drives a choose-path screen: InitializeWithSku loads the SKU's progress and either lists its
 * submodels or, when there is only one, goes straight to that submodel's paths. Picking a submodel
 * element calls DisplayPaths, and picking a path element calls LoadBIPath, which plays a
 * preloading animation and asks the BI player to load the instructions. `_state` records which
 * view is showing, and BackButtonPressed uses it to step back one level or exit to the parent app.
 * The delete-progress button's visibility is re-evaluated after scrolls, back presses and progress
 * resets.
 */
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBIX.Model;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LEGO.DBIX.UI
{

	public class ChoosePathUI : CYP_Base
	{
		/// <summary>
		/// Submodel most recently passed to DisplayPaths, kept so a back press during loading can
		/// return to its path list; unlike `_loadedSubmodel` it is set even when loading that
		/// submodel's paths fails.
		/// </summary>
		private Submodel loadedSubmodel;
		/// <summary>
		/// Index used to pick the path element to focus after loading or a back press; it is -1
		/// while the submodel list is shown.
		/// </summary>
		private int loadingPathIndex;
		private Coroutine loadBIPathCoroutine;
		private Coroutine showLoadAnimationCoroutine;
		[SerializeField] private Image backgroundImage = default;
		[SerializeField] private Button backButton = default;
		[SerializeField] private Button moreButton = default;
		[SerializeField] private MoreButtonsChoosePath moreButtonsChoosePath = default;
		[SerializeField] private GameObjectLink loadingScreenLink = default;
		[SerializeField] private ScrollViewController scrollViewController = default;
		[SerializeField] private RectTransform contentParentRect = default;
		[SerializeField] private PopupGUILink popupGUILink = default;
		[SerializeField] private ScrollViewContentsDeleteProgress scrollViewContentsDeleteProgress = default;
		[SerializeField] private Image loadPathImage = default;
		[SerializeField] private AnimationCurve loadingAnimationCurve = default;
		[SerializeField] private CameraBackground cameraBackground = default;
		[SerializeField] private GameObject particleCamera = default;
		[SerializeField] private ConfettiPainter confettiPainter = default;
		#region PREFABS
		[Space, Header("Prefabs")]
		[SerializeField] private SubmodelElement submodelElementPrefab = default;
		[SerializeField] private PathElement pathElementPrefab = default;
		#endregion // PREFABS
		[SerializeField] private FranchiseData franchiseDataHolder = default;
		[SerializeField] private Mask mask = default;
		[SerializeField] private Image maskImage = default;

		private BiProgressTracker _biProgressTracker;
		private SkuDraft _skuDraft;
		private PathDraft _activePath;
		/// <summary>
		/// Submodel whose path elements currently exist in `pathElements`; it is set only after
		/// LoadSubmodelPaths succeeds and lets DisplayPaths reuse elements instead of rebuilding
		/// them.
		/// </summary>
		private Submodel _loadedSubmodel;
		private List<SubmodelElement> submodelsElements;
		private List<PathElement> pathElements;
		private int _lastSelectedSubmodelIndex;
		private int _lastSelectedPathIndex;
		public State CurrentState { get { return _state; } }
		private State _state;
		public delegate void BackButtonHandler();
		public event BackButtonHandler BackButtonEvent;
		/// <summary>
		/// NONE until a view is displayed, SUBMODEL_VIEW and PATH_VIEW for the two lists,
		/// LOADING_PATH_VIEW from the start of a path load, PROGRESS_RESET_VIEW while resetting
		/// progress.
		/// </summary>
		public enum State
		{
			NONE,
			SUBMODEL_VIEW,
			PATH_VIEW,
			LOADING_PATH_VIEW,
			PROGRESS_RESET_VIEW,
		}

		public void StopAnimations()
		{
			scrollViewController.StopAnimations();
		}

		protected override void Awake()
		{
			base.Awake();
			scrollViewController.GotoItemDoneEvent += ScrollViewController_GotoItemDoneEvent;
			backButton.onClick.RemoveAllListeners();
			backButton.onClick.AddListener(BackButtonPressed);
			// Removing the handler before adding it keeps at most one subscription, and OnDestroy
			// removes it again.
			BiPlayer.BiLoadedWaitingEvent -= BiPlayer_BiLoadedWaitingEvent;
			BiPlayer.BiLoadedWaitingEvent += BiPlayer_BiLoadedWaitingEvent;
		}

		/// <summary>
		/// Runs when the loaded BI is waiting: it hides the back button and locks all input until
		/// ScrollViewController_GotoItemDoneEvent unlocks it.
		/// </summary>
		private void BiPlayer_BiLoadedWaitingEvent()
		{
			backButton.gameObject.SetActive(false);
			InputManager.Instance.SetLockedZones(InputManager.Zone.ALL);
		}

		/// <summary>
		/// OnEnable and OnDisable work as a pair, so the back action is registered and multitouch
		/// is disabled only while the screen is active.
		/// </summary>
		void OnEnable()
		{
			if (cameraBackground != null)
			{
				cameraBackground.enabled = false;
			}

			DbixApplication.Instance.DbixUI.BackButtonHandler.AddBackButtonAction(BackButtonPressed);
			Input.multiTouchEnabled = false;
			backButton.gameObject.SetActive(true);

			maskImage.enabled = true;
			mask.enabled = true;
			Application.targetFrameRate = 60;
		}

		void OnDisable()
		{
			if (cameraBackground != null)
			{
				cameraBackground.enabled = true;
			}

			DbixApplication.Instance.DbixUI.BackButtonHandler.RemoveBackButtonAction(BackButtonPressed);
			Input.multiTouchEnabled = true;

			mask.enabled = false;
			maskImage.enabled = false;
		}



		private void ScrollViewController_GotoItemDoneEvent()
		{
			CheckShowDeleteProgressButton();
			InputManager.Instance.SetLockedZones(InputManager.Zone.NONE);
		}

		private void EnableCheckmarkButtons(bool enable)
		{
			if (pathElements != null)
			{
				for (int i = 0; i < pathElements.Count; i++)
				{
					if (pathElements[i].isActiveAndEnabled)
					{
						pathElements[i].EnableCheckmarkButton(enable);
					}
				}
			}
		}

		/// <summary>
		/// The button is shown only when every path element is active and completed, so an empty
		/// but non-null list shows it and a null list hides it.
		/// </summary>
		private void CheckShowDeleteProgressButton()
		{
			// Don't allow change of state to this button when in this state
			if (_state == State.PROGRESS_RESET_VIEW)
			{
				return;
			}
			if (pathElements == null)
			{
				moreButtonsChoosePath.ShowDeleteProgressButton(false);
				return;
			}
			for (int i = 0; i < pathElements.Count; i++)
			{
				if (!pathElements[i].gameObject.activeInHierarchy || !pathElements[i].PathCompleted)
				{
					moreButtonsChoosePath.ShowDeleteProgressButton(false);
					return;
				}
			}
			moreButtonsChoosePath.ShowDeleteProgressButton(true);
		}

		public override void InitializeWithSku(SkuDraft skuDraft)
		{
			SetFranchiseColors();
			DbixApplication.Instance.OnExitToParentApp -= ExitingToParentApp;
			DbixApplication.Instance.OnExitToParentApp += ExitingToParentApp;

			scrollViewController.gameObject.SetActive(true);
			_state = State.NONE;
			_skuDraft = skuDraft;
			gameObject.SetActive(true);
			moreButton.onClick.RemoveAllListeners();
			moreButton.onClick.AddListener(() => { ToggleMoreButtonsPanel(true); });
			_biProgressTracker = DbixApplication.Instance.BiProgressTracker;
			// Progress has to be loaded before DisplaySubmodels, because each element reads its
			// progress from the tracker when it is created.
			_biProgressTracker.LoadSkuProgress(_skuDraft);
			_lastSelectedSubmodelIndex = 0;
			_lastSelectedPathIndex = 0;
			DisplaySubmodels();
		}

		void OnDestroy()
		{
			DbixApplication.Instance.OnExitToParentApp -= ExitingToParentApp;
			BiPlayer.BiLoadedWaitingEvent -= BiPlayer_BiLoadedWaitingEvent;
			BackButtonEvent = null;
		}

		private void ToggleMoreButtonsPanel(bool toggle = true)
		{
			moreButtonsChoosePath.ToggleOnOff(toggle);
		}
		public void SetFranchiseColors()
		{
			// Looks up a background named after the franchise and falls back to the default
			// texture if that lookup returns null.
			var path = "CYP/FranchiseBackgrounds/gfx_background_" + franchiseDataHolder.franchiseName;

			Texture2D backgroundImageTexture = AssetCache.GetLazyLoadResourceEntity<Texture2D>(path);
			if (backgroundImageTexture == null)
			{
				backgroundImageTexture = AssetCache.GetLazyLoadResourceEntity<Texture2D>("CYP/FranchiseBackgrounds/gfx_background_default");
			}

			// The sprite covers the whole texture with its pivot at the lower-left corner, and is
			// drawn tiled.
			backgroundImage.sprite = Sprite.Create(backgroundImageTexture,
				new Rect(0f, 0f, backgroundImageTexture.width, backgroundImageTexture.height),
				Vector2.zero);
			backgroundImage.type = Image.Type.Tiled;
			confettiPainter.SetFranchiseColours(franchiseDataHolder.primaryColor, franchiseDataHolder.secondaryColor);
		}
		
		/// <summary>
		/// A null entity shows only the background and hides the list, without opening the loading
		/// screen.
		/// </summary>
		public void ShowLoading(Entity entity)
		{
			gameObject.SetActive(true);
			backgroundImage.gameObject.SetActive(true);
			if (entity != null)
			{
				loadingScreenLink.gameObject.GetComponent<LoadingScreen>().ShowLoadingScreen(entity, false, false, true);
			}
			scrollViewController.gameObject.SetActive(false);
			CheckShowDeleteProgressButton();
		}

		IEnumerator ShowLoadingCoroutine(Sprite pathSprite, Vector2 imageSize, Vector2 startPosition)
		{
			ShowLoading(null);
			// The animation coroutine is stored so that BackButtonPressed can stop it while it is
			// still playing.
			yield return showLoadAnimationCoroutine = StartCoroutine(loadingScreenLink.gameObject.GetComponent<LoadingScreen>().ShowPreloadingAnimation(pathSprite, imageSize, startPosition));
		}

		/// <summary>
		/// Passing true also hides the background, which happens when control passes to the step
		/// UI.
		/// </summary>
		public void HideLoading(bool hideBackground)
		{
			scrollViewController.gameObject.SetActive(true);
			loadingScreenLink.gameObject.GetComponent<LoadingScreen>().CloseLoadingScreen(false);
			if (hideBackground)
			{
				backgroundImage.gameObject.SetActive(false);
			}
		}

		public void StopLoadingScreenAnimation()
		{
			loadingScreenLink.gameObject.GetComponent<LoadingScreen>().HideKickOffAnimation();
		}

		public override void ReturnFromBI()
		{
			// Goes back to path view and refreshes every path element's progress, then focuses the
			// last path that was opened.
			_state = State.PATH_VIEW;
			gameObject.SetActive(true);
			backgroundImage.gameObject.SetActive(true);
			CheckShowDeleteProgressButton();

			// A path the host opened itself (DBIXManager.LoadPathFromSubmodel) comes back to the
			// paths of its submodel, which the list has not shown yet.
			if (_loadedSubmodel != DbixApplication.Instance.Submodel)
				DisplayPaths(DbixApplication.Instance.Submodel, DbixApplication.Instance.Submodel.Index);
			for (int i = 0; i < pathElements.Count; i++)
			{
				pathElements[i].ShowTrashcanCleanup();
				pathElements[i].UpdateProgress();
			}
			scrollViewController.SetFocusedItem(_lastSelectedPathIndex, false);
		}

		public void EnterResetProgressView()
		{
			ToggleMoreButtonsPanel(false);
			_state = State.PROGRESS_RESET_VIEW;
		}

		public void ExitProgressResetView()
		{
			moreButtonsChoosePath.ShowDeleteProgressButton(false);
			_state = State.PATH_VIEW;
		}

		/// <summary>
		/// With more than one submodel, the submodel elements are created once and shown again on
		/// later visits; with only one, its paths are shown at index 0 instead.
		/// </summary>
		private void DisplaySubmodels()
		{
			loadedSubmodel = null;
			loadingPathIndex = -1;
			ToggleMoreButtonsPanel(false);
			if (_skuDraft.Submodels.Count > 1)
			{
				_state = State.SUBMODEL_VIEW;
				scrollViewController.gameObject.SetActive(true);
				if (submodelsElements == null)
				{
					submodelsElements = new List<SubmodelElement>();
					LoadSubmodels();
				}
				else
				{
					EnablePaths(false);
					EnableSubmodels(true);
				}
				scrollViewController.SetFocusedItem(_lastSelectedSubmodelIndex, false);
			}
			else
			{
				DisplayPaths(_skuDraft.Submodels[0], 0);
			}
		}

		/// <summary>
		/// When the submodel is already loaded, only visibility is swapped and the previous path
		/// focus is kept; otherwise the old path elements are destroyed, new ones are built, and
		/// focus resets to 0.
		/// </summary>
		private void DisplayPaths(Submodel submodel, int submodelIndex, bool immediately = false)
		{
			loadedSubmodel = submodel;
			ToggleMoreButtonsPanel(false);
			_lastSelectedSubmodelIndex = submodelIndex;
			_state = State.PATH_VIEW;
			//Already loaded
			if (_loadedSubmodel == submodel)
			{
				EnableSubmodels(false);
				EnablePaths(true);
			}
			else //Load new submodel
			{
				if (pathElements != null)
				{
					for (int i = 0; i < pathElements.Count; i++)
					{
						Destroy(pathElements[i].gameObject);
					}
					pathElements.Clear();
				}
				else
				{
					pathElements = new List<PathElement>();
				}

				EnableSubmodels(false);

				LoadSubmodelPaths(submodel);

				_lastSelectedPathIndex = 0;
				// Closes any loading screen but keeps the background visible.
				HideLoading(false);
			}
			scrollViewController.SetFocusedItem(_lastSelectedPathIndex, immediately);
		}

		private void EnableSubmodels(bool enable)
		{
			if (submodelsElements != null)
			{
				for (int i = 0; i < submodelsElements.Count; i++)
				{
					submodelsElements[i].gameObject.SetActive(enable);
				}
			}
		}

		private void EnablePaths(bool enable)
		{
			if (pathElements != null)
			{
				for (int i = 0; i < pathElements.Count; i++)
				{
					pathElements[i].gameObject.SetActive(enable);
				}
			}
		}

		private void BackButtonPressed()
		{
			DbixApplication.Instance.AudioManager.PlayGenericClickSound();

            // Downloads are stopped before the state switch, so leaving any view cancels requests
            // that are still running.
            RequestOperator.Instance.StopDownloads();

            if (pathElements != null)
			{
				for (int i = 0; i < pathElements.Count; i++)
				{
					if (pathElements[i].gameObject.activeInHierarchy)
					{
						pathElements[i].ShowTrashcanCleanup();
					}
				}
			}

			switch (_state)
			{
				// Cancels a path load: the path list is rebuilt immediately, the chosen element's
				// image is hidden while the loading screen animates back to its position, and it
				// is shown again in the callback.
				case State.LOADING_PATH_VIEW:
					Application.targetFrameRate = 60;
					// The path that loads is the one to return focus to.
					_lastSelectedPathIndex = loadingPathIndex;
					DisplayPaths(loadedSubmodel, _lastSelectedSubmodelIndex, true);
					pathElements[_lastSelectedPathIndex].ShowMainImage(false);

					// loadBIPathCoroutine is cleared once LoadBI has been called, so both
					// coroutines are stopped only if the back press comes during the preloading
					// animation.
					if (loadBIPathCoroutine != null)
					{
						StopCoroutine(loadBIPathCoroutine);
						StopCoroutine(showLoadAnimationCoroutine);
						loadBIPathCoroutine = null;
					}
					StartCoroutine(loadingScreenLink.gameObject.GetComponent<LoadingScreen>().ShowBackFromLoadingCoroutine(
						pathElements[_lastSelectedPathIndex].GetMainImagePos(), () => { pathElements[_lastSelectedPathIndex].ShowMainImage(true); }));

					break;
				case State.SUBMODEL_VIEW:
					loadingScreenLink.gameObject.GetComponent<LoadingScreen>().CloseLoadingScreen(true);
					DbixApplication.Instance.ExitToParentApp();
					break;
				// With several submodels, going back from paths returns to the submodel list; with
				// one submodel it leaves the app, like SUBMODEL_VIEW and NONE.
				case State.PATH_VIEW:
					BackButtonEvent?.Invoke();

					if (_skuDraft.Submodels.Count > 1)
					{
						DisplaySubmodels();
					}
					else
					{
						loadingScreenLink.gameObject.GetComponent<LoadingScreen>().CloseLoadingScreen(true);
						DbixApplication.Instance.ExitToParentApp();
					}
					break;
				case State.NONE:
					loadingScreenLink.gameObject.GetComponent<LoadingScreen>().CloseLoadingScreen(true);
					DbixApplication.Instance.ExitToParentApp();
					break;
				// Ends the reset animation and returns to path view; the check after the switch
				// then runs with PATH_VIEW, so it can change the button again.
				case State.PROGRESS_RESET_VIEW:
					scrollViewContentsDeleteProgress.ExitProgressResetAnimation(scrollViewContentsDeleteProgress.BunchOutID);
					CheckShowDeleteProgressButton();
					_state = State.PATH_VIEW;
					break;
			}
			// Re-evaluated after the switch because the state may have changed.
			CheckShowDeleteProgressButton();
		}

		private void LoadSubmodels()
		{
			for (int i = 0; i < _skuDraft.Submodels.Count; i++)
			{
				SubmodelElement submodelElement = Instantiate(submodelElementPrefab, contentParentRect.transform, false);
				// DisplayPaths is passed in as the selection callback, so choosing a submodel
				// element opens its path list.
				submodelElement.Init(_skuDraft.Submodels[i], _biProgressTracker.GetSubmodelProgress(_skuDraft.Submodels[i]), contentParentRect,
					DisplayPaths, franchiseDataHolder.primaryColor, franchiseDataHolder.secondaryColor, particleCamera);
				submodelElement.indexInList = i;
				submodelsElements.Add(submodelElement);
				submodelElement.gameObject.SetActive(true);
			}
		}

		private void LoadSubmodelPaths(Submodel submodel)
		{
			// If the submodel fails to load, no path elements are built and `_loadedSubmodel`
			// stays unchanged; a popup then offers only an exit to the parent app.
			bool loadSubModels = DbixApplication.Instance.LoadSubModel(submodel);
			if (loadSubModels)
			{
				_state = State.PATH_VIEW;

				_loadedSubmodel = submodel;
				for (int i = 0; i < submodel.Paths.Count; i++)
				{
					PathElement pathElement = Instantiate(pathElementPrefab, contentParentRect.transform, false);
					pathElement.Init(submodel.Paths[i], _biProgressTracker.GetPathProgress(submodel, submodel.Paths[i]), LoadBIPath, franchiseDataHolder.primaryColor, franchiseDataHolder.secondaryColor, particleCamera);
					pathElement.indexInList = i;
					// After a path's progress is reset, the more-buttons panel closes and the
					// delete button is re-checked, because not all paths may be complete anymore.
					pathElement.ResetProgressEvent += () =>
					{
                        ToggleMoreButtonsPanel(false);
                        CheckShowDeleteProgressButton();
                    };
					pathElements.Add(pathElement);
					pathElement.gameObject.SetActive(true);
				}
			}
			else
			{
				LEGOLogger.LogWarning("Error parsing the LXFML");
				popupGUILink.popupGUI.ShowPopUpPanel(Constants.LXFML_DATA_DAMAGED, false, null,
					() =>
					{
						DbixApplication.Instance.ExitToParentApp();
					}, null, null);
            }
				
		}
		
		private void LoadBIPath(Submodel.Path path, PathProgress pathProgress, int pathIndex, Sprite pathSprite, Vector2 imageSize, Vector2 startPosition)
		{
			// The frame rate drops to 30 while loading; OnEnable and the loading-cancel branch of
			// BackButtonPressed set it back to 60.
			Application.targetFrameRate = 30;
			DbixApplication.Instance.AudioManager.PlayGenericClickSound();
			this.particleCamera.SetActive(false);
			for (int i = 0; i < pathElements.Count; i++)
			{
				if (pathElements[i].gameObject.activeInHierarchy)
				{
					pathElements[i].ShowTrashcanCleanup();
				}
			}
			loadBIPathCoroutine = StartCoroutine(LoadBIPathCoroutine(path, pathSprite, imageSize, startPosition));
		}

		IEnumerator LoadBIPathCoroutine(Submodel.Path path, Sprite pathSprite, Vector2 imageSize, Vector2 startPosition)
		{
			// The state is set before the animation starts, so a back press during preloading goes
			// to the LOADING_PATH_VIEW branch.
			_state = State.LOADING_PATH_VIEW;
			// The index comes from the path's name in the root sub-build and is then used as an
			// index into `pathElements`.
			loadingPathIndex = DbixApplication.Instance.BuildingInstruction.RootSubBuild.GetPathIndex(path.PathName);
			yield return StartCoroutine(ShowLoadingCoroutine(pathSprite, imageSize, startPosition));

			_activePath = DbixApplication.Instance.BiPlayer.LoadBI(path, () =>
			{
				// The screen is handed to the step UI only if the loaded path reports it is
				// complete.
				if (_activePath.IsComplete())
				{
					_lastSelectedPathIndex = loadingPathIndex;
					DbixApplication.Instance.DbixUI.SetStepUIVisible(true);
					gameObject.SetActive(false);
					HideLoading(true);
				}
			}, (string error, bool timed) =>
			{
				// When the popup is closed, the screen is restored as if returning from BI, which
				// puts it back in path view.
				popupGUILink.popupGUI.ShowPopUpPanel(error, timed, () =>
				{
					HideLoading(false);
					ReturnFromBI();
				});
			});
			loadingScreenLink.gameObject.GetComponent<LoadingScreen>().SetLoadingEntity(_activePath);
			loadBIPathCoroutine = null;
		}

		private void ExitingToParentApp()
		{
			CleanUp();
			gameObject.SetActive(false);
		}

		/// <summary>
		/// Clearing the lists and `_loadedSubmodel` means the next InitializeWithSku rebuilds every
		/// element from scratch.
		/// </summary>
		private void CleanUp()
		{
			_loadedSubmodel = null;
			_skuDraft = null;

			if (submodelsElements != null)
			{
				for (int i = 0; i < submodelsElements.Count; i++)
				{
					Destroy(submodelsElements[i].gameObject);
				}
				submodelsElements.Clear();
				submodelsElements = null;
			}

			if (pathElements != null)
			{
				for (int i = 0; i < pathElements.Count; i++)
				{
					Destroy(pathElements[i].gameObject);
				}
				pathElements.Clear();
				pathElements = null;
			}
		}
	}
}
