using System;
using UnityEngine;

namespace LEGO.AvatarBuilding
{
    /// <summary>
    /// The one seam through which the bridges below call the native app that hosts the engine:
    /// the native app sets Call, which takes the bridge method's name and its arguments and gives
    /// back the answer of a Get… call. Without a native app, calls go nowhere and answers are null.
    /// </summary>
    public static class NativeApp
    {
        public static Func<string, string[], string> Call;

        internal static string Send(string method, params string[] args)
        {
            return Call?.Invoke(method, args);
        }
    }

    /// <summary>
    /// Calls both apps make on the native app: readiness, authenticated requests, tracking.
    /// </summary>
    public static class CommonInterface
    {
        public static void OnUnityEngineReadyInterop() { NativeApp.Send(nameof(OnUnityEngineReadyInterop)); }

        public static void SendRESTRequest(string guid, string url, string requestType, string postData)
        {
            NativeApp.Send(nameof(SendRESTRequest), guid, url, requestType, postData);
        }

        public static void OnTrackNavigation(string trackState) { NativeApp.Send(nameof(OnTrackNavigation), trackState); }

        public static void OnTrackCustom(string action, string value) { NativeApp.Send(nameof(OnTrackCustom), action, value); }

        public static void TrackState(string statename) { NativeApp.Send(nameof(TrackState), statename); }

        /// <summary>
        /// Keys and values go as two comma-separated lists, paired by position.
        /// </summary>
        public static void TrackCustom(string statename, string[] keys, string[] values)
        {
            NativeApp.Send(nameof(TrackCustom), statename, String.Join(",", keys), String.Join(",", values));
        }
    }

    /// <summary>
    /// The avatar builder's calls on the native app.
    /// </summary>
    public class AvatarBuilderInterface : MonoBehaviour
    {
        public static Main Main;

        public static string GetABConfigurationXml() { return NativeApp.Send(nameof(GetABConfigurationXml)); }

        public static string GetABConnectomeXml() { return NativeApp.Send(nameof(GetABConnectomeXml)); }

        public static string GetABItemListXml() { return NativeApp.Send(nameof(GetABItemListXml)); }

        public static void OnSetProfileOutfitImageURL(string imagePath) { NativeApp.Send(nameof(OnSetProfileOutfitImageURL), imagePath); }

        public static void OnABWardrobeReady() { NativeApp.Send(nameof(OnABWardrobeReady)); }

        public static void OnFinishedABTutorial() { NativeApp.Send(nameof(OnFinishedABTutorial)); }

        public static void OnABSharedAvatar() { NativeApp.Send(nameof(OnABSharedAvatar)); }

        public static void OnABExit() { NativeApp.Send(nameof(OnABExit)); }
    }

    /// <summary>
    /// The instructions viewer's calls on the native app.
    /// </summary>
    public class DbixInterface : MonoBehaviour
    {
        public static Main Main;

        public static string GetDBIXConfigurationXml() { return NativeApp.Send(nameof(GetDBIXConfigurationXml)); }

        public static string GetDBIXBundleManifestXml() { return NativeApp.Send(nameof(GetDBIXBundleManifestXml)); }

        public static string GetDBIXSKUExceptionXml() { return NativeApp.Send(nameof(GetDBIXSKUExceptionXml)); }

        public static void OnDBIXExit() { NativeApp.Send(nameof(OnDBIXExit)); }
    }
}
