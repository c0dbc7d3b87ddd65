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

        /// <summary>Not a Unity API: the game's part (the host) builds a scene's content here.</summary>
        public static Action<Scene> SceneBuilder;
        /// <summary>Not a Unity API: the build index of each scene name; unknown names get -1.</summary>
        public static readonly Dictionary<string, int> BuildIndex = new Dictionary<string, int>();

        internal static Scene NewScene(string name, int buildIndex) => new Scene { handle = nextHandle++, name = name, buildIndex = buildIndex };

        internal static void Reset()
        {
            loaded.Clear();
            sceneLoaded = null;
            active = NewScene("", -1);
            loaded.Add(active);
            sceneForNewObjects = active;
        }

        public static int sceneCount => loaded.Count;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int index) => loaded[index];

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (Scene old in loaded.ToArray())
                {
                    foreach (GameObject go in old.GetRootGameObjects()) Engine.DestroyNow(go);
                    loaded.Remove(old);
                }
            }
            Scene scene = NewScene(sceneName, BuildIndex.TryGetValue(sceneName, out int i) ? i : -1);
            loaded.Add(scene);
            Scene previousTarget = sceneForNewObjects;
            sceneForNewObjects = scene;
            if (mode == LoadSceneMode.Single) active = scene;
            SceneBuilder?.Invoke(scene);
            sceneForNewObjects = mode == LoadSceneMode.Single ? scene : previousTarget;
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
