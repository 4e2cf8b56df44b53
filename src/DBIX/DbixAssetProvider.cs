/*
 * Builds asset descriptors for DBIX content. An abstract provider declares one factory method per
 * kind of asset, and MakeInstance returns a web provider for WEB loading or an offline provider
 * otherwise. The offline provider turns each request into a baseUrl and ID and passes them to
 * AssetFactory with an XmlLoader, TextureLoader or BundleLoader. Under STREAMING_ASSETS it builds
 * paths below Application.streamingAssetsPath and creates the asset with the WEB method. Under
 * FILESYSTEM it uses relative folder names and keeps the method. The SKU and bundle lookups throw
 * NotSupportedException for any other method.
 */
using System;
using System.IO;
using LEGO.Base;
using LEGO.Base.Assets;
using UnityEngine;
 
using Path = System.IO.Path;
 
namespace LEGO.DBIX {
    /// <summary>
    /// Contract that both providers fulfil; BundleAsset is redeclared abstract, so each subclass
    /// must supply its own bundle lookup.
    /// </summary>
    public abstract class DbixAssetProvider : AssetProvider {
        public abstract Asset ConfigurationAsset(string configXml = null, LoadMethod overrideMethod = LoadMethod.NONE);
        public abstract Asset BundleManifestAsset(string manifestXml = null);
        public abstract Asset BIExceptionListAsset(string exceptionListListXml = null, LoadMethod overrideMethod = LoadMethod.NONE);
 
        public abstract Asset StickerRotationsAsset(LoadMethod overrideMethod = LoadMethod.NONE);

        public abstract Asset SkuRecipeAsset(string skuName);

        public abstract Asset SubmodelAsset(string absPath, string skuID);

        public abstract Asset SkuTextureAsset(string absPath, string skuID);

        public abstract Asset PathTextureAsset(string absPath, string skuID);
        
        public abstract override Asset BundleAsset<T>(Tuple<string, string> description);

        protected DbixAssetProvider(LoadMethod method, WebBackend backend) : base(method, backend) {}
        
        /// <summary>
        /// Only WEB gets the web provider, and only that provider receives the manifest; every
        /// other value, NONE included, gets the offline provider, which takes no manifest.
        /// </summary>
        public static DbixAssetProvider MakeInstance(LoadMethod method, WebBackend backend, ICacheManifest manifest = null) {
            switch( method ) {
                case LoadMethod.WEB:
                    return new DbixWebAssetProvider(method, backend, manifest);
                default:
                    return new DbixOfflineAssetProvider(method, backend);
            } 
        }
    }
    
    public class DbixOfflineAssetProvider : DbixAssetProvider {
        public DbixOfflineAssetProvider(LoadMethod method, WebBackend backend) : base(method, backend) {}

        /// <summary>
        /// configXml is not used here; the ID depends only on Environment, e.g. WEBQA gives
        /// "DBIXConfigurationQA", and any backend other than DEV, WEBQA or LIVE keeps the OFFLINE
        /// id.
        /// </summary>
        public override Asset ConfigurationAsset(string configXml = null, LoadMethod overrideMethod = LoadMethod.NONE) {
            var id = "DBIXConfigurationOFFLINE";
            switch( Environment ) {
                case WebBackend.DEV:
                    id = "DBIXConfigurationDEV";
                    break;
                case WebBackend.WEBQA:
                    id = "DBIXConfigurationQA";
                    break;
                case WebBackend.LIVE:
                    id = "DBIXConfigurationLIVE";
                    break;
            }
            
            // An overrideMethod other than NONE replaces the provider's Method for this one asset;
            // NONE falls back to Method.
            return AssetFactory<XmlLoader>.Create(new AssetArgs { baseUrl = "Text", ID = id}, (overrideMethod != LoadMethod.NONE) ? overrideMethod : Method);
        }
 
        /// <summary>
        /// manifestXml is not used; the manifest is read from the fixed "Text" location with the
        /// provider's Method.
        /// </summary>
        public override Asset BundleManifestAsset(string manifestXml = null) {
            return
                AssetFactory<XmlLoader>.Create(
                    new AssetArgs {
                        baseUrl = "Text",
                        ID = "DBIXBundleManifest.xml"
                    }, Method);
        }
 
        /// <summary>
        /// Neither parameter is read, so a passed override method does not change how this list
        /// loads, unlike ConfigurationAsset.
        /// </summary>
        public override Asset BIExceptionListAsset(string exceptionListList = null, LoadMethod @override = LoadMethod.NONE) {
            return
                AssetFactory<XmlLoader>.Create(
                    new AssetArgs {
                        baseUrl = "Text",
                        ID = "DBIX_BI_ExceptionList.xml"
                    }, Method);
        }

        /// <summary>
        /// The override parameter is not read; the file always loads with the provider's Method.
        /// </summary>
        public override Asset StickerRotationsAsset(LoadMethod @override = LoadMethod.NONE) {
            return
                AssetFactory<XmlLoader>.Create(
                    new AssetArgs {
                        baseUrl = "Text",
                        ID = "sticker_rotations.xml"
                    }, Method);
        }

        /// <summary>
        /// Recipes sit in a folder named after the SKU with ID skuName + ".xml"; e.g. skuName "A"
        /// under FILESYSTEM gives baseUrl "SKUs" + separator + "A" and ID "A.xml".
        /// </summary>
        public override Asset SkuRecipeAsset(string skuName) {
            var method = Method;
            var id = skuName + ".xml";
 
            string baseUrl;
 
            switch( Method ) {
                case LoadMethod.FILESYSTEM:
                    baseUrl = "SKUs" + Path.DirectorySeparatorChar + skuName;
                    break;
                case LoadMethod.STREAMING_ASSETS:
                    baseUrl = Path.Combine(Application.streamingAssetsPath, "Skus", skuName);
                    // Only the local copy changes, so the provider's own Method stays
                    // STREAMING_ASSETS while this asset is created with WEB; the switch above
                    // still tests the unchanged Method.
                    method = LoadMethod.WEB;
                    break;
                default:
                    // Any other method, WEB included, has no SKU folder layout here and throws.
                    throw new NotSupportedException();
            }
            
            return
                AssetFactory<XmlLoader>.Create(
                    new AssetArgs() {
                        baseUrl = baseUrl,
                        ID = id
                    }, method);
        }

        public override Asset SubmodelAsset(string absPath, string skuID) {
            string baseUrl;
           
            var method = Method;
            
            switch( Method ) {
                case LoadMethod.FILESYSTEM:
                    baseUrl = "SKUs" + Path.DirectorySeparatorChar + skuID;
                    break;
                case LoadMethod.STREAMING_ASSETS:
                    // Streaming assets hold submodels as ".xml" instead of ".lxfml"; Replace
                    // changes every occurrence in absPath, not only a trailing extension, and
                    // FILESYSTEM keeps absPath unchanged.
                    absPath = absPath.Replace(".lxfml", ".xml");
                    baseUrl = Path.Combine(Application.streamingAssetsPath, "Skus", skuID);
                    method = LoadMethod.WEB;
                    break;
                default:
                    throw new NotSupportedException();
            }
            
            return
                AssetFactory<XmlLoader>.Create(
                    new AssetArgs() {
                        baseUrl = baseUrl,
                        ID = absPath
                    }, method);
        }

        /// <summary>
        /// Uses the same folder rules as recipes, keyed by skuID, and adds the app name from
        /// DbixApplication.Instance, which must exist when this is called.
        /// </summary>
        public override Asset SkuTextureAsset(string absPath, string skuID) {
            string baseUrl;
           
            var method = Method;
            
            switch( Method ) {
                case LoadMethod.FILESYSTEM:
                    baseUrl = "SKUs" + Path.DirectorySeparatorChar + skuID;
                    break;
                case LoadMethod.STREAMING_ASSETS:
                    baseUrl = Path.Combine(Application.streamingAssetsPath, "Skus", skuID);
                    method = LoadMethod.WEB;
                    break;
                default:
                    throw new NotSupportedException();
            }

            return AssetFactory<TextureLoader>.Create(new AssetArgs {
                baseUrl = baseUrl,
                appName = DbixApplication.Instance.AppName,
                ID = absPath
            }, method);
        }
        
        /// <summary>
        /// Same body as SkuTextureAsset, so equal inputs give equal asset args.
        /// </summary>
        public override Asset PathTextureAsset(string absPath, string skuID) {
            string baseUrl;
           
            var method = Method;
            
            switch( Method ) {
                case LoadMethod.FILESYSTEM:
                    baseUrl = "SKUs" + Path.DirectorySeparatorChar + skuID;
                    break;
                case LoadMethod.STREAMING_ASSETS:
                    baseUrl = Path.Combine(Application.streamingAssetsPath, "Skus", skuID);
                    method = LoadMethod.WEB;
                    break;
                default:
                    throw new NotSupportedException();
            }
            return AssetFactory<TextureLoader>.Create(new AssetArgs {
                baseUrl = baseUrl,
                appName = DbixApplication.Instance.AppName,
                ID = absPath
            }, method);
        }
        
        /// <summary>
        /// description is (id, revision); the folder is chosen by the asset type T, and only three
        /// types are handled.
        /// </summary>
        public override Asset BundleAsset<T>(Tuple<string, string> description) {
            string targetPlatform = null;
            
            // The Windows editor is treated as android and the macOS editor as ios; on any other
            // platform targetPlatform stays null, and the STREAMING_ASSETS branches below pass it
            // to Path.Combine, which throws ArgumentNullException for null.
            if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.WindowsEditor) {
                targetPlatform = "android";
            } else if(Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXEditor){
                targetPlatform = "ios";
            }  
            
            var id = description.Item1;
            var rev = description.Item2;
            var url = default(string);
            
            if(typeof(T) == typeof(BrickGeometryAsset))
            {
                switch( Method ) {
                    case LoadMethod.FILESYSTEM:
                        url = "DBIXBrickBundles";
                        break;
                    case LoadMethod.STREAMING_ASSETS:
                        // For streaming assets the id becomes id_rev, e.g. ("brick", "3") gives
                        // "brick_3", which also ends the path; FILESYSTEM keeps the plain id and a
                        // fixed folder.
                        id = id + "_" + rev;
                        url = Path.Combine(Application.streamingAssetsPath, "AssetBundles", "BrickGeometryAsset", targetPlatform, id);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            else if(typeof(T) == typeof(CompoundDecorationAsset))
            {
                switch( Method ) {
                    case LoadMethod.FILESYSTEM:
                        url = "DbixDecoBundles";
                        break;
                    case LoadMethod.STREAMING_ASSETS:
                        id = id + "_" + rev;
                        url = Path.Combine(Application.streamingAssetsPath, "AssetBundles", "DecorationAsset", targetPlatform, id);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            else if(typeof(T) == typeof(StickerSheetAsset))
            {
                switch( Method ) {
                    case LoadMethod.FILESYSTEM:
                        url = "DbixStickerBundles";
                        break;
                    case LoadMethod.STREAMING_ASSETS:
                        id = id + "_" + rev;
                        url = Path.Combine(Application.streamingAssetsPath, "AssetBundles", "StickerSheetAsset", targetPlatform, id);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            else
            {
                // An unsupported type is logged and null is returned instead of an exception, so
                // callers must check the result.
                LEGOLogger.LogError<NotSupportedException>("DBIX Asset Provider does not support assets of type '{0}'", typeof(T).FullName);
                return null;
            }
            // The plain id from Item1 is passed as ID and the possibly suffixed id as the cache
            // key; under FILESYSTEM the two are equal, under STREAMING_ASSETS the key carries the
            // revision.
            return DbixBundleAsset<T>(url, description.Item1, id, rev);
        }
 
        #region Custom Asset Factories
 
        /// <summary>
        /// addIDToURL is false, so the loader uses baseUrl as built; for streaming assets that URL
        /// already ends in id_rev.
        /// </summary>
        private Asset DbixBundleAsset<T>(string url, string id, string cacheKey, string rev) where T : BundleAsset {
            var method = Method;
            
            // Only STREAMING_ASSETS is remapped to WEB; other methods pass through, and
            // BundleAsset has already thrown for methods it does not handle.
            switch( Method ) {
                case LoadMethod.STREAMING_ASSETS:
                    method = LoadMethod.WEB;
                    break;
            }

            return AssetFactory<BundleLoader<T>>.Create(new AssetArgs {
                baseUrl = url,
                appName = DbixApplication.Instance.AppName,
                ID = id,
                addIDToURL = false,
                cacheKey = cacheKey,
                revision = rev
            }, method);
        }
        
        #endregion
    }
}
