/*
 * Loads local and bundled audio into one shared clip list, and keeps the song queue and the loop
 * and volume state that clients share over Photon. It plays mixtape, sound-effect and YouTube
 * audio from a single persistent GameObject. Initialization runs once: it reads the hash cache,
 * scans the user and plugin folders into clips keyed by short file hashes, loads the bundle
 * effects and demo song, builds the queue, and saves the cache. Songs are named across clients by
 * hash, so LoadedAudioClips, SongHashToIndex and IndexToSongHash must stay aligned by index. The
 * master client sends playback changes through Netcode, and the public Handle methods apply
 * incoming song, loop and queue changes to the local AudioSources and the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using Photon.Pun;
using sPEAKer.Scripts;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// Most state is static, so it outlives any one component. Only one live component is kept,
    /// enforced by Awake and the Instance getter.
    /// </summary>
    public class AudioMaster : MonoBehaviourPun
    {
        // These are public static, so that other scripts can access them if needed
        public static AudioSource MixtapeAudioSource { get; set; } = null;
        /// <summary>
        /// Used by PlayFX and PlayLaserFX. Unlike the mixtape and YouTube sources, its volume is
        /// not touched by ApplyVolumeMultiplier.
        /// </summary>
        private static AudioSource EffectsAudioSource { get; set; } = null;
        public static AudioSource YouTubeAudioSource { get; private set; } = null;
        /// <summary>
        /// Clips are only ever appended, in load order: folder audio first, then the bundle demo
        /// song. An index into this list is a song's local identity.
        /// </summary>
        public static List<AudioClip> LoadedAudioClips { get; private set; } = new List<AudioClip>();
        private static List<MixtapeInfo> AvailableMixtapes { get; set; } = new List<MixtapeInfo>();
        /// <summary>
        /// Written together with IndexToSongHash after each successful load. If two files yield the
        /// same hash, the later index overwrites the earlier one here, while IndexToSongHash keeps
        /// both indices.
        /// </summary>
        public static Dictionary<string, int> SongHashToIndex { get; private set; } = new Dictionary<string, int>();
        public static Dictionary<int, string> IndexToSongHash { get; private set; } = new Dictionary<int, string>();
        public static PlaybackState CurrentPlaybackState { get; private set; } = PlaybackState.Stopped;
        /// <summary>
        /// The level shared across the session. The audible level is NetworkVolume ×
        /// LocalVolumeMultiplier, which is 0.35 × 0.5 = 0.175 with the defaults.
        /// </summary>
        public static float NetworkVolume { get; private set; } = 0.35f;
        public static float LocalVolumeMultiplier { get; set; } = 0.5f;
        public static LoopState CurrentLoopState { get; private set; } = LoopState.None;
        /// <summary>
        /// Holds song hashes rather than indices. GetNextSongIndex and GetPreviousSongIndex
        /// translate them back to local indices through SongHashToIndex.
        /// </summary>
        public static List<string> SongQueue { get; private set; } = new List<string>();

        /// <summary>
        /// Follow targets read by LateUpdate. The SetFollow overloads keep at most one of the
        /// transform and the character set.
        /// </summary>
        private UnityEngine.Transform _targetTransform;
        private Character _targetCharacter;
        private bool _isFollowing = false;
        /// <summary>
        /// Stored in the cache file by LoadOrCreateHashCache. A cache written with a different
        /// value is discarded, so every hash is recomputed.
        /// </summary>
        private const int HASH_ALGORITHM_VERSION = 1;
        private static AudioMaster _instance;
        /// <summary>
        /// Maps a normalized file path to its hash, size and UTC write time. It is replaced
        /// wholesale by LoadOrCreateHashCache and pruned and written by SaveChangesToCache.
        /// </summary>
        private static FileHashCache _fileHashCache = new FileHashCache();
        private static string _cachePath = "";
        /// <summary>
        /// Normalized paths of every audio file found this session, whether or not it loaded.
        /// SaveChangesToCache keeps only cache entries whose path is listed here.
        /// </summary>
        private static readonly List<string> _processedFilePaths = new List<string>();
        /// <summary>
        /// Counted in GenerateFileHashAsync and only reported in the save log.
        /// </summary>
        private static int _cacheHits = 0;
        private static int _cacheMisses = 0;

        /// <summary>
        /// IsInitialized and IsLoading together gate EnsureInitialized and Awake, so
        /// InitializeAsync starts at most once while a load is in flight or done.
        /// </summary>
        public static bool IsInitialized { get; private set; }
        private static bool IsLoading { get; set; }

        /// <summary>
        /// Resolves to the YouTube source while IsYouTubeMode is set, otherwise to the mixtape
        /// source. OnGUI and ResumeLocalAudio read the playing clip through it.
        /// </summary>
        public static AudioSource ActiveSource
        {
            get
            {
                if (IsYouTubeMode) { return YouTubeAudioSource; }
                return MixtapeAudioSource;
            }
        }

        /// <summary>
        /// An index into LoadedAudioClips, not a position in SongQueue.
        /// </summary>
        public static int CurrentSongIndex { get; private set; } = 0;
        public static float CurrentPausedTime { get; private set; } = 0f;
        private static MixtapeInfo CurrentMixtape { get; set; } = null;
        public static bool IsYouTubeMode { get; private set; } = false;
        /// <summary>
        /// Raised by PlaySongAtIndex with the hash of the song about to play.
        /// </summary>
        public static event System.Action<string> OnSongChanged;
        public static event System.Action OnQueueSynced;

        /// <summary>
        /// Lazily finds an existing component or creates one on a new persistent GameObject.
        /// AddComponent runs Awake at once, and Awake already sets _instance and starts
        /// initialization, so the later assignment here stores the same component.
        /// </summary>
        public static AudioMaster Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindAnyObjectByType<AudioMaster>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("sPEAKerAudioMaster");
                        _instance = go.AddComponent<AudioMaster>();
                        DontDestroyOnLoad(go);
                        Plugin.Log("[AudioMaster] Created new instance and marked as DontDestroyOnLoad.", "info");
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Reading Instance may itself create the component, whose Awake
        /// starts loading. The check then sees IsLoading set and does not start a second load.
        /// </summary>
        public static void EnsureInitialized()
        {
            Plugin.Log("[AudioMaster] EnsureInitialized called.", "info");
            AudioMaster instance = Instance;
            if (!IsInitialized && !IsLoading)
            {
                Plugin.Log("[AudioMaster] Not initialized, starting initialization...", "info");
                // The returned Task is not awaited. IsLoading is set before InitializeAsync's
                // first await, so the flag is already true when this call returns.
                instance.InitializeAsync();
            }
        }

        /// <summary>
        /// Any second component destroys its own GameObject before touching shared state. Its
        /// OnDestroy then leaves the flags alone, because _instance is not that component.
        /// </summary>
        private void Awake()
        {
            Plugin.Log("[AudioMaster] Awake called.", "info");
            if (_instance != null && _instance != this)
            {
                Plugin.Log("[AudioMaster] Duplicate instance detected, destroying.", "info");
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
            Plugin.Log("[AudioMaster] Instance set and marked as DontDestroyOnLoad.", "info");

            InitializeAudioSources();
            SceneManager.sceneLoaded += OnSceneLoaded;

            if (!IsInitialized && !IsLoading)
            {
                InitializeAsync();
            }
        }

        /// <summary>
        /// Creates each of the three sources only when its static reference is null, so calling
        /// this again does not stack components. Spatial settings are read from
        /// Plugin.UseSpatialAudio only at creation.
        /// </summary>
        private void InitializeAudioSources()
        {
            // Custom rolloff curves in Unity are given over distance relative to maxDistance. With
            // maxDistance 50, full gain at the source falls to 0.85 at 12.5 m, to 0.2 at 30 m, and
            // to silence at 50 m.
            AnimationCurve rolloffCurve = new AnimationCurve();
            rolloffCurve.AddKey(0, 1f);
            rolloffCurve.AddKey(0.25f, 0.85f);
            rolloffCurve.AddKey(0.6f, 0.2f);
            rolloffCurve.AddKey(1, 0f);
            // Smooths the tangent at each key so gain changes gradually between keys instead of
            // bending sharply at them.
            for (int i = 0; i < rolloffCurve.length; i++)
            {
                rolloffCurve.SmoothTangents(i, 0f);
            }

            if (MixtapeAudioSource == null)
            {
                MixtapeAudioSource = gameObject.AddComponent<AudioSource>();
                MixtapeAudioSource.loop = false;
                MixtapeAudioSource.playOnAwake = false;
                MixtapeAudioSource.volume = NetworkVolume * LocalVolumeMultiplier;

                // Mixtape and YouTube sources get identical 3D settings and the same curve, so
                // switching modes does not change how distance sounds.
                if (Plugin.UseSpatialAudio)
                {
                    MixtapeAudioSource.minDistance = 2f;
                    MixtapeAudioSource.maxDistance = 50f;
                    MixtapeAudioSource.spatialBlend = 1f;
                    MixtapeAudioSource.dopplerLevel = 0.1f;
                    MixtapeAudioSource.spatialize = true;
                    MixtapeAudioSource.rolloffMode = AudioRolloffMode.Custom;
                    MixtapeAudioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, rolloffCurve);
                }
                else
                {
                    MixtapeAudioSource.spatialBlend = 0f; // 2D audio
                }

                Plugin.Log("[AudioMaster] Created persistent audio source.", "info");
            }

            if (EffectsAudioSource == null)
            {
                EffectsAudioSource = gameObject.AddComponent<AudioSource>();
                EffectsAudioSource.playOnAwake = false;
                EffectsAudioSource.loop = false;

                // Effects use Unity's logarithmic rolloff over a shorter 25 m range rather than
                // the custom curve.
                if (Plugin.UseSpatialAudio)
                {
                    EffectsAudioSource.spatialBlend = 1f;
                    EffectsAudioSource.volume = 1;
                    EffectsAudioSource.minDistance = 2f;
                    EffectsAudioSource.maxDistance = 25f;
                    EffectsAudioSource.rolloffMode = AudioRolloffMode.Logarithmic;
                }
                else
                {
                    EffectsAudioSource.spatialBlend = 0f; // 2D audio
                    EffectsAudioSource.volume = 1;
                }

                Plugin.Log("[AudioMaster] Created effects audio source.", "info");
            }

            if (YouTubeAudioSource == null)
            {
                YouTubeAudioSource = gameObject.AddComponent<AudioSource>();
                YouTubeAudioSource.playOnAwake = false;
                YouTubeAudioSource.loop = false;
                YouTubeAudioSource.volume = NetworkVolume * LocalVolumeMultiplier;
                if (Plugin.UseSpatialAudio)
                {
                    YouTubeAudioSource.minDistance = 2f;
                    YouTubeAudioSource.maxDistance = 50f;
                    YouTubeAudioSource.spatialBlend = 1f;
                    YouTubeAudioSource.dopplerLevel = 0.1f;
                    YouTubeAudioSource.spatialize = true;
                    YouTubeAudioSource.rolloffMode = AudioRolloffMode.Custom;
                    YouTubeAudioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, rolloffCurve);
                }
                else
                {
                    YouTubeAudioSource.spatialBlend = 0f; // 2D audio
                }
                Plugin.Log("[AudioMaster] Created YouTube audio source.", "info");
            }
        }

        /// <summary>
        /// The steps run in a fixed order. The hash cache must be loaded before any file is hashed.
        /// Folder clips come before the bundle demo song, so the demo song gets the last index. The
        /// cache is saved only after all loading, so the list of files seen this session is
        /// complete when stale entries are pruned.
        /// </summary>
        private async Task InitializeAsync()
        {
            IsLoading = true;
            Plugin.Log("[AudioMaster] Starting initialization... ", "info");

            LoadOrCreateHashCache();

            // Show the loading UI before anything loads.
            sPEAKerUI.Instance.ShowLoading("Initializing sPEAKer...");

            await LoadFolderAudio();

            // Loading phase: bundle audio.
            sPEAKerUI.Instance.ShowLoading("Loading bundle audio...");

            await LoadBundleAudio();

            // The queue starts as every hash in IndexToSongHash. A hash stored under two indices
            // therefore appears twice.
            if (LoadedAudioClips.Count > 0)
            {
                SongQueue = IndexToSongHash.Values.ToList();
                Plugin.Log($"[AudioMaster] Initial song queue populated with {SongQueue.Count} tracks.", "info");
                // Master_ShuffleQueue returns at once on a non-master client, so only the master's
                // starting queue is shuffled. It is not broadcast here.
                if (Plugin.ShuffleOnStart)
                {
                    Master_ShuffleQueue(false);
                    Plugin.Log("[AudioMaster] Shuffled on start.", "info");
                }
            }

            sPEAKerUI.Instance.ShowLoadingComplete();
            SaveChangesToCache();

            IsInitialized = true;
            IsLoading = false;
            Plugin.Log("[AudioMaster] Initialization complete. Total clips loaded: " + LoadedAudioClips.Count + ", Mixtapes loaded: " + AvailableMixtapes.Count, "info");
        }

        /// <summary>
        /// Loading the Airport scene resets the playback state to Stopped and silences both music
        /// sources, so nothing carries over from the previous scene.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "Airport")
            {
                StopAllPlayback();
                sPEAKerUI.Instance.HideDuration();
                sPEAKerUI.Instance.HideAuthorInfo();
                Plugin.Log("[AudioMaster] Airport scene detected - stopped audio playback", "info");
            }
        }

        /// <summary>
        /// Unsubscribes the scene callback. Only the registered instance clears the flags, so a
        /// duplicate destroyed in Awake cannot mark a live load as finished.
        /// </summary>
        private void OnDestroy()
        {
            Plugin.Log("[AudioMaster] OnDestroy called.", "info");
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_instance == this)
            {
                IsInitialized = false;
                IsLoading = false;
            }
        }

        /// <summary>
        /// Polls for the asset bundle, then hands effect clips to SoundEffects by file name and
        /// optionally appends the demo song as a playable track. If the bundle never appears, this
        /// returns without loading effects or the demo song.
        /// </summary>
        private async Task LoadBundleAudio()
        {
            Plugin.Log("[AudioMaster] Starting bundle audio loading...", "info");

            // WAIT FOR BUNDLE TO BE AVAILABLE
            int waitCount = 0;
            // Up to 100 checks 100 ms apart, about 10 seconds in all, without blocking the frame.
            while (Plugin.Bundle == null && waitCount < 100) // Wait up to 10 seconds (100 * 100ms)
            {
                await Task.Delay(100);
                waitCount++;
            }

            if (Plugin.Bundle == null)
            {
                Plugin.Log("[AudioMaster] Bundle not available after 10 seconds - skipping bundle audio loading", "error");
                return;
            }

            Plugin.Log("[AudioMaster] Bundle is now available, proceeding with loading...", "info");

            // Read every asset name in the bundle.
            string[] allAssets = Plugin.Bundle.GetAllAssetNames();
            Plugin.Log($"[AudioMaster] Total assets in bundle: {allAssets.Length}", "info");

            // Hand the JBL and laser effects to SoundEffects.
            string[] jblFX = allAssets.Where(asset => asset.Contains("jbl_fx") && asset.EndsWith(".ogg")).ToArray();
            // The asset name without its extension is the key passed to SoundEffects.SetClip. For
            // example, ".../jbl_fx/volmax.ogg" is stored under "volmax".
            foreach (string fx in jblFX)
            {
                AudioClip clip = Plugin.Bundle.LoadAsset<AudioClip>(fx);
                string filename = Path.GetFileNameWithoutExtension(fx);
                SoundEffects.SetClip(filename, clip);
            }

            string[] laserFX = allAssets.Where(asset => asset.Contains("laser") && asset.EndsWith(".ogg")).ToArray();
            foreach (string fx in laserFX)
            {
                AudioClip clip = Plugin.Bundle.LoadAsset<AudioClip>(fx);
                string filename = Path.GetFileNameWithoutExtension(fx);
                SoundEffects.SetClip(filename, clip);
            }

            // Takes the first asset whose name contains "whitenoise", with any extension, and
            // registers it under the fixed key "whitenoise".
            string whiteNoise = allAssets.FirstOrDefault(asset => asset.Contains("whitenoise"));
            if (!string.IsNullOrEmpty(whiteNoise))
            {
                AudioClip whiteNoiseClip = Plugin.Bundle.LoadAsset<AudioClip>(whiteNoise);
                SoundEffects.SetClip("whitenoise", whiteNoiseClip);
            }

            // Load the portal demo song from the bundle.
            if (Plugin.LoadDemoSong)
            {
                // Loaded from a fixed asset path. A missing asset yields null and is skipped
                // silently.
                AudioClip demoClip = Plugin.Bundle.LoadAsset<AudioClip>("assets/speaker audio/portal.ogg");
                if (demoClip != null)
                {
                    demoClip.LoadAudioData();
                    // LoadAudioData is asynchronous, so this yields each frame until the state
                    // leaves Loading. The clip is added only on Loaded.
                    while (demoClip.loadState == AudioDataLoadState.Loading)
                    {
                        await Task.Yield();
                    }

                    if (demoClip.loadState == AudioDataLoadState.Loaded)
                    {
                        LoadedAudioClips.Add(demoClip);
                        // The demo song uses a fixed hash instead of a file hash, so every client
                        // that loads it resolves it to the same key.
                        string songHash = $"portalAsset";
                        int index = LoadedAudioClips.Count - 1;
                        SongHashToIndex[songHash] = index;
                        IndexToSongHash[index] = songHash;
                    }
                    else
                    {
                        Plugin.Log("[AudioMaster] Failed to load demo song audio data", "error");
                    }
                }
            }

            Plugin.Log("[AudioMaster] Bundle loading complete.", "info");
        }

        /// <summary>
        /// Builds the list of folders to scan, then processes them one by one. The list holds the
        /// user folder first, then every plugin subfolder that contains a sPEAKer.json file.
        /// </summary>
        private async Task LoadFolderAudio()
        {
            List<string> foldersToProcess = new List<string>();
            string finalUserPath = "";

            // Determine and prepare the user-configured path.
            try
            {
                // The configured path is accepted if it exists or if its parent exists, so one new
                // folder level can be created. If GetParent returns null, as for a root path, the
                // resulting exception is caught and the default path is used.
                string configuredPath = Plugin.ExternalAudioFolderPath;

                // First, check if the path looks valid. Is it a full path to an existing dir, or a path to a valid *new* dir?
                if (Directory.Exists(configuredPath) || (!Directory.Exists(configuredPath) && Directory.GetParent(configuredPath).Exists))
                {
                    finalUserPath = configuredPath;
                }
                else
                {
                    // If the path is weird or broken, fall back to the default.
                    Plugin.Log($"[AudioMaster] Configured path '{configuredPath}' is invalid. Falling back to the default path.", "warning");
                    finalUserPath = Plugin.DefaultMusicPath;
                }
            }
            catch (Exception ex)
            {
                // If anything goes wrong validating, also fall back to default.
                Plugin.Log($"[AudioMaster] Error validating configured path '{Plugin.ExternalAudioFolderPath}'. Falling back to default. Error: {ex.Message}", "error");
                finalUserPath = Plugin.DefaultMusicPath;
            }

            // Now, try to create/ensure the final chosen folder exists.
            try
            {
                // If creating or reading the folder fails, no user folder is added, but the plugin
                // folders are still scanned below.
                if (!Directory.Exists(finalUserPath))
                {
                    Directory.CreateDirectory(finalUserPath);
                    Plugin.Log($"[AudioMaster] Created audio folder: {finalUserPath}", "info");
                }
                foldersToProcess.Add(finalUserPath); // Add the single, definitive user folder.
            }
            catch (Exception ex)
            {
                Plugin.Log($"[AudioMaster] Failed to create or access the final user path '{finalUserPath}'. Error: {ex.Message}", "error");
            }

            // Recursively scan the BepInEx/plugins folder for any subdirectories.
            string pluginsPath = Paths.PluginPath;
            if (Directory.Exists(pluginsPath))
            {
                Plugin.Log($"[AudioMaster] Scanning for mixtape mods in: {pluginsPath}", "info");
                // Searches every nesting level under the plugins path. The Contains check skips a
                // folder already in the list, matched by exact string.
                string[] subDirectories = Directory.GetDirectories(pluginsPath, "*", SearchOption.AllDirectories);
                foreach (string subDir in subDirectories)
                {
                    // We only care about folders that have the trigger file.
                    if (File.Exists(Path.Combine(subDir, "sPEAKer.json")) && !foldersToProcess.Contains(subDir))
                    {
                        foldersToProcess.Add(subDir);
                        Plugin.Log($"[AudioMaster] Found mixtape mod folder: {subDir}", "info");
                    }
                }
            }

            Plugin.Log($"[AudioMaster] Total unique folders to process: {foldersToProcess.Count}", "info");

            // Process every collected folder.
            foreach (string folderPath in foldersToProcess)
            {
                // Awaited one at a time, so each folder's clips occupy a contiguous run of
                // indices.
                await ProcessFolderForAudio(folderPath);
            }
        }

        /// <summary>
        /// Loads each top-level audio file in the folder as a standalone song, outside any mixtape.
        /// GetMixtapeForSongIndex then returns a placeholder for these songs, and PlaySongAtIndex
        /// shows only the clip name.
        /// </summary>
        private async Task LoadLooseFilesAsSongs(string folderPath)
        {
            Plugin.Log($"[AudioMaster] Processing loose audio files in: {folderPath}", "info");

            // Create a list of search patterns based on the Extended Audio setting.
            List<string> searchPatterns = new List<string> { "*.ogg" };

            // If extended support is ON, add the other formats to our search list.
            if (Plugin.ExtendedFormatSupport)
            {
                Plugin.Log("[AudioMaster] Extended format support is ON. Searching for .mp3 and .wav files.", "info");
                searchPatterns.Add("*.mp3");
                searchPatterns.Add("*.wav");
            }

            // Only .ogg is searched unless extended support is on. Subfolders are not searched
            // here.
            List<string> audioFiles = searchPatterns.SelectMany(pattern =>
                Directory.GetFiles(folderPath, pattern, SearchOption.TopDirectoryOnly)
            ).ToList();

            Plugin.Log($"[AudioMaster] Found {audioFiles.Count} loose audio files in {folderPath}", "info");

            if (audioFiles.Count == 0)
            {
                Plugin.Log($"[AudioMaster] No loose audio files found, skipping: {folderPath}", "info");
                return;
            }

            // Recorded before loading, so a file that fails to load still keeps its cache entry.
            _processedFilePaths.AddRange(audioFiles.Select(NormalizePath));
            int successCount = 0;
            int failedCount = 0;

            foreach (string filePath in audioFiles)
            {
                string fileName = Path.GetFileName(filePath);
                Plugin.Log($"[AudioMaster] Loading file: {fileName}", "info");
                // Builds a file URL for UnityWebRequest. A raw '#' would start a URI fragment, so
                // '#' and '+' are percent-escaped; no other characters are escaped.
                string fileUrl = "file://" + filePath.Replace('\\', '/').Replace("+", "%2B").Replace("#", "%23");
                // Get the appropriate audio type for the file's extension.
                AudioType audioType = GetAudioTypeFromExtension(filePath);
                // UNKNOWN comes only from an extension other than .mp3, .wav or .ogg; such files
                // are skipped without being counted.
                if (audioType == AudioType.UNKNOWN)
                { // Check if the type is supported
                    Plugin.Log($"[AudioMaster] Skipping unsupported file type: {fileName}", "warning");
                    continue; // Move to the next file
                }
                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(fileUrl, audioType))
                {
                    ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = Plugin.FastLoad;
                    // With streamAudio on (FastLoad), Unity streams the clip instead of decoding
                    // it fully at load time.
                    await www.SendWebRequest();
                    if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
                    {
                        Plugin.Log($"[AudioMaster] Failed to load audio: {fileName} - Error: {www.error}", "error");
                        // failedCount counts only request errors. Preload failures and null hashes
                        // are logged or skipped without incrementing it.
                        failedCount++;
                        continue;
                    }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    if (clip != null)
                    {
                        clip.name = Path.GetFileNameWithoutExtension(filePath);
                        // A null hash means the file could not be read. The clip is then dropped,
                        // because a song without a hash cannot be addressed over the network.
                        string fileHash = await GenerateFileHashAsync(filePath);

                        if (fileHash != null)
                        {
                            // Forces the audio data to load and waits for it frame by frame. Only
                            // a clip in the Loaded state is registered.
                            clip.LoadAudioData();

                            while (clip.loadState == AudioDataLoadState.Loading)
                            {
                                await Task.Yield();
                            }

                            if (clip.loadState == AudioDataLoadState.Loaded)
                            {
                                // The index is taken right after Add, so the two maps and the list
                                // stay aligned. For example, with 4 clips loaded this one becomes
                                // index 4.
                                LoadedAudioClips.Add(clip);
                                int index = LoadedAudioClips.Count - 1;
                                SongHashToIndex[fileHash] = index;
                                IndexToSongHash[index] = fileHash;
                                successCount++;
                            }
                            else
                            {
                                Plugin.Log($"[AudioMaster] Failed to preload audio data for: {filePath}", "error");
                            }
                        }
                    }
                    // Yields once per file so a long folder scan does not stall rendering.
                    await Task.Yield();
                }
            }
            Plugin.Log($"[AudioMaster] Loose file processing complete for {folderPath}. Success: {successCount}, Failed: {failedCount}", "info");
        }

        /// <summary>
        /// Decides how a folder's contents become songs. Loose files form one mixtape if the folder
        /// has sPEAKer.json, or become standalone songs otherwise. Each direct subfolder becomes a
        /// mixtape regardless.
        /// </summary>
        private async Task ProcessFolderForAudio(string folderPath)
        {
            List<string> searchPatterns = new List<string> { "*.ogg" };
            if (Plugin.ExtendedFormatSupport)
            {
                searchPatterns.Add("*.mp3");
                searchPatterns.Add("*.wav");
            }
            List<string> looseAudioFiles = searchPatterns.SelectMany(pattern =>
                Directory.GetFiles(folderPath, pattern, SearchOption.TopDirectoryOnly)
            ).ToList();
            // Only direct subfolders are listed. LoadMixtapeAsync reads only the top level of
            // each, so deeper audio is not reached from here.
            string[] subDirectories = Directory.GetDirectories(folderPath);

            // A folder carrying the trigger file plays its loose files as one mixtape.
            bool hasSpeakerJson = File.Exists(Path.Combine(folderPath, "sPEAKer.json"));
            bool hasLooseAudio = looseAudioFiles.Count > 0;
            if (hasSpeakerJson && hasLooseAudio)
            {
                await LoadLooseFilesAsMixtape(folderPath, looseAudioFiles);
            }
            else if (hasLooseAudio)
            {
                await LoadLooseFilesAsSongs(folderPath);
            }

            // Every subfolder is treated as its own mixtape.
            foreach (string mixtapeDir in subDirectories)
            {
                await LoadMixtapeAsync(mixtapeDir);
            }
        }

        /// <summary>
        /// Builds one mixtape from a subfolder: it reads the optional name and author, loads the
        /// optional icon, then loads the folder's audio files as consecutive clips. The mixtape is
        /// registered only if at least one song loaded. The result reports whether it was added.
        /// </summary>
        private async Task<bool> LoadMixtapeAsync(string mixtapePath)
        {
            string mixtapeName = new DirectoryInfo(mixtapePath).Name;

            Plugin.Log($"[AudioMaster] Loading mixtape: {mixtapeName}", "info");
            Plugin.Log($"[AudioMaster] From path: {mixtapePath}", "info");

            // FirstSongIndex is taken before any clip of this mixtape is added, so it is the index
            // its first song will get.
            MixtapeInfo mixtape = new MixtapeInfo
            {
                Name = mixtapeName,
                Author = "Unknown",
                FirstSongIndex = LoadedAudioClips.Count,
                Path = mixtapePath,
            };

            string metadataPath = Path.Combine(mixtapePath, "mixtape.json");
            // The loading UI phase is updated only when mixtape.json exists. If FromJson yields
            // null, reading metadata.name throws, the catch logs a warning, and the folder name
            // and "Unknown" stay in place.
            if (File.Exists(metadataPath))
            {
                try
                {
                    string jsonContent = File.ReadAllText(metadataPath);
                    MixtapeMetadata metadata = JsonUtility.FromJson<MixtapeMetadata>(jsonContent);

                    if (!string.IsNullOrEmpty(metadata.name))
                    {
                        mixtape.Name = metadata.name;
                        sPEAKerUI.Instance.UpdateLoadingPhase($"Loading {mixtape.Name}...");
                    }
                    else
                    {
                        sPEAKerUI.Instance.UpdateLoadingPhase($"Loading {mixtapeName}...");
                    }

                    if (!string.IsNullOrEmpty(metadata.author)) mixtape.Author = metadata.author;

                    Plugin.Log($"[AudioMaster] Loaded mixtape metadata - Name: {mixtape.Name}, Author: {mixtape.Author}", "info");
                }
                catch (Exception ex)
                {
                    Plugin.Log($"[AudioMaster] Failed to parse mixtape metadata for {mixtapeName}: {ex.Message}", "warning");
                }
            }

            // --- ICON LOADING FOR LOCAL FILES ---
            string iconPath = Path.Combine(mixtapePath, "icon.png");
            Plugin.Log($"[AudioMaster] Checking for icon at path: {iconPath}", "info");

            // Normalize the path to handle any path issues
            string normalizedIconPath = Path.GetFullPath(iconPath);
            Plugin.Log($"[AudioMaster] Normalized icon path: {normalizedIconPath}", "info");
            Plugin.Log($"[AudioMaster] Icon file exists: {File.Exists(normalizedIconPath)}", "info");

            // If the icon is missing or fails to load, IconTexture is left unset and the mixtape
            // still loads.
            if (File.Exists(normalizedIconPath))
            {
                try
                {
                    // Log file info for debugging
                    FileInfo iconFileInfo = new FileInfo(normalizedIconPath);
                    Plugin.Log($"[AudioMaster] Icon file size: {iconFileInfo.Length} bytes", "info");

                    // Escaped the same way as the audio URLs, so '#' and '+' in the path do not
                    // break the request.
                    string iconURI = "file://" + normalizedIconPath
                        .Replace('\\', '/')
                        .Replace("+", "%2B")
                        .Replace("#", "%23");

                    Plugin.Log($"[AudioMaster] Converted icon URL: {iconURI}", "info");

                    using (UnityWebRequest www = UnityWebRequest.Get(iconURI))
                    {
                        Plugin.Log($"[AudioMaster] Starting web request for icon: {mixtapeName}", "info");
                        await www.SendWebRequest();

                        Plugin.Log($"[AudioMaster] Web request result: {www.result}", "info");
                        Plugin.Log($"[AudioMaster] Response code: {www.responseCode}", "info");

                        if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
                        {
                            Plugin.Log($"[AudioMaster] Failed to load icon for mixtape {mixtapeName}: {www.error}", "error");
                        }
                        else
                        {
                            byte[] iconBytes = www.downloadHandler.data;
                            // The 2×2 size is only a starting size. LoadImage resizes the texture
                            // to the decoded image and returns false for bytes it cannot decode.
                            Texture2D iconTexture = new Texture2D(2, 2);
                            if (iconTexture.LoadImage(iconBytes))
                            {
                                // Log texture info
                                Plugin.Log($"[AudioMaster] Icon texture dimensions: {iconTexture.width}x{iconTexture.height}", "info");
                                Plugin.Log($"[AudioMaster] Icon texture is readable: {iconTexture.isReadable}", "info");

                                mixtape.IconTexture = iconTexture;
                                Plugin.Log($"[AudioMaster] Successfully loaded and assigned icon for mixtape: {mixtapeName}", "info");
                            }
                            else
                            {
                                Plugin.Log($"[AudioMaster] Failed to load image data from bytes for: {mixtapeName}", "error");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log($"[AudioMaster] Exception loading icon for mixtape {mixtapeName}: {ex.Message}", "error");
                }
            }
            // --- END ICON LOADING ---

            List<string> searchPatterns = new List<string> { "*.ogg" };
            if (Plugin.ExtendedFormatSupport)
            {
                searchPatterns.Add("*.mp3");
                searchPatterns.Add("*.wav");
            }
            // Same format rules as for loose files: .ogg only unless extended support is on, top
            // level only.
            List<string> audioFiles = searchPatterns.SelectMany(pattern =>
                Directory.GetFiles(mixtapePath, pattern, SearchOption.TopDirectoryOnly)
            ).ToList();
            // Recorded before loading, as in LoadLooseFilesAsSongs, so cache entries for these
            // paths survive the stale-entry cleanup.
            _processedFilePaths.AddRange(audioFiles.Select(NormalizePath));

            Plugin.Log($"[AudioMaster] Found {audioFiles.Count} audio files in mixtape.", "info");
            int loadedSongCount = 0;
            float totalMixtapeDuration = 0f;

            foreach (string filePath in audioFiles)
            {
                string fileName = Path.GetFileName(filePath);
                Plugin.Log($"[AudioMaster] Loading mixtape song: {fileName}", "info");

                string fileUrl = "file://" + filePath.Replace('\\', '/')
                    .Replace("+", "%2B")
                    .Replace("#", "%23");

                AudioType audioType = GetAudioTypeFromExtension(filePath);
                if (audioType == AudioType.UNKNOWN)
                {
                    Plugin.Log($"[AudioMaster] Skipping unsupported file type in mixtape: {fileName}", "warning");
                    continue;
                }

                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(fileUrl, audioType))
                {
                    // Respect the FastLoad config.
                    ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = Plugin.FastLoad;

                    await www.SendWebRequest();

                    if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
                    {
                        Plugin.Log($"[AudioMaster] Failed to load mixtape audio: {fileName} - Error: {www.error}", "error");
                        continue;
                    }

                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    if (clip != null)
                    {
                        clip.name = Path.GetFileNameWithoutExtension(filePath);
                        string fileHash = await GenerateFileHashAsync(filePath);

                        if (fileHash != null)
                        {
                            // With streamAudio=false, LoadAudioData triggers the full load, which is what we want if FastLoad is off.
                            clip.LoadAudioData();

                            while (clip.loadState == AudioDataLoadState.Loading)
                            {
                                await Task.Yield();
                            }

                            if (clip.loadState == AudioDataLoadState.Loaded)
                            {
                                LoadedAudioClips.Add(clip);
                                int index = LoadedAudioClips.Count - 1;
                                SongHashToIndex[fileHash] = index;
                                IndexToSongHash[index] = fileHash;
                                // Sums the lengths of only the songs that actually loaded; skipped
                                // or failed files add nothing.
                                totalMixtapeDuration += clip.length;
                                loadedSongCount++;
                            }
                            else
                            {
                                Plugin.Log($"[AudioMaster] Failed to preload audio data for mixtape song: {filePath}", "error");
                            }
                        }
                    }
                    await Task.Yield();
                }
            }

            mixtape.SongCount = loadedSongCount;
            // Indices are contiguous because loading is sequential. For example, FirstSongIndex 5
            // with 3 loaded songs gives LastSongIndex 7. With none loaded, the value would be 4,
            // but the mixtape is then not registered.
            mixtape.LastSongIndex = mixtape.FirstSongIndex + loadedSongCount - 1;
            // For example, a total of 1865.4 seconds becomes "31:05".
            mixtape.TotalLength = FormatDuration(totalMixtapeDuration);

            if (loadedSongCount > 0)
            {
                AvailableMixtapes.Add(mixtape);
                Plugin.Log($"[AudioMaster] Successfully loaded mixtape '{mixtape.Name}' by {mixtape.Author} - {loadedSongCount} songs, {mixtape.TotalLength} total", "info");
                return true;
            }
            else
            {
                Plugin.Log($"[AudioMaster] Mixtape folder '{mixtape.Name}' contains no valid audio files.", "warning");
                return false;
            }
        }

        /// <summary>
        /// Loads a folder's own top-level files as one mixtape, used when the folder carries
        /// sPEAKer.json. It uses the file list passed in instead of rescanning. Name and author
        /// come from mixtape.json, else from a "Author - Name" folder name, else from the folder
        /// name and "Unknown".
        /// </summary>
        private async Task LoadLooseFilesAsMixtape(string folderPath, List<string> audioFiles)
        {
            string folderName = new DirectoryInfo(folderPath).Name;
            Plugin.Log($"[AudioMaster] Loading loose files as mixtape: {folderName}", "info");

            MixtapeInfo mixtape = new MixtapeInfo
            {
                Name = folderName,
                Author = "Unknown",
                FirstSongIndex = LoadedAudioClips.Count,
                Path = folderPath,
            };

            string metadataPath = Path.Combine(folderPath, "mixtape.json");
            if (File.Exists(metadataPath))
            {
                try
                {
                    string jsonContent = File.ReadAllText(metadataPath);
                    Plugin.Log($"[AudioMaster] Raw JSON content: {jsonContent}", "info");

                    MixtapeMetadata metadata = JsonUtility.FromJson<MixtapeMetadata>(jsonContent);

                    // Ensure we have valid data before assigning
                    Plugin.Log($"[AudioMaster] Parsed metadata - name: '{metadata?.name}', author: '{metadata?.author}'", "info");

                    // Unlike LoadMixtapeAsync, a null parse result is handled here without an
                    // exception, and the folder-name fallback is not applied in that case.
                    if (metadata != null)
                    {
                        if (!string.IsNullOrEmpty(metadata.name))
                        {
                            mixtape.Name = metadata.name;
                            sPEAKerUI.Instance.UpdateLoadingPhase($"Loading {mixtape.Name}...");
                        }
                        else
                        {
                            sPEAKerUI.Instance.UpdateLoadingPhase($"Loading {folderName}...");
                        }

                        if (!string.IsNullOrEmpty(metadata.author)) mixtape.Author = metadata.author;
                    }
                    else
                    {
                        Plugin.Log($"[AudioMaster] JsonUtility.FromJson returned null for mixtape metadata", "warning");
                    }

                    Plugin.Log($"[AudioMaster] Final mixtape info - Name: {mixtape.Name}, Author: {mixtape.Author}", "info");
                }
                catch (Exception ex)
                {
                    Plugin.Log($"[AudioMaster] Failed to parse mixtape metadata for {folderName}: {ex.Message}", "warning");
                    // Fall back to parsing the folder name
                    string[] parts = folderName.Split(new[] { '-' }, 2);
                    // Splits at the first hyphen only. "DJ Foo - Night Drive" gives Author "DJ
                    // Foo" and Name "Night Drive", and "A-B-C" gives Author "A" and Name "B-C". A
                    // name without a hyphen keeps the defaults.
                    if (parts.Length == 2)
                    {
                        mixtape.Author = parts[0].Trim();
                        mixtape.Name = parts[1].Trim();
                        Plugin.Log($"[AudioMaster] Used fallback parsing - Author: {mixtape.Author}, Name: {mixtape.Name}", "info");
                    }
                }
            }
            else
            {
                // Parse folder name for author/name if no metadata file
                string[] parts = folderName.Split(new[] { '-' }, 2);
                if (parts.Length == 2)
                {
                    mixtape.Author = parts[0].Trim();
                    mixtape.Name = parts[1].Trim();
                    Plugin.Log($"[AudioMaster] Parsed folder name - Author: {mixtape.Author}, Name: {mixtape.Name}", "info");
                }
                // Shown even when no hyphen was found, in which case it names the folder.
                sPEAKerUI.Instance.UpdateLoadingPhase($"Loading {mixtape.Name}...");
            }

            // --- ICON LOADING FOR LOOSE FILES ---
            string iconPath = Path.Combine(folderPath, "icon.png");
            // Same icon request as in LoadMixtapeAsync. A texture that fails to decode is dropped
            // here without a log entry.
            if (File.Exists(iconPath))
            {
                try
                {
                    string iconURI = "file://" + iconPath
                        .Replace('\\', '/')
                        .Replace("+", "%2B")
                        .Replace("#", "%23");

                    using (UnityWebRequest www = UnityWebRequest.Get(iconURI))
                    {
                        await www.SendWebRequest();

                        if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
                        {
                            Plugin.Log($"[AudioMaster] Failed to load icon for mixtape {folderName}: {www.error}", "error");
                        }
                        else
                        {
                            byte[] iconBytes = www.downloadHandler.data;
                            Texture2D iconTexture = new Texture2D(2, 2);
                            if (iconTexture.LoadImage(iconBytes))
                            {
                                mixtape.IconTexture = iconTexture;
                                Plugin.Log($"[AudioMaster] Successfully loaded icon for loose files mixtape: {folderName}", "info");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log($"[AudioMaster] Exception loading icon for loose files mixtape {folderName}: {ex.Message}", "error");
                }
            }
            // --- END ICON LOADING ---

            // Add processed files to prevent duplicate loading
            _processedFilePaths.AddRange(audioFiles.Select(NormalizePath));

            // The loop below matches LoadMixtapeAsync. Only loaded clips count toward SongCount
            // and the total duration.
            int loadedSongCount = 0;
            float totalMixtapeDuration = 0f;

            foreach (string filePath in audioFiles)
            {
                string fileName = Path.GetFileName(filePath);
                Plugin.Log($"[AudioMaster] Loading loose file as mixtape song: {fileName}", "info");

                string fileUrl = "file://" + filePath.Replace('\\', '/')
                    .Replace("+", "%2B")
                    .Replace("#", "%23");

                AudioType audioType = GetAudioTypeFromExtension(filePath);
                if (audioType == AudioType.UNKNOWN)
                {
                    Plugin.Log($"[AudioMaster] Skipping unsupported file type: {fileName}", "warning");
                    continue;
                }

                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(fileUrl, audioType))
                {
                    // Respect the FastLoad config for this request
                    ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = Plugin.FastLoad;

                    await www.SendWebRequest();

                    if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
                    {
                        Plugin.Log($"[AudioMaster] Failed to load loose audio: {fileName} - Error: {www.error}", "error");
                        continue;
                    }

                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    if (clip != null)
                    {
                        clip.name = Path.GetFileNameWithoutExtension(filePath);
                        string fileHash = await GenerateFileHashAsync(filePath);

                        if (fileHash != null)
                        {
                            clip.LoadAudioData();

                            while (clip.loadState == AudioDataLoadState.Loading)
                            {
                                await Task.Yield();
                            }

                            if (clip.loadState == AudioDataLoadState.Loaded)
                            {
                                LoadedAudioClips.Add(clip);
                                int index = LoadedAudioClips.Count - 1;
                                SongHashToIndex[fileHash] = index;
                                IndexToSongHash[index] = fileHash;
                                totalMixtapeDuration += clip.length;
                                loadedSongCount++;
                            }
                            else
                            {
                                Plugin.Log($"[AudioMaster] Failed to preload audio data for loose file: {filePath}", "error");
                            }
                        }
                    }
                    await Task.Yield(); // Small yield to prevent frame drops
                }
            }

            mixtape.SongCount = loadedSongCount;
            mixtape.LastSongIndex = mixtape.FirstSongIndex + loadedSongCount - 1;
            mixtape.TotalLength = FormatDuration(totalMixtapeDuration);

            if (loadedSongCount > 0)
            {
                AvailableMixtapes.Add(mixtape);
                Plugin.Log($"[AudioMaster] Successfully loaded loose files as mixtape '{mixtape.Name}' by {mixtape.Author} - {loadedSongCount} songs, {mixtape.TotalLength} total", "info");
            }
            else
            {
                Plugin.Log($"[AudioMaster] Loose files in '{folderName}' could not be loaded as mixtape.", "warning");
            }
        }

        /// <summary>
        /// Returns a 12-character key for a song, reusing the cached value when the file's size and
        /// UTC write time are unchanged. The key is derived from the file name and size only, not
        /// the contents, so identical names and sizes in different folders give the same key. Any
        /// exception is logged and yields null, which the load methods treat as "skip this clip".
        /// </summary>
        private async Task<string> GenerateFileHashAsync(string filePath)
        {
            string normalizedPath = NormalizePath(filePath);

            try
            {
                var fileInfo = new FileInfo(filePath);
                long size = fileInfo.Length;
                DateTime lastModified = fileInfo.LastWriteTimeUtc;

                // Cache lookups use the normalized path, so the same file reached with either
                // slash style hits the same entry.
                if (_fileHashCache.Hashes.TryGetValue(normalizedPath, out var cachedEntry))
                {
                    if (cachedEntry.Size == size && cachedEntry.LastModified == lastModified)
                    {
                        _cacheHits++;
                        return cachedEntry.Hash;
                    }
                }

                _cacheMisses++;
                string fileName = Path.GetFileName(filePath);
                // For example, "song.ogg" of 4096 bytes hashes the text "song.ogg|4096". Renaming
                // the file or changing its size changes the key, while moving it keeps the key.
                string hashInput = $"{fileName}|{size}";

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(hashInput));
                    // A SHA-256 digest is 32 bytes, which is 44 Base64 characters; only the first
                    // 12 are kept, covering 72 bits of the digest.
                    string newHash = Convert.ToBase64String(hashBytes).Substring(0, 12);
                    // Stores the new hash together with the current size and write time, so the
                    // next session gets a cache hit while both stay the same.
                    _fileHashCache.Hashes[normalizedPath] = new CacheEntry { Hash = newHash, LastModified = lastModified, Size = size };
                    // No asynchronous work happens. Task.FromResult just satisfies the async
                    // signature.
                    return await Task.FromResult(newHash);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log($"[AudioMaster] Failed to generate metadata hash for {filePath}: {ex.Message}", "error");
                return await Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Sets _cachePath to data/file_hashes.json next to the plugin assembly, creating the data
        /// folder if needed. It then adopts the stored cache or starts an empty one stamped with
        /// HASH_ALGORITHM_VERSION. Every failure falls back to an empty cache, so loading never
        /// stops here.
        /// </summary>
        private void LoadOrCreateHashCache()
        {
            try
            {
                string pluginDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string dataDirectory = Path.Combine(pluginDirectory, "data");
                _cachePath = Path.Combine(dataDirectory, "file_hashes.json");

                if (!Directory.Exists(dataDirectory))
                {
                    Directory.CreateDirectory(dataDirectory);
                    Plugin.Log($"[Cache] Created cache data folder at: {dataDirectory}", "info");
                }

                if (File.Exists(_cachePath))
                {
                    string jsonContent = File.ReadAllText(_cachePath);
                    // Deserialized with Newtonsoft.Json. Corrupt content throws and falls to the
                    // catch below, which starts an empty cache.
                    var loadedCache = Newtonsoft.Json.JsonConvert.DeserializeObject<FileHashCache>(jsonContent);
                    // Version must equal FileHashCache.CurrentVersion and AlgorithmVersion
                    // HASH_ALGORITHM_VERSION; a mismatch in either discards every cached hash so
                    // they are all recomputed.
                    if (loadedCache != null && loadedCache.Version == FileHashCache.CurrentVersion && loadedCache.AlgorithmVersion == HASH_ALGORITHM_VERSION)
                    {
                        _fileHashCache = loadedCache;
                        Plugin.Log($"[Cache] Successfully loaded {_fileHashCache.Hashes.Count} hashes from cache (Algo v{HASH_ALGORITHM_VERSION}).", "info");
                    }
                    else
                    {
                        Plugin.Log("[Cache] Cache is from an incompatible algorithm version. Regenerating.", "warning");
                        _fileHashCache = new FileHashCache { AlgorithmVersion = HASH_ALGORITHM_VERSION };
                    }
                }
                else
                {
                    Plugin.Log("[Cache] No cache file found. A new one will be created.", "info");
                    _fileHashCache = new FileHashCache { AlgorithmVersion = HASH_ALGORITHM_VERSION };
                }
            }
            catch (Exception ex)
            {
                Plugin.Log($"[Cache] Error loading hash cache, regenerating. Error: {ex.Message}", "error");
                _fileHashCache = new FileHashCache { AlgorithmVersion = HASH_ALGORITHM_VERSION };
            }
        }

        /// <summary>
        /// Prunes cache entries for paths not seen this session, then writes the cache as indented
        /// JSON. Errors are logged and swallowed, leaving any earlier cache file in place.
        /// </summary>
        private void SaveChangesToCache()
        {
            try
            {
                // Remove entries for files that were not seen this session
                var staleEntries = _fileHashCache.Hashes.Keys.Except(_processedFilePaths).ToList();
                // The keys and _processedFilePaths both pass through NormalizePath, so the set
                // difference compares like with like.
                foreach (var staleEntry in staleEntries)
                {
                    _fileHashCache.Hashes.Remove(staleEntry);
                }
                Plugin.Log($"[Cache] Cleanup removed {staleEntries.Count} stale entries.", "info");
                Plugin.Log($"[Cache] Stats: {_cacheHits} hits, {_cacheMisses} misses.", "info");

                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(_fileHashCache, Newtonsoft.Json.Formatting.Indented);
                // The JSON goes to a temporary file first, so a write that fails midway does not
                // damage the existing cache.
                string tempPath = _cachePath + ".tmp";
                File.WriteAllText(tempPath, jsonString);

                if (File.Exists(_cachePath))
                {
                    // File.Replace swaps the temporary file in with no backup copy. Move is used
                    // on the first save, when no target exists yet.
                    File.Replace(tempPath, _cachePath, null);
                }
                else
                {
                    File.Move(tempPath, _cachePath);
                }
                Plugin.Log($"[Cache] Saved {_fileHashCache.Hashes.Count} hashes to cache at {_cachePath}", "info");
            }
            catch (Exception ex)
            {
                Plugin.Log($"[Cache] Failed to save hash cache: {ex.Message}", "error");
            }
        }

        /// <summary>
        /// A negative songIndex, the default, keeps the current index. pausedTime is always
        /// overwritten and defaults to 0.
        /// </summary>
        public static void UpdatePlaybackState(PlaybackState newState, int songIndex = -1, float pausedTime = 0f)
        {
            CurrentPlaybackState = newState;
            if (songIndex >= 0)
            {
                CurrentSongIndex = songIndex;
            }
            CurrentPausedTime = pausedTime;
            Plugin.Log($"[AudioMaster] Playback state updated - State: {newState}, Song: {CurrentSongIndex}, PausedTime: {pausedTime}", "info");
        }

        private static void ResetPlaybackState()
        {
            CurrentPlaybackState = PlaybackState.Stopped;
            CurrentSongIndex = 0;
            CurrentPausedTime = 0f;
            Plugin.Log("[AudioMaster] Playback state reset to defaults", "info");
        }

        /// <summary>
        /// Plays a clip on the mixtape source and updates the toast, author line and duration
        /// display. Invalid indices and a missing source are logged and ignored.
        /// </summary>
        private void PlaySongAtIndex(int index)
        {
            if (index < 0 || index >= LoadedAudioClips.Count || MixtapeAudioSource == null)
            {
                Plugin.Log($"[AudioMaster] PlaySongAtIndex called with invalid index: {index}. Aborting.", "error");
                return;
            }

            string songHash = IndexToSongHash[index];
            Plugin.Log($"[AudioMaster] PlaySongAtIndex: Playing index {index} with hash '{songHash}'.", "info");

            // Subscribers run before the clip is swapped, so MixtapeAudioSource still holds the
            // previous clip while they execute.
            OnSongChanged?.Invoke(songHash);
            Plugin.Log($"[AudioMaster] OnSongChanged event has been invoked for hash '{songHash}'.", "info");

            AudioClip clip = LoadedAudioClips[index];
            MixtapeAudioSource.clip = clip;
            MixtapeAudioSource.Play();
            CurrentMixtape = GetMixtapeForSongIndex(index);
            // Loose songs get the placeholder mixtape, whose Name is not set, so only the clip
            // name is shown and the author line is hidden.
            if (!string.IsNullOrEmpty(CurrentMixtape.Name))
            {
                sPEAKerUI.Instance.ShowToast(CurrentMixtape.Name + " - " + clip.name);
                sPEAKerUI.Instance.ShowAuthorInfo(CurrentMixtape.Author, IsYouTubeMode);
            }
            else
            {
                sPEAKerUI.Instance.HideAuthorInfo();
                sPEAKerUI.Instance.ShowToast(clip.name);
            }
            sPEAKerUI.Instance.ShowDuration(clip.length);
        }

        /// <summary>
        /// Holds the single running auto-skip coroutine, so starting a new monitor can stop the old
        /// one.
        /// </summary>
        private Coroutine _autoSkipCoroutine;

        /// <summary>
        /// Waits for the mixtape source to start playing, then polls every 0.5 s. The loop ends as
        /// soon as the source stops playing for any reason. Whether that counts as a finished song
        /// depends only on the state, YouTube mode and master checks after the loop.
        /// </summary>
        private System.Collections.IEnumerator MonitorForAutoSkip()
        {
            Plugin.Log("[AudioMaster] Auto-skip monitor started.", "info");
            yield return new WaitUntil(() => MixtapeAudioSource != null && MixtapeAudioSource.isPlaying);
            while (CurrentPlaybackState == PlaybackState.Playing && MixtapeAudioSource.isPlaying)
            {
                if (IsYouTubeMode)
                {
                    Plugin.Log("[AudioMaster] Auto-skip monitor ended - YouTube mode active.", "info");
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            // Only the master advances the track. Other clients just let their monitor end.
            if (CurrentPlaybackState == PlaybackState.Playing && !IsYouTubeMode && PhotonNetwork.IsMasterClient)
            {
                Plugin.Log("[AudioMaster] Song finished. Automatically playing next track.", "info");
                AutoSkipToNext();
            }
            Plugin.Log("[AudioMaster] Auto-skip monitor ended.", "info");
        }

        /// <summary>
        /// Chooses the next track for the master and announces it through Netcode instead of
        /// playing it directly. LoopState.One repeats the current index, All wraps through the
        /// queue, and None stops at the last queue entry.
        /// </summary>
        private void AutoSkipToNext()
        {
            int nextIndexToSend;
            // Returns when no clips are loaded.
            if (LoadedAudioClips?.Count <= 0)
            {
                Plugin.Log("[AudioMaster] Not enough songs to auto-skip", "info");
                return;
            }
            switch (CurrentLoopState)
            {
                // Resends the same hash, so every client restarts the current song.
                case LoopState.One:
                    nextIndexToSend = CurrentSongIndex;
                    break;
                case LoopState.All:
                    nextIndexToSend = GetNextSongIndex(CurrentSongIndex);
                    break;
                case LoopState.None:
                default:
                    string currentHash = IndexToSongHash[CurrentSongIndex];
                    int queueIndex = SongQueue.IndexOf(currentHash);
                    // For example, in a queue [A, B, C] with C playing, IndexOf gives 2, which
                    // equals Count − 1, so playback stops for everyone. An empty queue with an
                    // unqueued song gives -1 == -1 and also stops.
                    if (queueIndex == SongQueue.Count - 1)
                    {
                        Plugin.Log("[AudioMaster] Reached end of queue. Stopping.", "info");
                        sPEAKer.Scripts.Netcode.Instance.SendStopPlayback();
                        return;
                    }
                    nextIndexToSend = GetNextSongIndex(CurrentSongIndex);
                    break;
            }
            string nextHash = IndexToSongHash[nextIndexToSend];
            string nextName = LoadedAudioClips[nextIndexToSend].name;
            // The name travels with the hash so a client lacking the file can still show it.
            sPEAKer.Scripts.Netcode.Instance.SendNextSong(nextHash, nextName);
        }

        /// <summary>
        /// Stops any running monitor first, so at most one monitor watches the source.
        /// </summary>
        public void StartAutoSkipMonitoring()
        {
            if (_autoSkipCoroutine != null)
            {
                StopCoroutine(_autoSkipCoroutine);
            }
            _autoSkipCoroutine = StartCoroutine(MonitorForAutoSkip());
        }

        public void StopAutoSkipMonitoring()
        {
            if (_autoSkipCoroutine != null)
            {
                StopCoroutine(_autoSkipCoroutine);
                _autoSkipCoroutine = null;
            }
        }

        /// <summary>
        /// Resets the state to Stopped with index 0 before stopping both music sources. Effects on
        /// EffectsAudioSource keep playing.
        /// </summary>
        public void StopAllPlayback()
        {
            ResetPlaybackState();
            if (MixtapeAudioSource != null && MixtapeAudioSource.isPlaying)
            {
                MixtapeAudioSource.Stop();
            }
            if (YouTubeAudioSource != null && YouTubeAudioSource.isPlaying)
            {
                YouTubeAudioSource.Stop();
            }
        }

        private System.Collections.IEnumerator FadeOut(float playDuration, float fadeDuration)
        {
            yield return new WaitForSeconds(playDuration);
            float startVolume = MixtapeAudioSource.volume;
            float elapsed = 0f;
            // A fadeDuration of 0 skips the loop, and the volume is simply reset.
            while (elapsed < fadeDuration)
            {
                elapsed += Time.deltaTime;
                // Fades to silence over fadeDuration, then restores the starting volume; by then
                // the white-noise clip has run its whole length.
                MixtapeAudioSource.volume = Mathf.Lerp(startVolume, 0f, elapsed / fadeDuration);
                yield return null;
            }
            MixtapeAudioSource.volume = startVolume;
        }

        /// <summary>
        /// Pauses only the mixtape source and leaves CurrentPlaybackState unchanged.
        /// </summary>
        public static void PauseLocalAudio()
        {
            if (MixtapeAudioSource != null && MixtapeAudioSource.isPlaying)
            {
                MixtapeAudioSource.Pause();
                Plugin.Log("[AudioMaster] Local audio paused for YouTube mode", "info");
            }
        }

        /// <summary>
        /// Needs a clip on the source. UnPause does nothing if the source was not paused.
        /// </summary>
        public static void ResumeLocalAudio()
        {
            if (MixtapeAudioSource != null && MixtapeAudioSource.clip != null)
            {
                MixtapeAudioSource.UnPause();
                // Marks the state Playing and refreshes the controller prompt only if the source
                // is actually playing after UnPause.
                if (MixtapeAudioSource.isPlaying) { CurrentPlaybackState = sPEAKer.Scripts.PlaybackState.Playing; Controller controller = TheObserver.Instance.GetControllerInstance(); if (controller != null) { controller.UpdateMainPrompt(PlaybackState.Playing); } }
                // Runs whenever a clip exists, even if the source did not resume, and passes
                // ActiveSource rather than the mixtape source.
                AirportEditor.PlayAllVisualizers(ActiveSource);
                Plugin.Log("[AudioMaster] Local audio resumed from YouTube mode", "info");
            }
        }

        public static void ToggleLoop()
        {
            // Steps the integer value 0 → 1 → 2 → 0 and casts it back, so the cycle follows
            // LoopState's numeric order.
            CurrentLoopState = (LoopState)(((int)CurrentLoopState + 1) % 3);
            switch (CurrentLoopState)
            {
                case LoopState.None: sPEAKerUI.Instance.ShowToast("Loop is OFF"); break;
                case LoopState.All: sPEAKerUI.Instance.ShowToast("Looping ALL songs"); break;
                case LoopState.One: sPEAKerUI.Instance.ShowToast("Looping CURRENT song"); if (Plugin.MilestonesEnabled) MilestoneTracker.Instance.UnlockOneMoreTime(); break;
            }
            // Clients may toggle locally, but only the master's change is broadcast.
            if (PhotonNetwork.IsMasterClient)
            {
                Netcode.Instance.SendLoopStateChange((int)CurrentLoopState);
            }
            Plugin.Log($"[AudioMaster] Loop state toggled: {CurrentLoopState}", "info");
        }

        /// <summary>
        /// Clamps to 0..1; for example, 1.3 becomes 1. The milestone and max-volume effect fire
        /// only on crossing into 1 or into 0, not when already there.
        /// </summary>
        public void SetVolume(float newVolume)
        {
            float clampedVolume = Mathf.Clamp(newVolume, 0f, 1f);
            if (clampedVolume >= 1f && NetworkVolume < 1f) { PlayFX(SoundEffects.VolMax); if (Plugin.MilestonesEnabled) MilestoneTracker.Instance.UnlockPower(); }
            if (clampedVolume <= 0f && NetworkVolume > 0f) { if (Plugin.MilestonesEnabled) MilestoneTracker.Instance.UnlockHush(); }
            NetworkVolume = clampedVolume;
            ApplyVolumeMultiplier();
            Plugin.Log($"[AudioMaster] Network volume set to {NetworkVolume} with local multiplier {LocalVolumeMultiplier} = final volume {NetworkVolume * LocalVolumeMultiplier}", "info");
        }

        public static void SetLocalVolumeMultiplier(float volume)
        {
            float oldVolume = LocalVolumeMultiplier;
            LocalVolumeMultiplier = Mathf.Clamp01(volume);
            // The milestone needs a change of more than 0.01, so setting the same value again does
            // not trigger it.
            if (Mathf.Abs(oldVolume - LocalVolumeMultiplier) > 0.01f && Plugin.MilestonesEnabled) {MilestoneTracker.Instance.UnlockMyWay();}
            ApplyVolumeMultiplier();
            Plugin.Log($"[AudioMaster] Local volume multiplier set to {LocalVolumeMultiplier}", "info");
        }

        /// <summary>
        /// Mixtape and YouTube sources share one volume. For example, NetworkVolume 0.8 with
        /// multiplier 0.5 gives 0.4 on both.
        /// </summary>
        private static void ApplyVolumeMultiplier()
        {
            if (MixtapeAudioSource != null) MixtapeAudioSource.volume = NetworkVolume * LocalVolumeMultiplier;
            if (YouTubeAudioSource != null) YouTubeAudioSource.volume = NetworkVolume * LocalVolumeMultiplier;
        }

        /// <summary>
        /// Does nothing when effects are disabled, the source is missing, or the clip is null.
        /// Playing a new effect replaces any effect already playing.
        /// </summary>
        public static void PlayFX(AudioClip clip)
        {
            if (!Plugin.SoundEffectsEnabled) return;
            if (EffectsAudioSource == null || clip == null) return;
            // A laser leaves the source at 0.2; every other effect plays at full volume.
            EffectsAudioSource.volume = 1f;
            EffectsAudioSource.clip = clip;
            EffectsAudioSource.Play();
            Plugin.Log("[AudioMaster] Playing sound effect: " + clip.name, "info");
        }

        public static void PlayLaserFX()
        {
            if (!Plugin.SoundEffectsEnabled) return;
            if (EffectsAudioSource == null) return;
            List<AudioClip> lasers = new List<AudioClip>() { SoundEffects.Laser1, SoundEffects.Laser2, SoundEffects.Laser3 };
            // Unity's integer Random.Range excludes the upper bound, so this picks 0, 1 or 2.
            int laserIndex = UnityEngine.Random.Range(0, lasers.Count);
            // Lasers play at 0.2; PlayFX sets the volume back for the other effects.
            EffectsAudioSource.volume = .2f;
            EffectsAudioSource.clip = lasers[laserIndex];
            EffectsAudioSource.Play();
            Plugin.Log("[AudioMaster] Playing laser sound effect: " + EffectsAudioSource.clip.name, "info");
        }

        /// <summary>
        /// Returns the local index of the song after currentIndex in SongQueue, wrapping at the
        /// end. With fewer than two queued songs it returns currentIndex. If the current song has
        /// no hash or is not queued, it falls back to the next index in load order.
        /// </summary>
        public static int GetNextSongIndex(int currentIndex)
        {
            if (SongQueue.Count < 2) return currentIndex;

            string currentHash = IndexToSongHash.GetValueOrDefault(currentIndex, "");
            // For example, with 5 clips and currentIndex 4, this returns 0.
            if (string.IsNullOrEmpty(currentHash)) return (currentIndex + 1) % LoadedAudioClips.Count;

            int queueIndex = SongQueue.IndexOf(currentHash);
            if (queueIndex == -1) // Song not in queue, fallback to default order
            {
                return (currentIndex + 1) % LoadedAudioClips.Count;
            }

            // For example, queue [A, B, C] with C at position 2 gives (2 + 1) % 3 = 0, so A is
            // next.
            int nextQueueIndex = (queueIndex + 1) % SongQueue.Count;
            string nextHash = SongQueue[nextQueueIndex];

            // A queued hash that this client never loaded resolves to index 0.
            return SongHashToIndex.GetValueOrDefault(nextHash, 0);
        }

        /// <summary>
        /// Mirrors GetNextSongIndex in reverse. Adding the count before the modulo keeps the result
        /// non-negative.
        /// </summary>
        public static int GetPreviousSongIndex(int currentIndex)
        {
            if (SongQueue.Count < 2) return currentIndex;

            string currentHash = IndexToSongHash.GetValueOrDefault(currentIndex, "");
            if (string.IsNullOrEmpty(currentHash)) return (currentIndex - 1 + LoadedAudioClips.Count) % LoadedAudioClips.Count;

            int queueIndex = SongQueue.IndexOf(currentHash);
            if (queueIndex == -1) // Song not in queue, fallback to default order
            {
                return (currentIndex - 1 + LoadedAudioClips.Count) % LoadedAudioClips.Count;
            }

            // For example, position 0 in a queue of 3 gives (0 − 1 + 3) % 3 = 2, the last entry.
            int prevQueueIndex = (queueIndex - 1 + SongQueue.Count) % SongQueue.Count;
            string prevHash = SongQueue[prevQueueIndex];

            return SongHashToIndex.GetValueOrDefault(prevHash, 0);
        }

        /// <summary>
        /// Only sets the flag. ActiveSource, the auto-skip monitor and OnGUI read it to choose
        /// their behavior.
        /// </summary>
        public static void SetYouTubeMode(bool enabled)
        {
            IsYouTubeMode = enabled;
            Plugin.Log($"[AudioMaster] YouTube mode set to {enabled}", "info");
        }

        /// <summary>
        /// Applies an incoming song change, but only while playback is not Stopped. A known hash
        /// plays that clip. An unknown hash plays white noise labelled with the sent name, leaving
        /// CurrentSongIndex unchanged.
        /// </summary>
        public void HandleNextSong(string songHash, string songName)
        {
            if (Plugin.MilestonesEnabled) MilestoneTracker.Instance.UnlockThankUNext();
            if (CurrentPlaybackState != PlaybackState.Stopped)
            {
                if (SongHashToIndex.TryGetValue(songHash, out int songIndex))
                {
                    CurrentSongIndex = songIndex;
                    PlaySongAtIndex(songIndex);
                }
                else
                {
                    Plugin.Log("[AudioMaster] Song not available for next song, playing white noise", "warning");
                    MixtapeAudioSource.clip = SoundEffects.WhiteNoise;
                    MixtapeAudioSource.Play();
                    sPEAKerUI.Instance.ShowToast(songName);
                    float whiteNoiseDuration = SoundEffects.WhiteNoise.length;
                    // Plays the first three quarters at full volume and fades over the last
                    // quarter. For example, a 4 s clip plays 3 s, then fades for 1 s.
                    StartCoroutine(FadeOut(whiteNoiseDuration * 3 / 4, whiteNoiseDuration / 4));
                }
                // Runs for both branches, so the state becomes Playing with paused time 0 even
                // when only white noise is playing.
                UpdatePlaybackState(PlaybackState.Playing, CurrentSongIndex, 0f);
                // Only the master watches for the track end, so only the master triggers
                // auto-skip.
                if (PhotonNetwork.IsMasterClient && !IsYouTubeMode)
                {
                    StartAutoSkipMonitoring();
                }
            }
        }

        /// <summary>
        /// Adopts the received state on every client. The master skips the toast because ToggleLoop
        /// already showed it there.
        /// </summary>
        public void HandleNetworkLoopStateChange(int loopState)
        {
            CurrentLoopState = (LoopState)loopState;
            if (!PhotonNetwork.IsMasterClient)
            {
                switch (CurrentLoopState)
                {
                    case LoopState.None: sPEAKerUI.Instance.ShowToast("Loop is OFF"); break;
                    case LoopState.All: sPEAKerUI.Instance.ShowToast("Looping ALL songs"); break;
                    case LoopState.One: sPEAKerUI.Instance.ShowToast("Looping CURRENT song"); break;
                }
            }
            Plugin.Log($"[AudioMaster] Network updated loop state: {CurrentLoopState}", "info");
        }

        /// <summary>
        /// Replaces the local queue wholesale, then notifies OnQueueSynced listeners.
        /// </summary>
        public void HandleNetworkQueueSync(string[] newQueue)
        {
            SongQueue = newQueue.ToList();
            Plugin.Log($"[AudioMaster] Synced queue from network. {SongQueue.Count} tracks.", "info");
            OnQueueSynced?.Invoke();
        }

        /// <summary>
        /// Sends the request through Netcode instead of calling PlaySongAtIndex directly. Unknown
        /// hashes and non-master callers are ignored.
        /// </summary>
        public void Master_PlaySongByHash(string songHash)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            if (SongHashToIndex.TryGetValue(songHash, out int index))
            {
                if (index >= 0 && index < LoadedAudioClips.Count)
                {
                    string songName = LoadedAudioClips[index].name;
                    sPEAKer.Scripts.Netcode.Instance.SendNextSong(songHash, songName);
                }
            }
        }

        public void Master_UpdateQueue(List<string> newQueueOrder, bool broadcast = true)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            // Copies the list, so later changes to the caller's list do not alter the queue.
            SongQueue = new List<string>(newQueueOrder);
            Plugin.Log($"[AudioMaster] Master updated queue. New count: {SongQueue.Count}", "info");
            if (broadcast)
            {
                sPEAKer.Scripts.Netcode.Instance.BroadcastSongQueue(SongQueue.ToArray());
            }
        }

        public void Master_ShuffleQueue(bool broadcast = true)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            System.Random rng = new System.Random();
            // Sorting by a random key per entry gives a random order. Duplicate hashes stay in the
            // queue.
            SongQueue = SongQueue.OrderBy(x => rng.Next()).ToList();
            Plugin.Log("[AudioMaster] Master shuffled the queue.", "info");
            sPEAKerUI.Instance.ShowToast("Queue has been shuffled!");
            if (broadcast)
            {
                sPEAKer.Scripts.Netcode.Instance.BroadcastSongQueue(SongQueue.ToArray());
            }
        }

        /// <summary>
        /// Passing null stops following. Either overload clears the other target, so only one kind
        /// of target is active.
        /// </summary>
        public void SetFollow(Transform target)
        {
            _targetTransform = target;
            _targetCharacter = null; // Can only follow one type at a time
            _isFollowing = target != null;
            if (_isFollowing) Plugin.Log($"[AudioMaster] Set to follow transform: {target.name}", "info");
            else Plugin.Log("[AudioMaster] Stopped following.", "info");
        }

        public void SetFollow(Character target)
        {
            _targetCharacter = target;
            _targetTransform = null; // Can only follow one type at a time
            _isFollowing = target != null;
            if (_isFollowing) Plugin.Log($"[AudioMaster] Set to follow character: {target?.name}", "info");
            else Plugin.Log("[AudioMaster] Stopped following.", "info");
        }

        /// <summary>
        /// Never returns null. A song outside every mixtape gets a fresh placeholder with Author
        /// "unknown" and no Name, and callers use the empty Name to hide the author line.
        /// </summary>
        public static MixtapeInfo GetMixtapeForSongIndex(int songIndex)
        {
            MixtapeInfo mixtape = AvailableMixtapes.FirstOrDefault(m => m.ContainsSongIndex(songIndex));
            if (mixtape == null)
            {
                mixtape = new MixtapeInfo();
                mixtape.Author = "unknown";
            }
            return mixtape;
        }

        /// <summary>
        /// Returns null for an unknown hash or a song outside every mixtape.
        /// </summary>
        public Texture2D GetIconForSongHash(string songHash)
        {
            if (SongHashToIndex.TryGetValue(songHash, out int songIndex))
            {
                MixtapeInfo mixtape = AvailableMixtapes.FirstOrDefault(m => m.ContainsSongIndex(songIndex));
                if (mixtape != null)
                {
                    return mixtape.IconTexture;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when no clips are loaded. For a loose song, the placeholder mixtape has no
        /// icon assigned by this class.
        /// </summary>
        public static Texture2D GetCurrentMixtapeIcon()
        {
            if (LoadedAudioClips.Count == 0) return null;
            MixtapeInfo mixtape = GetMixtapeForSongIndex(CurrentSongIndex);
            return mixtape?.IconTexture;
        }

        /// <summary>
        /// Runs after movement updates, so the sources track the target's final position for the
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_isFollowing) return;

            // If the target was destroyed, neither branch applies and the sources move to the
            // world origin.
            Vector3 targetPos = Vector3.zero;
            if (_targetTransform != null)
            {
                targetPos = _targetTransform.position;
            }
            else if (_targetCharacter != null)
            {
                targetPos = _targetCharacter.Center;
            }

            // Update transform of all audio sources
            if (MixtapeAudioSource != null && MixtapeAudioSource.transform.position != targetPos)
            {
                // When all three sources were created by InitializeAudioSources, they are
                // components of this GameObject and share one transform. This assignment then
                // moves them all, and the later checks find the position already equal.
                MixtapeAudioSource.transform.position = targetPos;
            }
            if (EffectsAudioSource != null && EffectsAudioSource.transform.position != targetPos)
            {
                EffectsAudioSource.transform.position = targetPos;
            }
            if (YouTubeAudioSource != null && YouTubeAudioSource.transform.position != targetPos)
            {
                YouTubeAudioSource.transform.position = targetPos;
            }
        }

        /// <summary>
        /// Runs on every GUI event, so it keeps the duration and author display in line with the
        /// pause menu and the current mode.
        /// </summary>
        private void OnGUI()
        {
            if (GUIManager.instance != null)
            {
                // While the pause menu is open, the overlays are hidden. They return when the menu
                // closes, because the else branch re-shows them.
                if (GUIManager.instance.pauseMenu.activeSelf)
                {
                    if (CurrentPlaybackState != PlaybackState.Stopped)
                    {
                        sPEAKerUI.Instance.HideDuration();
                        sPEAKerUI.Instance.HideAuthorInfo();
                    }
                }
                else
                {
                    // Needs a non-stopped state and a clip on the active source. Otherwise the
                    // display is left as it is.
                    if (CurrentPlaybackState != PlaybackState.Stopped && ActiveSource != null && ActiveSource.clip != null)
                    {
                        sPEAKerUI.Instance.ShowDuration(ActiveSource.clip.length);

                        if (IsYouTubeMode)
                        {
                            ytTrack currentYouTubeTrack = YouTubePlayer.Instance?.currentTrack;
                            if (currentYouTubeTrack != null && !string.IsNullOrEmpty(currentYouTubeTrack.queuedBy))
                            {
                                sPEAKerUI.Instance.ShowAuthorInfo(currentYouTubeTrack.queuedBy, isYouTube: true);
                            }
                            else
                            {
                                sPEAKerUI.Instance.HideAuthorInfo();
                            }
                        }
                        else
                        {
                            // The same Name test as PlaySongAtIndex, so loose songs show no
                            // author.
                            MixtapeInfo currentMixtape = GetMixtapeForSongIndex(CurrentSongIndex);
                            if (!string.IsNullOrEmpty(currentMixtape.Name))
                            {
                                sPEAKerUI.Instance.ShowAuthorInfo(currentMixtape.Author, isYouTube: false);
                            }
                            else
                            {
                                sPEAKerUI.Instance.HideAuthorInfo();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Truncates rather than rounds. For example, 125.7 s gives 2 minutes and 5 seconds, shown
        /// as "2:05".
        /// </summary>
        private string FormatDuration(float totalSeconds)
        {
            int minutes = Mathf.FloorToInt(totalSeconds / 60F);
            int seconds = Mathf.FloorToInt(totalSeconds % 60F);
            return string.Format("{0}:{1:00}", minutes, seconds);
        }

        /// <summary>
        /// For example, "C:\Music\a.ogg" becomes "C:/Music/a.ogg". Cache keys and the
        /// processed-path list both use this form.
        /// </summary>
        private string NormalizePath(string path)
        {
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// The extension check ignores case, so ".OGG" maps to OGGVORBIS. Any other extension
        /// returns UNKNOWN, which the loaders skip.
        /// </summary>
        private AudioType GetAudioTypeFromExtension(string filePath)
        {
            string extension = Path.GetExtension(filePath).ToLowerInvariant();

            switch (extension)
            {
                case ".mp3":
                    return AudioType.MPEG;
                case ".wav":
                    return AudioType.WAV;
                case ".ogg":
                    return AudioType.OGGVORBIS;
                default:
                    return AudioType.UNKNOWN; // Indicates an unsupported or unknown type
            }
        }
    }
}
