using System;
using System.Collections.Generic;
using LEGO.Base.Assets;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LEGO.Base
{
    /// <summary>
    /// Base of the developer test screens that start the apps on their own: the run's settings,
    /// and the hooks that the sign-in scene (IntegrationHub) fills when it loads: Rig signs in and
    /// then calls back, PerformRequest sends an authenticated request whose answer comes back
    /// through OnFinishRESTRequest.
    /// </summary>
    public abstract class Tester : MonoBehaviour
    {
        const string IntegrationHubScene = "IntegrationHub";

        public delegate void PerformRequestHandler(string guid, string url, string requestType, string postData);

        public LoadMethod LoadMethod = LoadMethod.STREAMING_ASSETS;
        public WebBackend Environment = WebBackend.LIVE;
        public string ChosenLocale = "en-US";
        public bool IsSoundEnabled = true;
        /// <summary>
        /// Memory size in MB that replaces the device's when above zero.
        /// </summary>
        public int OverrideMemorySize;
        /// <summary>
        /// Frames a second asked of the engine; zero keeps its default.
        /// </summary>
        public int TargetFramerate;
        public LEGOLogger.LogCategory LogTarget = LEGOLogger.LogCategory.Info;
        public int FontSize = 20;
        public bool UseIntegrationHub;
        public bool ShowDebugUI;
        public GameObject loadingScreenGo;

        /// <summary>
        /// The sign-in's object, which the tester removes when it leaves.
        /// </summary>
        public GameObject ABBridge;

        public PerformRequestHandler PerformRequest;
        public Action<Action> Rig;
        public Action<bool> ToggleActiveBridge;
        public Action<string, Dictionary<string, string>> TrackNavigationEvent;
        public Action<string, Dictionary<string, string>> TrackActionEvent;

        protected virtual void Awake()
        {
            if (ShowDebugUI)
            {
                EnableDebug();
            }
        }

        protected abstract void EnableDebug();

        /// <summary>
        /// Allows or forbids turning the screen to every orientation.
        /// </summary>
        protected void SetAllOrientations(bool enable)
        {
            Screen.autorotateToPortrait = enable;
            Screen.autorotateToPortraitUpsideDown = enable;
            Screen.autorotateToLandscapeLeft = enable;
            Screen.autorotateToLandscapeRight = enable;
        }

        /// <summary>
        /// Turns the tester's own input and drawing on or off.
        /// </summary>
        protected void SetActive(bool active)
        {
            enabled = active;
        }

        /// <summary>
        /// Loads the sign-in scene beside this one; it fills the hooks as it starts, and onLoaded
        /// runs once it has.
        /// </summary>
        protected void SetupIntegrationHub(Action onLoaded)
        {
            AsyncOperation load = SceneManager.LoadSceneAsync(IntegrationHubScene, LoadSceneMode.Additive);
            load.completed += operation => onLoaded?.Invoke();
        }

        /// <summary>
        /// The answer to a request sent through PerformRequest.
        /// </summary>
        public void OnFinishRESTRequest(string guid, string status, string body)
        {
            RESTHelper.OnFinishRESTRequest(guid, status, body);
        }
    }
}
