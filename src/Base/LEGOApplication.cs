using System;
using System.Xml;
using LEGO.Base.Assets;
using UnityEngine;

namespace LEGO.Base
{
    /// <summary>
    /// Base of the apps (the instructions viewer, the avatar builder, the brick validator): the
    /// settings shared by all of them and the configuration steps each one fills in.
    /// </summary>
    public abstract class LEGOApplication : MonoBehaviour
    {
        /// <summary>
        /// The custom value whose change clears the bundle cache.
        /// </summary>
        const string ClearCacheNode = "clearcacheguid";

        /// <summary>
        /// True when the app runs on its own, false when a native app hosts it.
        /// </summary>
        public static bool StandaloneMode = true;

        public static string AuthToken;

        /// <summary>
        /// Memory size in MB that replaces the device's when above zero.
        /// </summary>
        public static int OverrideMemSize;

        public static float StatusBarHeight;

        public static float NavigationBarHeight;

        public static string PlatformTag { get; private set; }

        public static int MemorySize { get { return OverrideMemSize > 0 ? OverrideMemSize : SystemInfo.systemMemorySize; } }

        public static bool HasInternetConnection()
        {
            return Application.internetReachability != NetworkReachability.NotReachable;
        }

        /// <summary>
        /// "ios" on Apple platforms and "android" elsewhere, as the services name platforms.
        /// </summary>
        public static void SetupPlatformTag()
        {
            PlatformTag = Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXEditor ? "ios" : "android";
        }

        public string AppName { get; protected set; }

        public Version AppVersion { get; protected set; }

        public ICacheManifest Manifest { get; protected set; }

        /// <summary>
        /// The app's settings, from the XML resource `APPNAME/AppSettings` when it has one.
        /// </summary>
        public Preferences AppSettings { get; private set; }

        public LocalizationManager LocalizationManger { get; private set; }

        protected AssetProvider _provider;

        protected IMainCommon _main;

        protected bool _storedAudioState;

        /// <summary>
        /// Subclasses set AppName first.
        /// </summary>
        protected virtual void Awake()
        {
            SetupPlatformTag();
            AppVersion = new Version(Application.version);
            LocalizationManger = new LocalizationManager(AppName);
            TextAsset settings = Resources.Load<TextAsset>(AppName + "/AppSettings");
            if (settings != null)
                AppSettings = new Preferences(settings.text);
        }

        /// <summary>
        /// Reads the app's configuration and gives back its custom values; an app without one
        /// reads nothing.
        /// </summary>
        protected virtual void ReadConfiguration(Asset asset, out XmlNode customValuesNode)
        {
            customValuesNode = null;
        }

        /// <summary>
        /// Clears the cached bundles when the configuration's clear-cache GUID differs from the one
        /// seen last, and remembers the new one.
        /// </summary>
        protected void HandleClearCacheGUID(XmlNode customValuesNode)
        {
            string guid = customValuesNode?.SelectSingleNode(ClearCacheNode)?.InnerText;
            if (String.IsNullOrEmpty(guid))
                return;
            string key = AppName + "_" + ClearCacheNode;
            if (PlayerPrefs.GetString(key) != guid)
            {
                LEGOLogger.LogInfo("Clearing the bundle cache for {0}", AppName);
                Caching.ClearCache();
                PlayerPrefs.SetString(key, guid);
            }
        }
    }
}
