using System.Collections.Generic;
using System.Numerics;
using UnityEngine;

namespace LEGO.Base.Storage {
    /// <summary>
    /// This class collects the endpoints used at runtime. They are injected first, after which
    /// they can be accessed anywhere. The runtime setup is necessary because these endpoints are only known
    /// in runtime.
    /// </summary>
    public static class BaseEndpoints {
        private const string _dbixService = "dbixservice";

        private static readonly Dictionary<string, string> _endpoints = new Dictionary<string, string>();

        /// <summary>
        /// A fixed address, unlike the other endpoints, which come from AddEndpoint.
        /// </summary>
        public static readonly string LiveConfigurationGOURL = "https://configuration.example/go/77";
        public static string DecorationEndpoint { get { return DbixMicroservice + "/decorations/"; } }
        public static string GeometryEndpoint { get { return DbixMicroservice + "/bricks/"; } }
        public static string StickerEndpoint { get { return DbixMicroservice + "/stickersheets/"; } }
        /// <summary>
        /// Until "dbixservice" is added, every derived endpoint is just its path with no host.
        /// </summary>
        public static string DbixMicroservice { get { return _endpoints.ContainsKey(_dbixService) ? _endpoints[_dbixService] : string.Empty; } }
        public static string ManifestEndpoint { get { return DbixMicroservice + "/assetbundles/manifest"; } }

        /// <summary>
        /// A later call with the same name replaces the earlier value.
        /// </summary>
        public static void AddEndpoint(string name, string value) {
            _endpoints[name] = value;
        }
    }
}
