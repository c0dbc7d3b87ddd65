using BepInEx;
using UnityEngine; // For Object.Destroy, GameObject.Find, WaitForSeconds
using UnityEngine.SceneManagement; // For SceneManager

namespace NoUpdateTitle
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class NoUpdateScreenPlugin : BaseUnityPlugin
    {
        // The name of the GameObject to search for.
        private const string TargetModalName = "Modal(Clone)";
        // The name of the scene where this modal typically appears.
        private const string MainMenuSceneName = "Title";

        public static class MyPluginInfo
        {
            public const string PLUGIN_GUID = "com.zenveren.noupdatescreen";
            public const string PLUGIN_NAME = "NoUpdateScreen";
            public const string PLUGIN_VERSION = "1.0.0";

            private static bool _screenDestroyed = false;
            public static bool ScreenDestroyed
            {
                get => _screenDestroyed;
                set => _screenDestroyed = value;
            }
        }

        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // Log is assigned before subscribing, so OnSceneLoaded can always use it.
            Log = Logger;
            Log.LogInfo($"[NoUpdateScreen] Plugin {MyPluginInfo.PLUGIN_GUID} is loaded!");
            Log.LogInfo($"[NoUpdateScreen] Attempting to subscribe to SceneManager.sceneLoaded event.");

            // Subscribe to the scene loaded event
            SceneManager.sceneLoaded += OnSceneLoaded;
            
            Log.LogInfo($"[NoUpdateScreen] Subscription to SceneManager.sceneLoaded attempted. Current active scene: {SceneManager.GetActiveScene().name}");
        }

        /// <summary>
        /// The handler must be removed here because the static sceneLoaded event would otherwise
        /// keep calling into a destroyed plugin.
        /// </summary>
        private void OnDestroy()
        {
            Log.LogInfo("[NoUpdateScreen] Plugin is being unloaded. Unsubscribing from scene events.");
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        // This method will be called when a new scene is loaded.
        // Parameters:
        //  scene: The scene that has been loaded.
        //  mode: The mode in which the scene was loaded (Additive or Single).
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Log.LogInfo($"[NoUpdateScreen] SCENE LOADED: Name='{scene.name}' (Build Index: {scene.buildIndex}, Mode: {mode}). Current active scene: {SceneManager.GetActiveScene().name}");

            // Additive loads of Title are ignored, so only a full switch to the title screen
            // starts a search.
            if (scene.name == MainMenuSceneName && mode == LoadSceneMode.Single)
            {
                Log.LogInfo($"[NoUpdateScreen] Targeted Main Menu scene '{MainMenuSceneName}' detected. Initiating modal destruction attempt.");
                // The coroutine runs on this plugin's component, so it stops if the plugin object
                // is disabled or destroyed.
                StartCoroutine(AttemptDestroyModalCoroutine());
            }
        }

        // Coroutine to attempt finding and destroying the modal
        // It retries a few times with a short delay as the modal might not be instantiated
        // immediately when the scene's Start() methods run.
        System.Collections.IEnumerator AttemptDestroyModalCoroutine()
        {
            int maxAttempts = 10;
            float delayBetweenAttempts = 0.05f; // Small delay in seconds

            Log.LogInfo($"[NoUpdateScreen] Starting coroutine to find '{TargetModalName}' with {maxAttempts} attempts.");

            // Each pass waits before searching, so even the first lookup runs 0.05s after the
            // scene load; the 10 attempts cover about 0.5s in total.
            for (int i = 0; i < maxAttempts; i++)
            {
                // Yield to allow a short time to elapse
                yield return new WaitForSeconds(delayBetweenAttempts);

                // GameObject.Find matches only active objects, so an inactive modal with this name
                // is never found.
                GameObject targetObject = GameObject.Find(TargetModalName);

                if (targetObject != null)
                {
                    Log.LogInfo($"[NoUpdateScreen] Found '{TargetModalName}' on attempt {i + 1}. Destroying object.");
                    // Destroy takes effect at the end of the current frame, not immediately.
                    Destroy(targetObject);
                    // The flag is static and never reset, so after one success it stays true for
                    // every later Title load and suppresses the failure warning there.
                    NoUpdateScreenPlugin.MyPluginInfo.ScreenDestroyed = true; // Mark as handled
                    yield break; // Exit coroutine successfully
                }
                Log.LogDebug($"[NoUpdateScreen] Attempt {i + 1}: '{TargetModalName}' not found. Retrying in {delayBetweenAttempts}s.");
            }

            // If we reach here, the object wasn't found after maxAttempts
            if (!NoUpdateScreenPlugin.MyPluginInfo.ScreenDestroyed) // Check if it was destroyed by another attempt
            {
                Log.LogWarning($"[NoUpdateScreen] Failed to find and destroy '{TargetModalName}' after {maxAttempts} attempts in '{MainMenuSceneName}'.");
            }
        }
    }
}
