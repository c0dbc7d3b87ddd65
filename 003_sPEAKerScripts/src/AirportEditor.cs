using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// Puts audio visualizers on screens in the airport. The screens are read from screens.json in
    /// the airport data folder: each one's name, visualizer type, position, rotation (Euler
    /// degrees), size in world units and texture resolution. The screens belong to the airport
    /// scene, so they go away with it and are set up again on the next airport load.
    /// </summary>
    public static class AirportEditor
    {
        private const string ScreensFile = "screens.json";
        private static readonly List<AudioVisualizer> _visualizers = new List<AudioVisualizer>();

        [Serializable]
        private class ScreenData
        {
            public string name;
            public string type;
            public float[] position;
            public float[] rotation;
            public float[] size;
            public int width;
            public int height;
        }

        public static void Initialize(string airportDataPath)
        {
            // Visualizers of an earlier airport visit were destroyed with that scene.
            _visualizers.Clear();
            if (!Plugin.RenderVisualizers)
            {
                Plugin.Log("[AirportEditor] RenderVisualizers is off, no visualizers placed.", "info");
                return;
            }

            string screensPath = Path.Combine(airportDataPath, ScreensFile);
            if (!File.Exists(screensPath))
            {
                Plugin.Log($"[AirportEditor] No screen data at {screensPath}", "warning");
                return;
            }

            List<ScreenData> screens;
            try
            {
                screens = JsonConvert.DeserializeObject<List<ScreenData>>(File.ReadAllText(screensPath));
            }
            catch (Exception ex)
            {
                Plugin.Log($"[AirportEditor] Failed to read {screensPath}: {ex.Message}", "error");
                return;
            }

            foreach (ScreenData screen in screens ?? new List<ScreenData>())
            {
                if (!Enum.TryParse(screen.type, out VisualizerType type))
                {
                    Plugin.Log($"[AirportEditor] Unknown visualizer type '{screen.type}' for {screen.name}", "warning");
                    continue;
                }

                // Orbs build their material from the bundle's OrbVisualizer shader themselves; the
                // other styles need their shader, named after the style, from the bundle here.
                Material material = null;
                if (type != VisualizerType.Orbs)
                {
                    Shader shader = Plugin.Bundle?.LoadAsset<Shader>(type + "Visualizer");
                    if (shader == null)
                    {
                        Plugin.Log($"[AirportEditor] No {type}Visualizer shader in the bundle, skipping {screen.name}", "warning");
                        continue;
                    }
                    material = new Material(shader);
                }

                GameObject screenObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
                screenObject.name = screen.name;
                screenObject.transform.position = new Vector3(screen.position[0], screen.position[1], screen.position[2]);
                screenObject.transform.rotation = Quaternion.Euler(screen.rotation[0], screen.rotation[1], screen.rotation[2]);
                screenObject.transform.localScale = new Vector3(screen.size[0], screen.size[1], 1f);
                // A screen on the wall is only for looking at.
                UnityEngine.Object.Destroy(screenObject.GetComponent<Collider>());

                var renderTexture = new RenderTexture(screen.width, screen.height, 0);
                renderTexture.Create();
                screenObject.GetComponent<Renderer>().material.mainTexture = renderTexture;

                var visualizer = screenObject.AddComponent<AudioVisualizer>();
                visualizer.Initialize(AudioMaster.ActiveSource, renderTexture, type, material);
                _visualizers.Add(visualizer);
                Plugin.Log($"[AirportEditor] {type} visualizer placed on {screen.name}", "info");
            }

            Plugin.Log($"[AirportEditor] {_visualizers.Count} visualizers set up on the airport screens.", "info");
        }

        public static void PlayAllVisualizers(AudioSource source)
        {
            _visualizers.RemoveAll(v => v == null);
            foreach (AudioVisualizer visualizer in _visualizers)
            {
                visualizer.SwitchAudioSource(source);
            }
            if (_visualizers.Count > 0)
                Plugin.Log($"[AirportEditor] {_visualizers.Count} visualizers now follow {(source != null ? source.name : "no source")}", "info");
        }
    }
}
