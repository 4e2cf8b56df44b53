// Stand-in for the engine's GameObject: a named node holding a Transform and components.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live object in creation order; the player loop walks this list.
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        bool activeFlag = true;

        /// <summary>
        /// Any int is taken as the layer here, where the engine accepts only 0 to 31 and reports an
        /// error for any other value.
        /// </summary>
        public int layer;
        public bool isStatic;
        /// <summary>
        /// Any string is taken as the tag here, unlike the engine, which throws for a tag that is
        /// not defined in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var t = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            components.Add(t);
            sceneData = SceneManager.sceneForNewObjects;
            all.Add(this);
            foreach (var type in types.Where(x => x != typeof(RectTransform) && x != typeof(Transform))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            activeFlag = value;
            EnginePlayer.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// A second copy of a component marked DisallowMultipleComponent is added here like any
        /// other, where the engine refuses to add it.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.type) == null) AddComponent(req.type);
            if (type == typeof(RectTransform)) return transform as RectTransform ?? transform.ToRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            AttachComponent(c);
            if (c is MonoBehaviour mb) mb.Sync();
            return c;
        }

        internal void AttachComponent(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EnginePlayer.behaviours.Add(mb);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        internal Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        // This object and its descendants, depth first in sibling order.
        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        // By name, or by a path of names ("A/B"; a leading '/' asks for a root); active objects only.
        public static GameObject Find(string name) => FindAll(name).FirstOrDefault();

        // Every object Find could give for the name or path, in creation order (for the start's
        // PATH#N; not an engine member).
        public static IEnumerable<GameObject> FindAll(string name)
        {
            bool rooted = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            return all.Where(g => g.activeInHierarchy).ToList().Where(g =>
            {
                Transform t = g.transform;
                int i = parts.Length - 1;
                while (i >= 0 && t != null && t.name == parts[i]) { t = t.parent; i--; }
                return i < 0 && (!rooted || t == null);
            });
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.Teardown();
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            List<GameObject> tree = Tree().ToList();
            foreach (GameObject g in tree) g.activeFlag = false;
            foreach (GameObject g in tree)
                foreach (Component c in g.components.ToArray())
                    if (c is MonoBehaviour mb) mb.Teardown();
            transform.Detach();
            foreach (GameObject g in tree)
            {
                g.destroyed = true;
                foreach (Component c in g.components) c.destroyed = true;
                all.Remove(g);
            }
        }
    }
}
