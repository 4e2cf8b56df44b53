using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using LEGO.Base;
using LEGO.AB.Model;
namespace LEGO.AB.UI
{
	/// <summary>
	/// Defines the main class for the Avatar Builder GUI.
	/// </summary>
	public class AvatarBuilderGUI : MonoBehaviour
	{
        #region Public members
        public static readonly string INTERNET_LOSS_FINISHED_EDIT = "InternetLossPanel_FinishedEdit";
        public static string StoredSessionOutfitXml;
		public enum DeviceType : int
		{
			UNKNOWN = 0,
			TABLET = 1,
			PHONE = 2
		};                                                                      //!< Define the device type that this instance of the application is running on.
                                                                                //!< Recognised possible types are iPad, iPhone and Android.
		public ItemGUI ItemGUI;
		public WardrobeGUI WardrobeGUI;
		public ABPopupGUI PopupGUI;

		public GameObject BackgroundCamera;
		public GameObject MainLoadingIndicator;
		public GameObject BackButtonGO;
        public GameObject IPadBackground;

        public GameObject LoadingViewGO;

        public CanvasGroup MainCanvasGroup;                                     //!< Holds a reference to the CanvasGroup component on the root Canvas.
		public CanvasGroup HeaderCanvasGroup;                                   //!< Holds a reference to the CanvasGroup component on the header Panel.
		public CanvasGroup WardrobeCanvasGroup;                                	//!< Holds a reference to the CanvasGroup component on the Wardrobe Panel.
		public CanvasGroup ItemCanvasGroup;                                     //!< Holds a reference to the CanvasGroup component on the Item GUI Panel.
		public CanvasGroup WorldCanvasGroup;                                    //!< Holds a reference to the CanvasGroup component on the world-space GUI.

		public AvatarCamera AvatarCamera;                                       //!< Holds a reference to the AvatarCamera object.
		public Button NewMinifigureButton;                                      //!< Holds a reference to the UI button that creates a new Minifigure upon selection.
		public Button NewMinidollButton;                                        //!< Holds a reference to the UI button that can only appear on iPads to create a new MiniDoll upon selection.

		public ScreenOrientation InitialOrientation;                            //!< Set the orientation of the device.
		public Transform TopBarTextT;                                           //!< Text element of the top-bar.
		public RectTransform[] ElementsToHide;                                  //!< Array of all the GUI elements to hide
		public RectTransform OutfitString;                                      //!< Perfect Path presentation element
		public RectTransform StatusBarRectT;                                    //!< RectTransform for the dynamic status bar
		public RectTransform NavigationBarRectT;                                //!< RectTransform for the dynamic navigation bar
		public RectTransform ItemGUIRectT;                                      //!< RectTransform for the item GUI elements (tile grid, categories)
		public RectTransform WardrobeFullRectT;                                 //!< RectTransform for the wardrobe's main background 

		[SerializeField]
		private string[] _culture;                                   //!< Culture that holds the avatar builder GUI elements
		[SerializeField]
		private int _currentCultureLoaded;

		/// <summary>
		/// Gets the device type that this instance of the application is running on;
		/// </summary>
		public static DeviceType Device
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a value indicating whether or not the user interface should be blocking all inputs.
		/// </summary>
		/// <value><c>true</c> for blocking; otherwise, <c>false</c>.</value>
		public static bool InterfaceLock
		{
			get;
			private set;
		}
        #endregion
        #region Public Methods
        /// <summary>
        /// Setup this instance.
        /// </summary>
        public void Setup()
		{
			LoadLocalizedGUIText();
			// Anchors are fractions of the screen, so the pixel bar height is divided by
			// Screen.height; a 48 px bar on a 1920 px screen puts anchorMin.y at 0.975.
			StatusBarRectT.anchorMin 		= new Vector2(0.0f, 1.0f - LEGOApplication.StatusBarHeight / Screen.height);
			StatusBarRectT.anchorMax 		= new Vector2(1.0f, 1.0f);
			StatusBarRectT.offsetMin 		= Vector2.zero;
			StatusBarRectT.offsetMax 		= Vector2.zero;

			// The navigation bar is stacked directly under the status bar, so this must run after
			// the status bar anchors are set.
			NavigationBarRectT.anchorMin 	= new Vector2(0.0f, 	StatusBarRectT.anchorMin.y - (LEGOApplication.NavigationBarHeight / Screen.height));
			NavigationBarRectT.anchorMax 	= new Vector2(1.0f, 	StatusBarRectT.anchorMin.y);
			NavigationBarRectT.offsetMin = Vector2.zero;
			// The one-unit top offset overlaps the status bar slightly.
			NavigationBarRectT.offsetMax = new Vector2(0.0f, 1.0f);
			// The item GUI and the wardrobe background end where the navigation bar begins, so
			// they depend on the two bar anchors above.
			ItemGUIRectT.anchorMax = new Vector2(1.0f, NavigationBarRectT.anchorMin.y);
			ItemGUIRectT.offsetMax = new Vector2(0.0f, 1.0f);
			WardrobeFullRectT.anchorMax = ItemGUIRectT.anchorMax;
			WardrobeFullRectT.offsetMax = Vector2.zero;

			// Device is read after the layout anchors are set and before the phone branch and
			// ItemGUI.Setup, which both rely on it.
			AvatarBuilderGUI.Device = GetDeviceType();

			//	Stretch the wardrobe and lock to portrait for iPhone and Android.
			if (AvatarBuilderGUI.Device == DeviceType.PHONE)
			{
				// On phones the wardrobe is stretched to the full width; only the horizontal
				// anchors change and the vertical ones are kept.
				RectTransform wardrobeRect = this.WardrobeGUI.WardrobeFullRect;

				//	No need to remove screen space for top bar
				wardrobeRect.anchorMax = new Vector2(1, wardrobeRect.anchorMax.y);
				wardrobeRect.anchorMin = new Vector2(0, wardrobeRect.anchorMin.y);

				wardrobeRect.offsetMax = Vector2.zero;
				wardrobeRect.offsetMin = Vector2.zero;

#pragma warning disable CS0618 // Disable warnings due to auto-rotation being outdated on 2019.3
				Screen.autorotateToLandscapeRight	= false;
				Screen.autorotateToLandscapeLeft	= false;
				Screen.autorotateToPortraitUpsideDown = false;
				Screen.autorotateToPortrait = true;
#pragma warning restore CS0618 // Do not disable warnings due to auto-rotation being outdated on 2019.3
			}
			else
			{
#pragma warning disable CS0618 // Disable warnings due to auto-rotation being outdated on 2019.3
				Screen.autorotateToPortraitUpsideDown = false;
				Screen.autorotateToPortrait = false;

				Screen.autorotateToLandscapeRight	= true;
				Screen.autorotateToLandscapeLeft	= true;
#pragma warning restore CS0618 // Do not disable warnings due to auto-rotation being outdated on 2019.3
			}

			// AutoRotation is needed for the autorotate flags set above to take effect; a fixed
			// orientation would ignore them.
			Screen.orientation = ScreenOrientation.AutoRotation;

			this.WardrobeGUI.SetupWardrobe();
			this.ItemGUI.Setup(Device);

			this.BackButtonGO.SetActive(false);
		}

		private static DeviceType GetDeviceType()
		{
			// Landscape at startup counts as a tablet and anything else, including a square
			// screen, counts as a phone, so the result depends on how the device is held when
			// Setup runs.
			return (Screen.width > Screen.height) ? DeviceType.TABLET : DeviceType.PHONE;
		}

		/// <summary>
		/// Initialise this instance setting visual states to a default state.
		/// </summary>
		public void Init()
		{
			// Header and wardrobe are passed explicitly because SetInteractableCanvasGroups leaves
			// them disabled by default.
			this.SetInteractableCanvasGroups(true, true, true);
			this.LoadingViewGO.SetActive(false);
		}

        /// <summary>
        /// Gets the screen scale.
        /// </summary>
        /// <value>The screen scale.</value>
        public Vector2 ScreenScale
		{
			get
			{
				CanvasScaler scaler = this.MainCanvasGroup.gameObject.GetComponentInChildren<CanvasScaler>();

				if (scaler)
				{
					// This is the ratio of the reference resolution to the real screen; a 1024
					// reference on a 2048 px screen gives 0.5. Without a CanvasScaler the scale is
					// 1:1.
					return new Vector2(scaler.referenceResolution.x / Screen.width, scaler.referenceResolution.y / Screen.height);
				}
				return Vector2.one;
			} //END get
		} //END ScreenScale

		/// <summary>
		/// Update this instance.
		/// </summary>
		private void Update()
		{
			//	Detect back button pressed on Android.
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				// Escape closes an open popup first, and only goes back a screen when no popup was
				// dismissed.
				if(!PopupGUI.DiscardPopup())
				{
					this.DoneButtonHandler();
				}
			}
		}

		/// <summary>
		/// Turns the graphc elements.
		/// </summary>
		/// <param name="state">If set to <c>true</c> state.</param>
		public void TurnGraphcElements (bool state)
		{
			for(int i = 0; i < ElementsToHide.Length; i++)
			{
				ElementsToHide[i].gameObject.SetActive(state);
			}
		} //END TurnGraphcElements

		/// <summary>
		/// Lock user interface input and return a void callback to unlock the user interface.
		/// </summary>
		/// <param name="showMainLoadingIndicator">If set to <c>true</c> show main loading indicator.</param>
		/// <param name="lockCanvases">If set to <c>true</c> lock canvases.</param>
		public Action LockAndHandler(bool showMainLoadingIndicator = false, bool lockCanvases = true)
		{	
			if(showMainLoadingIndicator)
			{
				this.MainLoadingIndicator.SetActive(true);
			}
			AvatarBuilderGUI.InterfaceLock = true;

            if (lockCanvases)
            {
                // Locking disables all five groups, because the default arguments turn off the
                // header and wardrobe too.
                this.SetInteractableCanvasGroups(false);
            }		

			return delegate {

				AvatarBuilderGUI.InterfaceLock = false;
				if (showMainLoadingIndicator)
				{
					MainLoadingIndicator.SetActive(false);
				}

                if (lockCanvases)
                {
				    // Unlocking always re-enables every group, whatever their state was before the
				    // lock.
				    this.SetInteractableCanvasGroups(true, true, true);
                }				
			};
		}

		/// <summary>
		/// Sets the state of the user interfaces CanvasGroup interactiblity.
		/// </summary>
		/// <param name="state">If set to <c>true</c> state.</param>
		/// /// <param name="enableWardrobe">If set to <c>true</c> enable wardrobe.</param>
		/// /// <param name="enableTopBar">If set to <c>true</c> enable top bar.</param>
		private void SetInteractableCanvasGroups(bool state, bool enableWardrobe = false, bool enableTopBar = false)
		{
			this.MainCanvasGroup.interactable = state;
            
			this.ItemCanvasGroup.interactable = state;
			this.WorldCanvasGroup.interactable = state;

			this.HeaderCanvasGroup.interactable = enableTopBar;
			this.WardrobeCanvasGroup.interactable = enableWardrobe;
		} //END SetInteractableCanvasGroups
        /// <summary>
        /// Changes the canvas alpha.
        /// </summary>
        /// <param name="alpha">Alpha.</param>
        public void ChangeCanvasAlpha(float alpha)
		{
			MainCanvasGroup.alpha = alpha;			//	Hide ItemGUIView
			WardrobeCanvasGroup.alpha = alpha;
		} //END ChangeCanvasAlpha
        /// <summary>
        /// Donebuttons the handler.
        /// </summary>
        public void DoneButtonHandler()
		{
			//	No sense in handling interaction events if the user interface is "locked",
			//	better to do nothing instead.
			if(AvatarBuilderGUI.InterfaceLock == true)
			{
				return;
			}
			//	detect state
			if (AvatarBuilder.AppState == AvatarBuilder.AvatarBuilderState.ITEM_EDITTING) 
			{
				AvatarBuilder.Instance.AvatarAudio.PlayUISound("click", false);
				AvatarBuilder.Instance.Main.OnTrackNavigation( "avatarbuilder");

				//	Stop any pending downloads.
				RequestOperator.Instance.StopDownloads();		

				Action unlockInterface = null;

				//check for dirty
				if(Model.Avatar.Active.GenerateOutfitXmlFromItemHierarchy() != AvatarBuilderGUI.StoredSessionOutfitXml)
				{
					//Only if there were changes to the avatar, we need to loop through all the items to update the avatar
					unlockInterface = LockAndHandler(true);
					this.WardrobeGUI.OnFinishEditAvatar((EntityStatus status, Entity caller) =>
			    		{
			    			// The callback acts only on complete or failed; any other status
			    			// leaves the interface locked until a later callback.
			    			if(caller.IsComplete())
			    			{
								this.WardrobeGUI.OnAvatarShared(Model.Avatar.Active, false);
								this.ReturnToWardrobe(unlockInterface);
							}
							else if(caller.IsFailed())
							{
								this.AvatarCamera.SetCameraTransformation();
								// unlockInterface is handed to the popup as well as to
								// ReturnToWardrobe, so the lock can be released from either route.
								this.PopupGUI.ShowPopUpPanel(AvatarBuilderGUI.INTERNET_LOSS_FINISHED_EDIT, true, unlockInterface, () =>
								{
									this.WardrobeGUI.OnFailUpdateAvatar();
									this.ReturnToWardrobe(unlockInterface);	//	Leave outfit as it is.
								},null,null);
							}
			    		});				
				}
				else
				{
					//	There isn't anything to do but save what we've got for the player when
					//	they return to the Wardrobe.
					unlockInterface = LockAndHandler(false);
					// With no changes, only the transition runs, without resetting side avatars or
					// the camera.
					StartCoroutine (this.ReturnToWardrobeRoutine(unlockInterface));
				}
			} 
			else 
			{
				// Outside item editing, the done button closes the whole builder.
				this.CloseAvatarBuilder(true, true);
			}
		}

        public void CloseAvatarBuilder(bool stopDownloads=true, bool callBuilderClose=true)
        {
            this.WardrobeGUI.StopAvatarSlideSelectionRoutine();
            if (stopDownloads)
            {
                RequestOperator.Instance.StopDownloads();
            }
            if (callBuilderClose)
            {
                AvatarBuilder.Instance.CloseAvatarBuilder(true);
            }
        }

        /// <summary>
        /// Helper function to handle the return to the wardrobe.
        /// </summary>
        private void ReturnToWardrobe(Action interfaceLock)
		{
			// Side avatars are reset before the camera records them, so the camera works from the
			// new set.
			this.WardrobeGUI.ReSetSideAvatars();
			this.AvatarCamera.RecordActiveAvatars(WardrobeGUI.SideAvatars);
			this.AvatarCamera.SetCameraTransformation();
			this.AvatarCamera.RepositionAuxiliaryCameras();
                
			//	Cause the previous road of avatars to be re-constructed.
			this.AvatarCamera.ReSetStartRoutineParameters();
			StartCoroutine(this.ReturnToWardrobeRoutine(interfaceLock));
		} //END ReturnToWardrobe

		/// <summary>
		/// Return to the Wardrobe is a coroutine.
		/// </summary>
		private IEnumerator ReturnToWardrobeRoutine(Action interfaceLock)
		{
            EventManager.Instance?.TriggerEvent(new ToggleTutorialCanvasEvent(false));
            this.ItemGUI.ToggleActive(false);
            StartCoroutine(this.ItemGUI.HideItemGUIWindows());
            // Item windows hide in parallel, but the wardrobe waits for the camera return to
            // finish before it is reactivated.
            yield return StartCoroutine(this.AvatarCamera.ReturnToWardrobeRoutine());
            EventManager.Instance?.TriggerEvent(new ChangeStateEvent<ABTutorial.TutorialState>(ABTutorial.TutorialState.ArrowPencil));
            this.WardrobeGUI.ToggleActive(true);
            this.WardrobeGUI.WardrobeFullRect.GetComponent<CanvasGroup>().blocksRaycasts = true;
            this.WardrobeGUI.ChangeActiveAvatar(Model.Avatar.Active);
            this.AvatarCamera.enabled = false;
            // The lock is released last, only after the wardrobe is fully restored; a null handler
            // is allowed.
            interfaceLock?.Invoke();
		} //END ReturnToWardrobeRoutine

		/// <summary>
		/// Helper function to handle localization updates.
		/// </summary>
		public void LoadLocalizedGUIText()
		{
			string localizeIdBase = "GUI/";
			// Localisation keys are built as "GUI/" plus an id, and the same prefix is passed on
			// to the popup panels.
			TopBarTextT.GetComponent<Text>().text = AvatarBuilder.Instance.LocalizationManger.GetLocalizedString(localizeIdBase+"NavigationBar");
			PopupGUI.LocalizePanels(localizeIdBase);
		}
        #endregion
    }
}
