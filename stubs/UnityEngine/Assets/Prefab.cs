// Stand-in for the engine's prefab assets, in the stand-in's own plain text format (NAME.prefab), one
// line each: a child path (`Shell`, `Knobs/3001_1`), a component for the root (`+Full.Type.Name`) or
// for a child (`Child/Path +Full.Type.Name`); types are found by full name in every loaded assembly.
// The hierarchy is outside every scene and its scripts never run; Instantiate makes live copies.
using System;
using System.Linq;

namespace UnityEngine
{
    internal static class Prefab
    {
        internal static GameObject Read(string name, string text) => EnginePlayer.BuildPrefab(name, root =>
        {
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                int plus = line.StartsWith("+") ? 0 : line.IndexOf(" +", StringComparison.Ordinal);
                GameObject target = ChildAt(root, plus < 0 ? line : line.Substring(0, plus));
                if (plus < 0) continue;
                string typeName = line.Substring(line.IndexOf('+', plus) + 1).Trim();
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null && typeof(Component).IsAssignableFrom(t));
                if (type == null) Debug.LogError($"Prefab '{name}': no component type '{typeName}'.");
                else if (type != typeof(Transform)) target.AddComponent(type);
            }
        });

        // Takes a hierarchy built with its scripts not yet woken out of every scene: it becomes a
        // prefab asset whose scripts never run.
        internal static GameObject Detach(GameObject root)
        {
            foreach (GameObject g in root.Tree())
            {
                GameObject.all.Remove(g);
                g.sceneData = null;
                foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>())
                {
                    mb.tornDown = true;
                    EnginePlayer.behaviours.Remove(mb);
                }
            }
            return root;
        }

        static GameObject ChildAt(GameObject root, string path)
        {
            Transform t = root.transform;
            foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                Transform next = t.Find(part);
                if (next == null)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(t, false);
                }
                t = next;
            }
            return t.gameObject;
        }
    }
}
