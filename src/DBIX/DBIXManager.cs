/*
 * Host-facing facade that starts and drives DBIX from a parent application. The constructor reuses
 * or instantiates the persistent DbixApplication object and registers itself as its Main. Init
 * copies app settings into static flags. LoadSku shows the loading screen, settles the sound
 * setting, subscribes to the application's SKU and ready events, then starts initialization; once
 * the SKU draft arrives, the name, path and progress calls work against it. Wrapper methods
 * forward tracking, exit and REST calls to whatever handlers the host attached, and pull XML
 * strings from it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Threading;

using UnityEngine;

using LEGO.DBIX.Model;
using LEGO.DBIX.UI;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBILib;

namespace LEGO.DBIX
{
    // DBIXManager is the entry point for the external applications that want to start a DBIX instance
    // You most likely want to instantiate this via IMainDBIX, look at DBIXPlayerInterface on how
    // to instantiate this.

    /// <summary>
    /// The interface that DBIX uses to communicate to the parent application/dll
    /// </summary>
    public class DBIXManager : IMainDBIX, IMainCommon
    {
        #region Fields
        
        /// <summary>
        /// Set by SkuLoaded. It stays null until then, or when loading failed, and the name getters
        /// treat null as empty.
        /// </summary>
        private SkuDraft _loadedSkuDraft;
        
        /// <summary>
        /// Args from the latest LoadSku call. Its SoundEnabled is overwritten from stored prefs,
        /// and LoadPathFromSubmodel writes to it, so LoadSku must run first.
        /// </summary>
        private DBIXArgs _dbixArgs;
        /// <summary>
        /// Non-null only when this manager instantiated the application prefab; the finalizer uses
        /// this to decide whether it owns the object.
        /// </summary>
        private GameObject _dbixAppObject;
        /// <summary>
        /// Invoked once from SkuLoaded, then cleared.
        /// </summary>
        private Action<bool> _skuLoadedCallback;
        private LoadingScreen _loadingScreen;
        // The engine's main thread, where the finalizer hands its destroy.
        private readonly SynchronizationContext _mainThread = SynchronizationContext.Current;
        #endregion Fields
        
        #region MainAPI
        #region Init
        /// <summary>
        /// Per-load settings handed to LoadSku and then on to InitializeDBIX; the defaults below
        /// apply to any field the caller leaves unset.
        /// </summary>
        public class DBIXArgs
        {
            // Are we loading locally or from a web connection
            public LoadMethod LoadMethod = LoadMethod.WEB;

            // Is this web connection using DEV or PROD
            public WebBackend Environment = WebBackend.DEV;

            public string Locale = "en-us";

            public bool SoundEnabled = true;

            public string SkuId = "75253";

            public string Franchise = "Default";
        }

        public delegate void DBIXAudioStateChangedHandler(bool soundOn);
        public delegate void DBIXSceneReadyHandler();
        public delegate string GetBundleManifestXmlHandler();
        public delegate string GetDBIXConfigurationXmlHandler();
        public delegate string GetDBIXSKUExceptionXmlHandler();
        public delegate void OnCustomTrackedHandler(string state, string[] keys, string[] values);
        public delegate void OnDBIXExitHandler();
        public delegate void OnStateTrackedHandler(string state);
        public delegate void SendRESTRequestHandler(string guid, string url, string requestType,string postData);

        public event DBIXSceneReadyHandler OnDBIXSceneLoadedEvent;
        public event OnDBIXExitHandler OnDBIXExitEvent;
        public event DBIXAudioStateChangedHandler OnDBIXAudioStateChangedEvent;
        public event OnStateTrackedHandler OnStateTrackedEvent;
        public event OnCustomTrackedHandler OnCustomTrackedEvent;
        /// <summary>
        /// The Get...Xml events are pulled synchronously by the matching wrapper methods, which
        /// return the handler's result.
        /// </summary>
        public event GetBundleManifestXmlHandler GetBundleManifestXmlEvent;
        public event GetDBIXConfigurationXmlHandler GetDBIXConfigurationXmlEvent;
        public event GetDBIXSKUExceptionXmlHandler GetDBIXSKUExceptionXmlEvent;
        public event SendRESTRequestHandler SendRESTRequestEvent;
        
        public DBIXAppSettings DBIXAppConfig { get; private set; }
        /// <summary>
        /// Set true only in SkuLoaded when a draft arrives; nothing in this class resets it
        /// afterwards.
        /// </summary>
        public bool DbixManagerInitialized { get; private set; }

        // You must use a config to configure the properties of the IMainDBIX. Use a ScriptableObject

        /// <summary>
        /// You must use a config to configure the properties of the IMainDBIX. Use a ScriptableObject
        /// </summary>
        /// <param name="appConfig"></param>
        public DBIXManager(DBIXAppSettings appConfig)
        {
            DBIXAppConfig = appConfig;
            DbixManagerInitialized = false;
            // Only one application object exists. A second manager reuses it and takes its loading
            // screen, but leaves _dbixAppObject null, so it never destroys the object.
            if (DbixApplication.Instance == null)
            {
                CreateDbixApplicationObject(DBIXAppConfig.DbixApplicationPrefab);
            }
            else
            {
                _loadingScreen = DbixApplication.Instance.GetComponentInChildren<LoadingScreen>(true);
            }
            // Whichever manager was constructed last becomes Main, replacing any earlier one.
            DbixApplication.Instance.Main = this;

            LEGOLogger.SetLogLevel(appConfig.LogLevel.ToString());
        }

        /// <summary>
        /// Call this first before any other method if you are going to customize the DBIX application.
        /// </summary>
        /// <param name="loadingScreenGo">Optional - If a particular loading screen is needed at startup</param>
        public void Init(GameObject loadingScreenGo = null)
        {
            // A loading screen passed here replaces the one found on the application object.
            if (loadingScreenGo != null) {
                _loadingScreen = loadingScreenGo.GetComponentInChildren<LoadingScreen>(true);
            }

            // These are static settings, so they affect every manager that shares the application.
            AssetProvider.UseBrickRevisions = DBIXAppConfig.UseBrickRevisioning;
            DbixApplication.InterruptProgressOnFail = DBIXAppConfig.InterruptProgressOnFail;
            DbixApplication.CleanupOnExit = DBIXAppConfig.CleanupOnExit;
            DbixApplication.HasChooseYourPath = DBIXAppConfig.HasChooseYourPath;
        }

        ~DBIXManager()
        {
            // Only the manager that created the application object owns it and destroys it, on the
            // main thread, since the engine's API can't be called from the finalizer thread.
            if (_dbixAppObject is not null)
            {
                _mainThread?.Post(appObject => GameObject.Destroy((GameObject)appObject), _dbixAppObject);
            }
        }

        private void CreateDbixApplicationObject(GameObject prefab)
        {
            _dbixAppObject = GameObject.Instantiate(prefab);
            // DontDestroyOnLoad keeps the object alive across scene loads. Passing true to
            // GetComponentInChildren also finds an inactive loading screen.
            GameObject.DontDestroyOnLoad(_dbixAppObject);
            _loadingScreen = _dbixAppObject.GetComponentInChildren<LoadingScreen>(true);
        }

        /// <summary>
        /// Can be used to preload the DBIX scene.
        /// </summary>
        /// <param name="doneCallback">This is called when the DBIX scene is loaded</param>
        public void LoadDbix(Action doneCallback = null)
        {
            // The loading screen's back button is made non-interactive before the scene load
            // starts.
            _loadingScreen.BackButtonInteractable(false);
            DbixApplication.Instance.LoadDbixScene(doneCallback);
        }

        private void ShowLoadingScreen()
        {
            // The logo screen is shown only when the settings ask for it.
            if(DBIXAppConfig.ShowLoadingScreen)
            {
                _loadingScreen.ShowLogoScreen();
            }
        }
        #endregion Init

        #region LoadSKU
        /// <summary>
        /// You must call this method in order to load a Specific Sku and its Paths
        /// </summary>
        /// <param name="args"></param>
        /// <param name="skuLoadedCallback"></param>
        public void LoadSku(DBIXArgs args, Action<bool> skuLoadedCallback)
        {
            // Order matters. The args are stored before LoadAudioState, which reads and rewrites
            // their SoundEnabled. Both handlers are attached before InitializeDBIX, so they are in
            // place when initialization runs.
            ShowLoadingScreen();
            _dbixArgs = args;
            _skuLoadedCallback = skuLoadedCallback;
            LoadAudioState(); // Load Audio State from the args initial value or from playerprefs
            
            // Removing before adding keeps repeated LoadSku calls from stacking duplicate
            // handlers; removing a handler that isn't attached does nothing.
            DbixApplication.Instance.OnSkuDraftLoaded -= SkuLoaded;
            DbixApplication.Instance.OnDBIXReady -= DBIXSceneLoaded;
            DbixApplication.Instance.OnSkuDraftLoaded += SkuLoaded;
            DbixApplication.Instance.OnDBIXReady += DBIXSceneLoaded;

            DbixApplication.Instance.InitializeDBIX(_dbixArgs, DBIXAppConfig);
        }

        /// <summary>
        /// Returns an empty list before a draft is loaded or when loading failed.
        /// </summary>
        public List<string> GetSubmodelsNames()
        {
            List<string> nameList = new List<string>();

            if (_loadedSkuDraft is not null)
                foreach (Submodel submodel in _loadedSkuDraft.Submodels)
                {
                    nameList.Add(submodel.Name);
                }
            return nameList;
        }

        /// <summary>
        /// Empty if no draft is loaded or no submodel name matches exactly (ordinal, case-sensitive
        /// Equals); with duplicate names, the first match wins.
        /// </summary>
        public List<string> GetPathsNames(string submodelName)
        {
            List<string> nameList = new List<string>();
            Submodel submodel = _loadedSkuDraft?.Submodels.Find(x => x.Name.Equals(submodelName));
            
            if (_loadedSkuDraft is not null && submodel is not null)
            {
                foreach (Submodel.Path modelPath in submodel.Paths)
                {
                    nameList.Add(modelPath.PathName);
                }
            }
            return nameList;
        }

        private void DBIXSceneLoaded()
        {
            // The event is copied to a local before the null check, so a handler removed in
            // between can't lead to a call on null.
            DBIXSceneReadyHandler handler = OnDBIXSceneLoadedEvent;
            
            if (handler != null) {
                handler();
            }
        }
        #endregion LoadSKU

        #region SubModelControls
        /// <summary>
        /// Saves the sound choice first, then finds the submodel in the application's SkuDraft
        /// rather than _loadedSkuDraft. A null or empty pathName selects the submodel's first path;
        /// otherwise the first path whose name matches exactly is used. The path is loaded only
        /// inside LoadDbix's callback, and only if LoadSubModel returns true.
        /// </summary>
        public void LoadPathFromSubmodel(string pathName, string modelName, bool soundOn)
        {
            SetAudioState(soundOn);
            Submodel submodel = DbixApplication.Instance.SkuDraft.Submodels.Find(x => x.Name.Equals(modelName));
            Submodel.Path path = null;
            if (string.IsNullOrEmpty(pathName))
            {
                path = submodel.Paths[0];
            }
            else
            {
                path = submodel.Paths.Find(x => x.PathName.Equals(pathName));
            }

            LoadDbix(() =>
            {
                if (DbixApplication.Instance.LoadSubModel(submodel))
                {
                    DbixApplication.Instance.LoadPath(path);
                }
            });
        }

        public void ClearAssetCache()
        {
            // The cache is cleared first, so its assets can count as unused when
            // UnloadUnusedAssets runs.
            AssetCache.ClearCache();
            Resources.UnloadUnusedAssets();
            GC.Collect();
        }

        /// <summary>
        /// Returns the average path progress. For example, paths at 1.0, 0.5 and 0 sum to 1.5, and
        /// 1.5 / 3 = 0.5. pathCount ends equal to the list length.
        /// </summary>
        public float GetSubmodelProgress(string submodelName)
        {
            int pathCount = 0;
            float submodelProgress = 0;
            SubmodelProgress progressData = DbixApplication.Instance.BiProgressTracker.GetSubmodelProgress(
                DbixApplication.Instance.SkuDraft.Submodels.Find(x => x.Name.Equals(submodelName)));
            for (int i = 0; i < progressData.pathsProgressList.Count; i++)
            {
                submodelProgress += progressData.pathsProgressList[i].Progress;
                pathCount++;
            }
            return submodelProgress / pathCount;
        }

        /// <summary>
        /// Resets progress by index for each path of the submodel, so the progress list is expected
        /// to line up with submodel.Paths. It then saves once.
        /// </summary>
        public void ResetSubmodelProgress(string submodelName)
        {
            Submodel submodel = DbixApplication.Instance.SkuDraft.Submodels.Find(x => x.Name.Equals(submodelName));
            SubmodelProgress progressData = DbixApplication.Instance.BiProgressTracker.GetSubmodelProgress(submodel);
            for (int i = 0; i < submodel.Paths.Count; i++)
            {
                progressData.pathsProgressList[i].ResetProgress();
            }
            DbixApplication.Instance.BiProgressTracker.SaveSkuProgress();
        }

        /// <summary>
        /// Resets every path of every submodel, clears bag progress, and saves once at the end.
        /// </summary>
        public void ResetAllSkuProgress()
        {
            for (int i = 0; i < DbixApplication.Instance.SkuDraft.Submodels.Count; i++)
            {
                for (int j = 0; j < DbixApplication.Instance.SkuDraft.Submodels[i].Paths.Count; j++)
                {
                    DbixApplication.Instance.BiProgressTracker.GetSubmodelProgress(DbixApplication.Instance.SkuDraft.Submodels[i])
                        .pathsProgressList[j].ResetProgress();
                }
            }

            DbixApplication.Instance.BiProgressTracker.ClearBagsProgress();
            DbixApplication.Instance.BiProgressTracker.SaveSkuProgress();
        }
        #endregion SubModelControls
        #endregion MainAPI

        #region Internal
        /// <summary>
        /// Detaches itself, so it runs once per LoadSku. On a null draft with no internet, it
        /// closes the loading screen, shows the connection-lost popup whose lock handler exits to
        /// the parent app, tracks the event, and returns without calling the callback. Any other
        /// null draft is only logged, then falls through so the callback receives false.
        /// </summary>
        private void SkuLoaded(SkuDraft skuDraft)
        {
            DbixApplication.Instance.OnSkuDraftLoaded -= SkuLoaded;
            _loadedSkuDraft = skuDraft;
            if (_loadedSkuDraft != null)
            {
                DbixManagerInitialized = true;
            }
            else
            {
                if (!LEGOApplication.HasInternetConnection())
                {
                    _loadingScreen.CloseLoadingScreen(true);

                    DbixApplication.Instance.PopupGUI.ShowPopUpPanel(
                    panelName: LEGO.Base.Constants.INTERNET_LOST_POPUP_NAME,
                    ignoreSleepTimer: true,
                    interfaceLockHandler: DbixApplication.Instance.ExitToParentApp,
                    first: null,
                    second: null,
                    third: null);

                    LEGOLogger.LogWarning("Lost internet connection");
                    Tracking.Instance.TrackStateMissingInternetConnection("_", "_");
                    return;
                }
                else
                {
                    Debug.LogError("Something wrong happened with the Sku Draft!!!");
                }
            }

            // From here on, the AudioManager's state changes are relayed to
            // OnDBIXAudioStateChangedEvent.
            DbixApplication.Instance.AudioManager.OnAudioStateChangedEvent += AudioStateChanged;
            if(_skuLoadedCallback is not null)
            {
                // The callback gets true only when a draft arrived; it is then cleared so it won't
                // fire again.
                _skuLoadedCallback(_loadedSkuDraft is not null);
            }
            _skuLoadedCallback = null;
        }

        private void AudioStateChanged(bool soundOn)
        {
            DBIXAudioStateChangedHandler handler = OnDBIXAudioStateChangedEvent;
            if (handler != null)
            {
                handler(soundOn);
            }
        }

        /// <summary>
        /// The stored preference wins over the args. With no saved setting, args.SoundEnabled is
        /// saved as the first value; after that, the args take whatever is stored. For example,
        /// args true with prefs saved as false leaves SoundEnabled false.
        /// </summary>
        private void LoadAudioState()
        {
            UserSettings setting = PlayerPrefsSerializer.Load<UserSettings>(SoundSetting.FeaturePath);
            if (setting is null)
            {
                setting = new SoundSetting();
                setting.featureOn = _dbixArgs.SoundEnabled;
                PlayerPrefsSerializer.Save<UserSettings>(SoundSetting.FeaturePath, setting);
            }

            _dbixArgs.SoundEnabled = setting.featureOn;
        }

        /// <summary>
        /// Creates the setting if none is saved, applies soundOn through SetFeatureOn, saves it,
        /// and mirrors the stored result into _dbixArgs.
        /// </summary>
        private void SetAudioState(bool soundOn)
        {
            UserSettings setting = PlayerPrefsSerializer.Load<UserSettings>(SoundSetting.FeaturePath);
            if (setting is null)
            {
                setting = new SoundSetting();
            }
            setting.SetFeatureOn(soundOn);
            PlayerPrefsSerializer.Save<UserSettings>(SoundSetting.FeaturePath, setting);

            _dbixArgs.SoundEnabled = setting.featureOn;
        }

        #region Wrappers
        /// <summary>
        /// Returns null when the host attached no handler. With several handlers attached, the
        /// value from the last one is returned.
        /// </summary>
        public string GetBundleManifestXml()
        {
            if(GetBundleManifestXmlEvent is null)
            {
                return null;
            }
            {
                return GetBundleManifestXmlEvent();
            }
        }

        public string GetDBIXConfigurationXml()
        {
            if (GetDBIXConfigurationXmlEvent is null)
            {
                return null;
            }
            else
            {
                return GetDBIXConfigurationXmlEvent();
            }
        }

        public string GetDBIXSKUExceptionXml()
        {
            if (GetDBIXSKUExceptionXmlEvent is null)
            {
                return null;
            }
            else
            {
                return GetDBIXSKUExceptionXmlEvent();
            }
        }

        /// <summary>
        /// These wrappers relay each call to the host's handlers and do nothing when none is
        /// attached.
        /// </summary>
        public void OnStateTracked(string state)
        {
            OnStateTrackedHandler handler = OnStateTrackedEvent;
            if (handler != null)
            {
                handler(state);
            }
        }

        public void OnCustomTracked(string state, string[] keys, string[] values)
        {
            OnCustomTrackedHandler handler = OnCustomTrackedEvent;
            if (handler != null)
            {
                handler(state, keys, values);
            }
        }
        
        public void OnDBIXExit()
        {
            OnDBIXExitHandler handler = OnDBIXExitEvent;
            if (handler != null)
            {
                handler();
            }
        }

        public void SendRESTRequest(string guid, string url, string requestType, string postData)
        {
            SendRESTRequestHandler handler = SendRESTRequestEvent;
            if (handler != null)
            {
                handler(guid, url, requestType, postData);
            }
        }
        #endregion Wrappers
        #endregion Internal
    }
}
