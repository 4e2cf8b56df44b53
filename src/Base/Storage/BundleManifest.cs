/*
 * Parses an XML manifest into maps from id to revision to platform checksum, with separate maps
 * for bricks, compound decorations and sticker sheets. It then builds a CachedAssetBundle entry
 * for a bundle asset from those maps. LoadFromAsset must run before GetBundleEntry for checksums
 * to be found, and without a match, or with revisions off, the hash comes from a new GUID. The
 * bundle name joins the app name, asset type name and id, plus the revision when revisions are on.
 */
using LEGO.Base.Assets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using UnityEngine;

namespace LEGO.Base.Storage {
    // We should include the inexplicit revision ("latest") when the bundle is checked or cached independently of manifest entries

    public class BundleManifest : ICacheManifest {
        readonly Dictionary<string, Dictionary<string, string>> _brickBundleHashes;
        readonly Dictionary<string, Dictionary<string, string>> _compoundDecoBundleHashes;
        readonly Dictionary<string, Dictionary<string, string>> _stickerSheetBundleHashes;
        readonly string _appName;

        public BundleManifest(string appName) {
            _appName = appName;
            _brickBundleHashes = new Dictionary<string, Dictionary<string, string>>();
            _compoundDecoBundleHashes = new Dictionary<string, Dictionary<string, string>>();
            _stickerSheetBundleHashes = new Dictionary<string, Dictionary<string, string>>();
        }

        public void LoadFromAsset(XmlAsset asset) {
            var doc = asset.XmlText.GetXmlDocument();
            var brickNode = doc.SelectSingleNode("LEGOAssetBundleManifest/Bricks");
            ReadManifestEntries(brickNode, _brickBundleHashes);
            var decoNode = doc.SelectSingleNode("LEGOAssetBundleManifest/Decorations");
            ReadManifestEntries(decoNode, _compoundDecoBundleHashes);
            var stickerSheetNode = doc.SelectSingleNode("LEGOAssetBundleManifest/StickerSheets");
            ReadManifestEntries(stickerSheetNode, _stickerSheetBundleHashes);
        }

        /// <summary>
        /// Every entry needs an "id" attribute and every child of it a "name" attribute. A missing
        /// or empty revision becomes "latest", so id "3001" without one lands at
        /// ["3001"]["latest"]. The checksum comes from the first child whose name matches the
        /// current platform tag; with no match, "nonce" is stored after a warning. A repeated id
        /// and revision pair overwrites the earlier checksum.
        /// </summary>
        void ReadManifestEntries(XmlNode rootNode, Dictionary<string, Dictionary<string, string>> targetMap) {
            // A missing section leaves its map unchanged, and the maps are never cleared, so
            // loading twice merges both manifests.
            if (rootNode != null) {
                foreach (XmlNode node in rootNode.ChildNodes) {
                    var brickNodeId = node.Attributes["id"].Value;
                    var revision = "latest";
                    var bundleNodeRevision = node.Attributes["revision"]?.Value;
                    if (!string.IsNullOrEmpty(bundleNodeRevision)) {
                        revision = bundleNodeRevision;
                    }
                    var platformChecksum = "nonce";
                    foreach (XmlNode platformNode in node.ChildNodes) {
                        if (platformNode.Attributes["name"].Value == LEGOApplication.PlatformTag) {
                            platformChecksum = platformNode.Attributes["checksum"].Value;
                            break;
                        }
                    }
                    if (platformChecksum == "nonce") {
                        LEGOLogger.LogWarning("Couldn't find checksum for brick '{0}' in manifest", brickNodeId);
                    }

                    if (!targetMap.ContainsKey(brickNodeId)) {
                        targetMap[brickNodeId] = new Dictionary<string, string>();
                    }

                    targetMap[brickNodeId][revision] = platformChecksum;
                }
            }
        }

        // Returns a 'simulated' CachedBundle based on what the caching system expects. That is, an entry we just fetched
        // from a manifest. The 'hash' mechanisms originate from how we choose to maintain the checksums for our AssetBundles
        // and therefore mimics the CachedBundle structure that already exists and incorporate it into our name generation and naming of the
        // asset bundle.
        public CachedAssetBundle GetBundleEntry(BundleAsset asset) {
            var brickId = asset.Args.ID;
            var bName = _appName + "_" + asset.GetType().Name + "_" + brickId;
            var revision = "latest";
            // The fallback hash is built from a new GUID, so each call without a manifest match
            // produces a different hash and therefore a different cache entry.
            var hash = Guid.NewGuid().ToString();

            // With revisions off, the name has no revision suffix and no manifest lookup is made.
            if (AssetProvider.UseBrickRevisions) {
                if (!string.IsNullOrEmpty(asset.Args.revision)) {
                    revision = asset.Args.revision;
                }
                // Example: app "Builder", a BrickGeometryAsset with id "3001" and no revision
                // gives "Builder_BrickGeometryAsset_3001_latest".
                bName += "_" + revision;

                Dictionary<string, Dictionary<string, string>> checksumMap = null;
                // Only these three asset types have maps; any other type logs a warning and keeps
                // the GUID hash.
                if (asset is Assets.BrickGeometryAsset) {
                    checksumMap = _brickBundleHashes;
                } else if (asset is Assets.CompoundDecorationAsset) {
                    checksumMap = _compoundDecoBundleHashes;
                } else if (asset is StickerSheetAsset) {
                    checksumMap = _stickerSheetBundleHashes;
                }

                if (checksumMap != null) {
                    if (checksumMap.ContainsKey(brickId)) {
                        if (checksumMap[brickId].ContainsKey(revision)) {
                            hash = checksumMap[brickId][revision];
                        } else {
                            LEGOLogger.LogWarning("Brick ID '{0}' not found in manifest for revision '{1}'", brickId, revision);
                        }
                    } else {
                        LEGOLogger.LogWarning("Brick ID '{0}' does not exist in the manifest at all", brickId);
                    }
                } else {
                    LEGOLogger.LogWarning("No checksum map exists for BundleAsset type '{0}'", asset.GetType().FullName);
                }
            }

            return new CachedAssetBundle() {
                hash = Hash128.Parse(hash),
                name = bName
            };
        }
    }
}
