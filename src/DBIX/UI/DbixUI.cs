using System.IO;
using LEGO.Base;
using UnityEngine;
using UnityEngine.UI;
using LEGO.DBIX.Model;
using LEGO.Base.Assets;
using LEGO.DBIX.UI.EOP;


//----------------------------------
//  This class controls all UI interactions in the DBIX Viewer
//	Helper functions are exposed in this class for different UI elements to update things / interact with eachother
//----------------------------------
namespace LEGO.DBIX.UI
{
	public class DbixUI : MonoBehaviour
	{
		[SerializeField] private GameObjectLink loadingScreenLink;
		[SerializeField] private BackButtonHandler backButtonHandler;
		[SerializeField] private ChooseYourPathLink chooseYourPathLink;
		[SerializeField] private StepPanelUILink stepPanelUILink;
		[SerializeField] private EopManager eopManager;
        [SerializeField] private PopupGUILink popupGUILink;
        [SerializeField] private FranchiseData franchiseDataHolder;
		
		/// <summary>
		/// Serializable so the franchise list can be filled in the inspector.
		/// </summary>
		[System.Serializable]
		public class Franchise
		{
			public string franchiseName;
			public Color32 primaryColor;
			public Color32 secondaryColor;
			public Color32 EOPBackgroundColor;
			public string backgroundTextureName;
			public Color32 loadingBarEmptyColor;
			public Color32 loadingBarFullColor;
		}
		
		private StepPanelUI stepPanelUI;
		private RectTransform bottomPanel;
		private RectTransform topRightPanel;
		private Image rotateIcon;
		private Image shooterIcon;
		private Image stickerIcon;
		[SerializeField] private Franchise[] franchizeColorInformation;
		private Franchise currentFranchise;
		public Franchise FranchiseInfo { get { return currentFranchise; } }
		private SkuDraft _skuDraft;
		public Vector2 BottomAreaSize { get { return bottomPanel.rect.size; } }
		public Vector2 BottomAreaPosition { get { return new Vector2(bottomPanel.position.x, bottomPanel.position.y); } }
		public Vector2 TopRightAreaSize { get { return topRightPanel.rect.size; } }
		public StepPanelUI StepPanelUI { get { return stepPanelUI; } }
		public DBIXPopupGUI PopupUI { get { return popupGUILink.popupGUI; } }
		public BackButtonHandler BackButtonHandler { get { return backButtonHandler; } }
		
		//----------------------------------
        //  This function sets up all the main things that need to happen in the UI
        //----------------------------------
		public void Setup()
		{
            //If we're not running in BUILD mode, enable the screen to rotate
            //We need to do this because the AppCore would normally do this but it is not present
            //when running in edit mode
            if (LEGOApplication.StandaloneMode == false)
            {
                // Outside standalone mode nothing else turns on landscape autorotation, so it is
                // done here.
                Screen.autorotateToLandscapeRight = true;
                Screen.autorotateToLandscapeLeft = true;
            }
            
            // The prefab is expected to register itself in stepPanelUILink while instantiating,
            // because the link is read straight after.
            Instantiate(DbixApplication.Instance.DbixAppConfig.StepPanelUIPrefab, transform);

			this.stepPanelUI = stepPanelUILink.stepPanelUI;

			// Panels and icons are cached from the step panel, so the properties and icon methods
			// need Setup to have run first.
			this.bottomPanel = stepPanelUI.BottomPanel;
			this.topRightPanel = stepPanelUI.TopRightPanel;

			this.rotateIcon = stepPanelUI.RotateIcon;
			this.shooterIcon = stepPanelUI.ShooterIcon;
			this.stickerIcon = stepPanelUI.StickerIcon;
			
			stepPanelUI.Setup(eopManager);
        }
        
        //----------------------------------
        //  This function is used to control if the rotationicon is visible or not
        //----------------------------------
        public void SetRotationIcon(bool visible)
        {
            rotateIcon.gameObject.SetActive(visible);
        }
		
		//----------------------------------
		//  This function is used when we load a new SKU.
		//----------------------------------
		public void SetNewSkuDraft(SkuDraft draft)
		{
			_skuDraft = draft;
			Show();
		}
		//----------------------------------
		//  Shows the DBIX UI
		//----------------------------------
		public void Show()
		{
			gameObject.SetActive(true);
		}
		
		//----------------------------------
		//  Shows a loading screen
		//----------------------------------
		public void ShowLoading(Entity entity)
		{
			// A null entity shows no loading screen at all.
			if (entity != null)
			{
				loadingScreenLink.gameObject.GetComponent<LoadingScreen>().ShowLoadingScreen(entity, false, false, true);
			}
		}
		
		//----------------------------------
		//  When we are finished loading, the chosen path is notified
		//	The current CurrentPath will be notified
		//----------------------------------
		public void OnFinishLoadingSKU()
		{
			// Notify CurrentPath
			if (chooseYourPathLink.chooseYourPath != null)
			{
				// Passes the draft stored by SetNewSkuDraft; if no SKU was set it passes null.
				chooseYourPathLink.chooseYourPath.InitializeWithSku(this._skuDraft);
			}
		}
		
		public void HideLoading(bool force = false)
		{
			loadingScreenLink.gameObject.GetComponent<LoadingScreen>().CloseLoadingScreen(force);
		}
		
		//----------------------------------
		//  Gets the franchise data which is used to customize the UI colors
		//----------------------------------
		public void SetFranchise(string franchise)
		{
			// Fallback when no entry matches: name "None" with red/blue colours; texture name
			// stays null and loading bar colours stay at zero (transparent black).
			var finalFranchise = new Franchise()
			{
				franchiseName = "None",
				primaryColor = Color.red,
				secondaryColor = Color.blue,
				EOPBackgroundColor = Color.black
			};
			for (int i = 0; i < franchizeColorInformation.Length; ++i)
			{
				// Case-insensitive substring match against the given string, first entry wins, so
				// list order matters; an entry with an empty name matches anything.
				if (franchise.ToLowerInvariant().Contains(franchizeColorInformation[i].franchiseName.ToLowerInvariant()))
				{
					finalFranchise = franchizeColorInformation[i];
					break;
				}
			}

			this.currentFranchise = finalFranchise;

            // Copied field by field into the shared holder so other parts read the current
            // franchise from it.
            franchiseDataHolder.franchiseName = finalFranchise.franchiseName;
            franchiseDataHolder.primaryColor = finalFranchise.primaryColor;
            franchiseDataHolder.secondaryColor = finalFranchise.secondaryColor;
            franchiseDataHolder.EOPBackgroundColor = finalFranchise.EOPBackgroundColor;
            franchiseDataHolder.backgroundTextureName = finalFranchise.backgroundTextureName;
            franchiseDataHolder.loadingBarEmptyColor = finalFranchise.loadingBarEmptyColor;
            franchiseDataHolder.loadingBarFullColor = finalFranchise.loadingBarFullColor;
			
			if (DbixApplication.Instance.DbixAppConfig.HasChooseYourPath && franchiseDataHolder.backgroundTextureName != null)
			{
				// Background path is app name, then "FranchiseBackgrounds/", then the texture
				// name.
				string path = Path.Combine(DbixApplication.Instance.AppName, "FranchiseBackgrounds/", franchiseDataHolder.backgroundTextureName);

				loadingScreenLink.gameObject.GetComponent<LoadingScreen>().SetLoadingBackgroundImage(
					AssetCache.GetLazyLoadResourceEntity<Texture2D>(path)
				);
			}
			loadingScreenLink.gameObject.GetComponent<LoadingScreen>().SetLoadingBricksColors(finalFranchise.loadingBarEmptyColor, finalFranchise.loadingBarFullColor);

			// Needs Setup to have run first, otherwise stepPanelUI is null.
			this.stepPanelUI.SetFranchiseColors(finalFranchise);
		}

        //----------------------------------
        //  This is called when the viewer should return to paths from the BuildInstructions step
        //----------------------------------
        public void ReturnToPaths()
        {
            // Paths are told first, then the step UI is hidden.
            if (chooseYourPathLink.chooseYourPath != null)
            {
	            chooseYourPathLink.chooseYourPath.ReturnFromBI();
            }
            
            //Hide the STepPanelUI
            SetStepUIVisible(false);

		}
		
		//----------------------------------
		//  Sets the step UI to visible or invisible
		//----------------------------------
		public void SetStepUIVisible(bool visible)
		{
			stepPanelUI.gameObject.SetActive(visible);
		}
		
		//----------------------------------
		//  Controls if the Tapbulder icon is visible
		//----------------------------------
		public void ShowShooterIcon(bool show)
		{
			this.shooterIcon.gameObject.SetActive(show);
		}

		//----------------------------------
		//  Controls if the Tapsheet icon is visible
		//----------------------------------
		public void ShowStickerIcon(bool show)
		{
			this.stickerIcon.gameObject.SetActive(show);
		}
	}
}
