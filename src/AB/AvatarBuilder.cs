/*
 * Runs the avatar builder scene as a singleton. It loads configuration, connectivity data, item
 * lists and the user's outfits through the asset provider and request scheduler, then opens the
 * wardrobe. The host starts it through ABManager in this order: InitializeWithArgs,
 * SetupDependencies, InitBuilderRoutine, OnUserLogIn, Show. Progress goes into five shared
 * startup-entity slots. The app state changes only through ChangeStateEvent, so it stays unchanged
 * when no EventManager exists. Any failed download shows a popup whose close button reports
 * failure to the host and exits.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using LEGO.AB.Model;
using Assets = LEGO.Base.Assets;
using LEGO.Base;
using LEGO.AB.UI;
using LEGO.AB.Storage;
using LEGO.AB.Providers;

namespace LEGO.AB
{
	public class AvatarBuilder : LEGOApplication
	{
		public enum AvatarBuilderState
		{
			NONE, AWAKE, START, INIT_BASE, INIT_USER, WARDROBE, ITEM_EDITTING
		}
		/// <summary>
		/// Set by the first instance to wake. Later instances return from Awake before base
		/// initialization.
		/// </summary>
		public static AvatarBuilder Instance { get; private set; }
		public static AvatarCamera AvatarCamera { get; private set; }
		/// <summary>
		/// Written only by OnChangeAppState.
		/// </summary>
		public static AvatarBuilderState AppState { get; private set; }
		public AvatarAudio AvatarAudio { get; private set; }
		public static AvatarPoseGenerator PoseGenerator { get; private set; }
		public static SnapshotCamera SnapshotCamera { get; private set; }
		public static Camera AvatarUnityCamera { get; private set; }
		public static readonly string LastSavedCacheKey = "LastClearCache";
		public string Culture { get; set; }
		public ABAssetProvider Provider { get => _provider as ABAssetProvider; set => _provider = value; }
		public IMainAB Main { get => _main as IMainAB; set => _main = value; }
		public Material decoCutoutMaterial;
		public Shader overloadVertexLitShader;
		public Shader blitColorShader;
		public Shader blitDecoShader;

		public static Dictionary<AvatarType, List<string>> Themes;

		public AvatarBuilderGUI AvatarBuilderGUI;
		public WardrobeGUI  WardrobeGUI;
		public ABPopupGUI PopupGUI;
		public GameObject avatarMainCameraGO;
		public GameObject snapshotCameraGO;

		Assets.Asset _profileOutfitAsset;
		/// <summary>
		/// Five slots: 0 configuration, 1 connectome, 2 public item list, 3 profile outfit, 4
		/// outfit list. InitializeWithArgs replaces the array.
		/// </summary>
		internal Entity[] _startupEntities;

		protected override void Awake()
		{
			if (Instance == null)
				Instance = this;
			else
				return;

			AppName = nameof(AvatarBuilder);
			
			base.Awake();

			PoseGenerator = new AvatarPoseGenerator();
			// InitializeWithArgs passes this manifest to the provider, so Awake has to run before
			// it.
			Manifest = new Storage.ABBundleManifest(AppName, "230_");

			Themes = new Dictionary<AvatarType, List<string>>()
			{
				{ AvatarType.Minidoll, new List<string>{"Friends"} },
				{ AvatarType.Minifigure, new List<string>{"Mini Figures"} }
			};

			ModelCreator.DecoCutoutMaterial = decoCutoutMaterial;
			// The blit materials are static, so every avatar shares them.
			Model.Avatar.BlitDecoMat = new Material(blitDecoShader);
			Model.Avatar.BlitColorMat = new Material(blitColorShader);

			Assets.AssetCache.AddTypeToAssetCache<FacialExpressionAsset>();
			Assets.AssetCache.AddTypeToAssetCache<Model.ItemAsset>();
		}

		void OnEnable()
		{
			if(EventManager.Instance != null)
			{
				EventManager.Instance.StartListening<OnSetProfileURLEvent>(OnSetProfileURL);
				EventManager.Instance.StartListening<ChangeStateEvent<AvatarBuilderState>>(OnChangeAppState);
			}
		}

		void OnDisable()
		{
			if(EventManager.Instance != null)
			{
				EventManager.Instance.StopListening<OnSetProfileURLEvent>(OnSetProfileURL);
				EventManager.Instance.StopListening<ChangeStateEvent<AvatarBuilderState>>(OnChangeAppState);
			}
		}

		void OnApplicationQuit()
		{
			// Disabling the component triggers OnDisable, which removes the event listeners before
			// the application exits.
			enabled = false;
		}

		private void Start()
		{
			EventManager.Instance?.TriggerEvent(new ChangeStateEvent<AvatarBuilderState>(AvatarBuilderState.START));
		}

		public void SetupDependencies()
		{
			// Get the root UI elements and setup our canvases
			Transform canvasTransform = GameObject.Find("UI").transform;
			Transform ssUITransform = canvasTransform.Find("ScreenSpaceUI");

			// Scene Dependencies
			AvatarCamera = GameObject.Find("MainCamera").GetComponent<AvatarCamera>();
			AvatarAudio = GameObject.Find("AvatarAudio").GetComponent<AvatarAudio>();
			AvatarUnityCamera = AvatarCamera.GetComponent<Camera>();
			SnapshotCamera = GameObject.Find("SnapshotCamera").GetComponent<SnapshotCamera>();
			GameObject.Find("SnapshotCamera").SetActive(false);

			// UI Dependencies
			AvatarBuilderGUI = canvasTransform.GetComponent<AvatarBuilderGUI>();
			WardrobeGUI = ssUITransform.Find("WardrobeFullRect").GetComponent<WardrobeGUI>();
			PopupGUI = canvasTransform.Find("PopUpsCanvas").GetComponentInChildren<ABPopupGUI>();

			AvatarAudio.GetComponent<AudioSource>().mute = !_storedAudioState;

			AvatarBuilderGUI.Setup();

			Canvas.ForceUpdateCanvases();

			AvatarBuilderGUI.LoadingViewGO.SetActive(true);

			RESTHelper.SetMain(Main);
		}

		/// <summary>
		/// Combines the progress of all five startup slots into one normalized value.
		/// </summary>
		public float GetStartupEntitiesProgress()
		{
			return RequestOperator.GetNormalizedEntityProgress(_startupEntities);
		}

		/// <summary>
		/// Fetches the configuration first, using host XML when Main provides it. Reading it
		/// registers the endpoints, including the connectome one, before the connectome and
		/// item-list assets are created.
		/// </summary>
		public void InitBuilderRoutine(Action<bool> success)
		{
			Assets.Asset configurationAsset = Provider.ConfigurationAsset(Main?.GetABConfigurationXml());
			
			_startupEntities[0] = configurationAsset;

			RequestOperator.Instance.ScheduleSingle(configurationAsset, (st, caller) =>
			{
				if (st == EntityStatus.Complete)
				{
					ReadConfiguration(configurationAsset, out XmlNode customValuesNode);
					HandleClearCacheGUID(customValuesNode);

					List<Assets.Asset> postConfigAssets = new List<Assets.Asset>();

					// Only a local provider receives host-supplied XML; other providers get null
					// here.
					_startupEntities[1] = Provider.ConnectomeAsset(Provider is ABAssetProviderLocal ? Main?.GetABConnectomeXml() : null);
					postConfigAssets.Add(_startupEntities[1] as Assets.Asset);

					_startupEntities[2] = Provider.PublicItemListAsset(Provider is ABAssetProviderLocal ? Main?.GetABItemList() : null);
					postConfigAssets.Add(_startupEntities[2] as Assets.Asset);

					RequestOperator.Instance.ScheduleMany(postConfigAssets, null, 1, (status) =>
					{
						if (status == EntityStatus.Complete)
						{
							// postConfigAssets is built in the same order as slots 1 and 2, so
							// index 0 is the connectome and index 1 is the item list.
							ConnectivityDatabase.PopulateConnectome(postConfigAssets[0]);
							ItemStorage.ImportInfoList(postConfigAssets[1]);

							EventManager.Instance?.TriggerEvent(new ChangeStateEvent<AvatarBuilderState>(AvatarBuilderState.INIT_BASE));
							success(true);
						}
						else
						{
							// On failure, the popup's close callback calls success(false).
							OnInitFailedShowPopup(success);
						}
					}, true);
				}
				else
				{
					LEGOLogger.LogWarning("Couldn't download Avatar Builder configuration");
					OnInitFailedShowPopup(success);
				}
			
			}, 1);
		}

		/// <summary>
		/// Requires InitBuilderRoutine to have succeeded. It fills slots 3 and 4, imports the
		/// wardrobe, and then validates the profile outfit before reporting success.
		/// </summary>
		public void OnUserLogIn(Action<bool> success)
		{
			Assets.Asset userOutfitListAsset = Provider.UserOutfitsAsset;
			_profileOutfitAsset = Provider.CurrentOutfitForUserAsset;

			_startupEntities[3] = _profileOutfitAsset;
			_startupEntities[4] = userOutfitListAsset;

			RequestOperator.Instance.ScheduleMany(new List<Assets.Asset>{ userOutfitListAsset, _profileOutfitAsset }, null, 1, (status) =>
			{
				if (status == EntityStatus.Complete)
				{
					OutfitStorage.ImportAvatarInventoryWardrobe(userOutfitListAsset);

					OutfitProcedures.ValidateFirstAvatar(_profileOutfitAsset, (statuss, entity) =>
					{
						if (statuss == EntityStatus.Complete)
						{
							EventManager.Instance?.TriggerEvent(new ChangeStateEvent<AvatarBuilderState>(AvatarBuilderState.INIT_USER));
							success(true);
						}
						else
						{
							OnInitFailedShowPopup(success);
						}
					});
				}
				else
				{
					OnInitFailedShowPopup(success);
				}
			}, true);
		}
		/// <summary>
		/// Main must be set here, because the tracking call is made without a null check. The host
		/// is told the wardrobe is ready only after the camera and GUI are initialized.
		/// </summary>
		public void Show()
		{
			EventManager.Instance?.TriggerEvent(new ChangeStateEvent<AvatarBuilderState>(AvatarBuilderState.WARDROBE));
			WardrobeGUI.CreateAvatarSelection();
			AvatarCamera.Init();
			AvatarBuilderGUI.Init();
			Main.OnTrackNavigation("avatarbuilder");
			if (EventManager.Instance != null)
			{
				EventManager.Instance.TriggerEvent(new ToggleTutorialCanvasEvent(true));
			}
			Main?.OnWardrobeReady();
		}
		/// <summary>
		/// The click sound plays only when the user chose to quit; the failure popup passes false.
		/// Caches are emptied only in standalone mode, and the host is always notified of the exit.
		/// </summary>
		public void CloseAvatarBuilder(bool userQuit = true)
		{
			if(userQuit)
				AvatarAudio.PlayUISound(AvatarAudio.CLICK_SOUND);
			if (StandaloneMode)
			{
				Cleanup();
			}
			Main?.OnABExit();
		}
		/// <summary>
		/// Expects configuration/customvalues, configuration/assets/connectome and
		/// configuration/endpoints. Each child of endpoints is a group whose own children carry
		/// name and url; for example, endpoints &gt; group &gt; entry(name "a", url "b") registers
		/// a → b. A missing node makes SelectSingleNode return null, and the next member access
		/// throws.
		/// </summary>
		protected override void ReadConfiguration(Assets.Asset asset, out XmlNode customValuesNode)
		{
			XmlDocument xmlDocument = (asset as Assets.XmlAsset).XmlText.GetXmlDocument();
			XmlNode configurationNode = xmlDocument.SelectSingleNode("configuration");

			customValuesNode = configurationNode.SelectSingleNode("customvalues");

			XmlNode assetsNode = configurationNode.SelectSingleNode("assets");
			ABEndpoints.AddEndpoint(ABEndpoints.connectome, assetsNode.SelectSingleNode("connectome").InnerText);

			XmlNode endPointNode = configurationNode.SelectSingleNode("endpoints");

			foreach (XmlNode nodeIter in endPointNode.ChildNodes)
			{
				foreach (XmlNode node in nodeIter.ChildNodes)
				{
					ABEndpoints.AddEndpoint(node.SelectSingleNode("name").InnerText, node.SelectSingleNode("url").InnerText);
				}
			}
		}

		public void InitializeWithArgs(ABManager.ABArgs args)
		{
			_startupEntities = new Entity[5];

			_provider = ABAssetProvider.MakeInstance(args.LoadMethod, args.Environment, Manifest);
			LocalizationManger.LoadLocalization(args.Locale);
			Culture = args.Locale;
			StatusBarHeight = args.StatusBarHeight;
			NavigationBarHeight = args.NavigationBarHeight;
			WardrobeGUI.IsUserAPlayAccount = args.IsUserAPlayAccount;
			_storedAudioState = args.SoundEnabled;
			WardrobeGUI.EnableTutorial = args.EnableABTutorial;
			// The ghost tutorial starts only when the normal tutorial is off. EnableABTutorial
			// false with EnableABGhostTutorial true sends OnInitABTutorialEvent(false) and then
			// the ghost event.
			bool _enableABGhostTutorial = args.EnableABGhostTutorial;

			// These are static settings, so they affect all brick geometry loaded afterwards.
			Assets.BrickGeometryAsset.OffsetDecorationSurfaces = true;
			Assets.BrickGeometryAsset.ScaleDownBricks = false;
			if (EventManager.Instance != null)
			{
				EventManager.Instance.TriggerEvent(new OnInitABTutorialEvent(WardrobeGUI.EnableTutorial));
				if (!WardrobeGUI.EnableTutorial && _enableABGhostTutorial)
				{
					EventManager.Instance.TriggerEvent(new OnInitGhostABTutorialEvent());
				}
			}
		}

		/// <summary>
		/// Hides the loading view so the popup can be seen. Closing it reports false to the caller
		/// and exits without a click sound.
		/// </summary>
		public void OnInitFailedShowPopup(Action<bool> success)
		{
			AvatarBuilderGUI.LoadingViewGO.SetActive(false);

			PopupGUI.ShowPopUpPanel(ItemGUI.INTERNET_LOSS_RANDOMIZING, true, null, () =>
			{
				success(false);
				CloseAvatarBuilder(false);
			}, null, null);
		}
		/// <summary>
		/// Destroys the avatars first, then unloads the items and empties the item, asset and
		/// outfit stores.
		/// </summary>
		public void Cleanup()
		{
			WardrobeGUI.DestroyAllAvatars();
			ItemStorage.CompleteUnloadAllItems();
			ItemStorage.ClearItemMap();
			Assets.AssetCache.ClearCache();
			OutfitStorage.ClearStorage();
		}

		void OnSetProfileURL(OnSetProfileURLEvent e)
		{
			// Forwards the profile outfit's image path to the host.
			Main?.OnSetProfileOutfitImageURL(Model.Avatar.Profile.Outfit.ImagePath);
		}
		void OnChangeAppState(ChangeStateEvent<AvatarBuilderState> e)
		{
			AppState = e.state;
		}
	}
}
