// Stand-in for the engine's cloning behind Object.Instantiate: copies a GameObject's hierarchy and
// components. Script fields the engine would serialize (public, or [SerializeField]) are copied
// deeply; references into the copied hierarchy are pointed at their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Instantiation
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? placement)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Anything but a GameObject or a component throws here, unlike the engine, which also
            // clones ScriptableObjects and other assets.
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated here: " + original.GetType().Name);

            var map = new Dictionary<Object, Object>();
            GameObject copy = null;
            EnginePlayer.Deferred(() =>
            {
                copy = CopyTree(source, map);
                foreach (var pair in map.ToList())
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
                copy.name = source.name + "(Clone)";
                Transform t = copy.transform;
                if (parent != null) t.SetParent(parent, worldPositionStays);
                if (placement is var (pos, rot)) { t.position = pos; t.rotation = rot; }
            });
            EnginePlayer.SyncTree(copy);
            return map[original];
        }

        // New objects with the same names, flags, placement and component types, before any field is copied.
        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            if (!source.activeSelf) copy.SetActive(false);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.isStatic = source.isStatic;
            Transform st = source.transform, ct = copy.transform;
            ct.localPosition = st.localPosition; ct.localRotation = st.localRotation; ct.localScale = st.localScale;
            if (st is RectTransform sr && ct is RectTransform cr)
            { cr.anchorMin = sr.anchorMin; cr.anchorMax = sr.anchorMax; cr.pivot = sr.pivot; cr.sizeDelta = sr.sizeDelta; }
            map[source] = copy;
            map[st] = ct;
            foreach (Component c in source.components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AttachComponent(cc);
                map[c] = cc;
            }
            foreach (Transform child in st.children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(ct, false);
            }
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledFlag = b.enabledFlag;
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f) && f.GetValue(from) is var v && !IsFrameworkClass(v)) f.SetValue(to, CopyValue(v, map));
        }

        // A [Serializable] class of the framework's own (System.*: Dictionary, HashSet, ...) but for
        // strings, arrays and List<>: the engine doesn't serialize it, so a copied field keeps what the
        // copy's initializer made, and a field of a copied class keeps the same object.
        static bool IsFrameworkClass(object v) =>
            v != null && !(v is string || v is Array || v is Delegate || IsList(v.GetType())) && v.GetType().IsClass && v.GetType().IsSerializable
            && v.GetType().Namespace is string ns && (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal));

        static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        // Engine types keep all their state; script fields follow the engine's serialization rule.
        static bool IsSerialized(FieldInfo f) =>
            f.DeclaringType.Assembly == typeof(Object).Assembly
            || !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null stays null here, where the engine's serialization gives a null field of a
                // serializable class, array or List<> a new empty value in the copy.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return v;
                case Events.UnityEventBase e: return e.CopyForClone(t => t != null && map.TryGetValue(t, out Object m) ? m : t);
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when IsList(v.GetType()):
                    var newList = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = v.GetType();
            if (type.IsClass && type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type) && !IsFrameworkClass(v))
            {
                // The copy has the value's own runtime type, where the engine, without
                // SerializeReference, rebuilds the field as its declared type, so a subclass
                // instance comes back as the base class.
                object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, IsSerialized(f) ? CopyValue(f.GetValue(v), map) : f.GetValue(v));
                return copy;
            }
            return v;
        }
    }
}
