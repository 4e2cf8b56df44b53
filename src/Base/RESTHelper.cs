using System;
using System.Collections.Generic;
using LEGO.Base.Assets;

namespace LEGO.Base
{
    /// <summary>
    /// Sends authenticated requests through the native app, which holds the user's session, and
    /// finishes the waiting asset when the app hands the answer back.
    /// </summary>
    public static class RESTHelper
    {
        /// <summary>
        /// The status the native app reports for a request that did not succeed.
        /// </summary>
        public const string FailedStatus = "FAILED";

        static IMainCommon _main;
        static readonly Dictionary<string, XmlAsset> _pending = new Dictionary<string, XmlAsset>();

        public static void SetMain(IMainCommon main)
        {
            _main = main;
        }

        /// <summary>
        /// Posts the data when there is some, else gets; the asset waits in Progress for the answer.
        /// </summary>
        public static void WrapSendRESTRequest(string url, string postData, XmlAsset asset)
        {
            if (_main == null)
            {
                LEGOLogger.LogError<InvalidOperationException>("No native app to send '{0}' through", url);
                Finish(asset, EntityStatus.FailedNetwork);
                return;
            }
            string guid = Guid.NewGuid().ToString();
            _pending[guid] = asset;
            _main.SendRESTRequest(guid, url, asset.Args.preferredResponseType.ToString().ToLower(), postData ?? String.Empty);
        }

        /// <summary>
        /// The native app's answer: FAILED ends the asset as a network failure, an empty body as a
        /// data failure, anything else completes it with the body as its text.
        /// </summary>
        public static void OnFinishRESTRequest(string guid, string status, string body)
        {
            if (!_pending.TryGetValue(guid, out XmlAsset asset))
            {
                LEGOLogger.LogWarning("No request waits for the answer '{0}'", guid);
                return;
            }
            _pending.Remove(guid);
            if (asset.EntityStatus != EntityStatus.Progress)
                return;
            if (status == FailedStatus)
            {
                Finish(asset, EntityStatus.FailedNetwork);
            }
            else if (String.IsNullOrEmpty(body))
            {
                Finish(asset, EntityStatus.FailedData);
            }
            else
            {
                asset.XmlText = body;
                Finish(asset, EntityStatus.Complete);
            }
        }

        static void Finish(XmlAsset asset, EntityStatus status)
        {
            asset.EntityStatus = status;
            OnEntityResult callback = asset.FinishedCallback;
            asset.FinishedCallback = null;
            RequestOperator.Instance?.OnEntityComplete(status, asset);
            callback?.Invoke(status, asset);
        }
    }
}
