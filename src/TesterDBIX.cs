/*
 * Runs a standalone test screen that looks up a product number on a chosen web backend and, if
 * found, hands it to DBIXManager to load. Awake wires the environment and franchise dropdowns,
 * toggles, cache buttons and one quick-load button per skuList entry. Start creates the manager,
 * attaches its event handlers and leaves Update off until configuration arrives. A search or
 * quick-load hides the tester UI and calls InitDBIXArgs. OnDBIXExit later shows the UI again and
 * re-enables Update, so the Enter-key shortcut only works while the tester screen is up.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBIX;
using TMPro;

namespace LEGO
{
	public class TesterDBIX : Tester
	{ 
		[SerializeField] private GameObject testerUI;
		[SerializeField] private Button backButton;
		
		[SerializeField] private TMP_Dropdown environmentDropDown;
		/// <summary>
		/// Dropdown option i is built from element i of this list, so EnvironmentChanged uses the
		/// dropdown index directly as a list index.
		/// </summary>
		[SerializeField] private List<LEGO.DBIX.UI.EnvironmentUI_SO> environmentUIList;
		
		[SerializeField] private TMP_InputField skuIDInputField;
		[SerializeField] private Button searchButton;
		[SerializeField] private TextMeshProUGUI errorTextUI;
		
		[SerializeField] private TMP_Dropdown franchiseDropDown;
		/// <summary>
		/// Read the same way as environmentUIList: the franchise dropdown index picks an entry, and
		/// its franchise enum is looked up in _franchiseMap.
		/// </summary>
		[SerializeField] private List<LEGO.DBIX.UI.FranchiseUI_SO> franchiseUIList;
		
		[SerializeField] private Button revisionsButton;
		[SerializeField] private Color revisionsOffColor;
		[SerializeField] private Color revisionsOnColor;
		
		[SerializeField] private Button interruptOnFailButton;
		
		[SerializeField] private Button clearSavedDataButton;
		[SerializeField] private Button clearAssetsCacheButton;
		
		[SerializeField] private Button advancedPanelButton;
		[SerializeField] private GameObject advancedPanel;
		
		[SerializeField] private TMP_InputField tokenInputField;
		
		[SerializeField] private Button debugButton;
		
		[SerializeField] private Button statsButton;
		
		[SerializeField] private Button closeButton;
		
		[SerializeField] private GameObject quickLoadSkuButtonPrefab;
		[SerializeField] private Transform scrollviewContentTransform;

		private const string interruptOnFailText = "Interrupt on fail";
		private const string dontInterruptOnFailText = "No interrupt on fail";
		private const string revisionsEnabled = "Revisions Enabled";
		private const string revisionsDisabled = "Revisions Disabled";
		private const string debugActiveText = "Debug Button Active";
		private const string debugInactiveText = "Debug Button Inactive";
		private const string statsActiveText = "Stats Button Active";
		private const string statsInactiveText = "Stats Button Inactive";
		private const string searchText = "Search";
		
		/// <summary>
		/// The trigger names are hashed once here so the advanced panel buttons can set Animator
		/// triggers by integer id.
		/// </summary>
		private int showAdvancedPanelID = Animator.StringToHash("Show");
		private int hideAdvancedPanelID = Animator.StringToHash("Hide");
		
		private LEGO.DBIX.DBIXManager _DbixManager;

		public LEGO.DBIX.DbixApplication DbixApplication;
		public DBIXAppSettings DbixAppConfig;

		[System.Serializable]
		public struct SkuListing
		{
			public enum Franchise
			{
				Default,
				Creator,
				City,
				Friends,
				Ninjago,
				StarWars,
				Technic,
				LEGOMovie2,
				ToyStory,
				Non_Existing_Franchise
			}
			public string name;
			public string id;
			public Franchise franchise;
		}

		public List<SkuListing> skuList = new List<SkuListing>();

		private Vector2 _scrollPos;

		/// <summary>
		/// Overwritten by FranchiseChanged(0) in Awake. If the chosen franchise has no map entry it
		/// becomes null, and LoadSKU then does nothing.
		/// </summary>
		private string _activeFranchise = "default";

		/// <summary>
		/// Holds one entry per Franchise enum value (ten of each), so the indexer lookup in the
		/// quick-load buttons cannot miss.
		/// </summary>
		readonly Dictionary<SkuListing.Franchise, string> _franchiseMap =
			new Dictionary<SkuListing.Franchise, string>()
			{
				{SkuListing.Franchise.Default, "default"},
				{SkuListing.Franchise.City, "9cb200d1-10e5-4257-89a9-28acb855e7b1"},
				{SkuListing.Franchise.Creator, "fc09d1d6-e733-40cb-9964-19f6be29e37d"},
				{SkuListing.Franchise.Friends, "97233495-c959-4835-baec-6af8610cbbd1"},
				{SkuListing.Franchise.Ninjago, "415888a4-9662-4adc-b0cb-be8e0b367c5d"},
				{SkuListing.Franchise.StarWars, "ae537d16-848c-47d1-9c28-5a57aea1d87b"},
				{SkuListing.Franchise.Technic, "ca67f2b9-ce74-45bd-a96c-ad11da536115"},
				{SkuListing.Franchise.ToyStory, "ToyStory"},
				{SkuListing.Franchise.LEGOMovie2, "ff3516d5-b885-4eff-af77-45833bce6223"},
				{SkuListing.Franchise.Non_Existing_Franchise, "gggggggggggggggggggggggggggggg"}
			};
		
		public static string AuthToken { get; private set; }

		private string _errorMessage = string.Empty;
		private bool _clearingError;

		/// <summary>
		/// Kept so a new search can stop the previous "Searching..." animation before starting
		/// another.
		/// </summary>
		private Coroutine searchingCoroutine;
		
		protected override void Awake()
		{
			base.Awake();

			LoadMethod = LoadMethod.WEB;
			
			if (Application.platform != RuntimePlatform.IPhonePlayer)
			{
				SetAllOrientations(false);
				Screen.orientation = Screen.orientation;
			}
	
			Application.backgroundLoadingPriority = ThreadPriority.Low;
			
			// The current culture is cloned because it may be read-only. Forcing "." as the
			// decimal separator makes numbers format and parse as 1.5 rather than 1,5 on this
			// thread, whatever the device locale.
			var cultureInfo = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
			cultureInfo.NumberFormat.NumberDecimalSeparator = ".";
			System.Globalization.CultureInfo.CurrentCulture = cultureInfo;
			
			backButton.onClick.AddListener(ExitTester);

			List<string> environmentNames = new List<string>();
			for (int i = 0; i < environmentUIList.Count; i++)
			{
				environmentNames.Add(environmentUIList[i].backendEnv.ToString());
			}
			
			environmentDropDown.ClearOptions();
			environmentDropDown.AddOptions(environmentNames);
			environmentDropDown.onValueChanged.AddListener(EnvironmentChanged);
			// Applied once by hand because AddOptions does not raise onValueChanged, so
			// Environment is set before any search.
			EnvironmentChanged(0);

			searchButton.onClick.AddListener(LoadSKU);
			
			List<string> franchiseNames = new List<string>();
			for (int i = 0; i < franchiseUIList.Count; i++)
			{
				franchiseNames.Add(franchiseUIList[i].franchise.ToString());
			}
			
			franchiseDropDown.ClearOptions();
			franchiseDropDown.AddOptions(franchiseNames);
			franchiseDropDown.onValueChanged.AddListener(FranchiseChanged);
			FranchiseChanged(0);
			
			revisionsButton.onClick.AddListener(ToggleBrickRevisions);
			
			interruptOnFailButton.onClick.AddListener(ToggleInterruptOnFail);
			interruptOnFailButton.GetComponentInChildren<TextMeshProUGUI>().text = DbixApplication.InterruptProgressOnFail ? interruptOnFailText : dontInterruptOnFailText;
			
			clearSavedDataButton.onClick.AddListener(
				()=>
				{
					PlayerPrefs.DeleteAll();
				}
			);
			
			clearAssetsCacheButton.onClick.AddListener(
				() =>
				{
					Caching.ClearCache();
				}
			);
			
			advancedPanelButton.onClick.AddListener(
				()=>
				{
					advancedPanel.SetActive(true);
					advancedPanel.GetComponent<Animator>().SetTrigger(showAdvancedPanelID);
				}
			);
			
			closeButton.onClick.AddListener(
				()=>
				{
					advancedPanel.GetComponent<Animator>().SetTrigger(hideAdvancedPanelID);
				}
			);

			tokenInputField.onEndEdit.AddListener(EditToken);
			
			debugButton.onClick.AddListener(ToggleDebug);
			statsButton.onClick.AddListener(ToggleStats);
			
			for (int i = 0; i < skuList.Count; i++)
			{
				var quickLoadSkuGo = Instantiate(quickLoadSkuButtonPrefab, scrollviewContentTransform);
				// The loop variable is copied so each lambda keeps its own index. Capturing i
				// directly would leave every button reading skuList[skuList.Count] once the loop
				// ends.
				int index = i;
				
				quickLoadSkuGo.GetComponentInChildren<TextMeshProUGUI>().text = skuList[i].name;
				quickLoadSkuGo.GetComponent<Button>().onClick.AddListener(
					() =>
					{
						testerUI.SetActive(false);
						InitDBIXArgs(skuList[index].id, _franchiseMap[skuList[index].franchise]);
					}
				);
			}
		}

		/// <summary>
		/// Trims 3, 2, 1, then 0 characters from the 12-character "Searching..." every half second.
		/// The label reads "Searching", "Searching.", "Searching.." and "Searching...", repeating
		/// every 2 seconds until the coroutine is stopped.
		/// </summary>
		IEnumerator SearchingAnimation()
		{
			var searchingText = "Searching...";
			TextMeshProUGUI searchButtonTextUI = searchButton.GetComponentInChildren<TextMeshProUGUI>();
			int frame = 3;
			while (true)
			{
				searchButtonTextUI.text = searchingText.Substring(0, searchingText.Length - frame);
				frame--;
				if (frame < 0)
				{
					frame = 3;
				}

				yield return new WaitForSeconds(0.5f);
			}
		}
		
		private void ToggleStats()
		{
		}

		private void ToggleDebug()
		{
			EnableDebug();
		}

		/// <summary>
		/// The argument is ignored and the field's text is read instead. The value goes to
		/// LEGOApplication.AuthToken, not to this class's AuthToken property.
		/// </summary>
		private void EditToken(string arg0)
		{
			LEGOApplication.AuthToken = tokenInputField.text;
		}

		private void ToggleInterruptOnFail()
		{
			DbixApplication.InterruptProgressOnFail = !DbixApplication.InterruptProgressOnFail;
			interruptOnFailButton.GetComponentInChildren<TextMeshProUGUI>().text = DbixApplication.InterruptProgressOnFail ? interruptOnFailText : dontInterruptOnFailText;
		}
		
		private void ToggleBrickRevisions()
		{
			AssetProvider.UseBrickRevisions = !AssetProvider.UseBrickRevisions;
			UpdateRevisionsButton();
		}

		/// <summary>
		/// Sets both the label and the button colour from AssetProvider.UseBrickRevisions, so they
		/// track the real setting rather than a local copy.
		/// </summary>
		private void UpdateRevisionsButton()
		{
			revisionsButton.GetComponentInChildren<TextMeshProUGUI>().text = AssetProvider.UseBrickRevisions ?  revisionsEnabled : revisionsDisabled;
			revisionsButton.GetComponent<Image>().color = AssetProvider.UseBrickRevisions ? revisionsOnColor : revisionsOffColor;
		}
		
		private void FranchiseChanged(int arg0)
		{
			// TryGetValue writes null into _activeFranchise when the enum is missing from the map,
			// which blocks LoadSKU instead of keeping the previous franchise.
			_franchiseMap.TryGetValue(franchiseUIList[arg0].franchise, out _activeFranchise);
		}

		private void ExitTester()
		{
			if (ABBridge != null)
			{
				Destroy(ABBridge);
			}
			
			SetAllOrientations(true);
			
			// Destroy takes effect at the end of the frame, so the scene load is still requested
			// from this object.
			Destroy(gameObject);
			SceneManager.LoadScene("EntryPoint_Standalone");
		}

		private void LoadSKU()
		{
			// A second press before the first request finishes restarts the animation cleanly
			// instead of running two label loops at once.
			if (searchingCoroutine != null)
			{
				StopCoroutine(searchingCoroutine);
				searchButton.GetComponentInChildren<TextMeshProUGUI>().text = searchText;
			}
			
			errorTextUI.text = string.Empty;
			// Both a product number and a mapped franchise are required. Otherwise only the error
			// text is cleared.
			if (!string.IsNullOrEmpty(skuIDInputField.text) && !string.IsNullOrEmpty(_activeFranchise) )
			{
				searchingCoroutine = StartCoroutine(SearchingAnimation());
				RequestOperator.Instance.StopDownloads();
			
				var baseUrl = string.Empty;
				// An Environment outside these three leaves baseUrl empty.
				switch (Environment)
				{
					case WebBackend.DEV:
						baseUrl = "https://bi.dev.example/api/v1/buildinginstructions";
						break;
					case WebBackend.WEBQA:
						baseUrl = "https://bi.webqa.example/api/v1/buildinginstructions";
						break;
					case WebBackend.LIVE:
						baseUrl = "https://bi.live.example/api/v1/buildinginstructions";
						break;
				}
			
				// The product number is sent as the ProductNumber query with the auth header and
				// an XML response type. The request only checks that the product exists before
				// DBIX is loaded.
				AssetArgs configurationArgs = new AssetArgs()
				{
					baseUrl = baseUrl,
					queries = new Dictionary<string, string>()
					{
						{"ProductNumber", skuIDInputField.text}
					},
			
					preferredResponseType = ResponseRequestType.XML,
					customHeaders = AssetProvider.GetAuthHeader()
				};
			
				var skuAsset = new XmlAsset(configurationArgs);
			
				RequestOperator.Instance.ScheduleSingle(skuAsset, (status, caller) =>
				{
					if (status == EntityStatus.Complete)
					{
						StopCoroutine(searchingCoroutine);
						searchButton.GetComponentInChildren<TextMeshProUGUI>().text = searchText;
						SetActive(false);
						testerUI.SetActive(false);
						
						// The input field is read again when the callback runs, not when the
						// search was started.
						InitDBIXArgs(skuIDInputField.text, _activeFranchise);
						_errorMessage = string.Empty;
					}
					else
					{
						// Only a failed request shows a message, and the text depends on whether a
						// connection exists. Every non-complete status unloads the asset and
						// clears AssetCache.
						if (caller.IsFailed())
						{
							StopCoroutine(searchingCoroutine);
							searchButton.GetComponentInChildren<TextMeshProUGUI>().text = searchText;
							if (LEGOApplication.HasInternetConnection())
							{
								errorTextUI.text = "Could not find this sku";
							}
							else
							{
								errorTextUI.text = "The internet just vanished… can you check?"; 
							}
						}

						skuAsset.UnloadResources();
						AssetCache.ClearCache();
					}
				}, 1);
			}
		}
		
		private void EnvironmentChanged(int arg0)
		{
			Environment = environmentUIList[arg0].backendEnv;
		}
		
		protected override void EnableDebug()
		{
			// The canvas is created only once; later presses leave it and the label unchanged.
			if (DebugUI.Instance == null)
			{
				Instantiate(DbixAppConfig.DebugCanvasPrefab);
				debugButton.GetComponentInChildren<TextMeshProUGUI>().text = DebugUI.Instance.gameObject.activeInHierarchy ? debugActiveText : debugInactiveText;
			}
		}

		/// <summary>
		/// Auto-rotation is limited to the two landscape orientations. A portrait device is first
		/// pushed to LandscapeRight, then switched to AutoRotation so it can still flip between the
		/// landscapes.
		/// </summary>
		private void SetupOrientation()
		{
			Screen.autorotateToPortrait = false;
			Screen.autorotateToPortraitUpsideDown = false;
			Screen.autorotateToLandscapeRight = true;
			Screen.autorotateToLandscapeLeft = true;

			if (Screen.orientation != ScreenOrientation.LandscapeRight && Screen.orientation != ScreenOrientation.LandscapeLeft)
			{
				Screen.orientation = ScreenOrientation.LandscapeRight;
				Screen.orientation = ScreenOrientation.AutoRotation;
				// Enable all orientations for now, forcefeed the landscape orientations for later.
			}
		}

		private void Start()
		{
			LEGOApplication.StandaloneMode = true;
			// Keeps Update from reacting to Enter until ConfigurationReceived turns the component
			// back on.
			enabled = false;
			
			SetupOrientation();
			// The manager is only built when absent, so SetupDBIX and its event wiring run once
			// per instance.
			if (_DbixManager == null)
			{
				_DbixManager = new LEGO.DBIX.DBIXManager(DbixAppConfig);
				if (UseIntegrationHub)
				{
					SetupIntegrationHub(SetupDBIX);
				}
				else
				{
					SetupDBIX();
				}
			}
		}

		private void SetupDBIX()
		{
			_DbixManager.Init(loadingScreenGo);
			UpdateRevisionsButton();

			if (UseIntegrationHub)
			{
				// With the integration hub, configuration is delivered through Rig. If Rig is
				// null, ConfigurationReceived is not called and Update stays off.
				Rig?.Invoke(ConfigurationReceived);
			}
			else
			{
				ConfigurationReceived();
			}

			InitDbixEvents();

			LEGOApplication.OverrideMemSize = OverrideMemorySize;
			if (TargetFramerate > 0)
			{
				Application.targetFrameRate = TargetFramerate;
			}
			
			LEGOLogger.SetLogLevel(this.LogTarget.ToString());
		}
		private void ConfigurationReceived()
		{
			enabled = true;
		}
		
		private void InitDbixEvents()
		{
			if (_DbixManager != null)
			{
				_DbixManager.SendRESTRequestEvent += SendRESTRequest;
				_DbixManager.GetDBIXConfigurationXmlEvent += GetDBIXConfigurationXml;
				_DbixManager.GetBundleManifestXmlEvent += GetBundleManifestXml;
				_DbixManager.GetDBIXSKUExceptionXmlEvent += GetDBIXSKUExceptionXml;
				_DbixManager.OnStateTrackedEvent += TrackState;
				_DbixManager.OnCustomTrackedEvent += TrackCustom;
				_DbixManager.OnDBIXExitEvent += OnDBIXExit;
			}
			else
			{
				Debug.LogError("DBIX Manager not initialized");
			}
		}

		public void InitDBIXArgs(string sku, string franchise)
		{
			// Turns Update off while a product loads so Enter cannot start another search;
			// OnDBIXExit turns it back on.
			enabled = false;
			
			LEGO.DBIX.DBIXManager.DBIXArgs args = new LEGO.DBIX.DBIXManager.DBIXArgs()
			{
				LoadMethod = LoadMethod,
				Environment = Environment,
				Locale = ChosenLocale,
				SkuId = sku,
				Franchise = franchise,
				SoundEnabled = IsSoundEnabled
			};
			_DbixManager.LoadSku(args, DbixInitializationDone);
		}

		/// <summary>
		/// LoadDbix is called whatever the success value is.
		/// </summary>
		private void DbixInitializationDone(bool success)
		{
			_DbixManager.LoadDbix();
		}

		public void SendRESTRequest(string guid, string url, string requestType, string postData)
		{
			PerformRequest?.Invoke(guid, url, requestType, postData);
		}

		/// <summary>
		/// This and the two methods below answer the manager's XML events with an empty string.
		/// </summary>
		public string GetDBIXConfigurationXml()
		{
			return string.Empty;
		}

		public string GetBundleManifestXml()
		{
			return string.Empty;
		}

		public string GetDBIXSKUExceptionXml()
		{
			return string.Empty;
		}

		public void TrackState(string statename)
		{
			TrackNavigationEvent?.Invoke(statename, new Dictionary<string, string>());
		}
		
		/// <summary>
		/// Keys and values are parallel arrays packed into one dictionary for the action event.
		/// </summary>
		public void TrackCustom(string statename, string[] keys, string[] values)
		{
			TrackActionEvent?.Invoke(statename, LEGO.Base.Utils.PackToDictionary(keys, values));
		}

		/// <summary>
		/// Undoes what a search or quick-load did: hides the loading screen, drops the bridge
		/// object, re-enables Update and shows the tester UI again.
		/// </summary>
		public void OnDBIXExit()
		{
			loadingScreenGo.SetActive(false);
			
			if (ABBridge != null)
			{
				Destroy(ABBridge);
			}

			enabled = true;
			testerUI.SetActive(true);
		}

		private void Update()
		{
			if (Input.GetKeyDown(KeyCode.KeypadEnter)
			    || Input.GetKeyDown(KeyCode.Return))
			{
				searchButton.onClick?.Invoke();
			}

			// _clearingError ensures only one ClearError coroutine runs at a time instead of one
			// per frame while a message is pending.
			if (!_errorMessage.Equals(string.Empty) && !_clearingError)
			{
				StartCoroutine(ClearError());
			}
		}

		/// <summary>
		/// Empties _errorMessage 2 seconds after it was first noticed, then allows another clear to
		/// be scheduled.
		/// </summary>
		private IEnumerator ClearError()
		{
			_clearingError = true;
			yield return new WaitForSeconds(2f);
			_errorMessage = string.Empty;
			_clearingError = false;
		}
	}
}
