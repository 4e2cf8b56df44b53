/*
 * Builds the asset descriptors through which the avatar builder loads its configuration,
 * connectome, item list, outfits, thumbnails and bundles, from one of three sources.
 * ABOfflineAssetProvider reads fixed files from local Text, Images, Items and BrickData folders
 * with whatever load method its constructor receives, and it rejects every outfit write.
 * ABWebAssetProvider asks the backend endpoints registered in ABEndpoints instead, signs user
 * requests with auth info, and passes its cache manifest to every bundle load.
 * StaticMakerAssetProvider reuses the offline provider on the file system and redirects only the
 * item list and item bundles to StaticAvatarMaker subfolders. Every call goes through AssetFactory
 * and returns an Asset for the caller to load.
 */
using System.IO;
using System.Xml;
using LEGO.AB.Model;
using LEGO.AB.Storage;
using LEGO.Base;
using LEGO.Base.Assets;

namespace LEGO.AB.Providers
{
    /// <summary>
    /// Offline provider that gets files from local text and bundle folders.
    /// </summary>
    public class ABOfflineAssetProvider : ABAssetProvider
    {
        /// <summary>
        /// WebBackend.NONE is passed because this provider contacts no backend. The given load
        /// method becomes Method, which every non-throwing override here passes on, and this lets
        /// StaticMakerAssetProvider reuse these overrides against the file system.
        /// </summary>
        public ABOfflineAssetProvider(LoadMethod loadMethod) : base(loadMethod, WebBackend.NONE)
        {
        }

        /// <summary>
        /// The configXml argument is not read. The configuration always comes from
        /// ABConfiguration.xml in the Text folder, unlike the web provider, which can take inline
        /// XML.
        /// </summary>
        public override Asset ConfigurationAsset(string configXml = null)
        {
            return AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                baseUrl = "Text",
                ID = "ABConfiguration.xml"
            }, Method);
        }

        /// <summary>
        /// As with the configuration, the inline connectomeXml argument is ignored and the fixed
        /// local file is loaded.
        /// </summary>
        public override Asset ConnectomeAsset(string connectomeXml = null)
        {
            return AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                baseUrl = "Text",
                ID = "AvatarConnectome.xml"
            }, Method);
        }

        /// <summary>
        /// The itemListXml argument is ignored. StaticMakerAssetProvider overrides this method to
        /// point at its own list.
        /// </summary>
        public override Asset PublicItemListAsset(string itemListXml = null)
        {
            return AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                baseUrl = "Text",
                ID = "PublicItemList_Full.xml"
            }, Method);
        }

        /// <summary>
        /// AssetFactory is called again on each property read rather than a stored asset being
        /// returned.
        /// </summary>
        public override Asset UserOutfitsAsset
        {
            get
            {
                return AssetFactory<XmlLoader>.Create(new AssetArgs
                {
                    baseUrl = "Text",
                    ID = "PublicOutfitList.xml"
                }, Method);
            }
        }

        public override Asset CurrentOutfitForUserAsset
        {
            get
            {
                return AssetFactory<XmlLoader>.Create(new AssetArgs
                {
                    baseUrl = "Text",
                    ID = "UserOutfit.xml"
                }, Method);
            }
        }

        /// <summary>
        /// The url argument is not read, so every thumbnail request resolves to the same image file
        /// under the app's Images folder.
        /// </summary>
        public override Asset ThumbnailAsset(string url)
        {
            return AssetFactory<TextureLoader>.Create(new AssetArgs
            {
                baseUrl = "Images",
                appName = AvatarBuilder.Instance.AppName,
                ID = "DummyImage.png"
            }, Method);
        }

        /// <summary>
        /// The url becomes the file ID, while guid only feeds the cache key. For example, guid
        /// "abc" gives cacheKey "abc_".
        /// </summary>
        public override Asset ItemBundleAsset(string guid, string url)
        {
            return AssetFactory<BundleLoader<ItemAsset>>.Create(new AssetArgs { baseUrl = "Items", ID = url, cacheKey = guid + "_" }, Method);
        }

        /// <summary>
        /// Only Item1 of the description is read. It serves as the file ID under BrickData and,
        /// with "_" appended, as the cache key.
        /// </summary>
        public override Asset BundleAsset<T>(System.Tuple<string, string> description)
        {
            return AssetFactory<BundleLoader<T>>.Create(new AssetArgs
            {
                appName = AvatarBuilder.Instance.AppName,
                baseUrl = "BrickData",
                ID = description.Item1,
                cacheKey = description.Item1 + "_"
            }, Method);
        }
        /// <summary>
        /// Sharing, uploading, deleting and setting outfits all throw NotSupportedException here,
        /// so callers must check the mode before attempting writes offline.
        /// </summary>
        public override Asset ShareAvatarAsset(string shareOutfitXml)
        {
            throw new System.NotSupportedException("Can't share an avatar in OFFLINE mode");
        }

        public override Asset UploadOutfitAsset(OutfitDraft outfit, bool setActive, string updateID = null)
        {
            throw new System.NotSupportedException("Can't upload an outfit in OFFLINE mode");
        }

        public override Asset DeleteOutfitAsset(string outfitId)
        {
            throw new System.NotSupportedException("Can't delete an outfit in OFFLINE mode");
        }

        public override Asset SetOutfitAsset(string id)
        {
            throw new System.NotSupportedException("Can't set an outfit in OFFLINE mode");
        }
    }

    /// <summary>
    /// Web/desktop provider that gets files from the web backend.
    /// </summary>
    public class ABWebAssetProvider : ABAssetProvider
    {
        /// <summary>
        /// The cache manifest handed to the bundle loaders in ItemBundleAsset and BundleAsset.
        /// </summary>
        private ICacheManifest _manifest;

        /// <summary>
        /// The load method is fixed to WEB. The environment chooses which configuration URL
        /// ConfigurationAsset uses.
        /// </summary>
        public ABWebAssetProvider(WebBackend environment, ICacheManifest manifest) : base(LoadMethod.WEB, environment)
        {
            _manifest = manifest;
        }

        public override Asset ConfigurationAsset(string configXml = null)
        {
            // Inline XML takes priority: a non-empty configXml is wrapped directly in an XmlAsset,
            // and this method builds no web asset.
            var result = (Asset)null;
            if (!string.IsNullOrEmpty(configXml))
            {
                result = new XmlAsset(null, configXml);
            }
            if (result == null)
            {
                var baseUrl = string.Empty;
                // For any backend not listed, such as NONE, baseUrl stays empty.
                switch(Environment)
                {
                    case WebBackend.DEV:
                        baseUrl = ABEndpoints.AvatarDevConfigurationGOURL;
                        break;
                    case WebBackend.WEBQA:
                        baseUrl = ABEndpoints.AvatarQAConfigurationGOURL;
                        break;
                    case WebBackend.LIVE:
                        baseUrl = ABEndpoints.AvatarLiveConfigurationGOURL;
                        break;
                }
                result = AssetFactory<XmlLoader>.Create(new AssetArgs
                {
                    baseUrl = baseUrl
                }, Base.Assets.LoadMethod.WEB);
            }
            return result;
        }

        public override Asset ConnectomeAsset(string connectomeXml = null)
        {
            Asset connectome = null;
            // The same inline-first rule as ConfigurationAsset: only a null or empty connectomeXml
            // leads to the Connectome endpoint.
            if (!string.IsNullOrEmpty(connectomeXml))
            {
                connectome = new XmlAsset(null, connectomeXml);
            }
            if (connectome == null)
            {
                connectome = AssetFactory<XmlLoader>.Create(new AssetArgs
                {
                    baseUrl = ABEndpoints.Connectome,
                }, LoadMethod.WEB);
            }
            return connectome;
        }

        public override Asset PublicItemListAsset(string itemListXml = null)
        {
            Asset itemList = null;
            if (!string.IsNullOrEmpty(itemListXml))
            {
                itemList = new XmlAsset(null, itemListXml);
            }
            if (itemList == null)
            {
                // ID carries the query string that filters by item type and the current platform
                // tag. If GetAllItemsAvailableForUser was never registered, the base URL part is
                // empty.
                itemList = AssetFactory<XmlLoader>.Create(new AssetArgs
                {
                    baseUrl = ABEndpoints.GetAllItemsAvailableForUser,
                    ID = $"?itemType=item&Platform={LEGOApplication.PlatformTag}",
                    preferredResponseType = ResponseRequestType.XML,
                    addAuthInfo = true,
                }, LoadMethod.WEB);
            }
            return itemList;
        }

        public override Asset ShareAvatarAsset(string shareOutfitXml)
        {
           // The request is created as a POST. Its body is attached afterwards through XmlText, so
           // the asset must be an XmlAsset.
           var shareAvatar = AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                appName = AvatarBuilder.Instance.AppName,
                baseUrl = ABEndpoints.ShareAvatar,
                addAuthInfo = true,
                operationType = WebOperationType.POST
           }, LoadMethod.WEB) as XmlAsset;

            // The share request is generated for the avatar builder's current culture.
            var culture = AvatarBuilder.Instance.Culture.ToLowerInvariant();

            // The body is built from the outfit XML and the lowercased culture. For example,
            // "en-US" becomes "en-us".
            shareAvatar.XmlText = GenerateShareAvatarRequest(shareOutfitXml, culture);
            return shareAvatar;
        }

        public override Asset UserOutfitsAsset
        {
            get
            {
                return AssetFactory<XmlLoader>.Create(new AssetArgs
                {
                    baseUrl = ABEndpoints.GetOutfitForUser,
                    appName = AvatarBuilder.Instance.AppName,
                    preferredResponseType = ResponseRequestType.XML,
                    addAuthInfo = true
                }, LoadMethod.WEB);
            }
        }

        public override Asset CurrentOutfitForUserAsset
        {
            get
            {
                // This is the only request here that sets suppressResponseCode. Otherwise it
                // mirrors UserOutfitsAsset against the active-outfit endpoint.
                return AssetFactory<XmlLoader>.Create(new AssetArgs
                {
                    baseUrl = ABEndpoints.GetActiveOutfitForUser,
                    appName = AvatarBuilder.Instance.AppName,
                    addAuthInfo = true,
                    preferredResponseType = ResponseRequestType.XML,
                    suppressResponseCode = true
                }, LoadMethod.WEB);
            }
        }

        public override Asset UploadOutfitAsset(OutfitDraft outfit, bool setActive, string updateID = null)
        {
            var uploadOutfit = AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                baseUrl = ABEndpoints.AddOutfitToUser,
                appName = AvatarBuilder.Instance.AppName,
                preferredResponseType = ResponseRequestType.XML,
                operationType = WebOperationType.POST,
                addAuthInfo = true
            }, LoadMethod.WEB) as XmlAsset;
            // The POST body carries the outfit, whether to make it active, and the optional
            // updateID passed on from the caller.
            uploadOutfit.XmlText = GenerateAddOutfitRequest(outfit, setActive, updateID);
            return uploadOutfit;
        }

        public override Asset DeleteOutfitAsset(string outfitId)
        {
            // The outfit id goes into ID as a path segment, so "42" becomes "/42". This DELETE
            // gets no XmlText body.
            var deleteOutfit = AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                baseUrl = ABEndpoints.DeleteOutfitFromUser,
                appName = AvatarBuilder.Instance.AppName,
                ID = "/" + outfitId,
                operationType = WebOperationType.DELETE,
                addAuthInfo = true
            }, LoadMethod.WEB) as XmlAsset;
            return deleteOutfit;
        }

        public override Asset SetOutfitAsset(string id)
        {
            var setOutfit = AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                baseUrl = ABEndpoints.SetMyActiveOutfit,
                appName = AvatarBuilder.Instance.AppName,
                preferredResponseType = ResponseRequestType.XML,
                operationType = WebOperationType.POST,
                addAuthInfo = true
            }, LoadMethod.WEB) as XmlAsset;
            // The POST body is built from the outfit id alone.
            setOutfit.XmlText = GenerateSetOutfitRequest(id);
            return setOutfit;
        }

        public override Asset ThumbnailAsset(string url)
        {
            // The thumbnail url is used as the whole base URL with no ID.
            return AssetFactory<TextureLoader>.Create(new AssetArgs
            {
                baseUrl = url
            }, LoadMethod.WEB);
        }

        public override Asset ItemBundleAsset(string guid, string url)
        {
            // addIDToURL is false, so url is used as given while guid serves as the ID and the
            // cache key stem. For example, guid "abc" gives "abc_".
            return AssetFactory<BundleLoader<ItemAsset>>.Create(new AssetArgs
            {
                appName = AvatarBuilder.Instance.AppName,
                manifest = _manifest,
                ID = guid,
                baseUrl = url,
                addIDToURL = false,
                cacheKey = guid + "_"
            }, LoadMethod.WEB);
        }

        public override Asset BundleAsset<T>(System.Tuple<string, string> description)
        {
            return AssetFactory<BundleLoader<T>>.Create(new AssetArgs
            {
                manifest = _manifest,
                baseUrl = ABEndpoints.BrickService + "/" + "v2.2_" + LEGOApplication.PlatformTag + "/",
                appName = AvatarBuilder.Instance.AppName,
                ID = description.Item1,
                cacheKey = description.Item1 + "_"
            }, LoadMethod.WEB);
        }
    }

    /// <summary>
    /// Provider that loads the static avatar maker's item list and item bundles from the file system.
    /// </summary>
    public class StaticMakerAssetProvider : ABOfflineAssetProvider
    {
        /// <summary>
        /// FILESYSTEM reaches the base class as Method, so the inherited configuration, connectome,
        /// outfit, thumbnail and brick-data loads also read from the file system.
        /// </summary>
        public StaticMakerAssetProvider() : base(LoadMethod.FILESYSTEM)
        {
        }

        public override Asset PublicItemListAsset(string itemListXml = null)
        {
            return AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                baseUrl = "Text" + Path.DirectorySeparatorChar + "StaticAvatarMaker",
                ID = "ItemList.xml"
            }, LoadMethod.FILESYSTEM);
        }

        public override Asset ItemBundleAsset(string guid, string url)
        {
            // Unlike the parent override, the guid is the file ID and no cache key is set.
            return AssetFactory<BundleLoader<ItemAsset>>.Create(new AssetArgs { baseUrl = "Items" + Path.DirectorySeparatorChar + "StaticAvatarMaker", ID = guid }, LoadMethod.FILESYSTEM);
        }
    }
}
