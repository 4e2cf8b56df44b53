/*
 * Drives the loading and display of a SKU's building instructions as a Unity singleton component,
 * with a host app connected through IMainDBIX. InitializeDBIX creates the asset provider and may
 * first run the configuration chain: the configuration XML, then the bundle manifest, the SKU
 * exception list and the sticker rotations. It then schedules the SKU draft and reports the result
 * through OnSkuDraftLoaded. LoadDbixScene loads the scenes, wires camera, player, UI and audio in
 * SetupDependencies, and applies franchise and minimum-version checks in SetSku. ExitToParentApp
 * tears this state down and returns control to the host; a ScriptableObject of audio clips and a
 * mute toggle component follow.
 */
namespace LEGO.DBIX
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;
	using UnityEngine;
	using UnityEngine.Audio;
	using UnityEngine.SceneManagement;
	using UI;
	using Base.Assets;
	using Base.Storage;
	using Base;
	using Model;
	using DBILib;
	using DBIX.Storage;

    public class DbixApplication : LEGOApplication
    {
        public delegate void SkuDraftLoaded(SkuDraft skuDraft);
        /// <summary>
        /// Raised with the loaded draft on success, or with null when a non-texture entity of the
        /// SKU failed to load.
        /// </summary>
        public event SkuDraftLoaded OnSkuDraftLoaded;

        public delegate void SubmodelLoaded(Submodel submodel);
        /// <summary>
        /// Raised by LoadSubModel only after the LXFML parsed into a non-null BuildingInstruction.
        /// </summary>
        public event SubmodelLoaded OnSubmodelLoaded;

        public delegate void DBIXReadyEvent();
        /// <summary>
        /// Raised by SetSku before the minimum-version check, so listeners run even when the
        /// upgrade popup follows.
        /// </summary>
        public event DBIXReadyEvent OnDBIXReady;

        public delegate void BiPlayerInitialized();
        /// <summary>
        /// Raised by BiPlayerLoadedPath once PathDraft has been stored.
        /// </summary>
        public event BiPlayerInitialized OnBiPlayerInitialized;

        public delegate void ExitToParentAppHandler();
        /// <summary>
        /// Raised by ExitToParentApp after caches are handled but before the scenes are unloaded
        /// and the host is notified.
        /// </summary>
        public event ExitToParentAppHandler OnExitToParentApp;

        public delegate void ExitingBiPlayer();
        /// <summary>
        /// Raised by ExitBiPlayer before it decides whether to leave the whole app.
        /// </summary>
        public event ExitingBiPlayer OnExitBiPlayer;

        // ---------------------PROPERTIES----***---------------
        public static DbixApplication Instance { get; private set; }
        public static DbixAudio Audio;
        public BiPlayer BiPlayer { get; private set; }
        public SkuDraft SkuDraft { get; private set; }
        public Submodel Submodel { get; private set; }
        public PathDraft PathDraft { get; private set; }
        public BiProgressTracker BiProgressTracker { get; private set; }
        public BuildingInstruction BuildingInstruction { get; private set; }
        public DBIXAppSettings DbixAppConfig { get; private set; }
        /// <summary>
        /// Lazily creates the audio manager from its prefab as a child of this object on first
        /// access, so every later read returns the same instance.
        /// </summary>
        public DBIXAudioManager AudioManager
        {
            get
            {
                if (audioManagerInstance == null)
                {
                    audioManagerInstance = Instantiate(audioManagerPrefab, transform);
                }

                return audioManagerInstance;
            }
        }

        //controlling properties
        public IMainDBIX Main { get => _main as IMainDBIX; set => _main = value; } //For connecting host app and dbix
        /// <summary>
        /// Fallback object for loadingScreenLink when that link has no GameObject assigned at
        /// Awake.
        /// </summary>
        public LoadingScreen loadingScreen;
        public GameObjectLink loadingScreenLink; // Auto assign
        public UI.DBIXPopupGUI PopupGUI { get => popupGUI; }
        public DbixAssetProvider Provider { get => _provider as DbixAssetProvider; }

        [HideInInspector]
        public StepCamera StepCamera;
        [HideInInspector]
        public DbixUI DbixUI;
        [Space(10)]
        [Header("DBIX APPLICATION")]
        [Space(10)]
        [SerializeField]
        private UI.DBIXPopupGUI popupGUI = null;
        [SerializeField]
        private StepCameraSO stepCameraSO = null;
        [SerializeField]
        private string missingImagePath = null;
        /// <summary>
        /// Maps a SKU id to the lowest app version allowed to open it; filled by
        /// CreateBIExceptionMap and read by SetSku.
        /// </summary>
        private Dictionary<string, Version> _exceptionMap = new Dictionary<string, Version>();
        /// <summary>
        /// Lookup used by SetSku to turn its franchise argument into a UI franchise name; filled by
        /// ReadConfiguration and AddFranchise and cleared on exit.
        /// </summary>
        private Dictionary<string, string> _franchiseMapping = new Dictionary<string, string>();
        /// <summary>
        /// Kept from InitializeDBIX because SetupDependencies reads the sound flag and
        /// LoadDbixScene reads the franchise from it later.
        /// </summary>
        private DBIXManager.DBIXArgs _dbixArgs = null;

        // Advanced options //
        public static bool InterruptProgressOnFail = true;
        public static bool CleanupOnExit = true;
        public static bool HasChooseYourPath = true;

        /// <summary>
        /// Name of the scene that was active before an additive load, so UnloadDbixScene can make
        /// it active again; null when nothing needs restoring.
        /// </summary>
        private string _lastActiveScene = null;

        [SerializeField]
        private DBIXAudioManager audioManagerPrefab = null;
        private DBIXAudioManager audioManagerInstance = null;
        // --------MONO-METHODS----------***----------------------
        protected override void Awake()
        {
            // Singelton init
            if (Instance == null)
            {
                // The first instance claims the singleton; any later instance returns before
                // base.Awake and sets up nothing.
                Instance = this;
            }
            else
            {
                return;
            }

            AppName = "DBIX";
            base.Awake();

            // Fills the link from the serialized loading screen when nothing was assigned in the
            // inspector.
            if (loadingScreenLink.gameObject == null)
            {
                loadingScreenLink.gameObject = loadingScreen.gameObject;
            }

            // The manifest is keyed by AppName, so it must be created after AppName is set above.
            Manifest = new BundleManifest(AppName);
        }

        // ----------------------------------------------------

        /// <summary>
		/// This function is called on the start
		/// Initializes provider according load setting as well as references
        /// Loads the configuration and the SKU
		/// </summary>
		/// <param name="args">Arguments for loading the SKU</param>
		/// <param name="appConfig">Application settings</param>
        public void InitializeDBIX(DBIXManager.DBIXArgs args, DBIXAppSettings appConfig)
        {
            // Stored before anything else because later stages, including scene loading, read
            // these arguments.
            _dbixArgs = args;

            DbixAppConfig = appConfig;

            // The provider must exist before LoadConfiguration or LoadSku run, since both request
            // their assets through it.
            _provider = DbixAssetProvider.MakeInstance(args.LoadMethod, args.Environment, Manifest);

            LocalizationManger.LoadLocalization(args.Locale);

            popupGUI.LocalizePanels("GUI/");
            Asset.Tracking = Tracking.Instance;
            // Main must be set before this call because both subscriptions dereference it;
            // ExitToParentApp removes the same two handlers.
            Tracking.Instance.OnStateTracked += Main.OnStateTracked;
            Tracking.Instance.OnCustomTracked += Main.OnCustomTracked;
            Tracking.Instance.BlockOneTimeFlags();

            // Set polish options
            BrickGeometryAsset.OffsetDecorationSurfaces = true;
            BrickGeometryAsset.ScaleDownBricks = false;
            
            // Create configuration and initialize 
            if (DbixAppConfig.UseConfigurationAsset)
            {
                // With a configuration asset, the SKU is loaded only when the whole configuration
                // chain succeeded; on failure LoadConfiguration has already shown a popup.
                LoadConfiguration(_dbixArgs.SkuId, initSuccess =>
                {
                    if (initSuccess)
                    {
                        LoadSku(args.SkuId, args.Environment);
                    }
                });
            }
            else
            {
                LoadSku(args.SkuId, args.Environment);
            }
        }

        /// <summary>
        /// Dictionary.Add throws if the name is already present, including a name added by
        /// ReadConfiguration.
        /// </summary>
        public void AddFranchise(string name, string id)
        {
            _franchiseMapping.Add(name, id);
        }

        private void LoadSku(string skuNr, WebBackend backend)
        {
            // The draft is stored right away so the completion handler and later SetSku work on
            // this same object.
            SkuDraft = new SkuDraft(Provider, skuNr);

            if (DbixAppConfig.ShowLoadingScreen)
            {
                loadingScreen.ShowLoadingScreen(SkuDraft, true);
            }
            
            // Captured by the local handler; it stays true unless some non-texture entity failed.
            bool onlyTextureFailed = true;

            RequestOperator.Instance.ScheduleSingle(SkuDraft, OnLoadedSkuDraft, 1);

            // A status of Complete saves progress and raises OnSkuDraftLoaded here; otherwise the
            // entities below are walked for failed textures.
            void OnLoadedSkuDraft(EntityStatus status, Entity caller)
            {
                if (status == EntityStatus.Complete)
                {
                    // Full success goes straight to progress loading, skipping the per-entity
                    // scan.
                    SaveComplete(skuNr);
                    return;
                }

                //Check if the entire assetBundle failed to load.
                if ((status & EntityStatus.Cancelled) == EntityStatus.Cancelled)
                {
                    ExitToParentApp();
                    return;
                }
                else
                {
                    // Entities are scanned in order: failed textures met before the first failed
                    // non-texture entity are patched, and the loop stops at that entity.
                    Entity[] skuAssets = SkuDraft.GetDataEntities();

                    //Check for individual failed textures(minifigureHead images etc. ). 
                    //If a Texture asset has failed then load a dummy image in its place from stored assets
                    foreach (Entity entity in skuAssets)
                    {
                        if (entity is TextureAsset && entity.IsFailed())
                        {
                            var missingImage = AssetCache.GetLazyLoadResourceEntity<Texture2D>(missingImagePath);
                            (entity as TextureAsset).ForceTexture(missingImage);
                            // Marking the patched texture Complete lets the rest of the SKU be
                            // treated as loaded.
                            entity.EntityStatus = EntityStatus.Complete;
                        }
                        else if (entity.IsFailed())
                        {
                            onlyTextureFailed = false;
                            break;
                        }
                    }

                    // Also reached when nothing failed at all, since the flag starts true.
                    if (onlyTextureFailed)
                    {
                        SaveComplete(skuNr);
                        return;
                    }

                    // A failed non-texture entity ends loading with a null draft, and no progress
                    // is created.
                    OnSkuDraftLoaded?.Invoke(null);
                }
            }
        }

        private void SaveComplete(string skuNr)
        {
            // A fresh tracker replaces any earlier one so progress matches the newly loaded draft.
            BiProgressTracker = new BiProgressTracker();
            BiProgressTracker.LoadSkuProgress(SkuDraft);
            Tracking.Instance.TrackStateModelSelectionScreen(skuNr);

            OnSkuDraftLoaded?.Invoke(SkuDraft);
        }

        /// <summary>
        /// Called by UI submodel selection 
        /// </summary>
        /// <param name="submodel"> Submodel selected for preview </param>
        /// <returns> True if the submodel was loaded, false otherwise </returns>
        public bool LoadSubModel(Submodel submodel)
        {
            // The LXFML text is wrapped in a stream and disposed once parsing ends, whether it
            // succeeded or threw.
            using (Stream lxfmlStream = submodel.LxfmlAsset.XmlText.GenerateStreamFromString())
            {
                try
                {
                    BuildingInstruction = BuildingInstructionFactory.Create(lxfmlStream);
                }
                catch (Exception e)
                {
                    // An unsupported LXFML version asks the user to upgrade and exits to the
                    // parent app; any other exception is only logged.
                    if (e is VersionException)
                    {
                        LEGOLogger.LogWarning("LXFML version is not supported!");
                        popupGUI.ShowPopUpPanel(LEGO.Base.Constants.UPGRADE_LEGO_LIFE, true, null, ExitToParentApp);
                    }
                    else
                    {
                        LEGOLogger.LogError<Exception>(e.ToString());
                    }

                    // On an exception BuildingInstruction keeps its previous value and Submodel is
                    // left unchanged.
                    return false;
                }
            }
            // A null result from the factory counts as damaged data and leads to the damaged-data
            // popup with exit.
            if (BuildingInstruction != null)
            {
                Submodel = submodel;
                OnSubmodelLoaded?.Invoke(Submodel);
                return true;
            }
            else
            {
                LEGOLogger.LogWarning("Error parsing the LXFML");
                popupGUI.ShowPopUpPanel(LEGO.Base.Constants.LXFML_DATA_DAMAGED, false, null, ExitToParentApp);
            }
            return false;
        }

        public void LoadPath(Submodel.Path path)
        {
            PathDraft pathDraft = null;
            // The completion callback reads pathDraft, which is assigned only when LoadBI returns
            // the draft.
            pathDraft = BiPlayer.LoadBI(path, () =>
            {
                // The step UI is shown only if the draft reports itself complete; otherwise the
                // loading overlay stays.
                if (pathDraft.IsComplete())
                {
                    DbixUI.SetStepUIVisible(true);
                    DbixUI.HideLoading(true);
                }
            },
            (error, timed) =>
            {
                //Show popup
                DbixUI.PopupUI.ShowPopUpPanel(error, timed, ExitToParentApp);
                //Hide loading screen. 
                DbixUI.HideLoading(true);
            });

            // The loading display follows the draft that LoadBI returned.
            DbixUI.ShowLoading(pathDraft);
        }

        public void BiPlayerLoadedPath(PathDraft pathDraft)
        {
            PathDraft = pathDraft;

            OnBiPlayerInitialized?.Invoke();
        }

        // Get custom configuration 
        public void LoadConfiguration(string skuId, Action<bool> success)
        {
            // In standalone mode the configuration, exception list and sticker rotations are
            // requested with the RESOURCES method; otherwise with NONE.
            LoadMethod standaloneResourceMode = StandaloneMode ? LoadMethod.RESOURCES : LoadMethod.NONE;
            Asset configurationAsset = Provider.ConfigurationAsset(Main?.GetDBIXConfigurationXml(), standaloneResourceMode);

            // The configuration is fetched alone first; the secondary assets are requested only
            // after it parsed.
            RequestOperator.Instance.ScheduleSingle(configurationAsset, OnLoadedMainAssets);

            void OnLoadedMainAssets(EntityStatus configStatus, Entity entity)
            {
                if (configStatus == EntityStatus.Complete)
                {
                    // ReadConfiguration registers endpoints and franchise mappings and hands back
                    // the customvalues node for the cache check below.
                    ReadConfiguration(configurationAsset, out var customValuesNode);

                    Asset manifestAsset = Provider.BundleManifestAsset(Main?.GetBundleManifestXml());
                    Asset exceptionListAsset = Provider.BIExceptionListAsset(Main?.GetDBIXSKUExceptionXml(), standaloneResourceMode);
                    Asset stickerRotationsAsset = Provider.StickerRotationsAsset(standaloneResourceMode);

                    Entity[] secondaryEntities = {
                            manifestAsset, exceptionListAsset, stickerRotationsAsset
                        };

                    // All three secondary assets must finish as Complete; any single failure takes
                    // the CheckAndFail path.
                    RequestOperator.Instance.ScheduleMany(secondaryEntities, null, 1,
                        onFinishAllCb: secondaryAssetsStatus =>
                        {
                            if (secondaryAssetsStatus == EntityStatus.Complete)
                            {
                                // The parsing steps run in this order only after every secondary
                                // asset arrived, and success(true) is signalled last.
                                HandleClearCacheGUID(customValuesNode);
                                Manifest.LoadFromAsset(manifestAsset as XmlAsset);
                                CreateBIExceptionMap(exceptionListAsset);
                                ReadStickerRotations(stickerRotationsAsset);
                                success.Invoke(true);
                            }
                            else
                            {
                                // Each failure path shows a popup through CheckAndFail before
                                // reporting false to the caller.
                                CheckAndFail(skuId);
                                success.Invoke(false);
                            }
                        });
                }
                else
                {
                    CheckAndFail(skuId);
                    success.Invoke(false);
                }
            }
        }

        private void CreateBIExceptionMap(Asset exceptionListAsset)
        {
            var bdExceptionAsset = exceptionListAsset as XmlAsset;
            XmlDocument bdExceptionDoc = bdExceptionAsset.XmlText.GetXmlDocument();

            XmlNode configXml = bdExceptionDoc.SelectSingleNode("configuration");
            XmlNode valuesXml = configXml.SelectSingleNode("customvalues");
            foreach (XmlNode node in valuesXml.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Comment)
                {
                    continue;
                }

                // The SKU id is the second underscore-separated part of the element name: an
                // element named sku_12345 with text 2.3.0 maps 12345 to version 2.3.0. A repeated
                // id overwrites the earlier entry.
                var skuId = node.Name.Split('_')[1];
                var minVersion = new Version(node.InnerText);
                _exceptionMap[skuId] = minVersion;
            }
        }

        /// <summary>
        /// Rotation per sticker, keyed first by sheet name and then by sticker name.
        /// </summary>
        Dictionary<string, Dictionary<string, int>> _stickerRotations = new Dictionary<string, Dictionary<string, int>>();

        public void ReadStickerRotations(Asset stickerRotationsAsset)
        {
            var rotationsDoc = (stickerRotationsAsset as XmlAsset).XmlText.GetXmlDocument();

            // Matching on local-name finds the rotations element whatever XML namespace it
            // carries.
            XmlNode rotationsXml = rotationsDoc.SelectSingleNode("*[local-name()='rotations']");

            foreach (XmlNode node in rotationsXml)
            {
                // Children without attributes, such as text or comment nodes, are skipped; a later
                // entry for the same sheet and sticker overwrites the earlier one, and int.Parse
                // throws on non-integer text.
                if (node.Attributes?.Count > 0)
                {
                    string sheetName = node.Attributes["sheet"].Value;
                    string stickerName = node.Attributes["sticker"].Value;
                    if (!_stickerRotations.ContainsKey(sheetName))
                    {
                        _stickerRotations[sheetName] = new Dictionary<string, int>();
                    }
                    _stickerRotations[sheetName][stickerName] = int.Parse(node.InnerText);
                }
            }
        }

        /// <summary>
        /// Returns the stored integer rotation as a float, or 0 when either the sheet or the
        /// sticker is unknown.
        /// </summary>
        public float GetStickerDiecutOrientationDelta(string sheetID, string stickerNr)
        {
            if (_stickerRotations.ContainsKey(sheetID))
            {
                if (_stickerRotations[sheetID].ContainsKey(stickerNr))
                {
                    return _stickerRotations[sheetID][stickerNr];
                }
            }
            return 0f;
        }

        private void CheckAndFail(string skuId)
        {
            // Internet availability decides the message: with a connection the data counts as
            // damaged, without one a lost-connection popup is shown, and each case is tracked
            // differently.
            if (HasInternetConnection())
            {
                popupGUI.ShowPopUpPanel(Constants.LXFML_DATA_DAMAGED, false, ExitToParentApp);
                LEGOLogger.LogWarning("Couldn't download DBIX configuration");

                Tracking.Instance.StoreMissingError(Tracking.DATA_ISSUES_TYPE.CUSTOM, "Could not load DBIX Configuration");
                Tracking.Instance.TrackCustomMissingAsset(skuId,"_", "_");
            }
            else
            {
                popupGUI.ShowPopUpPanel(Constants.INTERNET_LOST_POPUP_NAME, true, ExitToParentApp);
                LEGOLogger.LogWarning("Lost internet connection");

                Tracking.Instance.TrackStateMissingInternetConnection(skuId, "_");
            }
        }

        private void SetupDependencies()
        {
            if (StepCamera == null)
            {
                // Uses the camera referenced by the ScriptableObject only when none was assigned
                // already.
                StepCamera = stepCameraSO.stepCamera.GetComponent<StepCamera>();
            }

            // A new BiPlayer component is added on each call; ExitToParentApp destroys it together
            // with its EMTManager.
            BiPlayer = gameObject.AddComponent<BiPlayer>();
            BiPlayer.Init(StepCamera);

            if (DbixUI == null)
            {
                // Found by object name, so it only works after the main scene is loaded, which is
                // why LoadDbixScene calls this in its completion handler.
                DbixUI = GameObject.Find("DbixUI").GetComponent<DbixUI>(); 
            }

            // Apply the sound setting
            _storedAudioState = _dbixArgs.SoundEnabled;
            // The sound flag from the launch arguments is applied through the lazily created audio
            // manager.
            AudioManager.ToggleAudio(_storedAudioState);

            // Covers the case where SaveComplete never ran, so a tracker always exists afterwards.
            if (BiProgressTracker == null)
            {
                BiProgressTracker = new BiProgressTracker();
            }
            
            RESTHelper.SetMain(Main);
            DbixUI.Setup();

            InputManager.Instance.Init();
        }

        private void SetSku(SkuDraft skuDraft, string franchise)
        {
            SkuDraft = skuDraft;

            // Unknown franchises fall back to "default"; the chosen name is lowercased before it
            // reaches the UI.
            if (_franchiseMapping.ContainsKey(franchise))
            {
                franchise = _franchiseMapping[franchise];
            }
            else
            {
                LEGOLogger.LogWarning("Franchise '{0}' not found in franchise mapping. Defaulting.", franchise);
                franchise = "default";
            }

            Tracking.Instance.BlockOneTimeFlags();
            DbixUI.SetFranchise(franchise.ToLowerInvariant());

            DbixUI.SetNewSkuDraft(SkuDraft);
            OnDBIXReady?.Invoke();

            //Check custom SKU lower bound
            if (!_exceptionMap.ContainsKey(skuDraft.SkuId) || AppVersion >= _exceptionMap[skuDraft.SkuId])
            {
                DbixUI.OnFinishLoadingSKU();
                Tracking.Instance.TrackStateModelSelectionScreen(skuDraft.SkuId);
            }
            else
            {
                DbixUI.PopupUI.ShowPopUpPanel(Constants.UPGRADE_LEGO_LIFE, true, ExitToParentApp);
            }
        }

        protected override void ReadConfiguration(Asset asset, out XmlNode customValuesNode)
        {
            var configurationAsset = asset as XmlAsset;
            XmlDocument configurationXml = configurationAsset.XmlText.GetXmlDocument();

            // Find <configuration>
            XmlNode configNode = configurationXml.SelectSingleNode("configuration");

            // read custom values
            customValuesNode = configNode.SelectSingleNode("customvalues");

            //  create and add endpoints
            XmlNode endpointsNode = configNode.SelectSingleNode("endpoints");
            // Each endpoint child is registered under its local element name with its text as the
            // value.
            int numEndpoints = endpointsNode.ChildNodes.Count;
            for (int i = 0; i < numEndpoints; i++)
            {
                XmlNode endpointNode = endpointsNode.ChildNodes[i];
                DBIXEndpoints.AddEndpoint(endpointNode.LocalName, endpointNode.InnerText);
            }

            XmlNode assetsNode = configNode.SelectSingleNode("assets");
            // The sticker rotations location is read from the assets section and registered as an
            // extra endpoint.
            DBIXEndpoints.AddEndpoint("stickersrotation", assetsNode.SelectSingleNode("stickersrotation").InnerText);

            //  read and add FranchiseMaps
            XmlNode franchisesNode = configNode.SelectSingleNode("catalogitems");

            // Every SKU id listed under a franchise element maps to that element's name; an id
            // listed twice keeps the last franchise.
            foreach (XmlNode franchise in franchisesNode.ChildNodes)
            {
                var franchiseName = franchise.LocalName;
                foreach (XmlNode skuId in franchise.ChildNodes)
                {
                    _franchiseMapping[skuId.InnerText] = franchiseName;
                }
            }
        }

        // -----------------------CleanUp----------------------

        /// <summary>
        /// This function is called to exit dbix and go back to previos scene/app
        /// </summary>
        public void ExitToParentApp()
        {
            // Clearing these maps means the next configuration load starts from empty state.
            _exceptionMap.Clear();
            _franchiseMapping.Clear();

            // Destroy BiPlayer 
            if (BiPlayer != null)
            {
                Destroy(BiPlayer.EMTManager);
                Destroy(BiPlayer);
            }

            // With cleanup enabled, standalone drafts release their resources and the asset cache
            // is emptied; otherwise only unused assets are unloaded and a collection is forced.
            if (DbixAppConfig.CleanupOnExit)
            {
                if (StandaloneMode && SkuDraft != null)
                {
                    SkuDraft.UnloadResources();
                }

                AssetCache.ClearCache();
            }
            else
            {
                Resources.UnloadUnusedAssets();
                GC.Collect();
            }


            OnExitToParentApp?.Invoke();

            if (DbixAppConfig.CleanupOnExit)
            {
                // With cleanup enabled, unused assets are unloaded once more shortly after exit,
                // in a coroutine on this object.
                StartCoroutine(UnloadResourcesDelayed());
            }

            // Removes the tracking handlers that InitializeDBIX added, so a later initialization
            // does not double-subscribe.
            Tracking.Instance.OnStateTracked -= Main.OnStateTracked;
            Tracking.Instance.OnCustomTracked -= Main.OnCustomTracked;

            // The host is notified only after scene unloading finishes.
            UnloadDbixScene(() =>
            {
                Main?.OnDBIXExit();
            });
        }
        private IEnumerator UnloadResourcesDelayed()
        {
            // WaitForSeconds uses scaled time, so this delay follows Time.timeScale.
            yield return new WaitForSeconds(0.3f);
            Resources.UnloadUnusedAssets();
            GC.Collect();
        }

        public void ExitBiPlayer()
        {
            OnExitBiPlayer?.Invoke();

            // Without choose-your-path there is no selection screen to return to, so leaving the
            // player leaves the whole app.
            if (!DbixAppConfig.HasChooseYourPath)
            {
                ExitToParentApp();
            }
        }

        public void LoadDbixScene(Action doneCallback)
        {
            // Loads additively or as a single scene depending on the app settings; SkuDraft must
            // already be set by LoadSku, since SetSku reads it.
            AsyncOperation loadOp = SceneManager.LoadSceneAsync(Scenes.SCENE_DBIX_MAIN, DbixAppConfig.LoadScenesAdditively ? LoadSceneMode.Additive : LoadSceneMode.Single);
            loadOp.completed += op1 =>
            {
                if (DbixAppConfig.LoadScenesAdditively)
                {
                    // Remembers the previously active scene and makes the main scene active so
                    // newly created objects belong to it.
                    _lastActiveScene = SceneManager.GetActiveScene().name;
                    SceneManager.SetActiveScene(SceneManager.GetSceneByName(Scenes.SCENE_DBIX_MAIN));
                }
                
                SetupDependencies();

                if (DbixAppConfig.HasChooseYourPath)
                {
                    // The choose-your-path scene is loaded additively on top, and the SKU is
                    // applied only after it finishes loading.
                    AsyncOperation cypLoadOp = SceneManager.LoadSceneAsync(Scenes.SCENE_DBIX_CYP, LoadSceneMode.Additive);
                    cypLoadOp.completed += op2 =>
                    {
                        SetSku(SkuDraft, _dbixArgs.Franchise);
                        doneCallback?.Invoke();
                    };
                }
                else
                {
                    SetSku(SkuDraft, _dbixArgs.Franchise);
                    doneCallback?.Invoke();
                }
            };                      
        }

        private void UnloadDbixScene(Action unloadFinished)
        {
            // If the main scene is not loaded, the callback runs at once with nothing to unload.
            if (!SceneManager.GetSceneByName(Scenes.SCENE_DBIX_MAIN).IsValid())
            {
                unloadFinished?.Invoke();
                return;
            }

            if (DbixAppConfig.LoadScenesAdditively)
            {
                AsyncOperation unloadOp = SceneManager.UnloadSceneAsync(Scenes.SCENE_DBIX_MAIN);
                unloadOp.completed += op =>
                {
                    if (_lastActiveScene != null)
                    {
                        // Restores the scene that was active before the additive load, then clears
                        // the saved name.
                        SceneManager.SetActiveScene(SceneManager.GetSceneByName(_lastActiveScene));
                        _lastActiveScene = null;
                    }

                    if (DbixAppConfig.HasChooseYourPath)
                    {
                        AsyncOperation cypUnloadOp = SceneManager.UnloadSceneAsync(Scenes.SCENE_DBIX_CYP);
                        cypUnloadOp.completed += o => unloadFinished?.Invoke();
                    }
                    else
                    {
                        unloadFinished?.Invoke();
                    }
                };
            }
            else
            {
                // In single-scene mode there is nothing to unload; loading the entry scene
                // replaces everything, with the scene chosen by standalone mode.
                AsyncOperation loadOp = SceneManager.LoadSceneAsync(StandaloneMode ? Scenes.SCENE_ENTRY_DBIX : Scenes.SCENE_ENTRY_LL);
                loadOp.completed += op => unloadFinished?.Invoke(); 
            }
        }
    }
    #region AUDIO STUFF
    /// <summary>
    /// Asset holding the app's sound clips, the normal and silence mixer snapshots, and a
    /// transition time that the inspector limits to 0.01–2.
    /// </summary>
    [Serializable, CreateAssetMenu(menuName = "DATA/DBIX Audio Data")]
    public class DBIXAudioData : ScriptableObject
    {
        [Header("DBIX AUDIO DATA")]
        [Space]
        [SerializeField]
        public bool _useTurnSound = false;

        [Header("AUDIO CLIPS")]
        [Space]
        [SerializeField]
        public AudioClip clickClip = null;

        [Space]
        [SerializeField]
        public AudioClip stepBackClip = null;
        [SerializeField]
        public AudioClip stepForwardClip = null;

        [Space]
        [SerializeField]
        public AudioClip frameSnapClip = null;

        [Space]
        [SerializeField]
        public AudioClip modelCompleteLongClip = null;
        [SerializeField]
        public AudioClip modelCompleteShortClip = null;

        [Space]
        [SerializeField]
        public AudioClip toggleEOPClip = null;

        [Space]
        [SerializeField]
        public AudioClip checkMarkClip = null;
        [SerializeField]
        public AudioClip checkMarkClickClip = null;

        [Header("Bag")]
        [Space]
        [SerializeField]
        public AudioClip bagAppearClip = null;
        [SerializeField]
        public AudioClip bagTapClip = null;

        [Header("More Menu")]
        [Space]
        [SerializeField]
        public AudioClip toggleHiddenOnClip = null;
        [SerializeField]
        public AudioClip toggleHiddenOffClip = null;

        [SerializeField]
        public AudioClip toggleHiddenButtonsOnClip = null;
        [SerializeField]
        public AudioClip toggleHiddenButtonsOffClip = null;

        [Header("Trash")]
        [Space]
        [SerializeField]
        public AudioClip toggleTrashingClip = null;
        [SerializeField]
        public AudioClip dropTrashClip = null;

        [Header("Turning")]
        [Space]
        [SerializeField]
        public AudioClip turnToggleClip = null;
        [SerializeField]
        public AudioClip turnLoopClip = null;

        [Header("AUDIO SNAPSHOTS")]
        [Space]
        [SerializeField]
        public AudioMixerSnapshot normal = null;
        [SerializeField]
        public AudioMixerSnapshot silence = null;
        [Space]
        [SerializeField][Range(0.01f, 2)]
        public float _transitionTime = 0.3f;
    }

    public class DbixAudio : MonoBehaviour
    {
        private void Start()
        {
        }

        /// <summary>
        /// The string is converted to a bool and inverted for mute: a true value unmutes, false
        /// mutes; an AudioSource must be on the same GameObject.
        /// </summary>
        public void ToggleAudio(string value)
        {
            GetComponent<AudioSource>().mute = Utils.ConvertStringToBool(value) ? false : true;
        }
    }
    #endregion
}
