/*
 * Wraps a single decoration texture, taken either from an asset bundle, where it must be stored
 * under the asset's ID, or from a texture already in memory whose name becomes the ID.
 */
namespace LEGO.Base.Assets
{
    using UnityEngine;

    public sealed class DecorationAsset : BundleAsset
    {
        public DecorationAsset(AssetArgs args, AssetBundle ab = null)
            : base(args, ab)
        {
            // A bundle given at construction is read at once; otherwise the texture is read only
            // when OnFinishedSuccessful runs with the web request's bundle.
            if (ab != null)
            {
                OnFinishedSuccessful();
            }
        }

        /// <summary>
        /// Create asset for decoration without merged atlas
        /// </summary>
        /// <param name="decoration"></param>
        public DecorationAsset(Texture2D decoration) : base(new AssetArgs { ID = decoration == null ? null : decoration.name }, null)
        {
            if (decoration != null)
            {
                Decoration = decoration;
                EntityStatus = EntityStatus.Complete;
            }
            else
            {
                // We don't store assets that uses null for their AssetArgs
                Args = null;
            }
        }

        public Texture2D Decoration { get; private set; }

        public override bool OnFinishedSuccessful()
        {
            if (ReadBundle())
            {
                try
                {
                    Decoration = Bundle.LoadAsset<Texture2D>(Args.ID);

                    // A bundle that lacks a texture named exactly Args.ID is treated as a wrong
                    // asset.
                    if (Decoration == null)
                    {
                        UnloadAssetBundle();
                        Tracking?.RecordWrongAssetError(GetType(), Args);
                        LEGOLogger.LogWarning("Can't load required data from DecorationAsset ID '{0}'", Args.ID);
                        return false;
                    }

                    UnloadAssetBundle();
                    return true;
                }
                catch
                {
                    Tracking?.RecordWrongAssetError(GetType(), Args);
                }

                UnloadAssetBundle();
                LEGOLogger.LogWarning("DecorationAsset '{0}' failed postprocessing", Args.ID);
            }
            return false;
        }

        public override void UnloadResources()
        {
            // Destroys the texture even when it was passed in through the texture constructor,
            // then resets the status to Init.
            if (Decoration != null)
            {
                Object.DestroyImmediate(Decoration, true);
                Decoration = null;
            }

            EntityStatus = EntityStatus.Init;
        }
    }
}
