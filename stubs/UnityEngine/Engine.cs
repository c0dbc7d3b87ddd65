// Stand-in for the Unity engine's player loop: the object registry, lifecycle messages,
// coroutines, deferred Destroy, Time and a SynchronizationContext whose posts run on the frame
// loop. Engine is not a Unity API; the host example drives it (Frame, Reset).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Engine
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<Component> live = new List<Component>();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly HashSet<Component> enabledCalled = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<(Object obj, float at)> timedDestroy = new List<(Object, float)>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static FrameContext context = new FrameContext();

        /// <summary>Seconds a frame lasts.</summary>
        public static float FrameTime = 1f / 60f;
        public static Scene DontDestroyScene;
        internal static Scene SceneForNewObjects => SceneManager.sceneForNewObjects;

        /// <summary>Destroys everything and starts again at time 0 (a new game process).</summary>
        public static void Reset()
        {
            // What the last game's objects start as they go posts to that game's context, which never runs again.
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (GameObject go in gameObjects.ToArray()) DestroyNow(go);
            gameObjects.Clear(); live.Clear(); awoken.Clear(); enabledCalled.Clear(); started.Clear();
            destroyQueue.Clear(); timedDestroy.Clear(); coroutines.Clear();
            context = new FrameContext();
            Time.Reset();
            Input.Reset();
            SceneManager.Reset();
            DontDestroyScene = SceneManager.NewScene("DontDestroyOnLoad", -1);
            SynchronizationContext.SetSynchronizationContext(context);
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);
        public static IEnumerable<GameObject> AllGameObjects() => gameObjects.Where(g => !g.destroyed).ToArray();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return c;
            }
        }

        public static MethodInfo FindMessage(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return messages[(type, name)] = m;
        }

        /// <summary>Sends a lifecycle message; an exception is logged, as the engine does, and the loop goes on.</summary>
        public static object Send(Component c, string message)
        {
            MethodInfo m = FindMessage(c.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        /// <summary>Objects made inside this scope are assets (prefabs): in no scene, never awoken or updated.</summary>
        public static IDisposable AssetScope() { assetDepth++; return new ScopeEnd(); }
        internal static int assetDepth;
        private sealed class ScopeEnd : IDisposable { public void Dispose() => assetDepth--; }

        internal static void ComponentAdded(Component c)
        {
            if (c.gameObject.isAsset) return;
            live.Add(c);
            if (c.gameObject.activeInHierarchy) Activate(c);
        }

        private static void Activate(Component c)
        {
            if (c.destroyed) return;
            if (awoken.Add(c)) Send(c, "Awake");
            // An object that Awake deactivated gets no OnEnable, as in the engine.
            if (!c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled) && enabledCalled.Add(c)) Send(c, "OnEnable");
        }

        private static void Deactivate(Component c)
        {
            if (enabledCalled.Remove(c)) Send(c, "OnDisable");
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Transform t in go.transform.SelfAndDescendants())
            {
                if (t.gameObject != go && !t.gameObject.activeSelf) continue;
                foreach (Component c in t.gameObject.components.ToArray())
                    if (active) Activate(c); else Deactivate(c);
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (enabled) Activate(b);
            else if (enabledCalled.Remove(b)) Send(b, "OnDisable");
        }

        internal static void QueueDestroy(Object obj) { if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj); }
        /// <summary>True for an object destroyed this frame that is still there until the frame ends.</summary>
        internal static bool DestroyQueued(Object obj) => destroyQueue.Contains(obj);
        internal static void DestroyAfter(Object obj, float t) => timedDestroy.Add((obj, Time.time + t));

        /// <summary>
        /// Destroying a Transform here destroys its whole GameObject; Unity refuses this and logs
        /// an error telling the caller to destroy the GameObject instead.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go)
            {
                // Every script of the object and its children hears OnDisable before any is destroyed, as in the engine.
                foreach (Transform t in go.transform.SelfAndDescendants()) foreach (Component c in t.gameObject.components.ToArray()) if (!c.destroyed) Deactivate(c);
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                gameObjects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component comp) { DestroyComponent(comp); comp.gameObject.components.Remove(comp); }
            else obj.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            Deactivate(c);
            if (awoken.Remove(c)) Send(c, "OnDestroy");
            c.destroyed = true;
            live.Remove(c); started.Remove(c);
        }

        /// <summary>Copies an object the way Instantiate does: fields of each component, children too.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            // Unity returns the copy of this very component, but GetComponent returns the first
            // component of that type, so the two differ when the object holds several of it.
            if (original is Component comp)
            {
                GameObject copy = (GameObject)Clone(comp.gameObject, parent);
                return copy.GetComponent(comp.GetType());
            }
            if (!(original is GameObject src))
            {
                Object o = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, o, null);
                o.name = original.name + "(Clone)";
                return o;
            }
            var map = new Dictionary<Object, Object>();
            int depth = assetDepth;
            assetDepth = 0;
            GameObject result = CloneTree(src, parent, map, true);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            assetDepth = depth;
            foreach (Transform t in result.transform.SelfAndDescendants().ToArray())
                if (t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components.ToArray()) Activate(c);
            return result;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, bool top)
        {
            GameObject go = new GameObject(top ? src.name + "(Clone)" : src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            map[src] = go; map[src.transform] = go.transform;
            go.tag = src.tag; go.layer = src.layer;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            if (src.transform is RectTransform sr && go.transform is RectTransform dr)
            {
                dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.pivot = sr.pivot; dr.sizeDelta = sr.sizeDelta;
            }
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = go;
                go.components.Add(nc);
                live.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.children.ToArray()) CloneTree(child.gameObject, go.transform, map, false);
            go.SetActiveSilently(src.activeSelf);
            return go;
        }

        /// <summary>
        /// Every instance field is copied as-is, private and non-serialized ones included, and only
        /// references found in map are redirected to the copies; Unity copies only serialized
        /// fields and gives the clone its own lists and arrays, while here the clone shares them
        /// with the original.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name.Contains("gameObject_")) continue;
                    object v = f.GetValue(from);
                    if (map != null && v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                // Unity logs this same error but returns null; here the caller gets a Coroutine
                // that is already done, so code that checks for null behaves differently.
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                co.done = true;
                return co;
            }
            coroutines.Add(co);
            co.Step();
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine, IEnumerator enumerator)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (c.owner == owner && (c == routine || (enumerator != null && c.Root == enumerator))) { c.done = true; coroutines.Remove(c); }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (c.owner == owner) { c.done = true; coroutines.Remove(c); }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) { coroutines.Remove(c); continue; }
                // A coroutine that already ran this frame (started during it) resumes from the next one, as in the engine.
                if (c.Ready() && c.steppedFrame != Time.frameCount) c.Step();
                if (c.done) coroutines.Remove(c);
            }
        }

        // ---- the frame ----
        /// <summary>Runs one frame: Start, Update, coroutines, posted continuations, LateUpdate, OnGUI, then destroys.</summary>
        public static void Frame()
        {
            Time.Advance(FrameTime);
            foreach (Component c in live.ToArray())
                if (IsRunning(c) && started.Add(c))
                {
                    object r = Send(c, "Start");
                    if (r is IEnumerator e && c is MonoBehaviour mb) StartCoroutine(mb, e);
                }
            // FixedUpdate runs exactly once per frame whatever Time.fixedDeltaTime says, whereas
            // Unity runs it zero or more times per frame to keep pace with the fixed timestep.
            foreach (Component c in live.ToArray()) if (IsRunning(c) && started.Contains(c)) Send(c, "FixedUpdate");
            foreach (Component c in live.ToArray()) if (IsRunning(c) && started.Contains(c)) Send(c, "Update");
            RunCoroutines();
            context.Run();
            foreach (Component c in live.ToArray()) if (IsRunning(c) && started.Contains(c)) Send(c, "LateUpdate");
            foreach (Component c in live.ToArray()) if (IsRunning(c) && started.Contains(c)) Send(c, "OnGUI");
            foreach (var (obj, at) in timedDestroy.ToArray())
                if (Time.time >= at) { timedDestroy.Remove((obj, at)); QueueDestroy(obj); }
            foreach (Object o in destroyQueue.ToArray()) DestroyNow(o);
            destroyQueue.Clear();
            Input.EndFrame();
        }

        private static bool IsRunning(Component c) => !c.destroyed && enabledCalled.Contains(c) && c.gameObject.activeInHierarchy;

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>The game quits: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (Component c in live.ToArray()) if (!c.destroyed) Send(c, "OnApplicationQuit");
            foreach (GameObject go in gameObjects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
        }

        private sealed class FrameContext : SynchronizationContext
        {
            private readonly Queue<(SendOrPostCallback, object)> posted = new Queue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) { lock (posted) posted.Enqueue((d, state)); }
            /// <summary>
            /// Send runs the callback at once on the calling thread; Unity's context does this only
            /// on the main thread, and from other threads it queues the callback and waits for the
            /// player loop to run it.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public void Run()
            {
                int n;
                lock (posted) n = posted.Count;
                for (int i = 0; i < n; i++)
                {
                    (SendOrPostCallback d, object s) item;
                    lock (posted) item = posted.Dequeue();
                    try { item.d(item.s); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }

    public partial class GameObject
    {
        internal void SetActiveSilently(bool value) => activeSelf_ = value;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator Root;
        internal bool done;
        internal int steppedFrame = -1;
        private object waitingOn;
        private float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Root = routine; stack.Push(routine); }

        internal bool Ready()
        {
            switch (waitingOn)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= resumeAt - 1e-4f;
                case WaitForSecondsRealtime _: return Time.time >= resumeAt - 1e-4f;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine co: return co.done;
                case AsyncOperation op: return op.isDone;
                // WaitForEndOfFrame falls here, so it resumes in the next frame's coroutine pass
                // like a yielded null; Unity resumes it at the end of the same frame, after
                // rendering.
                default: return true;
            }
        }

        internal void Step()
        {
            steppedFrame = Time.frameCount;
            waitingOn = null;
            while (!done)
            {
                if (!owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) { done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = y;
                if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                else if (y is WaitForSecondsRealtime wr) resumeAt = Time.time + wr.waitTime;
                if (y is CustomYieldInstruction c && !c.keepWaiting) continue;
                if (y is Coroutine co && co.done) continue;
                if (y is AsyncOperation op && op.isDone) continue;
                return;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        private readonly float until;
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.time + time; }
        /// <summary>
        /// The wait counts game time advanced by Engine frames, not wall-clock time as in Unity;
        /// since this Time has no time scale, the result is the same as WaitForSeconds.
        /// </summary>
        public override bool keepWaiting => Time.time < until - 1e-4f;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// With no timeScale in this stub, unscaledTime always equals time; in Unity the two differ
        /// whenever Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        internal static void Reset() { time = 0; deltaTime = 0; frameCount = 0; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }
}
