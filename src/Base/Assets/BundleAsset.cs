/*
 * Serves as the base for assets delivered as Unity asset bundles. A bundle is either passed in at
 * construction or fetched by the web request that CreateRequest builds, and ReadBundle returns
 * whichever one is available for subclasses to load from. Unloading is deferred by handing the
 * asset to the static DelayedBundleUnload callback, which must be assigned before any bundle is
 * unloaded.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace LEGO.Base.Assets
{
    public abstract class BundleAsset : Asset
    {
        public static Action<BundleAsset> DelayedBundleUnload;

        public AssetBundle Bundle { get; private set; }


        protected BundleAsset(AssetArgs args, AssetBundle bundle = null) : base(args)
        {
            Bundle = bundle;
        }


        public override void CreateRequest(string url)
        {
            CachedAssetBundle cab;
            // Without a manifest, the hash comes from a fresh GUID so the request misses any
            // earlier cached copy, and a CRC of 0 skips the CRC check.
            if (Args.manifest != null)
            {
                cab = Args.manifest.GetBundleEntry(this);
            }
            else
            {
                cab = new CachedAssetBundle
                {
                    hash = Hash128.Parse(Guid.NewGuid().ToString()),
                    name = Args.ID
                };
            }

            WebRequest = UnityWebRequestAssetBundle.GetAssetBundle(url, cab, 0);
        }

        protected bool ReadBundle()
        {
            // A WebRequest takes precedence over a bundle given at construction; if extracting its
            // content throws, the error is recorded and false is returned.
            if (WebRequest != null)
            {
                try
                {
                    Bundle = DownloadHandlerAssetBundle.GetContent(WebRequest);
                    return true;
                }
                catch
                {
                    Tracking?.RecordWrongAssetError(GetType(), Args);
                }
            }
            else if (Bundle != null)
            {
                return true;
            }

            LEGOLogger.LogWarning("Can't unpack '{0}' asset bundle for with ID '{1}'", GetType().FullName, Args.ID);
            return false;
        }

        protected void UnloadAssetBundle()
        {
            if (Bundle != null)
            {
                DelayedBundleUnload(this);
            }
        }

        public void Unload()
        {
            if (Bundle != null)
            {
                // Unload(false) releases the bundle but leaves the objects already loaded from it
                // alive.
                Bundle.Unload(false);
                Bundle = null;
            }
        }

        public override byte[] GetPostData()
        {
            LEGOLogger.LogError<NotSupportedException>("Cannot upload asset bundles");
            return null;
        }

        public abstract override bool OnFinishedSuccessful();
    }
}
