/*
 * Holds the service locations used by the asset provider in one static registry. AddEndpoint
 * stores a base URL under a name, appending the version path for services listed in
 * _supportedServiceVersions. The endpoint properties read from that registry and append fixed
 * resource paths to the microservice base.
 */
using System.Collections.Generic;

namespace LEGO.DBIX.Storage
{
    public static class DBIXEndpoints
    {
        /// <summary>
        /// Configuration locations for each backend environment, chosen by ConfigurationAsset.
        /// </summary>
        public static readonly string DbixLiveConfigurationGOURL = "https://config.example/go/77";
        public static readonly string DbixQAConfigurationGOURL = "https://webqa.config.example/go/77";
        public static readonly string DbixDevConfigurationGOURL = "https://dev.config.example/go/77";

        // Few common endpoints
        public static readonly string PreferencesXML = "DBIXPrefs";
        public static readonly string VersionTXT = "DBIXVersion";

        // Add any supported enpoints here
        private static readonly string _dbixService = "dbixservice";

        private static readonly Dictionary<string, string> _endpoints = new Dictionary<string, string>();

        /// <summary>
        /// Services listed here get this version path appended when they are registered.
        /// </summary>
        private static readonly Dictionary<string, string> _supportedServiceVersions = new Dictionary<string, string>
        {
            {_dbixService, @"/api/v1"},
        };

        public static string DecorationEndpoint
        {
            get { return DbixMicroservice + @"/decorations/"; }
        }

        public static string GeometryEndpoint
        {
            get { return DbixMicroservice + @"/bricks/"; }
        }

        public static string StickerEndpoint
        {
            get { return DbixMicroservice + @"/stickersheets/"; }
        }

        public static string BIEndpoint
        {
            get { return DbixMicroservice + @"/buildinginstructions"; }
        }

        public static string ManifestEndpoint
        {
            get { return DbixMicroservice + @"/assetbundles/manifest"; }
        }

        public static string DbixMicroservice
        {
            // Returns an empty string until "dbixservice" is registered, so the derived endpoints
            // are then just their resource paths.
            get { return _endpoints.ContainsKey(_dbixService) ? _endpoints[_dbixService] : string.Empty; }
        }

        public static string BIExceptionList
        {
            // This indexer throws KeyNotFoundException if "biexceptionlist" was never registered,
            // and the same applies to "stickersrotation" below.
            get { return _endpoints["biexceptionlist"]; }
        }

        public static string StickerRotations
        {
            get { return _endpoints["stickersrotation"]; }
        }

        /// <summary>
        /// Add endpoints to application, these assets must be supported by the app
        /// </summary>
        /// <param name="name">URL Name</param>
        /// <param name="value">URL Host</param>
        public static void AddEndpoint(string name, string value)
        {
            foreach (var t in _supportedServiceVersions)
            {
                // The version path is appended only for a listed service whose value lacks it. For
                // example, registering "dbixservice" with base X stores "X/api/v1", while a value
                // already containing "/api/v1" is stored unchanged.
                if (name == t.Key && !value.Contains(t.Value))
                {
                    _endpoints[name] = value + t.Value;
                    return;
                }
            }

            // Registering a name again overwrites its earlier value.
            _endpoints[name] = value;
        }
    }
}
