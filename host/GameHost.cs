// The host example: lays out a game folder, loads each [BepInPlugin] class on its own GameObject
// as the loader does, runs frames and takes typed commands. The tests start the parts through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public sealed partial class GameHost
    {
        /// <summary>
        /// The host that receives forwarded log lines. It is static because the BepInEx listener
        /// and the Unity log handler are registered once per process and always write to the most
        /// recently started host.
        /// </summary>
        private static GameHost current;
        /// <summary>
        /// Assemblies are keyed by file name without extension and shared by every host in the
        /// process. A later Start reuses the Assembly loaded the first time, even if the copied dll
        /// has changed.
        /// </summary>
        private static readonly Dictionary<string, Assembly> loadedAssemblies = new Dictionary<string, Assembly>();
        /// <summary>
        /// Keyed by the command's first word. Assigning a name again replaces the earlier action.
        /// </summary>
        private readonly Dictionary<string, Action<string[], StringBuilder>> commands = new Dictionary<string, Action<string[], StringBuilder>>();
        private readonly string[] parts;

        public string GameDir { get; }
        public List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        /// <summary>Every log line, as the loader's console prints it.</summary>
        public List<string> Log { get; } = new List<string>();
        public bool Echo { get; set; }
        public bool Quit { get; private set; }

        /// <summary>The folder the parts are built into (one folder a part).</summary>
        public static string PluginsBuildDir => typeof(GameHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "PluginsBuildDir").Value;

        /// <param name="gameDir">The game folder (made if missing).</param>
        /// <param name="parts">The part folders to install, or null for every part that is built.</param>
        public GameHost(string gameDir, IEnumerable<string> parts = null)
        {
            GameDir = Path.GetFullPath(gameDir);
            this.parts = parts?.ToArray();
            // Usage is "scene <name> [additive]". Without "additive", the new scene replaces the
            // loaded ones.
            commands["scene"] = (a, o) => { SceneManager.LoadScene(a[1], a.Length > 2 && a[2] == "additive" ? LoadSceneMode.Additive : LoadSceneMode.Single); Engine.Frame(); };
            commands["key"] = (a, o) => { Press(a); Engine.Frame(); };
            // Usage is "wait <seconds>", parsed with the invariant culture.
            commands["wait"] = (a, o) => Engine.Run(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture));
            commands["show"] = (a, o) => Show(o);
            // Quit is set before Engine.Quit, so a second "quit" command does nothing.
            commands["quit"] = (a, o) => { if (!Quit) { Quit = true; Engine.Quit(); } };
            // The game and speaker commands are added after the built-ins, so a command of the
            // same name replaces a built-in one.
            AddGameCommands();
            AddSpeakerCommands();
        }

        // Each later part's game actions live in a file of their own (GameHost.*.cs).
        partial void AddGameCommands();
        partial void AddSpeakerCommands();
        partial void BeforeLoadGame();
        partial void ShowGame(StringBuilder o);
        partial void ShowSpeaker(StringBuilder o);

        /// <summary>The local player hosts a room (else the game runs offline).</summary>
        public bool HostRoom { get; set; }

        /// <summary>Adds a typed command (game actions of the later parts).</summary>
        public void AddCommand(string name, Action<string[], StringBuilder> run) => commands[name] = run;

        /// <summary>The game starts: the game folder is laid out and every plug-in is loaded (Awake).</summary>
        public GameHost Start()
        {
            // Both handlers are added only on the first Start in the process; later starts only
            // repoint current. {UnityLevel(t),-7} left-pads the level to seven characters, so
            // "Info" becomes "Info   ".
            if (current == null) { BepInEx.Logging.Logger.Listeners.Add(new Forwarder()); Application.logMessageReceived += (m, s, t) => current?.Write($"[{UnityLevel(t),-7}: Unity Log] {m}"); }
            current = this;
            Engine.Reset();
            GameScenes.Install();
            // Paths must be set before LayOut, which copies into Paths.PluginPath, and before any
            // plug-in's Awake reads the config folders.
            Paths.SetPaths(GameDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            Application.dataPath = Path.Combine(GameDir, "PEAK_Data");
            Application.persistentDataPath = Path.Combine(GameDir, "persistent");
            LayOut();
            // Clearing PluginInfos stops plug-ins from an earlier start from counting as loaded
            // dependencies.
            Chainloader.PluginInfos.Clear();
            BeforeLoadGame();
            LoadPlugins();
            return this;
        }

        private void LayOut()
        {
            // Each subfolder of the build folder is one part. It is copied to plugins/<part>
            // unless a parts list excludes it.
            foreach (string built in Directory.GetDirectories(PluginsBuildDir))
            {
                string name = Path.GetFileName(built);
                if (parts != null && !parts.Contains(name)) continue;
                CopyDir(built, Path.Combine(Paths.PluginPath, name));
            }
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Existing files are overwritten. Files left by an earlier run that are not in the
            // build are kept.
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        private void LoadPlugins()
        {
            var found = new List<(Type type, BepInPlugin meta, string location)>();
            // Ordinal sorting of the paths fixes the discovery order, and with it the load order
            // of plug-ins that do not depend on each other.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                // Only the dll's immediate folder name is checked. With a parts list, a dll in a
                // subfolder such as plugins/Part/lib/x.dll is skipped, because "lib" is not a
                // part.
                string dir = Path.GetFileName(Path.GetDirectoryName(dll));
                if (parts != null && !parts.Contains(dir)) continue;
                Assembly asm = LoadAssembly(dll);
                if (asm == null) continue;
                foreach (Type t in SafeTypes(asm))
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        found.Add((t, meta, dll));
            }
            // ToDictionary throws ArgumentException on two plug-ins with the same GUID, so Start
            // fails before anything is loaded.
            var byGuid = found.ToDictionary(f => f.meta.GUID);
            var done = new HashSet<string>();
            void Load((Type type, BepInPlugin meta, string location) p)
            {
                // The GUID is marked done before its dependencies are visited. A dependency cycle
                // therefore stops instead of recursing forever, and a plug-in reached twice loads
                // once.
                if (!done.Add(p.meta.GUID)) return;
                var deps = p.type.GetCustomAttributes<BepInDependency>().ToArray();
                // Dependencies among the found plug-ins load first. Ones that were not found are
                // left to the hard-dependency check below.
                foreach (var d in deps) if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Load(dep);
                // Only hard dependencies count. A dependency that was itself rejected never enters
                // PluginInfos, so its dependents are rejected too.
                var missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)).ToArray();
                if (missing.Length > 0)
                {
                    Write($"[Error  :   BepInEx] Could not load [{p.meta.Name} {p.meta.Version}] because it has missing dependencies: {string.Join(", ", missing.Select(m => m.DependencyGUID))}");
                    return;
                }
                Write($"[Info   :   BepInEx] Loading [{p.meta.Name} {p.meta.Version}]");
                var info = new PluginInfo { Metadata = p.meta, Location = p.location, Dependencies = deps };
                // The info is registered before AddComponent. A plug-in whose Awake throws still
                // counts as loaded for its dependents.
                Chainloader.PluginInfos[p.meta.GUID] = info;
                var go = new GameObject(p.type.FullName);
                // DontDestroyOnLoad keeps the plug-in alive when the "scene" command loads a
                // single scene.
                UnityEngine.Object.DontDestroyOnLoad(go);
                // AddComponent runs the plug-in's Awake. An exception from it is logged in the
                // loader's error format, and the remaining plug-ins still load.
                try { Plugins.Add((BaseUnityPlugin)go.AddComponent(p.type)); }
                catch (Exception e) { Write($"[Error  :   BepInEx] Error loading [{p.meta.Name} {p.meta.Version}]: {e}"); }
            }
            foreach (var p in found) Load(p);
        }

        private Assembly LoadAssembly(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (!loadedAssemblies.TryGetValue(name, out Assembly asm))
            {
                // A program that references the part (the tests) already has it: the same build is used.
                string tpa = (string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "";
                bool referenced = tpa.Split(Path.PathSeparator).Any(p => Path.GetFileNameWithoutExtension(p) == name);
                // Loading by name returns the copy the referencing program already has, so the
                // tests and the plug-in share the same types. Otherwise the copied file is loaded
                // from its path.
                try { asm = referenced ? Assembly.Load(new AssemblyName(name)) : Assembly.LoadFrom(path); }
                catch (BadImageFormatException) { return null; }
                loadedAssemblies[name] = asm;
            }
            return asm;
        }

        private static IEnumerable<Type> SafeTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Runs one typed command and returns what it prints.</summary>
        public string Execute(string line)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs
            // of spaces.
            string[] args = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var o = new StringBuilder();
            // Blank lines and lines starting with "#" print nothing, so scripts can hold comments.
            if (args.Length == 0 || args[0].StartsWith("#")) return "";
            if (!commands.TryGetValue(args[0], out var run)) return $"unknown command: {args[0]}\n";
            try { run(args, o); }
            catch (Exception e) { o.AppendLine($"command failed: {e.GetType().Name}: {e.Message}"); }
            return o.ToString();
        }

        /// <summary>Runs several commands, one a line.</summary>
        public string Run(params string[] lines) => string.Concat(lines.Select(Execute));

        private static void Press(string[] a)
        {
            // Key names are case-insensitive, so "key p" and "key P" press the same key.
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), a[1], true);
            // "ctrl", "shift" and "alt" map to the left-hand keys, and any other modifier is
            // parsed as a KeyCode name. "key S ctrl" presses S with LeftControl held.
            var mods = a.Skip(2).Select(m => m.ToLowerInvariant() switch
            {
                "ctrl" => KeyCode.LeftControl,
                "shift" => KeyCode.LeftShift,
                "alt" => KeyCode.LeftAlt,
                _ => (KeyCode)Enum.Parse(typeof(KeyCode), m, true),
            }).ToArray();
            Input.Press(key, mods);
        }

        /// <summary>What a player would see now: the active texts on screen and the named objects.</summary>
        public string Show()
        {
            var o = new StringBuilder();
            Show(o);
            return o.ToString();
        }

        private void Show(StringBuilder o)
        {
            o.AppendLine($"scene: {SceneManager.GetActiveScene().name}  time: {Time.time:F2}s");
            o.AppendLine("texts on screen:");
            foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
                o.AppendLine($"  {PathOf(t.transform)}: \"{t.text}\"");
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                var roots = s.GetRootGameObjects().Where(g => g.activeInHierarchy).Select(g => g.name).ToArray();
                // A scene with an empty name is shown as "(no scene)". Scenes without active root
                // objects are left out.
                if (roots.Length > 0) o.AppendLine($"objects in {(s.name == "" ? "(no scene)" : s.name)}: {string.Join(", ", roots)}");
            }
            // The parts' lines follow the common ones in a fixed order: game first, then speaker.
            ShowGame(o);
            ShowSpeaker(o);
        }

        /// <summary>
        /// Builds a slash-separated path from the root down, for example "Canvas/Panel/Title".
        /// </summary>
        public static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>
        /// Every log type other than Log and Warning, including Assert and Exception, is shown as
        /// "Error".
        /// </summary>
        private static string UnityLevel(LogType t) => t == LogType.Log ? "Info" : t == LogType.Warning ? "Warning" : "Error";

        public void Write(string line)
        {
            // Log is locked both here and in Logged, so adding and searching never overlap.
            lock (Log) Log.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        /// <summary>True when a log line holds the text.</summary>
        public bool Logged(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }

        private sealed class Forwarder : ILogListener
        {
            /// <summary>
            /// Debug-level entries are dropped, and every other level is forwarded to the current
            /// host.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e) { if (e.Level != LogLevel.Debug) current?.Write(e.ToString()); }
            public void Dispose() { }
        }
    }
}
