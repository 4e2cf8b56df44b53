/*
 * Implements ICacheManifest by building each bundle's cache entry from the app name, an optional
 * identifier, the asset's runtime type name and its ID, all paired with one fixed hash. Loading
 * from an XML manifest is not supported and only logs an error.
 */
using System;
using LEGO.AB.Model;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;

namespace LEGO.AB.Storage
{
    /// <summary>
    /// A simple manifest that names bundles after the application and asset type
    /// and gives them a fixed hash.
    /// </summary>
    public class ABBundleManifest : ICacheManifest
    {
        private readonly string _additionalIdentifier;
        private readonly string _appName;

        public ABBundleManifest(string appName, string additionalIdentifier = "")
        {
            _appName = appName;
            _additionalIdentifier = additionalIdentifier;
        }

        public void LoadFromAsset(XmlAsset asset)
        {
            LEGOLogger.LogError<InvalidOperationException>("Avatar Builder doens't have a bundle manifest ... yet");
        }

        public CachedAssetBundle GetBundleEntry(BundleAsset asset)
        {
            var resourceName = asset.Args.ID;
            // No separator goes between the identifier and the type name. For example, app "Demo",
            // identifier "", type "BundleAsset" and ID "hat" give "Demo_BundleAsset_hat".
            var resource = _appName + "_" + _additionalIdentifier + asset.GetType().Name + "_" + resourceName;
            var nonce = "nonce";
            // The hash is parsed from the same constant for every bundle, so entries differ only
            // by name.
            return new CachedAssetBundle
            {
                hash = Hash128.Parse(nonce),
                name = resource
            };
        }
    }
}
