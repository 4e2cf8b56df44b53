// Stand-in for the engine's ScriptableObject: a data object outside every scene, made with
// CreateInstance (the project loads none by name from Resources).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            so.name = string.Empty;
            return so;
        }
    }
}
