/*
 * Keeps two process-wide static caches: assets keyed by concrete type and then by cache key, and
 * Unity objects keyed by exact runtime type and then by name, each stored with a permanent flag.
 * The static constructor registers the known types and preloads the LoadOnStartup resources as
 * permanent entries. Nothing can be stored or found until its type has been registered. ClearCache
 * unloads and drops every asset but drops only the resources that are not permanent.
 */
namespace LEGO.Base.Assets
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    public static partial class AssetCache
    {
        public const string LAZY_LOADING_PATH = "LazyLoading/";
        public const string PATH_SEPARATOR = "/";
        public const string SHADERS_PATH = "Shaders/";
        public const string FRANCHISE_BACKGROUNDS_PATH = "FranchiseBackgrounds/";
        public const string COMMON_PARTS_PATH = "CommonParts/";
        public const string CUSTOM_GEOM_PATH = "CustomGeometryPrefabs/";
        public const string NORMAL_MAPS_PATH = "NormalMaps/";
        public const string MATERIALS_PATH = "Materials/";

        /// <summary>
        /// The inner key is the asset's cacheKey or, when that is null, its ID.
        /// </summary>
        static private Dictionary<Type, Dictionary<string, Asset>> _assetCache;
        /// <summary>
        /// The bool marks permanent entries, which ClearCache keeps.
        /// </summary>
        static private Dictionary<Type, Dictionary<string, Tuple<UnityEngine.Object, bool>>> _resourceCache;

        static AssetCache()
        {
            // ASSET CACHE

            _assetCache = new Dictionary<Type, Dictionary<string, Asset>>();

            // AddAsset and GetAsset log an error for any asset type that is not registered here.
            AddTypeToAssetCache<DecorationAsset>();
            AddTypeToAssetCache<BrickGeometryAsset>();
            AddTypeToAssetCache<CompoundDecorationAsset>();
            AddTypeToAssetCache<StickerSheetAsset>();

            // RESOURCES CACHE

            _resourceCache = new Dictionary<Type, Dictionary<string, Tuple<UnityEngine.Object, bool>>>();

            AddTypeToResourceCache<Material>();
            AddTypeToResourceCache<TextAsset>();
            AddTypeToResourceCache<GameObject>();
            AddTypeToResourceCache<Texture2D>();
            AddTypeToResourceCache<Font>();
            AddTypeToResourceCache<Shader>();

            UnityEngine.Object[] resources = Resources.LoadAll("LoadOnStartup", typeof(UnityEngine.Object));

            for (int i = 0; i < resources.Length; ++i)
            {
                // Objects whose type is not registered are skipped silently here, so they never
                // reach AddResourceEntity's warning.
                if (_resourceCache.Keys.Contains(resources[i].GetType()))
                {
                    AddResourceEntity(resources[i], true);
                }
            }
        }

        /// <summary>
        /// We need to add every asset type to the cache
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static bool AddTypeToAssetCache<T>() where T : Asset
        {
            // Returns false if the type is already registered, and the existing dictionary and its
            // entries are kept.
            if (!_assetCache.ContainsKey(typeof(T)))
            {
                _assetCache[typeof(T)] = new Dictionary<string, Asset>();
                return true;
            }

            return false;
        }

        public static bool AddTypeToResourceCache<T>() where T : UnityEngine.Object
        {
            if (!_resourceCache.ContainsKey(typeof(T)))
            {
                _resourceCache[typeof(T)] = new Dictionary<string, Tuple<UnityEngine.Object, bool>>();
                return true;
            }

            return false;
        }

        public static void AddResourceEntity(UnityEngine.Object newObj, bool permanent = false)
        {
            // The exact runtime type is used, so a subclass of a registered type is rejected with
            // a warning.
            var type = newObj.GetType();

            if (!_resourceCache.ContainsKey(type))
            {
                LEGOLogger.LogWarning("Cannot recognize type '{0}' for insertion into resources cache", type.ToString());
                return;
            }

            // The first object stored under a name wins, and later objects with the same name are
            // dropped silently.
            if (!_resourceCache[type].ContainsKey(newObj.name))
            {
                _resourceCache[type].Add(newObj.name, new Tuple<UnityEngine.Object, bool>(newObj, permanent));
            }
        }

        public static IEnumerable <T> GetResourceEntities<T>() where T : UnityEngine.Object
        {
            var type = typeof(T);

            if (_resourceCache.ContainsKey(type))
            {
                // Builds a fresh list, so callers cannot change the cache through it; the cast
                // succeeds because entries are filed under their exact type.
                return new List<UnityEngine.Object>(_resourceCache[type].Values.Select(d => d.Item1))
                    .ConvertAll<T>(delegate (UnityEngine.Object t)
                    {
                        return t as T;
                    });
            }

            // An unregistered type gives null, not an empty sequence.
            return null;
        }

        /// <summary>
        /// Assets with non-unique name can be placed in the cache if you use
        /// the Args.cacheKey in the AssetArgs of the object or nested inside the
        /// cacheKey object. The data store file can also set the cachekey.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="asset"></param>
        public static void AddAsset<T>(Asset asset) where T : Asset
        {
            // GetAsset and RemoveAsset find the asset only by this same key.
            var key = asset.Args.cacheKey ?? asset.Args.ID;
            if (_assetCache.ContainsKey(typeof(T)))
            {
                if (!_assetCache[typeof(T)].ContainsKey(key))
                {
                    _assetCache[typeof(T)].Add(key, asset);
                }
                else
                {
                    // The existing entry is kept and the new asset is not stored.
                    LEGOLogger.LogWarning("Trying to add duplicate assets to cache");
                }
            }
            else
            {
                LEGOLogger.LogError<Exception>("Asset type '{0}' not defined in cache", typeof(T).ToString());
            }
        }

        public static T GetAsset<T>(string id) where T : Asset
        {
            if (_assetCache.ContainsKey(typeof(T)))
            {
                if (_assetCache[typeof(T)].ContainsKey(id))
                {
                    return _assetCache[typeof(T)][id] as T;
                }
            }
            else
            {
                LEGOLogger.LogError<Exception>("Asset type '{0}' not defined", typeof(T).ToString());
            }

            return null;
        }

        public static void RemoveAsset(string ID)
        {
            // Removes the key from every type's dictionary without calling UnloadResources on the
            // removed assets.
            foreach (var asset in _assetCache)
            {
                if (asset.Value.ContainsKey(ID))
                {
                    asset.Value.Remove(ID);
                }
            }
        }

        public static List<Asset> GetAddBundleAssets<T>(AssetProvider provider, params Tuple<string, string>[] descriptions) where T : BundleAsset
        {
            var assets = new List<Asset>();

            foreach (var description in descriptions)
            {
                // The cache key joins the two parts with an underscore, so ("bricks", "3001")
                // gives "bricks_3001"; on a miss the provider's asset is created and cached under
                // its own cacheKey or ID.
                var assetID = description.Item1 + "_" + description.Item2;
                var asset = (Asset)GetAsset<T>(assetID);

                if (asset == null)
                {
                    asset = provider.BundleAsset<T>(description);
                    AddAsset<T>(asset);
                }

                assets.Add(asset);
            }

            return assets;
        }

        public static Material GetClonedMaterial(int id)
        {
            // Looks up the material by the decimal text of id, so 21 becomes "21"; a miss falls
            // back to the material named "1".
            var material = GetResourceEntity<Material>(id.ToString());

            if (material == null)
            {
                LEGOLogger.LogWarning("Couldn't find material {0}", id.ToString());
                material = GetResourceEntity<Material>("1");
            }

            // A copy is returned so callers can change it without altering the cached material.
            return new Material(material);
        }

        public static void ClearCache()
        {
            // Type registrations stay, and only their contents are unloaded and removed.
            foreach (var pair in _assetCache)
            {
                foreach (var asset in pair.Value)
                {
                    asset.Value.UnloadResources();
                }

                pair.Value.Clear();
            }

            foreach (var pair in _resourceCache)
            {
                // Keys are collected first because a Dictionary cannot be changed while it is
                // being enumerated; permanent entries such as the LoadOnStartup objects stay.
                var removal = new HashSet<string>();

                foreach(var asset in pair.Value)
                {
                    if (asset.Value.Item2 == false)
                    {
                        removal.Add(asset.Key);
                    }
                }

                foreach (var key in removal)
                {
                    pair.Value.Remove(key);
                }
            }
        }

        public static void PrintCache()
        {
            // Only asset entries are logged, one line each, and resources are not listed.
            foreach (var pair in _assetCache)
            {
                foreach (var asset in pair.Value)
                {
                    LEGOLogger.LogInfo("ASSET ENTRY TYPE -> " + pair.Key + "   NAME -> " + asset.Key);
                }
            }
        }
    }
}
