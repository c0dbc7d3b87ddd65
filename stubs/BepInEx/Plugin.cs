// Stand-in for the BepInEx plug-in loader's plug-in API: BaseUnityPlugin, the plug-in
// attributes, PluginInfo, Chainloader.PluginInfos and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // If the class has no BepInPlugin attribute, metadata is null and the next line throws
            // NullReferenceException, whereas BepInEx throws InvalidOperationException naming the
            // missing attribute.
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>Not a BepInEx API: the host sets the game folder here before loading plug-ins.</summary>
        public static void SetPaths(string gameRootPath)
        {
            string bepInExRootPath = Path.Combine(gameRootPath, "BepInEx");
            ConfigPath = Path.Combine(bepInExRootPath, "config");
            PluginPath = Path.Combine(bepInExRootPath, "plugins");
        }
        public static string ConfigPath { get; private set; } = "";
        public static string PluginPath { get; private set; } = "";
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony fork has PatchAll(Type): it patches the one class, as PatchClassProcessor does.</summary>
    public static class HarmonyForkExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => new PatchClassProcessor(harmony, type).Patch();
    }
}
