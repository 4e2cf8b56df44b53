/*
 * Supplies web-backed assets for the DBIX application. Each method builds an Asset through
 * AssetFactory with an XML, texture or bundle loader. The source is chosen between XML passed
 * inline, a named asset loaded by an override method, and a web request to a URL from
 * DBIXEndpoints. Most web requests carry the headers from GetAuthHeader. Bundle assets are routed
 * by asset type to the geometry, decoration or sticker endpoint, and all of them share the
 * manifest given to the constructor.
 */
using System;
using System.Collections.Generic;
using LEGO.Base;
using LEGO.Base.Assets;
using LEGO.DBIX.Storage;
using UnityEngine;

namespace LEGO.DBIX
{
    public class DbixWebAssetProvider : DbixAssetProvider
    {
        /// <summary>
        /// The manifest is handed to every bundle asset created by DbixBundleAsset.
        /// </summary>
        private ICacheManifest _manifest;

        public DbixWebAssetProvider(LoadMethod method, WebBackend backend, ICacheManifest manifest) : base(method, backend)
        {
            
            _manifest = manifest;
        }

		public override Asset ConfigurationAsset(string configXml = null, LoadMethod overrideMethod = LoadMethod.NONE)
		{
			// Any override other than NONE or WEB loads a named configuration for the current
			// environment. An environment outside DEV, WEBQA and LIVE keeps the offline name.
			if (overrideMethod != LoadMethod.NONE && overrideMethod != LoadMethod.WEB)
			{
				string con = "DBIXConfigurationOFFLINE";
				switch (this.Environment)
				{
					case WebBackend.DEV:    con = "DBIXConfigurationDEV"; break;
					case WebBackend.WEBQA:  con = "DBIXConfigurationQA";	break;
					case WebBackend.LIVE:   con = "DBIXConfigurationLIVE";	break;
				}
				return AssetFactory<XmlLoader>.Create(new AssetArgs { baseUrl = "Text", ID = con }, overrideMethod);
			}

			Asset asset = null;
			// Inline XML takes precedence, and a web fetch happens only when none is given.
			if(!string.IsNullOrEmpty(configXml))
			{
				asset = new XmlAsset(null, configXml);
			}
			if(asset == null)
			{
				string url = string.Empty;
				switch (this.Environment)
				{
					case WebBackend.DEV:    url = DBIXEndpoints.DbixDevConfigurationGOURL; break;
					case WebBackend.WEBQA:  url = DBIXEndpoints.DbixQAConfigurationGOURL; break;
					case WebBackend.LIVE:   url = DBIXEndpoints.DbixLiveConfigurationGOURL; break;
				}

				// The URL depends on the environment and is empty for an unmatched one. The ID is
				// the platform tag followed by "/1", and this request carries no auth header.
				asset = AssetFactory<XmlLoader>.Create(new AssetArgs { baseUrl = url, ID = LEGOApplication.PlatformTag + "/1" }, LoadMethod.WEB);
			}

			return asset;
		}

		public override Asset BundleManifestAsset (string manifestXml = null)
		{
			Asset asset = null;

			// Inline manifest XML wins, and otherwise the manifest is fetched from the manifest
			// endpoint with auth headers.
			if (!string.IsNullOrEmpty (manifestXml)) 
			{
				asset = new XmlAsset (null, manifestXml);
			}
			if (asset == null) 
			{
				asset = AssetFactory<XmlLoader>.Create (new AssetArgs {
					baseUrl = DBIXEndpoints.ManifestEndpoint,
					preferredResponseType = ResponseRequestType.XML,
                    customHeaders = GetAuthHeader()

				}, LoadMethod.WEB); 
			}
			return asset; 
		}

        public override Asset BIExceptionListAsset(string excList = null, LoadMethod @override = LoadMethod.NONE)
        {
            // Without an override the list comes from inline XML or the web endpoint, with no auth
            // header. With an override it is loaded as the named asset through that method.
            if (@override == LoadMethod.NONE)
            {
                Asset asset = null;
                if (!string.IsNullOrEmpty(excList))
                {
                    asset = new XmlAsset(null, excList);
                }
                if (asset == null)
                {
                    asset = AssetFactory<XmlLoader>.Create(new AssetArgs
                    {
                        baseUrl = DBIXEndpoints.BIExceptionList,
                        preferredResponseType = ResponseRequestType.XML
                    }, LoadMethod.WEB);
                }

                return asset;
            }

            return AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                ID = "DBIX_BI_ExceptionList"
            }, @override);
        }

        public override Asset StickerRotationsAsset(LoadMethod @override = LoadMethod.NONE)
        {
            // Without an override the file is always fetched from the web, because there is no
            // inline option. Otherwise it is loaded by name through the override method.
            if (@override == LoadMethod.NONE)
            {
                return AssetFactory<XmlLoader>.Create(new AssetArgs
                {
                    baseUrl = DBIXEndpoints.StickerRotations,
                    preferredResponseType = ResponseRequestType.XML
                }, LoadMethod.WEB);
            }

            return AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                ID = "sticker_rotations"
            }, @override);
        }

        public override Asset SkuRecipeAsset(string skuName)
        {
            // Requests the building instructions with the SKU name as the ProductNumber query.
            return AssetFactory<XmlLoader>.Create(
                new AssetArgs
                {
                    baseUrl = DBIXEndpoints.BIEndpoint,
                    queries = new Dictionary<string, string>
                        {{"ProductNumber", skuName}},
                    preferredResponseType = ResponseRequestType.XML,
                    customHeaders = GetAuthHeader()
                }, LoadMethod.WEB);
        }

        public override Asset SubmodelAsset(string absPath, string skuID)
        {
            // The given absolute path is used directly as the request URL, with auth headers.
            return AssetFactory<XmlLoader>.Create(new AssetArgs
            {
                baseUrl = absPath,
                customHeaders = GetAuthHeader()
            }, LoadMethod.WEB);
        }

        public override Asset SkuTextureAsset(string absPath, string skuID)
        {
            return AssetFactory<TextureLoader>.Create(new AssetArgs
            {
                baseUrl = absPath,
                customHeaders = GetAuthHeader()
            }, LoadMethod.WEB);
        }

        public override Asset PathTextureAsset(string absPath, string skuID)
        {
            return AssetFactory<TextureLoader>.Create(new AssetArgs
            {
                baseUrl = absPath,
                customHeaders = GetAuthHeader()
            }, LoadMethod.WEB);
        }

        /// <summary>
        /// Selects the microservice endpoint from T. Any other type logs a NotSupportedException
        /// error and returns null, so callers must handle null.
        /// </summary>
        public override Asset BundleAsset<T>(Tuple<string, string> description)
        {
            string url = null;
            // Get correct url for the microservice
            if (typeof(T) == typeof(BrickGeometryAsset))
            {
                url = DBIXEndpoints.GeometryEndpoint;
            }
            else if (typeof(T) == typeof(CompoundDecorationAsset))
            {
                url = DBIXEndpoints.DecorationEndpoint;
            }
            else if (typeof(T) == typeof(StickerSheetAsset))
            {
                url = DBIXEndpoints.StickerEndpoint;
            }
            else
            {
                LEGOLogger.LogError<NotSupportedException>(
                    "DBIX Asset Provider does not support assets of type '{0}'", typeof(T).FullName);
                return null;
            }

            return DbixBundleAsset<T>(url, description);
        }

        /// <summary>
        /// Item1 of the description is the asset ID and Item2 its revision.
        /// </summary>
        private Asset DbixBundleAsset<T>(string url, Tuple<string, string> description) where T : BundleAsset
        {
            string revision = null;
            // The Revision query gets a value only when brick revisions are enabled; otherwise it
            // is sent as null. The revision field in the args is always Item2.
            if (AssetProvider.UseBrickRevisions)
            {
                revision = description.Item2; 
            }
            
            // Create asset
            return AssetFactory<BundleLoader<T>>.Create(
                new AssetArgs
                {
                    baseUrl = url,
                    appName = DbixApplication.Instance.AppName,
                    ID = description.Item1,
                    revision = description.Item2,
                    manifest = _manifest,
                    preferredResponseType = ResponseRequestType.OCTETSTREAM,
                    cacheKey = description.Item1 + "_" + description.Item2,
                    queries = new Dictionary<string, string>
                    {
                        {"Revision", revision},
                        {"Platform", LEGOApplication.PlatformTag}
                    },
                    customHeaders = GetAuthHeader()
                },
                LoadMethod.WEB);
        }
    }
}
