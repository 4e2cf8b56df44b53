/*
 * Builds bundle assets of type T for each load method through the public constructor that takes
 * AssetArgs and an AssetBundle, which T must have.
 */
namespace LEGO.Base.Assets
{
    using System;
    using System.IO;
    using UnityEngine;

    public class BundleLoader<T> : ILoader where T : BundleAsset
    {
        public Asset LoadResourceAsset(AssetArgs args)
        {
            // Mobile platforms are reported through LEGOLogger.LogError before the load is
            // attempted.
            if (Application.isMobilePlatform)
            {
                LEGOLogger.LogError<PlatformNotSupportedException>("Cannot load asset bundles using the resource folder on mobile. Place the bundles in StreamingAssets instead");
            }

            // Resource, file and streaming loads open the bundle before construction, so the
            // subclass constructors shown process it straight away, and the asset is marked
            // Complete here with no download step.
            var bundle = AssetProvider.CreateResourceBundle(Path.Combine(args.baseUrl, args.ID));
            var bundleAsset = Activator.CreateInstance(typeof(T), new object[] { args, bundle }) as Entity;
            bundleAsset.EntityStatus = EntityStatus.Complete;

            return (T)bundleAsset;
        }

        public Asset LoadFileAsset(AssetArgs args)
        {
            var bundle = AssetProvider.CreateFileSystemBundle(Path.Combine(args.baseUrl, args.ID));
            var bundleAsset = Activator.CreateInstance(typeof(T), new object[] { args, bundle }) as Entity;
            bundleAsset.EntityStatus = EntityStatus.Complete;

            return (T)bundleAsset;
        }

        public Asset LoadWebAsset(AssetArgs args)
        {
            // No bundle is passed, so nothing is processed yet and the asset only carries its args
            // for a later web request.
            var request = Activator.CreateInstance(typeof(T), new object[] { args, null }) as T;
            return request;
        }

        public Asset LoadStreamingFileAsset(AssetArgs args)
        {
            if (Application.isMobilePlatform)
            {
                LEGOLogger.LogError<InvalidOperationException>("Cannot use file system to load AssetBundles from StreamingAssets on mobile. Use WEB instead in your AssetProvider implementation");
            }

            var bundle = AssetProvider.CreateStreamingFileSystemBundle(System.IO.Path.Combine(args.baseUrl, args.ID));
            var bundleAsset = Activator.CreateInstance(typeof(T), new object[] { args, bundle }) as Entity;
            bundleAsset.EntityStatus = EntityStatus.Complete;

            return (T)bundleAsset;
        }
    }
}
