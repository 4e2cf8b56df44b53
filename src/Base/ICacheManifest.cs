using LEGO.Base.Assets;
using UnityEngine;

namespace LEGO.Base
{
    /// <summary>
    /// A manifest describing the cached asset bundles.
    /// </summary>
    public interface ICacheManifest
    {
        /// <summary>
        /// Gets the cache entry for a bundle asset
        /// </summary>
        /// <param name="asset">The bundle asset to look up</param>
        /// <returns>The cached bundle entry</returns>
        CachedAssetBundle GetBundleEntry(BundleAsset asset);

        /// <summary>
        /// Fills the manifest from an XML asset
        /// </summary>
        /// <param name="asset">The XML asset holding the manifest</param>
        void LoadFromAsset(XmlAsset asset);
    }
}
