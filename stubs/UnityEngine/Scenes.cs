// Stand-in for UnityEngine.SceneManagement: scenes load at once (their content is built by the
// game's scene builder that the host installs), Single loads destroy what is not kept, and
// sceneLoaded is raised after the content's Awake/OnEnable.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded { get { int h = handle; return h != 0 && SceneManager.loaded.Any(s => s.handle == h); } }
        public bool IsValid() => handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return Engine.AllGameObjects().Where(g => g.transform.parent == null && g.sceneRef.handle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        internal static readonly List<Scene> loaded = new List<Scene>();
        private static int nextHandle = 1;
        private static Scene active;
        internal static Scene sceneForNewObjects;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>Not a Unity API: the game's part (the host) builds a scene's content here.</summary>
        public static Action<Scene> SceneBuilder;
        /// <summary>Not a Unity API: the build index of each scene name; unknown names get -1.</summary>
        public static readonly Dictionary<string, int> BuildIndex = new Dictionary<string, int>();

        internal static Scene NewScene(string name, int buildIndex) => new Scene { handle = nextHandle++, name = name, buildIndex = buildIndex };

        internal static void Reset()
        {
            loaded.Clear();
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            active = NewScene("", -1);
            loaded.Add(active);
            sceneForNewObjects = active;
        }

        public static int sceneCount => loaded.Count;
        public static int sceneCountInBuildSettings => BuildIndex.Count;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int index) => loaded[index];
        public static Scene GetSceneByName(string name) => loaded.FirstOrDefault(s => s.name == name);
        public static bool SetActiveScene(Scene scene) { active = scene; sceneForNewObjects = scene; return true; }

        public static void LoadScene(int buildIndex) => LoadScene(BuildIndex.First(p => p.Value == buildIndex).Key, LoadSceneMode.Single);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (Scene old in loaded.ToArray())
                {
                    foreach (GameObject go in old.GetRootGameObjects()) Engine.DestroyNow(go);
                    loaded.Remove(old);
                    sceneUnloaded?.Invoke(old);
                }
            }
            Scene scene = NewScene(sceneName, BuildIndex.TryGetValue(sceneName, out int i) ? i : -1);
            loaded.Add(scene);
            Scene previous = active;
            Scene previousTarget = sceneForNewObjects;
            sceneForNewObjects = scene;
            if (mode == LoadSceneMode.Single) { active = scene; Time.levelLoadedAt = Time.time; }
            SceneBuilder?.Invoke(scene);
            sceneForNewObjects = mode == LoadSceneMode.Single ? scene : previousTarget;
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(previous, scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            return new AsyncOperation();
        }
    }
}
