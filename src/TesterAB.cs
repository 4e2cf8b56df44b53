/*
 * Test harness for the Avatar Builder, with an IMGUI screen that has two modes. In Start mode the
 * user picks a backend, and a web backend without login goes through the integration hub scene
 * first. LoggedIn mode shows AvatarImage and a Show button that builds ABArgs and initializes the
 * ABManager. The ABManager is created once in Start, and its events are wired to the handlers
 * here. The handlers forward or fail REST requests and return empty data for the XML and item-list
 * requests. The component disables itself while other scenes run, which hides its GUI, and the
 * scene and login callbacks switch it back on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using LEGO.Base;
using LEGO.AB;
using LEGO.AB.Model;
using Assets = LEGO.Base.Assets;

namespace LEGO
{
    public class TesterAB : Tester
    {
        public enum TestMode
        {
            Start,
            LoggedIn
        }

        /// <summary>
        /// Selects which screen OnGUI draws; the login callbacks and the back buttons change it.
        /// </summary>
        private TestMode _mode = TestMode.Start;

        /// <summary>
        /// Drawn inside the Show button area in LoggedIn mode when set.
        /// </summary>
        public Texture2D AvatarImage { get; set; }

        public bool LEGOIDLoggedIn { get; set; }

        /// <summary>
        /// Created only once, in Start, so the event handlers are subscribed once.
        /// </summary>
        private LEGO.AB.ABManager _abManager;

        /// <summary>
        /// Kept as strings and turned into floats with float.Parse when Show is pressed, so they
        /// must hold numbers such as "24.5".
        /// </summary>
        [Header("Avatar Builder Settings")]
        public string StatusBarHeight;
        public string NavigationBarHeight;
        public bool IsUserAPlayAccount;

        public bool EnableABTutorial;
        public bool EnableGhostABTutorial;
        /// <summary>
        /// When true, every REST request from the manager is reported as "FAILED" instead of being
        /// performed.
        /// </summary>
        public bool FailAllAuthRequests;
        /// <summary>
        /// Delay before that failure is reported; zero or less fails at once.
        /// </summary>
        public float FailRequestsAfterSeconds;

        protected override void Awake()
        {
            base.Awake();

            LEGOApplication.StandaloneMode = true;

            if (Application.platform != RuntimePlatform.IPhonePlayer)
            {
                SetAllOrientations(false);
                // Assigning the current orientation back sets it explicitly after
                // SetAllOrientations(false).
                Screen.orientation = Screen.orientation;
            }

            Application.backgroundLoadingPriority = ThreadPriority.Low;

            // Update the current culture for en-US, to use '.' as the default decimal separator rather than ','
            CultureInfo cultureInfo = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            // Cloning gives a writable culture. With "." as the separator, the float.Parse calls
            // in OnGUI read "0.5" the same on every device locale.
            cultureInfo.NumberFormat.NumberDecimalSeparator = ".";
            CultureInfo.CurrentCulture = cultureInfo;

        }

        // Use this for initialization
        void Start()
        {
            if (_abManager == null)
            {
                _abManager = new AB.ABManager();
                // Runs only when the manager has just been made, so handlers are not added twice.
                InitABEvents();
            }

            LEGOApplication.OverrideMemSize = OverrideMemorySize;

            if (TargetFramerate > 0)
            {
                Application.targetFrameRate = TargetFramerate;
            }

            // Sets the Log Level
            LEGOLogger.SetLogLevel(this.LogTarget.ToString());

            // Called with true here, after Awake called it with false on non-iPhone platforms.
            SetAllOrientations(true);

            this.enabled = true;
        }

        #region AB Specific Events
        private void InitABEvents()
        {
            // Subscribe to the events, you need at least the API request events success/failure and setprofile feature
            if (_abManager != null)
            {
                _abManager.SendRESTRequestEvent += SendRESTRequest;
                _abManager.GetABConfigurationXmlEvent += GetABConfigurationXml;
                _abManager.GetABConnectomeXmlEvent += GetABConnectomeXml;
                _abManager.GetABItemListEvent += GetABItemList;
                _abManager.OnWardrobeReadyEvent += OnWardrobeReady;
                _abManager.OnSetProfileOutfitImageURLEvent += OnSetProfileOutfitImageURL;
                _abManager.OnFinishedABTutorialEvent += OnFinishedABTutorial;
                _abManager.OnABSharedAvatarEvent += OnABSharedAvatar;
                _abManager.OnTrackNavigationEvent += OnTrackNavigation;
                _abManager.OnTrackCustomEvent += OnTrackCustom;
                _abManager.OnABExitEvent += OnABExit;
            }
            else
            {
                Debug.LogError("AB Manager not initialized");
            }
        }

        IEnumerator WaitAndFailRequest(string guid)
        {
            yield return new WaitForSeconds(FailRequestsAfterSeconds);
            // Reports the request under its guid as "FAILED" with an empty body, the same result
            // as the immediate failure path.
            OnFinishRESTRequest(guid, "FAILED", string.Empty);
        }

        public void SendRESTRequest(string guid, string url, string requestType, string postData)
        {
            // Three outcomes: a delayed failure, an immediate failure, or a hand-off to
            // PerformRequest. With no PerformRequest handler nothing is sent and no result is
            // reported.
            if (FailAllAuthRequests)
            {
                if (FailRequestsAfterSeconds > 0.0f)
                {
                    StartCoroutine(WaitAndFailRequest(guid));
                    // Returns so the immediate failure below is not also reported.
                    return;
                }

                OnFinishRESTRequest(guid, "FAILED", string.Empty);
            }
            else
            {
                PerformRequest?.Invoke(guid, url, requestType, postData);
            }
        }

        public string GetABConfigurationXml()
        {
            // The three data requests all answer with an empty string.
            return string.Empty;
        }

        public string GetABConnectomeXml()
        {
            return string.Empty;
        }

        public string GetABItemList()
        {
            return string.Empty;
        }

        public void OnWardrobeReady()
        {
            LEGOLogger.LogInfo("Wardrobe is ready");
        }

        public void OnSetProfileOutfitImageURL(string imagePath)
        {
            LEGOLogger.LogInfo("New Path " + imagePath);
        }

        public void OnFinishedABTutorial()
        {
            // Clears both flags so the next Show builds ABArgs with the tutorials off.
            EnableABTutorial = false;
            EnableGhostABTutorial = false;
        }

        public void OnABSharedAvatar() { }

        public void OnTrackNavigation(string trackState) { }

        public void OnTrackCustom(string action, string value) { }

        public void OnABExit()
        {
            AsyncOperation abAsync = SceneManager.LoadSceneAsync(Scenes.SCENE_ENTRY_AB, LoadSceneMode.Single);
            // The component is re-enabled and the bridge turned back on only after the scene load
            // has finished.
            abAsync.completed += delegate (AsyncOperation op)
            {
                SetAllOrientations(true);
                this.enabled = true;
                ToggleActiveBridge?.Invoke(true);
            };
        }

        #endregion

        public void OnUserLoggedIn_LEGOID()
        {
            this.enabled = true;
            LEGOIDLoggedIn = true;
            // OnGUI draws the LoggedIn screen from the next frame.
            _mode = TestMode.LoggedIn;
        }

        public void OnUserLoggedOut_LEGOID()
        {
            ToggleActiveBridge?.Invoke(false);

            this.enabled = true;
            LEGOIDLoggedIn = false;
            _mode = TestMode.Start;
        }

        public void OnLogInFailed_LEGOID()
        {
            if (ABBridge != null)
                Destroy(ABBridge);

            // Unloads the hub scene that the Start button loads additively, and returns to the
            // Start screen.
            SceneManager.UnloadSceneAsync(Scenes.SCENE_INTEGRATION_HUB);
            _mode = TestMode.Start;
            this.enabled = true;
        }

        // Update is called once per frame
        void Update()
        {

        }

        void OnGUI()
        {
            float multiplier = 20;

            if (Screen.width > Screen.height)
            {
                // The text size scales with the shorter screen side, e.g. 1280x720 with FontSize
                // 40 gives 720 / 1080 * 40 = 26.67, cast to 26. The starting 20 is always
                // overwritten.
                multiplier = ((float)Screen.height / 1080f) * FontSize;
            }
            else
            {
                multiplier = ((float)Screen.width / 1080f) * FontSize;
            }

            GUI.skin.button.fontSize = (int)multiplier;
            GUI.skin.label.fontSize = (int)multiplier;
            GUI.skin.textField.fontSize = (int)multiplier;
            GUI.skin.label.alignment = TextAnchor.MiddleRight;

            switch (_mode)
            {
                case TestMode.Start:
                    // The top band is one sixth of the screen height; the second area starts 25
                    // pixels below it.
                    GUILayout.BeginArea(new Rect(25, 100, Screen.width - 50, (Screen.height / 6)));

                    GUILayout.Label("Environment -> " + Environment.ToString());

                    GUILayout.BeginHorizontal();

                    // Each backend button sets both Environment and LoadMethod together.
                    if (GUILayout.Button("LIVE", new GUILayoutOption[] { GUILayout.ExpandHeight(true) }))
                    {
                        Environment = WebBackend.LIVE;
                        LoadMethod = Assets.LoadMethod.WEB;
                    }

                    if (GUILayout.Button("DEV", new GUILayoutOption[] { GUILayout.ExpandHeight(true) }))
                    {
                        Environment = WebBackend.DEV;
                        LoadMethod = Assets.LoadMethod.WEB;
                    }

                    if (GUILayout.Button("WEBQA", new GUILayoutOption[] { GUILayout.ExpandHeight(true) }))
                    {
                        Environment = WebBackend.WEBQA;
                        LoadMethod = Assets.LoadMethod.WEB;
                    }

                    // The offline, file-system choice is offered only on non-mobile platforms.
                    if (!Application.isMobilePlatform)
                    {
                        if (GUILayout.Button("OFFLINE", new GUILayoutOption[] { GUILayout.ExpandHeight(true) }))
                        {
                            Environment = WebBackend.NONE;
                            LoadMethod = Assets.LoadMethod.FILESYSTEM;
                        }
                    }

                    GUILayout.EndHorizontal();

                    GUILayout.EndArea();

                    GUILayout.BeginArea(new Rect(25, (Screen.height / 6) + 125, Screen.width - 50, Screen.height - (Screen.height / 6) - 150));

                    if (GUILayout.Button("<-", new GUILayoutOption[] { }))
                    {
                        // Leaves the test scene: destroys the bridge and this object, then loads
                        // the standalone entry scene.
                        if (ABBridge != null)
                            Destroy(ABBridge);

                        Destroy(this.gameObject);

                        UnityEngine.SceneManagement.SceneManager.LoadScene("EntryPoint_Standalone", LoadSceneMode.Single);
                    }

                    if (GUILayout.Button("Start", new GUILayoutOption[] { GUILayout.ExpandHeight(true) }))
                    {
                        // Only a web load without a LEGO ID login needs the hub scene; any other
                        // case goes straight to LoggedIn.
                        if (!LEGOIDLoggedIn && LoadMethod == Assets.LoadMethod.WEB)
                        {
                            // Disabling the component stops its OnGUI drawing while the hub scene
                            // is shown.
                            this.enabled = false;

                            AsyncOperation op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(Scenes.SCENE_INTEGRATION_HUB, LoadSceneMode.Additive);
                            op.completed += delegate (AsyncOperation obj)
                            {
                                // Rig is invoked with null once the additive load has completed.
                                Rig?.Invoke(null);
                            };
                        }
                        else
                        {
                            OnUserLoggedIn_LEGOID();
                        }
                    }
                    GUILayout.EndArea();
                    break;

                case TestMode.LoggedIn:
                    const float D = 0.15f;
                    // Insets 15% on each side, e.g. 1920x1080 gives a 1344x756 rectangle at (288,
                    // 162).
                    Rect buttonRectangle = new Rect(Screen.width * D, Screen.height * D, Screen.width * (1 - (D * 2)), Screen.height * (1 - (D * 2)));

                    if (AvatarImage != null)
                    {
                        GUI.DrawTexture(buttonRectangle, AvatarImage, ScaleMode.ScaleToFit);
                    }

                    if (GUI.Button(new Rect(20, 10, 125, 125), "<-"))
                    {
                        if (ABBridge != null)
                            Destroy(ABBridge);

                        LEGOIDLoggedIn = false;
                        _mode = TestMode.Start;
                    }

                    // Show appears only when the user is logged in or the load method is not WEB,
                    // the same condition the Start button checks.
                    if (LEGOIDLoggedIn || LoadMethod != Assets.LoadMethod.WEB)
                    {
                        if (GUI.Button(buttonRectangle, "Show"))
                        {
                            Screen.orientation = Screen.orientation;

                            SetAllOrientations(false);

                            var abArgs = new ABManager.ABArgs()
                            {
                                LoadMethod = LoadMethod,
                                Environment = Environment,
                                Locale = ChosenLocale,
                                StatusBarHeight = float.Parse(StatusBarHeight),
                                NavigationBarHeight = float.Parse(NavigationBarHeight),
                                IsUserAPlayAccount = IsUserAPlayAccount,
                                SoundEnabled = IsSoundEnabled,
                                EnableABTutorial = EnableABTutorial,
                                EnableABGhostTutorial = EnableGhostABTutorial
                            };

                            // The harness GUI is hidden before the manager starts, and the bridge
                            // is toggled off afterwards.
                            this.enabled = false;

                            _abManager.Initialize(abArgs, loadingScreenGo);

                            ToggleActiveBridge?.Invoke(false);
                        }
                    }
                    break;
            }
        }

        protected override void EnableDebug()
        {

        }
    }
}
