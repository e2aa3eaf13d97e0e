// Stand-in for Unity's SceneManagement: scenes by name, the active scene, sceneLoaded, and the
// rule that objects not kept with DontDestroyOnLoad go with their scene. The host registers how
// each of its scenes is built.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal string sceneName;
        public string name => sceneName;
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action<Scene>> builders = new Dictionary<string, Action<Scene>>();
        internal static readonly List<Scene> loaded = new List<Scene>();
        static int nextHandle = 1;
        static Scene active = new Scene { handle = nextHandle++, sceneName = "Boot" };
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { handle = -1, sceneName = "DontDestroyOnLoad" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>The host names a scene and says how its content is built.</summary>
        public static void RegisterScene(string name, Action<Scene> build) { builders[name] = build; }

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The whole load happens inside this call: old scenes are unloaded, the builder runs, and
        /// activeSceneChanged and sceneLoaded fire before it returns, unlike Unity, where LoadScene
        /// finishes on the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!builders.TryGetValue(sceneName, out Action<Scene> build)) throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            Scene previous = active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (Scene old in loaded.Append(previous).Distinct().ToList()) Unload(old);
            }
            var scene = new Scene { handle = nextHandle++, sceneName = sceneName };
            loaded.Add(scene);
            active = scene;
            build(scene);
            activeSceneChanged?.Invoke(previous, scene);
            sceneLoaded?.Invoke(scene, mode);
            EngineLoop.FlushDestroyed();
        }

        static void Unload(Scene scene)
        {
            foreach (GameObject root in Object.live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.scene == scene).ToList())
                Object.DestroyImmediate(root);
            loaded.Remove(scene);
            sceneUnloaded?.Invoke(scene);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
            go.scene = scene;
        }
    }
}
