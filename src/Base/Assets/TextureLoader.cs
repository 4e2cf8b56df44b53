/*
 * Creates texture assets for each load method: from a lazily loaded resource, from image bytes on
 * disk, or as an empty asset for a web request. Streaming assets are not supported.
 */
namespace LEGO.Base.Assets
{
    using System;
    using System.IO;
    using UnityEngine;
    using UnityEngine.Networking;

    public class TextureLoader : ILoader
    {
        public Asset LoadResourceAsset(AssetArgs args)
        {
            var tex = AssetCache.GetLazyLoadResourceEntity<Texture2D>(Path.Combine(args.appName, args.baseUrl, args.ID));
            var texture = new TextureAsset(args, tex) { EntityStatus = EntityStatus.Complete };
            return texture;
        }

        public Asset LoadFileAsset(AssetArgs args)
        {
            // Files are read from OfflineFiles under Application.dataPath, then baseUrl and ID.
            var bytes = AssetProvider.LoadFileBytes(Path.Combine(Application.dataPath, "OfflineFiles", args.baseUrl, args.ID));
            // The 1x1 texture is only a placeholder; LoadImage resizes it to the decoded image and
            // returns false for unreadable data, which becomes a TypeLoadException.
            var tex = new Texture2D(1, 1, TextureFormat.ARGB32, false);

            if (tex.LoadImage(bytes))
            {
                var texture = new TextureAsset(args, tex) { EntityStatus = EntityStatus.Complete };
                return texture;
            }
            else
            {
                throw new TypeLoadException("Couldn't load texture into image buffer");
            }
        }

        public Asset LoadWebAsset(AssetArgs args)
        {
            var textureAsset = new TextureAsset(args, null);
            return textureAsset;
        }

        public Asset LoadStreamingFileAsset(AssetArgs args)
        {
            throw new NotSupportedException("Textures cannot be loaded from streaming assets");
        }
    }
}
