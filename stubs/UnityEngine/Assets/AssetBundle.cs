// Stand-in for the engine's AssetBundle, in the stand-in's own plain format: a zip whose entries are
// the bundle's assets by name (`.txt`/`.xml`/`.bytes`/`.json` → TextAsset, `.png` → Texture2D,
// `.prefab` → GameObject as in Prefab.cs). An asset is found by its entry name or file name, with or
// without extension, ignoring case; each loads once.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly List<(string entry, byte[] bytes)> entries = new List<(string, byte[])>();
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        AssetBundle() { }

        // Null for null bytes or bytes that are not a zip.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            var bundle = new AssetBundle { name = string.Empty };
            try
            {
                using var zip = new ZipArchive(new MemoryStream(binary), ZipArchiveMode.Read);
                foreach (ZipArchiveEntry e in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    var bytes = new MemoryStream();
                    using (Stream s = e.Open()) s.CopyTo(bytes);
                    bundle.entries.Add((e.FullName, bytes.ToArray()));
                }
            }
            catch (InvalidDataException)
            {
                Debug.LogError("Failed to read data for the AssetBundle.");
                return null;
            }
            return bundle;
        }

        // Null when the file is missing.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            AssetBundle bundle = LoadFromMemory(File.ReadAllBytes(path));
            if (bundle != null) bundle.name = Path.GetFileName(path);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => Load<T>(entry => Matches(entry, name)).FirstOrDefault();
        public T[] LoadAllAssets<T>() where T : Object => Load<T>(entry => true).ToArray();
        public Object[] LoadAllAssets() => LoadAllAssets<Object>();

        IEnumerable<T> Load<T>(Func<string, bool> match) where T : Object =>
            entries.Where(e => AssetFiles.KindOf(e.entry) is Type kind && typeof(T).IsAssignableFrom(kind) && match(e.entry))
                   .Select(e => Get(e.entry, e.bytes)).OfType<T>();

        // Objects already loaded stay alive unless unloadAllLoadedObjects; the bundle itself is gone.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in loaded.Values) DestroyImmediate(o);
            entries.Clear();
            loaded.Clear();
            destroyed = true;
        }

        static bool Matches(string entry, string name)
        {
            string file = Path.GetFileName(entry);
            return new[] { entry, file, Path.ChangeExtension(entry, null), Path.GetFileNameWithoutExtension(file) }
                .Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        Object Get(string entry, byte[] bytes)
        {
            if (!loaded.TryGetValue(entry, out Object o) || !o) loaded[entry] = o = AssetFiles.Read(entry, bytes);
            return o;
        }
    }
}
