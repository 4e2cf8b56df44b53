using System.Text.Json;
using UnityEngine;

namespace LEGO.Base
{
    /// <summary>
    /// Keeps an object's public fields in PlayerPrefs as JSON under a key.
    /// </summary>
    public static class PlayerPrefsSerializer
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// The object saved under the key, or null when nothing is.
        /// </summary>
        public static T Load<T>(string key) where T : class
        {
            if (!PlayerPrefs.HasKey(key))
                return null;
            return JsonSerializer.Deserialize<T>(PlayerPrefs.GetString(key), Options);
        }

        public static void Save<T>(string key, T value)
        {
            PlayerPrefs.SetString(key, JsonSerializer.Serialize(value, value.GetType(), Options));
            PlayerPrefs.Save();
        }
    }
}
