// Stand-in for the engine's Resources: assets come from files under Application.dataPath/Resources,
// by path without extension (`.prefab` → GameObject, `.txt`/`.xml`/`.bytes`/`.json` → TextAsset,
// `.png` → Texture2D); art (Texture2D, Material, Shader, AudioClip, Font, Mesh) asked for by any
// other name is a blank placeholder of that name; anything else missing is null. A path loads once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        static string Root => Application.dataPath + "/Resources/";

        // Nothing is held that is not referenced, so there is nothing to unload.
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type type)
        {
            path = path.Replace('\\', '/').Trim('/');
            string file = AssetFiles.Kinds.Where(k => type.IsAssignableFrom(k.Value)).Select(k => Root + path + k.Key).FirstOrDefault(File.Exists);
            if (file != null) return LoadFile(file);
            string key = type.FullName + ":" + path;
            if (!loaded.TryGetValue(key, out Object o) || !o)
            {
                o = Placeholder(type, Path.GetFileName(path));
                if (o != null) loaded[key] = o;
            }
            return o;
        }

        // Every asset file in the folder and below it whose asset is of the type asked for, by path.
        public static Object[] LoadAll(string path, Type type)
        {
            string dir = Root + path.Replace('\\', '/').Trim('/');
            if (!Directory.Exists(dir)) return new Object[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Where(f => AssetFiles.KindOf(f) is Type kind && type.IsAssignableFrom(kind))
                .Select(LoadFile).Where(o => o != null).ToArray();
        }

        static Object LoadFile(string file)
        {
            if (!loaded.TryGetValue(file, out Object o) || !o)
            {
                o = AssetFiles.Read(file, File.ReadAllBytes(file));
                if (o != null) loaded[file] = o;
            }
            return o;
        }

        static Object Placeholder(Type type, string name)
        {
            Object o = type == typeof(Texture2D) || type == typeof(Texture) ? AssetFiles.BlankTexture()
                : type == typeof(Material) ? new Material(Shader.Find("Standard"))
                : type == typeof(Shader) ? Shader.Find(name)
                : type == typeof(AudioClip) ? new AudioClip()
                : type == typeof(Font) ? new Font()
                : type == typeof(Mesh) ? new Mesh() : null;
            if (o != null) o.name = name;
            return o;
        }
    }

    // The asset kinds of the stand-in's files, shared by Resources and AssetBundle.
    internal static class AssetFiles
    {
        internal static readonly KeyValuePair<string, Type>[] Kinds =
        {
            new KeyValuePair<string, Type>(".prefab", typeof(GameObject)),
            new KeyValuePair<string, Type>(".txt", typeof(TextAsset)),
            new KeyValuePair<string, Type>(".xml", typeof(TextAsset)),
            new KeyValuePair<string, Type>(".bytes", typeof(TextAsset)),
            new KeyValuePair<string, Type>(".json", typeof(TextAsset)),
            new KeyValuePair<string, Type>(".png", typeof(Texture2D)),
        };

        internal static Type KindOf(string fileName) =>
            Kinds.FirstOrDefault(k => k.Key.Equals(Path.GetExtension(fileName), StringComparison.OrdinalIgnoreCase)).Value;

        // The asset in a file's bytes, named by the file name without extension; null for bytes it can't read.
        internal static Object Read(string fileName, byte[] bytes)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            Type kind = KindOf(fileName);
            if (kind == typeof(GameObject)) return Prefab.Read(name, System.Text.Encoding.UTF8.GetString(bytes).TrimStart((char)0xFEFF));
            if (kind == typeof(TextAsset)) return new TextAsset(bytes, name);
            if (kind != typeof(Texture2D)) return null;
            return ImageCodec.Load(bytes, name);
        }

        // 4 x 4 opaque white.
        internal static Texture2D BlankTexture()
        {
            var tex = new Texture2D(4, 4);
            ImageCodec.Fill(tex, new Color32(255, 255, 255, 255));
            return tex;
        }
    }
}
