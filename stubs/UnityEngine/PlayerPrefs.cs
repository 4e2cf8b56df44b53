// Stand-in for the engine's PlayerPrefs: key/value settings kept in the file PlayerPrefs.txt under
// Application.persistentDataPath, one `key<TAB>value` line each, written on every change.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, string> Values => values ??= File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split('\t', 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1])
            : new Dictionary<string, string>();

        /// <summary>
        /// Each change is written to the file at once, unlike Unity, which keeps changes in memory
        /// until Save is called or the player quits.
        /// </summary>
        public static void SetInt(string key, int value) { Values[key] = value.ToString(); Save(); }
        public static void SetString(string key, string value) { Values[key] = value; Save(); }
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteAll() { Values.Clear(); Save(); }
        public static void Save() => File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "\t" + kv.Value));
    }
}
