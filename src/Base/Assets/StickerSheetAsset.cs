/*
 * Holds a sticker sheet's textures and geometry objects from one asset bundle, plus an optional
 * table of sticker rotations read from rotations.xml inside the bundle. The rotation table is
 * created in the constructor before any bundle is processed, because parsing fills it. Lookups by
 * name return the first match, and UnloadResources destroys every texture and geometry object.
 */
namespace LEGO.Base.Assets
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using UnityEngine;

    public sealed class StickerSheetAsset : BundleAsset
    {
        private const string LOCAL_ROTATION_FILE = "rotations.xml";

        private Texture2D[] _stickerDecorations;
        private GameObject[] _stickerGeometry;

        public StickerSheetAsset(AssetArgs args, AssetBundle ab = null)
            : base(args, ab)
        {
            // This must exist before OnFinishedSuccessful below runs, because that method writes
            // into it.
            StickerRotations = new Dictionary<string, Dictionary<string, int>>();

            if (ab != null)
            {
                OnFinishedSuccessful();
            }
        }

        /// <summary>
        /// Maps a sheet name to sticker names and their integer rotation values; entries persist
        /// across UnloadResources, so a reload adds to them or overwrites them.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> StickerRotations { get; }

        public Texture2D GetStickerDeco(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                // Returns the first texture named exactly id, and returns null for a null or empty
                // id.
                return _stickerDecorations.FirstOrDefault(d => d.name.Equals(id));
            }
            else
            {
                return null;
            }
        }

        public GameObject GetStickerGeometry(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                return _stickerGeometry.FirstOrDefault(d => d.name.Equals(id));
            }
            else
            {
                return null;
            }
        }


        public override bool OnFinishedSuccessful()
        {
            if (ReadBundle())
            {
                try
                {
                    _stickerDecorations = Bundle.LoadAllAssets<Texture2D>();
                    _stickerGeometry = Bundle.LoadAllAssets<GameObject>();

                    // At least one texture and at least one GameObject are required, while the
                    // rotations file is optional.
                    if (_stickerDecorations.Length == 0 || _stickerGeometry.Length == 0)
                    {
                        UnloadAssetBundle();
                        Tracking?.RecordWrongAssetError(GetType(), Args);
                        LEGOLogger.LogWarning("Can't load required data from StickerSheetAsset ID '{0}'", Args.ID);
                        return false;
                    }

                    var rotationAsset = Bundle.LoadAsset<TextAsset>(LOCAL_ROTATION_FILE);

                    if (rotationAsset != null)
                    {
                        ParseRotationsResponse(rotationAsset);
                    }

                    UnloadAssetBundle();
                    return true;
                }
                catch
                {
                    Tracking?.RecordWrongAssetError(GetType(), Args);
                }

                UnloadAssetBundle();
                LEGOLogger.LogWarning("StickerSheetAsset '{0}' failed postprocessing", Args.ID);
            }
            return false;
        }

        private void ParseRotationsResponse(TextAsset rotationAsset)
        {
            var doc = OtherExtensions.GetXmlDocument(rotationAsset.text);
            // local-name() matches a root element named rotations regardless of its XML namespace.
            var rootNode = doc.SelectSingleNode("*[local-name()='rotations']");

            // Each child with attributes needs sheet and sticker attributes and an integer body,
            // so sheet A, sticker B and text 2 give StickerRotations["A"]["B"] = 2, and a later
            // node for the same pair overwrites it. A missing attribute or non-numeric text
            // throws, which OnFinishedSuccessful catches and reports as failure.
            foreach (XmlNode node in rootNode)
            {
                if (node.Attributes?.Count > 0)
                {
                    var decoSheet = node.Attributes["sheet"].Value;
                    var sticker = node.Attributes["sticker"].Value;

                    if (!StickerRotations.ContainsKey(decoSheet))
                    {
                        StickerRotations[decoSheet] = new Dictionary<string, int>();
                    }

                    StickerRotations[decoSheet][sticker] = int.Parse(node.InnerText);
                }
            }
        }

        public override void UnloadResources()
        {
            if (_stickerDecorations != null)
            {
                foreach (var sticker in _stickerDecorations)
                {
                    Object.DestroyImmediate(sticker, true);
                }

                _stickerDecorations = null;
            }

            if (_stickerGeometry != null)
            {
                foreach (var geom in _stickerGeometry)
                {
                    Object.DestroyImmediate(geom, true);
                }

                _stickerGeometry = null;
            }

            EntityStatus = EntityStatus.Init;
        }
    }
}
