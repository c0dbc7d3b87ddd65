// Stand-in for PEAKLib.Core / PEAKLib.Items (a third-party mod library of the game): the plug-in
// that mods hard-depend on, ModDefinition (a mod and its content), BundleLoader (finds a bundle
// file under the mod's plug-in folder and loads it) and PeakBundle (the loaded bundle). Registering
// a mod's content puts every item prefab of its bundles in the ItemDatabase and among the network
// prefabs, as "0_Items/<name>".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace PEAKLib.Core
{
    [BepInPlugin("com.github.PEAKModding.PEAKLib.Items", "PEAKLib.Items", "1.0.0")]
    public class PEAKLibItemsPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private void Awake() { Log = Logger; Log.LogInfo("PEAKLib.Items ready to register mod content."); }
    }

    public class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> mods = new Dictionary<string, ModDefinition>();
        internal readonly List<PeakBundle> bundles = new List<PeakBundle>();

        public string Name { get; }

        private ModDefinition(BepInPlugin metadata) { Name = metadata.Name; }

        /// <summary>The mod of that plug-in: one per GUID.</summary>
        public static ModDefinition GetOrCreate(BepInPlugin metadata)
        {
            if (!mods.TryGetValue(metadata.GUID, out ModDefinition mod)) mods[metadata.GUID] = mod = new ModDefinition(metadata);
            return mod;
        }

        /// <summary>Registers the item prefabs of the mod's loaded bundles with the game and the network.</summary>
        public void RegisterContent()
        {
            foreach (PeakBundle bundle in bundles)
                foreach (string assetName in bundle.GetAllAssetNames())
                {
                    GameObject prefab = bundle.LoadAsset<GameObject>(assetName);
                    Item item = prefab != null ? prefab.GetComponent<Item>() : null;
                    if (item == null) continue;
                    ItemDatabase.Instance.itemLookup[item.itemID] = item;
                    Resources.Add("0_Items/" + prefab.name, prefab);
                    PEAKLibItemsPlugin.Log?.LogInfo($"Registered item {prefab.name} ({item.itemID}) of {Name}.");
                }
        }
    }

    public class PeakBundle
    {
        private readonly AssetBundle bundle;
        public ModDefinition Mod { get; }

        internal PeakBundle(AssetBundle bundle, ModDefinition mod) { this.bundle = bundle; Mod = mod; mod.bundles.Add(this); }

        public T LoadAsset<T>(string name) where T : UnityEngine.Object => bundle.LoadAsset<T>(name);
        public string[] GetAllAssetNames() => bundle.GetAllAssetNames();
    }

    public static class BundleLoader
    {
        /// <summary>
        /// Finds the file under the plug-in's folder, loads it as an asset bundle over the next frames
        /// and hands it to onLoaded, with the plug-in's mod as its Mod. A file that is not found or
        /// not a bundle is logged and onLoaded is not called.
        /// </summary>
        public static void LoadBundleWithName(BaseUnityPlugin plugin, string fileName, Action<PeakBundle> onLoaded)
        {
            string folder = Path.GetDirectoryName(plugin.Info.Location);
            string path = Directory.GetFiles(folder, fileName, SearchOption.AllDirectories).FirstOrDefault();
            if (path == null)
            {
                PEAKLibItemsPlugin.Log?.LogError($"Bundle {fileName} not found under {folder}.");
                return;
            }
            plugin.StartCoroutine(Load(path, ModDefinition.GetOrCreate(plugin.Info.Metadata), onLoaded));
        }

        private static IEnumerator Load(string path, ModDefinition mod, Action<PeakBundle> onLoaded)
        {
            AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(path);
            yield return request;
            if (request.assetBundle == null)
            {
                PEAKLibItemsPlugin.Log?.LogError($"Failed to load bundle {path}.");
                yield break;
            }
            PEAKLibItemsPlugin.Log?.LogInfo($"Loaded bundle {Path.GetFileName(path)} for {mod.Name}.");
            onLoaded(new PeakBundle(request.assetBundle, mod));
        }
    }
}
