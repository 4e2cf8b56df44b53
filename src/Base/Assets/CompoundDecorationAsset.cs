/*
 * Holds all the textures of one decoration bundle and returns single textures by name. Loading
 * from the bundle requires at least one texture, and UnloadResources destroys each one and resets
 * the status to Init.
 */
namespace LEGO.Base.Assets
{
    using System.Linq;
    using UnityEngine;

    public sealed class CompoundDecorationAsset : BundleAsset
    {
        private Texture2D[] _decorations;

        public CompoundDecorationAsset(AssetArgs args, AssetBundle ab = null)
            : base(args, ab)
        {
            if (ab != null)
            {
                OnFinishedSuccessful();
            }
        }

        public Texture2D GetAtomicDeco(string id)
        {
            // Returns the first texture whose name equals id exactly, or null for a null or empty
            // id or when no textures are loaded.
            if (!string.IsNullOrEmpty(id))
            {
                return _decorations?.FirstOrDefault(d => d.name.Equals(id));
            }
            else
            {
                return null;
            }
        }

        public override void UnloadResources()
        {
            UnloadAssetBundle();

            if (_decorations != null)
            {
                foreach (var deco in _decorations)
                {
                    // Passing true allows destroying objects loaded from the bundle, not only
                    // scene instances.
                    Object.DestroyImmediate(deco, true);
                }

                _decorations = null;
            }

            EntityStatus = EntityStatus.Init;
        }

        public override bool OnFinishedSuccessful()
        {
            if (ReadBundle())
            {
                try
                {
                    _decorations = Bundle.LoadAllAssets<Texture2D>();

                    // A bundle without any Texture2D counts as a wrong asset, so the error is
                    // recorded and false is returned.
                    if (_decorations == null || _decorations.Length == 0)
                    {
                        UnloadAssetBundle();
                        Tracking?.RecordWrongAssetError(GetType(), Args);
                        LEGOLogger.LogWarning("Can't load required data from CompoundDecorationAsset ID '{0}'", Args.ID);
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
                LEGOLogger.LogWarning("CompoundDecorationAsset '{0}' failed postprocessing", Args.ID);
            }
            return false;
        }
    }
}
