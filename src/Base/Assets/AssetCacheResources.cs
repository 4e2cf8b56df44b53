namespace LEGO.Base.Assets
{
    using UnityEngine;

    /// <summary>
    /// The resources part of the cache: objects are loaded from Resources on first use and kept
    /// under the name they were asked by.
    /// </summary>
    public static partial class AssetCache
    {
        public static T GetResourceEntity<T>(string name) where T : Object
        {
            return GetOrLoadResource<T>(name, name);
        }

        /// <summary>
        /// Loads from the lazy-loading folder of Resources.
        /// </summary>
        public static T GetLazyLoadResourceEntity<T>(string path) where T : Object
        {
            return GetOrLoadResource<T>(path, LAZY_LOADING_PATH + path.Replace('\\', '/'));
        }

        static T GetOrLoadResource<T>(string key, string resourcePath) where T : Object
        {
            if (!_resourceCache.TryGetValue(typeof(T), out var cache))
                return Resources.Load<T>(resourcePath);
            if (cache.TryGetValue(key, out var entry))
                return entry.Item1 as T;
            T loaded = Resources.Load<T>(resourcePath);
            if (loaded != null)
                cache[key] = new System.Tuple<Object, bool>(loaded, false);
            return loaded;
        }
    }
}
