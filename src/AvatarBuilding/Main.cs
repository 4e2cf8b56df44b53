/*
 * Runs as one persistent Unity object that hosts the avatar builder and DBIX managers and routes
 * their requests and notifications to the static interface classes and CommonInterface. Awake
 * keeps only the first instance, turns off automatic rotation and makes '.' the decimal separator
 * for the current culture. Start waits one frame end, then creates each manager once and
 * subscribes its events; the DBIX branch also hooks tracking and reports that the engine is ready.
 * InitializeAB and InitDBIX use the managers, so they need Start to have run first. Both exit
 * handlers share one flag, so only the first exit is passed on.
 */
using System;
using System.Collections;
using System.Globalization;
using LEGO.AB;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBIX;
using UnityEngine;

namespace LEGO.AvatarBuilding
{
	public class Main : MonoBehaviour
	{
		/// <summary>
		/// Set by the first instance to wake; any later copy sees it is non-null and destroys
		/// itself.
		/// </summary>
		private static Main _instance;

		[SerializeField] private DBIXAppSettings DbixAppConfig;
		private DBIXManager _DbixManager;
		private ABManager _abManager;
		/// <summary>
		/// Shared by OnDBIXExit and OnABExit; once set, neither handler forwards an exit again.
		/// </summary>
		private bool _appIsQuitting;

		public AvatarBuilderInterface AbInterface;
		public DbixInterface DbixInterface;

		public GameObject ABLoadingScreenGO;

		public GameObject DbixLoadingScreenGO;

		public Camera DummyCamera;
		/// <summary>
		/// The channels 35, 31 and 32 are on a 0 to 255 scale and are divided by 255 because Unity
		/// colours use 0 to 1.
		/// </summary>
		public Color LEGOLifeBackgound = new Color(35f / 255f, 31f / 255f, 32f / 255f);

		private void Awake()
		{
			if (_instance == null)
			{
				_instance = this;
				DontDestroyOnLoad(gameObject);
			}
			else
			{
				// The duplicate returns before any global setup, so the settings made by the first
				// instance stay as they are.
				Destroy(gameObject);
				return;
			}

			Screen.autorotateToLandscapeLeft = false;
			Screen.autorotateToLandscapeRight = false;
			Screen.autorotateToPortrait = false;
			Screen.autorotateToPortraitUpsideDown = false;
			LEGOApplication.StandaloneMode = false;
			// Static back-references let the interface classes reach this instance.
			AvatarBuilderInterface.Main = this;
			DbixInterface.Main = this;
			LEGOApplication.SetupPlatformTag();

			// The current culture may be read-only, so a writable clone is changed and set back;
			// with '.' as separator, float.Parse in InitializeAB reads "24.5" as 24.5 even where
			// the locale writes decimals with a comma.
			var culture = (CultureInfo) CultureInfo.CurrentCulture.Clone();
			culture.NumberFormat.NumberDecimalSeparator = ".";
			CultureInfo.CurrentCulture = culture;

			DummyCamera.backgroundColor = LEGOLifeBackgound;
		}

		private IEnumerator Start()
		{
			// Managers are created only after the end of the first frame, not during Start's first
			// step.
			yield return new WaitForEndOfFrame();

			// The null checks make each manager get created and wired only once for this instance.
			if (_abManager == null)
			{
				_abManager = new ABManager();
				InitABEvents();
			}

			if (_DbixManager == null)
			{
				_DbixManager = new DBIXManager(DbixAppConfig);
				_DbixManager.Init(DbixLoadingScreenGO);
				InitDbixEvents();
				SetupTracking();
				// Called last, after both managers exist and their events are subscribed.
				CommonInterface.OnUnityEngineReadyInterop();
			}
		}

		private void InitDbixEvents()
		{
			// SendRESTRequest is subscribed by both managers, so all their REST traffic goes
			// through one method.
			_DbixManager.SendRESTRequestEvent += SendRESTRequest;
			_DbixManager.GetDBIXConfigurationXmlEvent += GetDBIXConfigurationXml;
			_DbixManager.GetBundleManifestXmlEvent += GetBundleManifestXml;
			_DbixManager.GetDBIXSKUExceptionXmlEvent += GetDBIXSKUExceptionXml;
			_DbixManager.OnDBIXExitEvent += OnDBIXExit;
		}

		private void InitABEvents()
		{
			_abManager.OnTrackNavigationEvent += OnTrackNavigation;
			_abManager.OnTrackCustomEvent += OnTrackCustom;
			_abManager.SendRESTRequestEvent += SendRESTRequest;
			_abManager.GetABConfigurationXmlEvent += GetABConfigurationXml;
			_abManager.GetABConnectomeXmlEvent += GetABConnectomeXml;
			_abManager.OnWardrobeReadyEvent += OnABWardrobeReady;
			_abManager.GetABItemListEvent += GetABItemList;
			_abManager.OnSetProfileOutfitImageURLEvent += OnSetProfileOutfitImageURL;
			_abManager.OnFinishedABTutorialEvent += OnFinishedABTutorial;
			_abManager.OnABSharedAvatarEvent += OnABSharedAvatar;
			_abManager.OnABExitEvent += OnABExit;
		}

		private void SetupTracking()
		{
			Tracking.Instance.OnStateTracked += TrackState;
			Tracking.Instance.OnCustomTracked += TrackCustom;
		}

		//--------------------------------------------------------------
		// DBIX Methods to interop
		//--------------------------------------------------------------

		public void SendRESTRequest(string guid, string url, string requestType, string postData)
		{
			CommonInterface.SendRESTRequest(guid, url, requestType, postData);
		}

		public string GetDBIXConfigurationXml()
		{
			return DbixInterface.GetDBIXConfigurationXml();
		}

		public string GetBundleManifestXml()
		{
			return DbixInterface.GetDBIXBundleManifestXml();
		}

		public string GetDBIXSKUExceptionXml()
		{
			return DbixInterface.GetDBIXSKUExceptionXml();
		}

		public void OnDBIXExit()
		{
			// The first exit sets the flag, so a second exit from either manager is ignored.
			if (_appIsQuitting)
			{
				return;
			}

			_appIsQuitting = true;
			DbixInterface.OnDBIXExit();
		}

		//--------------------------------------------------------------
		// AB Methods to interop
		//--------------------------------------------------------------

		public string GetABConfigurationXml()
		{
			return AvatarBuilderInterface.GetABConfigurationXml();
		}

		public string GetABConnectomeXml()
		{
			return AvatarBuilderInterface.GetABConnectomeXml();
		}

		public string GetABItemList()
		{
			return AvatarBuilderInterface.GetABItemListXml();
		}

		public void OnSetProfileOutfitImageURL(string imagePath)
		{
			AvatarBuilderInterface.OnSetProfileOutfitImageURL(imagePath);
		}

		public void OnABWardrobeReady()
		{
			AvatarBuilderInterface.OnABWardrobeReady();
		}

		public void OnFinishedABTutorial()
		{
			AvatarBuilderInterface.OnFinishedABTutorial();
		}

		public void OnABSharedAvatar()
		{
			AvatarBuilderInterface.OnABSharedAvatar();
		}

		//-------------------------------------------------------------
		// Tracking
		//-------------------------------------------------------------

		public void OnTrackNavigation(string trackState)
		{
			CommonInterface.OnTrackNavigation(trackState);
		}

		public void OnTrackCustom(string action, string value)
		{
			CommonInterface.OnTrackCustom(action, value);
		}

		public void OnABExit()
		{
			if (_appIsQuitting)
			{
				return;
			}

			_appIsQuitting = true;
			AvatarBuilderInterface.OnABExit();
		}

		//-------------------------------------------------------------
		// Externals Interop
		//-------------------------------------------------------------		

		public void InitializeAB(string args)
		{
			// Expects nine '|'-separated fields: load method, environment, locale, status bar
			// height, navigation bar height, then four flags for play account, sound, tutorial and
			// ghost tutorial. Fewer fields make the indexing throw; _abManager must already exist
			// from Start.
			string[] argsTokenized = args.Split('|');

			var abParams = new ABManager.ABArgs
			{
				LoadMethod  = argsTokenized[0].TryParseEnum<LoadMethod>(),
				Environment = argsTokenized[1].TryParseEnum<WebBackend>(),
				Locale      = argsTokenized[2],

				StatusBarHeight     = float.Parse(argsTokenized[3]),
				NavigationBarHeight = float.Parse(argsTokenized[4]),

				IsUserAPlayAccount   = argsTokenized[5].ConvertStringToBool(),
				SoundEnabled         = argsTokenized[6].ConvertStringToBool(),
				EnableABTutorial     = argsTokenized[7].ConvertStringToBool(),
				EnableABGhostTutorial = argsTokenized[8].ConvertStringToBool()
			};

			_abManager.Initialize(abParams, ABLoadingScreenGO);
		}
		
		public void InitDBIX(string args)
		{
			// Expects six '|'-separated fields: load method, environment, locale, SKU id,
			// franchise and sound. The sound field goes through bool.Parse, so it must read "true"
			// or "false" in any letter case, or parsing throws.
			string[] argsTokenized = args.Split('|');

			var dbixParams = new DBIXManager.DBIXArgs
			{
				LoadMethod  = argsTokenized[0].TryParseEnum<LoadMethod>(),
				Environment = argsTokenized[1].TryParseEnum<WebBackend>(),
				Locale      = argsTokenized[2],

				SkuId     = argsTokenized[3],
				Franchise = argsTokenized[4],

				SoundEnabled = bool.Parse(argsTokenized[5])
			};

			// Loading the SKU comes first; its completion callback then starts the DBIX load.
			_DbixManager.LoadSku(dbixParams, DbixInitializationDone);
		}
		
		private void DbixInitializationDone(bool success)
		{
			// The success flag is not checked; LoadDbix runs whatever the SKU load reported.
			_DbixManager.LoadDbix();
		}

		//-------------------------------------------------------------
		// Tracker Interop
		//-------------------------------------------------------------

		public void TrackState(string statename)
		{
			// Receives state and custom events from Tracking.Instance, subscribed in
			// SetupTracking, and passes them on unchanged.
			CommonInterface.TrackState(statename);
		}

		public void TrackCustom(string statename, string[] keys, string[] values)
		{
			CommonInterface.TrackCustom(statename, keys, values);
		}
	}
}
