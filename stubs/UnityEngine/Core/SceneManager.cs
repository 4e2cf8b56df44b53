// Stand-in for the engine's SceneManager: a scene is loaded by running the builder that the start
// registered under its name (EnginePlayer.RegisterScene). Loads happen at the start of the next frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        public string name;
        public bool isLoaded;
    }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }

        public string name => data?.name;
        public bool isLoaded => data != null && data.isLoaded;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() { SceneData d = data; return GameObject.all.Where(g => g.transform.parent == null && g.sceneData == d).ToArray(); }
    }

    public static class SceneManager
    {
        internal sealed class Pending { public string name; public LoadSceneMode mode; public bool unload; public AsyncOperation op = new AsyncOperation(); }

        internal static readonly SceneData dontDestroyScene = new SceneData { name = "DontDestroyOnLoad", isLoaded = true };
        static readonly List<SceneData> loaded = new List<SceneData> { new SceneData { name = "Untitled", isLoaded = true } };
        static SceneData active = loaded[0], building;
        internal static readonly List<Pending> pendingLoads = new List<Pending>();
        internal static SceneData sceneForNewObjects => building ?? active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!EnginePlayer.sceneBuilders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded: no builder is registered under that name.");
                return null;
            }
            var p = new Pending { name = sceneName, mode = mode };
            pendingLoads.Add(p);
            return p.op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Any loaded scene can be unloaded here, the last one included, which leaves no active
            // scene; Unity refuses to unload the last loaded scene and returns null.
            if (!scene.isLoaded) return null;
            var p = new Pending { name = scene.name, unload = true };
            pendingLoads.Add(p);
            return p.op;
        }

        public static Scene GetActiveScene() => new Scene(active);
        /// <summary>
        /// Scenes are matched by exact name only; Unity also accepts a scene's path here.
        /// </summary>
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.name == name));
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || !loaded.Contains(scene.data)) return false;
            active = scene.data;
            return true;
        }

        static void Unload(SceneData scene)
        {
            foreach (GameObject g in new Scene(scene).GetRootGameObjects()) g.DestroyNow();
            scene.isLoaded = false;
            loaded.Remove(scene);
            if (active == scene) active = loaded.FirstOrDefault();
        }

        // Called by the player loop at the start of each frame.
        internal static void ProcessLoads()
        {
            var due = pendingLoads.ToList();
            pendingLoads.Clear();
            foreach (Pending p in due)
            {
                if (p.unload)
                {
                    SceneData s = loaded.FirstOrDefault(x => x.name == p.name);
                    if (s != null) Unload(s);
                    p.op.Complete();
                    continue;
                }
                if (p.mode == LoadSceneMode.Single) foreach (SceneData s in loaded.ToList()) Unload(s);
                var scene = new SceneData { name = p.name };
                loaded.Add(scene);
                if (p.mode == LoadSceneMode.Single || active == null) active = scene;
                // Objects are built first and woken together, as a scene file is read before Awake.
                building = scene;
                try { EnginePlayer.Deferred(EnginePlayer.sceneBuilders[p.name]); }
                catch (System.Exception e) { Debug.LogException(e); }
                finally { building = null; }
                foreach (GameObject g in new Scene(scene).GetRootGameObjects()) EnginePlayer.SyncTree(g);
                scene.isLoaded = true;
                sceneLoaded?.Invoke(new Scene(scene), p.mode);
                p.op.Complete();
            }
        }
    }
}
