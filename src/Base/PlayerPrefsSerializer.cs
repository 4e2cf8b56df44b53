using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine;

namespace LEGO.Base
{
    /// <summary>
    /// Keeps an object in PlayerPrefs as JSON under a key, as the engine's serializer writes it:
    /// public fields only, those marked NonSerialized left out, and a class without a parameterless
    /// constructor read back without running one.
    /// </summary>
    public static class PlayerPrefsSerializer
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { AsEngineSerializes } }
        };

        static void AsEngineSerializes(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
                return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                if (!(info.Properties[i].AttributeProvider is FieldInfo field) || field.IsNotSerialized)
                    info.Properties.RemoveAt(i);
            }
            if (info.Type.GetConstructor(Type.EmptyTypes) == null)
                info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(info.Type);
        }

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
