// What a scene file gives the start's scene builders: a component's serialized fields (public or
// [SerializeField], not [HideInInspector]) set by name, and the ones left unset filled as an empty
// scene entry reads: a child object named after the field holding the component asked for (or the
// object of that name already built in the hierarchy, or the component being built that asks for it
// back), a blank art asset of the field's name, an empty string, list or array, a straight curve, a
// new instance of a serializable class. Fields named ...Prefab get a prefab asset outside the scene.
// Data assets (ScriptableObject) are project assets: one instance per type for the whole run, so
// every scene and prefab that names one shares it, or one per field name for the types so marked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Example
{
    public static class SceneWiring
    {
        static readonly Dictionary<string, ScriptableObject> assets = new Dictionary<string, ScriptableObject>();
        static readonly Stack<Component> building = new Stack<Component>();

        // The components that the code looks up beside one of a type (on the same object), added
        // with it when a field's object is made.
        public static readonly Dictionary<Type, Type[]> Companions = new Dictionary<Type, Type[]>();

        // The components that the code looks up on the object of a game object field, by field name.
        public static readonly Dictionary<string, Type[]> FieldCompanions = new Dictionary<string, Type[]>();

        // The project's data asset of this type (of this name, for the per-field links).
        public static T Asset<T>(string name = null) where T : ScriptableObject => (T)Asset(typeof(T), name);

        static ScriptableObject Asset(Type type, string name)
        {
            string key = type.FullName + "/" + name;
            if (!assets.TryGetValue(key, out ScriptableObject so))
            {
                so = (ScriptableObject)typeof(ScriptableObject).GetMethod(nameof(ScriptableObject.CreateInstance)).MakeGenericMethod(type).Invoke(null, null);
                so.name = name ?? type.Name;
                assets[key] = so;
                Fill(so, null);
            }
            return so;
        }

        // The data asset types that are one per field name (links to one object among several).
        public static readonly HashSet<Type> AssetsByField = new HashSet<Type>();

        // A new child object (a UI one under a UI parent).
        public static GameObject Child(GameObject parent, string name)
        {
            var go = parent.transform is RectTransform ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        // Adds the component, sets the fields given as name, value pairs, then fills the rest.
        public static T Add<T>(GameObject go, params object[] fields) where T : Component
        {
            T c = go.GetComponent<T>() ?? go.AddComponent<T>();
            for (Type t = typeof(T); t != null; t = t.BaseType)
                if (Companions.TryGetValue(t, out Type[] with))
                    foreach (Type w in with)
                        if (!go.GetComponents<Component>().Any(w.IsInstanceOfType)) go.AddComponent(w);
            Set(c, fields);
            building.Push(c);
            try { Fill(c, go); }
            finally { building.Pop(); }
            return c;
        }

        // Sets serialized fields by name.
        public static void Set(object target, params object[] fields)
        {
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                FieldInfo f = Fields(target.GetType()).FirstOrDefault(x => x.Name == (string)fields[i])
                    ?? throw new ArgumentException($"{target.GetType().Name} has no serialized field '{fields[i]}'");
                object value = fields[i + 1];
                // A prefab given for a component field is that component of the prefab.
                if (value is GameObject go && typeof(Component).IsAssignableFrom(f.FieldType))
                    value = go.GetComponents<Component>().First(f.FieldType.IsInstanceOfType);
                f.SetValue(target, value);
            }
        }

        // A prefab asset: built by `build`, outside every scene, its scripts not run until instantiated.
        public static GameObject Prefab(string name, Action<GameObject> build) => EnginePlayer.BuildPrefab(name, build);

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (Type t = type; t != null && t.Assembly != typeof(UnityEngine.Object).Assembly; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && !f.IsDefined(typeof(HideInInspector), false)
                        && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        yield return f;
        }

        static void Fill(object target, GameObject owner)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                object value = f.GetValue(target);
                if (value is UnityEngine.Object o ? o : value != null) continue;
                object made = Make(f.FieldType, f.Name, owner);
                if (made != null) f.SetValue(target, made);
            }
        }

        static object Make(Type type, string name, GameObject owner)
        {
            if (type == typeof(string)) return string.Empty;
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (type == typeof(AnimationCurve)) return new AnimationCurve(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f));
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return type.IsAbstract ? null : Asset(type, AssetsByField.Contains(type) ? name : null);
            bool prefab = name.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(GameObject))
            {
                if (owner == null && !prefab) return null;
                if (!prefab && Named<Transform>(owner, name) is Transform t) return t.gameObject;
                GameObject go = prefab ? Prefab(name, g => { }) : Child(owner, name);
                if (FieldCompanions.TryGetValue(name, out Type[] with)) foreach (Type w in with) go.AddComponent(w);
                return go;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract || owner == null) return null;
                if (type == typeof(Transform) || type == typeof(RectTransform)) return Child(owner, name).transform;
                if (prefab) return Prefab(name, go => Add(go, type)).GetComponents<Component>().First(type.IsInstanceOfType);
                Component asking = building.FirstOrDefault(type.IsInstanceOfType);
                if (asking != null) return asking;
                return Named<Component>(owner, name, type) ?? Add(Child(owner, name), type);
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                // Art and other engine assets: a blank one of the field's name.
                UnityEngine.Object art = Resources.Load(name, type);
                if (art == null && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    art = (UnityEngine.Object)Activator.CreateInstance(type, true);
                if (art != null) art.name = name;
                return art;
            }
            if (type.IsClass && type.IsSerializable && type.GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(type);
            return null;
        }

        // The component of this type on the object of this name already built in the hierarchy.
        static T Named<T>(GameObject owner, string name, Type type = null) where T : Component
        {
            Transform root = owner.transform;
            while (root.parent != null) root = root.parent;
            return root.GetComponentsInChildren<T>(true).FirstOrDefault(c => (type ?? typeof(T)).IsInstanceOfType(c) && c.name == name);
        }

        static Component Add(GameObject go, Type type) =>
            (Component)typeof(SceneWiring).GetMethod(nameof(Add)).MakeGenericMethod(type).Invoke(null, new object[] { go, new object[0] });
    }
}
