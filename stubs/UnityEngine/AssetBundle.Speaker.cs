// Stand-in for the Unity engine's AssetBundle, reading a plain placeholder format instead of the
// engine's binary one: a JSON file {"assets": [...]} where each asset has a "name" (its path in
// the bundle) and a "kind": "GameObject" (a prefab: "components", each a "type" name and optional
// "fields" values), "AudioClip" (silent, "seconds" long), "Texture2D" (empty, "width" x "height"),
// "Shader" or "Material" (a plain material of the named "shader"). Assets are made once, when first
// loaded; prefabs are assets (in no scene, never awoken).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public partial class AssetBundle : Object
    {
        private readonly Dictionary<string, JObject> entries = new Dictionary<string, JObject>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var root = JObject.Parse(File.ReadAllText(path));
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (JObject asset in root["assets"].Children<JObject>())
                    bundle.entries[((string)asset["name"]).ToLowerInvariant()] = asset;
                return bundle;
            }
            catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException || e is NullReferenceException || e is UnauthorizedAccessException)
            {
                Debug.LogError($"Unable to read header from archive file: {path}");
                return null;
            }
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };

        /// <summary>Every asset path in the bundle, lower case as the engine reports them.</summary>
        public string[] GetAllAssetNames() => entries.Keys.ToArray();

        public T LoadAsset<T>(string assetName) where T : Object => LoadAsset(assetName, typeof(T)) as T;
        public Object LoadAsset(string assetName) => LoadAsset(assetName, typeof(Object));

        /// <summary>By full path or by file name without extension, in any case; null if absent or of another kind.</summary>
        public Object LoadAsset(string assetName, Type type)
        {
            string key = assetName.ToLowerInvariant();
            if (!entries.ContainsKey(key))
                key = entries.Keys.FirstOrDefault(k => Path.GetFileNameWithoutExtension(k) == key);
            if (key == null) return null;
            if (!loaded.TryGetValue(key, out Object asset)) loaded[key] = asset = Make(entries[key]);
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return asset != null && type.IsInstanceOfType(asset) ? asset : null;
        }

        private static Object Make(JObject entry)
        {
            string path = (string)entry["name"];
            string objectName = Path.GetFileNameWithoutExtension(path);
            switch ((string)entry["kind"])
            {
                case "AudioClip":
                    int rate = (int?)entry["frequency"] ?? 44100;
                    return AudioClip.Create(objectName, (int)(((float?)entry["seconds"] ?? 1f) * rate), 1, rate, false);
                case "Texture2D":
                    return new Texture2D((int?)entry["width"] ?? 1, (int?)entry["height"] ?? 1) { name = objectName };
                case "Shader":
                    return new Shader { name = objectName };
                case "Material":
                    return new Material(Shader.Find((string)entry["shader"] ?? "Standard")) { name = objectName };
                case "GameObject":
                    using (Engine.AssetScope())
                    {
                        var go = new GameObject(objectName);
                        foreach (JObject c in (entry["components"] as JArray ?? new JArray()).Children<JObject>())
                        {
                            Type t = FindType((string)c["type"]);
                            Component component = go.GetComponent(t) ?? go.AddComponent(t);
                            if (c["fields"] is JObject fields) SetFields(component, fields);
                        }
                        return go;
                    }
                default:
                    throw new InvalidDataException($"Unknown asset kind {(string)entry["kind"]} of {path}");
            }
        }

        private static Type FindType(string typeName) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null)
            ?? throw new InvalidDataException($"No component type {typeName}");

        private static void SetFields(object target, JObject fields)
        {
            foreach (var pair in fields)
            {
                Type t = target.GetType();
                FieldInfo f = t.GetField(pair.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                PropertyInfo p = f == null ? t.GetProperty(pair.Key, BindingFlags.Instance | BindingFlags.Public) : null;
                Type valueType = f?.FieldType ?? p?.PropertyType ?? throw new InvalidDataException($"{t.Name} has no field {pair.Key}");
                object current = f != null ? f.GetValue(target) : p.GetValue(target);
                object value;
                // A nested object fills the existing value's fields, as serialized data does.
                if (pair.Value is JObject nested && current != null && !valueType.IsValueType) { SetFields(current, nested); value = current; }
                else value = pair.Value.ToObject(valueType);
                if (f != null) f.SetValue(target, value); else p.SetValue(target, value);
            }
        }
    }
}
