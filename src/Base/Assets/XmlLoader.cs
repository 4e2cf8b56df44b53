/*
 * Creates XML assets for each load method, passing the text as UTF-8 decoded file bytes, a
 * TextAsset resource's text, or nothing for a web request. Missing data gives null text rather
 * than an error.
 */
namespace LEGO.Base.Assets
{
    using System.IO;
    using UnityEngine;
    using UnityEngine.Networking;

    public class XmlLoader : ILoader
    {
        public Asset LoadResourceAsset(AssetArgs args)
        {
            // The resource lookup uses only the ID, not baseUrl.
            var xml = AssetCache.GetResourceEntity<TextAsset>(args.ID);
            var xmlAsset = new XmlAsset(args, xml != null ? xml.text : null);

            return xmlAsset;
        }

        public Asset LoadFileAsset(AssetArgs args)
        {
            var bytes = AssetProvider.LoadFileBytes(Path.Combine(Application.dataPath, "OfflineFiles", args.baseUrl, args.ID));
            var xmlAsset = new XmlAsset(args, bytes != null ? System.Text.Encoding.UTF8.GetString(bytes) : null);

            return xmlAsset;
        }

        public Asset LoadWebAsset(AssetArgs args)
        {
            var xmlAsset = new XmlAsset(args);
            return xmlAsset;
        }

        public Asset LoadStreamingFileAsset(AssetArgs args)
        {
            // Streaming files use baseUrl and ID without the OfflineFiles prefix.
            var bytes = AssetProvider.LoadStreamingFile(Path.Combine(args.baseUrl, args.ID));
            var xmlAsset = new XmlAsset(args, bytes != null ? System.Text.Encoding.UTF8.GetString(bytes) : null);

            return xmlAsset;
        }
    }
}
