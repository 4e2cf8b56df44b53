/*
 * Builds the Asset objects the base layer loads: configuration and bundle manifest XML, LXFML
 * brick files, and asset bundles for brick geometry, decorations and sticker sheets. Each builder
 * picks its arguments from the load Method. WEB requests get live endpoints, auth headers and
 * query parameters, while other methods use fixed local names or streaming-assets paths.
 * BundleAsset maps the bundle type and method to a location and hands off to BaseBundleAsset,
 * which fills in the ID, a revision-based cache key and, for WEB, the manifest and queries.
 */
using LEGO.Base.Assets;
using LEGO.Base.Storage;
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace LEGO.Base
{
    public class BaseAssetProvider : AssetProvider
    {

        /// <summary>
        /// The provider always targets the LIVE web backend. appName and manifest are kept only for
        /// the bundle requests.
        /// </summary>
        public BaseAssetProvider(LoadMethod method, string appName, ICacheManifest manifest)
            : base(method, WebBackend.LIVE)
        {
            _appName = appName;
            _manifest = manifest;
        }
        
        public Asset ConfigurationAsset() 
        {
            if (Method == LoadMethod.WEB)
            {
				// The ID joins the platform tag with "/1", so a tag X gives the ID X/1.
				Asset rv = AssetFactory<XmlLoader>.Create(new AssetArgs(){
					baseUrl = BaseEndpoints.LiveConfigurationGOURL,
					ID = LEGOApplication.PlatformTag + "/1",
					customHeaders = GetAuthHeader(),
				}, LoadMethod.WEB);

				return rv;
			}

            // Any non-WEB method loads a fixed named configuration under the "Text" base, using
            // the provider's own Method.
            return AssetFactory<XmlLoader>.Create(new AssetArgs(){
				baseUrl = "Text",
				ID = "DBIXConfigurationLIVE",
			}, Method);
        }

        public Asset BundleManifestAsset() 
        {
            if (Method == LoadMethod.WEB)
            {

                // The manifest request carries no ID: the endpoint alone identifies it, and XML is
                // asked for.
                return
                    AssetFactory<XmlLoader>.Create(
                        new AssetArgs()
                        {
                            baseUrl = BaseEndpoints.ManifestEndpoint,
                            preferredResponseType = ResponseRequestType.XML,
                            customHeaders = GetAuthHeader(),
                        }, LoadMethod.WEB);
            }
            else
            {
                return AssetFactory<XmlLoader>.Create(
                       new AssetArgs()
                       {
                           baseUrl = "Text",
                           ID = "DBIXBundleManifest.xml",
                       }, Method);
            }
        }

        /// <summary>
        /// Gets the specified brickFile asset from the appropriate endpoint.
        /// </summary>
        /// <param name="url">LXFMLFile that represents the compact link for the brickfile</param>
        public Asset LxfmlAsset(string url, LoadMethod overrideMethod)
        {
            // Here overrideMethod, not the provider's Method, decides the source. For local loads
            // the url is used only as the asset ID.
            if (overrideMethod != LoadMethod.WEB)
            {
                return AssetFactory<XmlLoader>.Create(new AssetArgs(){
					ID = url,
				}, overrideMethod);
			}
            // WEB loads use the url as the full base address and send no auth headers, unlike the
            // configuration and manifest requests.
            var rv =  AssetFactory<XmlLoader>.Create(new AssetArgs(){
				baseUrl = url,
				preferredResponseType = ResponseRequestType.XML,
			}, LoadMethod.WEB);

            return rv;
        }

        public override Asset BundleAsset<T>(Tuple<string, string> description)
        {

            string targetPlatform = null;
            // The editors map to the mobile platform of their OS: Windows to android and macOS to
            // ios. On other platforms targetPlatform stays null; it is read only by the
            // STREAMING_ASSETS branches.
            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.WindowsEditor)
			{
				targetPlatform = "android";
			}
			else if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXEditor)
			{
				targetPlatform = "ios";
			}


            string url = null;

            // Each supported bundle type has its own filesystem name, streaming-assets folder and
            // web endpoint. Any other LoadMethod throws NotSupportedException.
            if (typeof(T) == typeof(BrickGeometryAsset))
            {
                switch (Method)
                {
                    case LoadMethod.FILESYSTEM:
                        url = "DBIXBrickBundles";
                        break;
                    case LoadMethod.STREAMING_ASSETS:
                        url = Path.Combine(Application.streamingAssetsPath, "AssetBundles", "BrickGeometryAsset", targetPlatform);
                        break;
                    case LoadMethod.WEB:
                        url = BaseEndpoints.GeometryEndpoint;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            else if (typeof(T) == typeof(CompoundDecorationAsset))
            {
                switch (Method)
                {
                    case LoadMethod.FILESYSTEM:
                        url = "DbixDecoBundles";
                        break;
                    case LoadMethod.STREAMING_ASSETS:
                        url = Path.Combine(Application.streamingAssetsPath, "AssetBundles", "DecorationAsset", targetPlatform);
                        break;
                    case LoadMethod.WEB:
                        url = BaseEndpoints.DecorationEndpoint;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            else if (typeof(T) == typeof(StickerSheetAsset))
            {
                switch (Method)
                {
                    case LoadMethod.FILESYSTEM:
                        url = "DbixStickerBundles";
                        break;
                    case LoadMethod.STREAMING_ASSETS:
                        url = Path.Combine(Application.streamingAssetsPath, "AssetBundles", "StickerSheetAsset", targetPlatform);
                        break;
                    case LoadMethod.WEB:
                        url = BaseEndpoints.StickerEndpoint;
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            else
            {
                // Unsupported types are logged and return null instead of throwing, so callers
                // must check the result.
                LEGOLogger.LogError<NotSupportedException>("Base Asset Provider does not support assets of type '{0}'",
                    new string[] { typeof(T).FullName });
                return null;
            }

            return BaseBundleAsset<T>(url, description);

        }

        private Asset BaseBundleAsset<T>(string url, Tuple<string, string> description) where T : BundleAsset
        {
            if (Method == LoadMethod.WEB)
            {
                AssetArgs args;

                string brickRevision = null;

                // Without revisions the Revision query is still added, but with a null value.
                // cacheKey and revision always carry Item2.
                if (UseBrickRevisions)
                {
                    brickRevision = description.Item2;
                }

                // Item1 is the asset ID and Item2 its revision, so ID "3001" with revision "7"
                // gets the cache key "3001_7".
                args = new AssetArgs(){
					baseUrl = url,
					appName = _appName,
					ID = description.Item1,
					cacheKey = description.Item1 + "_" + description.Item2,
					manifest = _manifest,
					revision = description.Item2,
					preferredResponseType = ResponseRequestType.OCTETSTREAM,
				};

				args.queries = new Dictionary<string, string> (){
                    { "Revision", brickRevision },
					{ "Platform", LEGOApplication.PlatformTag },
				};

				args.customHeaders = GetAuthHeader();

                return AssetFactory<BundleLoader<T>>.Create(args, LoadMethod.WEB);
            }
            else
            {
                LoadMethod lMethod = Method;

                // Streaming-assets bundles are fetched through the WEB method, using the
                // streaming-assets path built in BundleAsset as the url.
                if (Method == LoadMethod.STREAMING_ASSETS)
                    lMethod = LoadMethod.WEB;

                // Local loads get no manifest, queries or auth headers.
                return AssetFactory<BundleLoader<T>>.Create(new AssetArgs()
                {
                    baseUrl = url,
                    appName = _appName,
                    ID = description.Item1,
                    cacheKey = description.Item1 + "_" + description.Item2,
                    revision = description.Item2,
                }, lMethod);

            }
        }
        

        private string _appName;
        private ICacheManifest _manifest;
    }
} 
