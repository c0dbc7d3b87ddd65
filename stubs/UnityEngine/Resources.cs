// Stand-in for the Unity engine's Resources: the assets of the build's Resources folders, by
// path, and FindObjectsOfTypeAll over those assets and every object in the scenes (inactive too).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        static Resources()
        {
            // TextMeshPro's essential resources hold its default font.
            Add("Fonts & Materials/LiberationSans SDF", new TMPro.TMP_FontAsset { name = "LiberationSans SDF" });
        }

        /// <summary>Not a Unity API: an asset is put in a Resources folder of the build (replacing one at that path).</summary>
        public static void Add(string path, Object asset) => assets[path] = asset;

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (assets.TryGetValue(path, out Object o) && o && type.IsInstanceOfType(o)) return o;
            if (assets.TryGetValue(path, out o) && o is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            assets.Values.Where(a => a && type.IsInstanceOfType(a)).Concat(Engine.FindAll(type, true)).Distinct().ToArray();
    }
}
