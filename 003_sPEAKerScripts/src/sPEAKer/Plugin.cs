/*
 * Boots the mod under BepInEx: it copies config values into static settings, fills in localized
 * strings, applies Harmony patches, starts the audio, network, observer and queue-UI singletons,
 * and requests an asset bundle. When the bundle arrives, its callback switches the speaker
 * prefab's materials to the game's shader, attaches a Controller, registers the content and starts
 * listening for scene loads. Each scene load resets the observer and, if config allows, spawns a
 * speaker at the airport or near the host at the start of a level. Every frame, Update polls
 * keybinds for spawning or recalling, dancing, drone mode, the queue UI and YouTube radio, and
 * acts through the Controller that TheObserver returns. Log writes only when DebugMode is on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using PEAKLib.Core;
using sPEAKer.Scripts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace sPEAKer
{
  /// <summary>
  /// Registered as a BepInEx plugin with a hard dependency on the PEAKLib items library, so it
  /// loads after that library, and a soft dependency that does not block loading when absent.
  /// </summary>
  [BepInPlugin("pritara.sPEAKer", "sPEAKer", "2.1.1")]
  [BepInDependency("com.github.PEAKModding.PEAKLib.Items", BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("pritara.ytModule", BepInDependency.DependencyFlags.SoftDependency)]
  public class Plugin : BaseUnityPlugin
  {
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; Update calls SpawnAtHand through it.
    /// </summary>
    public static Plugin Instance { get; private set; } = null;

    /// <summary>
    /// Log writes through this, so it must be set before the first Log call.
    /// </summary>
    internal static ManualLogSource LogObj { get; private set; } = null;

    /// <summary>
    /// Gates the RightAlt+RightShift drone-behaviour shortcut in Update.
    /// </summary>
    internal bool EasterEggEnabled = true;

    /// <summary>
    /// Null until InitSpeaker loads the prefab; the spawn coroutines and SpawnAtHand read its name.
    /// </summary>
    private static GameObject _prefab = null;

    public static ushort ItemID { get; private set; } = 50592;

    /// <summary>
    /// Assigned only when the bundle callback runs, so it is null during Awake and until the load
    /// completes.
    /// </summary>
    public static PeakBundle Bundle = null!;

    /// <summary>
    /// Filled by SetUserConfigs from the plugin's folder and used as the default for
    /// ExternalAudioFolderPath.
    /// </summary>
    public static string DefaultMusicPath { get; private set; } = "";
    public static bool MilestonesEnabled;
    public static bool ytModuleAvailable = false;

    /// <summary>
    /// Order matters here: Instance and LogObj come first because every later step may log, and
    /// SetUserConfigs runs before the first Log so that DebugMode has been read.
    /// </summary>
    private void Awake()
    {
      Instance = this;

      LogObj = Logger;

      // Before this call DebugMode still holds its default of false, so Log drops everything.
      SetUserConfigs();
      AddLocalizedStrings();
      ApplyPatches();

      Log("[Plugin] Plugin awakening...", "info");

      // Registers this plugin's metadata with PEAKLib so the bundle loaded below can be tied to a
      // mod definition.
      PEAKLib.Core.ModDefinition.GetOrCreate(Info.Metadata);
      AudioMaster.EnsureInitialized();
      Netcode.EnsureInitialized();
      TheObserver.EnsureInitialized();
      // The queue UI lives on its own GameObject marked DontDestroyOnLoad, so it survives every
      // scene change.
      DontDestroyOnLoad(new GameObject("sPEAKerQueueUI").AddComponent<QueueUI>().gameObject);

        // These two lines sit outside any condition, so the warning is logged and milestones are
        // switched off on every start.
        Log("Leveling is not installed, milestone support disabled.", "warning");
        MilestonesEnabled = false;

      if (ytModuleCompatibility.enabled)
      {
        ytModuleCompatibility.EnsureYouTubePlayerInitialized();
      }

      // The try only guards the submission of the load request; InitSpeaker runs later as a
      // callback, so exceptions thrown inside it are not caught here.
      try
      {
        Log("[Plugin] Attempting to load bundle...", "info");
        BundleLoader.LoadBundleWithName(this, "ps.peakbundle", InitSpeaker);
        Log("[Plugin] Bundle load request submitted", "info");
    }
    catch (Exception ex)
      {
        Log($"[Plugin] Failed to load bundle: {ex.Message}", "error");
      }
    }

    /// <summary>
    /// Callback for the bundle load. If the prefab is missing it returns before subscribing to
    /// scene loads and before registering content, so no automatic spawns happen that session.
    /// </summary>
    private void InitSpeaker(PeakBundle bundle)
    {
      Log("[Plugin] Initializing sPEAKer with bundle...", "info");
      Bundle = bundle;

      // The asset path must match the name inside the bundle exactly; a wrong path yields null and
      // takes the early return below.
      GameObject prefab = Bundle.LoadAsset<GameObject>("assets/sPEAKer.prefab");
      if (prefab == null)
      {
        Log("[Plugin] Failed to load sPEAKer prefab!", "error");
        return;
      }

      _prefab = prefab;
      Log("[Plugin] Successfully loaded sPEAKer prefab.");

      // Materials are changed on the prefab itself, before any copy is spawned.
      SetupMaterials(prefab);

      // Subscribed only after the prefab is loaded, so OnSceneLoaded never runs with _prefab
      // unset; OnDestroy removes the handler.
      SceneManager.sceneLoaded += OnSceneLoaded;

      // The Controller is attached before RegisterContent is called.
      prefab.AddComponent<Controller>();
      Bundle.Mod.RegisterContent();

      Log("[Plugin] Plugin sPEAKer is loaded!", "info");
    }

    /// <summary>
    /// Finds the game's character shader, falling back to W/Peak_Standard, then gives it to every
    /// child material that uses URP Lit or Standard and carries the old texture over. Materials
    /// with any other shader are left untouched.
    /// </summary>
    private static void SetupMaterials(GameObject prefab)
    {
      Shader characterShader = Shader.Find("W/Character");
      if (characterShader == null)
      {
        Log("[Plugin] W/Character shader not found, falling back to W/Peak_Standard", "warning");
        characterShader = Shader.Find("W/Peak_Standard");
      }

      // Null here means neither shader exists, so every material keeps its original shader.
      if (characterShader == null)
      {
        Log("[Plugin] Neither W/Character nor W/Peak_Standard shader found!", "error");
        return;
      }

      // Includes renderers on all child objects of the prefab.
      var renderers = prefab.GetComponentsInChildren<Renderer>();
      foreach (var renderer in renderers)
      {
        var materials = renderer.materials;
        foreach (var material in materials)
        {
          if (material.shader.name == "Universal Render Pipeline/Lit" || material.shader.name == "Standard")
          {
            // Takes the base texture from _BaseMap (the URP Lit slot) and otherwise from _MainTex
            // (the Standard slot), reading it before the shader is changed.
            Texture? originalTexture = material.GetTexture("_BaseMap") ?? material.GetTexture("_MainTex");

            material.shader = characterShader;

            // The texture goes into _BaseTexture, the slot this code writes for the new shader;
            // when neither old slot had a texture, the material keeps whatever the new shader
            // gives it.
            if (originalTexture != null)
              material.SetTexture("_BaseTexture", originalTexture);

            Log($"[Plugin] Applied W/Character shader to material: {material.name}");
          }
        }
        // Assigns the edited array back so the renderer keeps the changed materials.
        renderer.materials = materials;
      }
    }

    #region Configs
    /// <summary>
    /// Each static setting below mirrors its ConfigEntry. SetUserConfigs copies each value once at
    /// startup, so later changes to an entry do not reach the static property.
    /// </summary>
    private ConfigEntry<string> externalAudioFolderPathConfig = null!;
    public static string ExternalAudioFolderPath { get; set; } = "";
        public static bool LoadDemoSong { get; set; }
        private ConfigEntry<bool> loadDemoSongConfig = null!;
        public static bool ExtendedFormatSupport { get; set; }
    private ConfigEntry<bool> extendedFormatSupportConfig = null!;
    public static bool StartupLoadingIndicator { get; set; }
    private ConfigEntry<bool> startupLoadingIndicatorConfig = null!;
        public static bool FastLoad { get; set; }
        private ConfigEntry<bool> fastLoadConfig = null!;
        public static bool ShowTrackDuration { get; set; }
        private ConfigEntry<bool> showTrackDurationConfig = null!;
        public static bool DisplayAuthorInfo { get; set; }
        private ConfigEntry<bool> displayAuthorInfoConfig = null!;
        public static bool ShuffleOnStart { get; set; }
    private ConfigEntry<bool> shuffleOnStartConfig = null!;
        public static bool TurnOnAndPlay { get; set; }
    private ConfigEntry<bool> turnOnAndPlayConfig = null!;
        public static bool SoundEffectsEnabled { get; set; }
    private ConfigEntry<bool> soundEffectsEnabledConfig = null!;
        public static bool UseSpatialAudio { get; set; }
    private ConfigEntry<bool> useSpatialAudioConfig = null!;
        public static bool RenderVisualizers { get; set; }
    private ConfigEntry<bool> renderVisualizersConfig = null!;
        private static bool SpawnAtAirport { get; set; }
    private ConfigEntry<bool> spawnAtAirportConfig = null!;
        private static bool SpawnAtGameStart { get; set; }
    private ConfigEntry<bool> spawnAtGameStartConfig = null!;
        private static bool SpawnWithF4 { get; set; }
    private ConfigEntry<bool> spawnWithF4Config = null!;
        private static bool RecallEnabled { get; set; }
    private ConfigEntry<bool> recallEnabledConfig = null!;
        public static KeyCode DroneToggleKey { get; set; }
    private ConfigEntry<KeyCode> droneToggleKeyConfig = null!;
        public static KeyCode RecallCommandKey { get; set; }
    private ConfigEntry<KeyCode> recallCommandKeyConfig = null!;
        public static KeyCode DanceKey { get; set; }
    private ConfigEntry<KeyCode> danceKeyConfig = null!;
        private static KeyCode SpawnKey { get; set; }
    private ConfigEntry<KeyCode> spawnKeyConfig = null!;
        public static KeyCode QueueUIKey { get; set; }
        private ConfigEntry<KeyCode> queueUIKeyConfig = null!;
        private static KeyCode YouTubeKey { get; set; }
        private ConfigEntry<KeyCode> ytKeyConfig = null!;
        public static bool DebugMode { get; set; }
    private ConfigEntry<bool> debugModeConfig = null!;

    /// <summary>
    /// Binds every config entry under its section and key with its default and description, and
    /// copies each value into its static property. An entry missing from the config file is written
    /// with its default.
    /// </summary>
    private void SetUserConfigs()
    {
      // Throws InvalidOperationException if the directory of the running assembly cannot be found,
      // instead of building paths from null.
      string pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new InvalidOperationException();
      // Goes up one level from the plugin's folder to a sibling music folder; the ".." is joined
      // as text, not resolved.
      DefaultMusicPath = Path.Combine(pluginDirectory, "..\\pritara-sPEAKer Music");

      // DefaultMusicPath must be set above because it is this entry's default value.
      externalAudioFolderPathConfig = Config.Bind("Audio Loading", "ExternalAudioFolderPath", DefaultMusicPath, "Folder where the mod will first try to load mixtapes and external audio from.\nIt will default to \"/plugins/pritara-sPEAKer Music\" in case of error.");
      ExternalAudioFolderPath = externalAudioFolderPathConfig.Value;

      loadDemoSongConfig = Config.Bind("Audio Loading", "LoadDemoSong", true, "Include a demo song in your track list.");
      LoadDemoSong = loadDemoSongConfig.Value;

      extendedFormatSupportConfig = Config.Bind("Audio Loading", "ExtendedFormatSupport", true, "Enables loading of .mp3 and .wav files. May impact performance.");
      ExtendedFormatSupport = extendedFormatSupportConfig.Value;

      startupLoadingIndicatorConfig = Config.Bind("Audio Loading", "StartupLoadingIndicator", true, "Shows a loading indicator when audio loading is occuring.");
      StartupLoadingIndicator = startupLoadingIndicatorConfig.Value;

      fastLoadConfig = Config.Bind("Audio Loading", "FastLoad", true, "Makes sPEAKer load songs during gameplay instead of at game start.");
      FastLoad = fastLoadConfig.Value;

      showTrackDurationConfig = Config.Bind("Playback", "ShowTrackDuration", true, "Shows song's length and current time.");
      ShowTrackDuration = showTrackDurationConfig.Value;

      displayAuthorInfoConfig = Config.Bind("Playback", "DisplayAuthorInfo", true, "Displays mixtape author under the stamina bar.");
      DisplayAuthorInfo = displayAuthorInfoConfig.Value;

      shuffleOnStartConfig = Config.Bind("Playback", "ShuffleOnStart", false, "Start with Shuffle enabled by default. Saves you a toggle if you only want shuffled playback.");
      ShuffleOnStart = shuffleOnStartConfig.Value;

      turnOnAndPlayConfig = Config.Bind("Playback", "TurnOnAndPlay", false, "Make sPEAKer start playing immediately after turning it on.");
      TurnOnAndPlay = turnOnAndPlayConfig.Value;

      soundEffectsEnabledConfig = Config.Bind("Playback", "SoundEffectsEnabled", true, "Enables JBL sound effects.");
      SoundEffectsEnabled = soundEffectsEnabledConfig.Value;

      useSpatialAudioConfig = Config.Bind("Playback", "UseSpatialAudio", true, "Enables proximity-based audio. If disabled, playback will sound globally instead of coming from the sPEAKer.");
      UseSpatialAudio = useSpatialAudioConfig.Value;

      renderVisualizersConfig = Config.Bind("Playback", "RenderVisualizers", true, "Enables rendering audio visualizers on airport screens.");
      RenderVisualizers = renderVisualizersConfig.Value;

      spawnAtAirportConfig = Config.Bind("Spawning", "SpawnAtAirport", true, "Automatically spawn sPEAKer at the airport.");
      SpawnAtAirport = spawnAtAirportConfig.Value;

      spawnAtGameStartConfig = Config.Bind("Spawning", "SpawnAtGameStart", true, "Automatically spawn sPEAKer around the crash site when a game starts.");
      SpawnAtGameStart = spawnAtGameStartConfig.Value;

      spawnWithF4Config = Config.Bind("Spawning", "SpawnWithF4", true, "Allows the host to spawn a sPEAKer in their hands by pressing the spawn key (see Keybinds section).\nNotes:\n  - Only one sPEAKer may exist at a time (for now).\n  - Only the host can spawn a sPEAKer (for now).");
      SpawnWithF4 = spawnWithF4Config.Value;

      recallEnabledConfig = Config.Bind("Spawning", "RecallEnabled", true, "Enables recalling existing sPEAKer when pressing F4.\nNotes:\n  - Only works if SpawnWithF4 is enabled.\n  - sPEAKer will only be recalled if it's in the ground and not following any player.");
      RecallEnabled = recallEnabledConfig.Value;

      droneToggleKeyConfig = Config.Bind("Keybinds", "DroneToggle", KeyCode.P, "Drone Mode toggle.");
      DroneToggleKey = droneToggleKeyConfig.Value;

      recallCommandKeyConfig = Config.Bind("Keybinds", "RecallCommand", KeyCode.LeftControl, "Hold this while pressing DroneToggle key to make sPEAKer \"recall\" to you instead of looking for people nearby.");
      RecallCommandKey = recallCommandKeyConfig.Value;

      danceKeyConfig = Config.Bind("Keybinds", "DanceEmote", KeyCode.O, "Makes sPEAKer dance when Drone Mode is active.");
      DanceKey = danceKeyConfig.Value;

      spawnKeyConfig = Config.Bind("Keybinds", "SpawnKey", KeyCode.F4, "Spawn a sPEAKer if the corresponding spawning config is enabled.");
      SpawnKey = spawnKeyConfig.Value;

      queueUIKeyConfig = Config.Bind("Keybinds", "QueueUIKey", KeyCode.U, "Opens Queue UI.");
      QueueUIKey = queueUIKeyConfig.Value;

      ytKeyConfig = Config.Bind("Keybinds", "YouTubeKey", KeyCode.Y, "Enter Youtube Radio mode. Hold Ctrl and this key to exit.");
      YouTubeKey = ytKeyConfig.Value;

      // This entry's default is true, so verbose logging is on unless the user changes it.
      debugModeConfig = Config.Bind("zZzZz", "Debug", true, "Enable debug mode AKA verbose logging.");
      DebugMode = debugModeConfig.Value;
    }
    #endregion

    /// <summary>
    /// Polls each keybind once per frame. Each early return exits Update entirely, so the checks
    /// below it are skipped for that frame.
    /// </summary>
    private void Update()
    {
      // Only the master client acts on the spawn key; other clients ignore it.
      if (Input.GetKeyDown(SpawnKey))
      {
        if (PhotonNetwork.IsMasterClient)
        {
          // Returning here also skips the dance, drone, queue and YouTube checks in this frame.
          if (!SpawnWithF4) return;

          // Allows one speaker at a time: if one exists, it may only be recalled, and nothing new
          // is spawned.
          if (TheObserver.Instance.DoessPEAKerExist())
          {
            // Recall destroys the existing speaker and spawns a fresh one in the local player's
            // hands. It only happens when the config allows it and TheObserver confirms the
            // speaker can be recalled.
            if (RecallEnabled && TheObserver.Instance.CanRecallsPEAKer())
            {
              Controller controller = TheObserver.Instance.GetControllerInstance();
              controller.KillYourself();
              Instance.SpawnAtHand();
            }
          }
          else
          {
            // No speaker exists, so a new one is spawned in the host's hands.
            Instance.SpawnAtHand();
          }
        }
      }

      // Dancing needs a Controller whose item lies on the ground; the request goes out through
      // Netcode and is not played here directly.
      if (Input.GetKeyDown(DanceKey))
      {
        Controller controller = TheObserver.Instance.GetControllerInstance();
        if (controller != null && controller.item.itemState == ItemState.Ground)
        {
          Netcode.Instance.SendRequestDanceEmote();
        }
        else
        {
          Log("[Plugin] Could not find controller to initiate Dance.", "warning");
        }
      }

            // Drone commands need the speaker on the ground. The recall modifier and the
            // right-side modifier keys are read as held keys, while the toggle key counts only on
            // the frame it is pressed.
            if (Input.GetKeyDown(DroneToggleKey))
            {
                Controller controller = TheObserver.Instance.GetControllerInstance();
                if (controller != null && controller.item.itemState == ItemState.Ground)
                {
                    bool recallModifierHeld = Input.GetKey(RecallCommandKey);
                    bool rightAlt = Input.GetKey(KeyCode.RightAlt);
                    bool rightShift = Input.GetKey(KeyCode.RightShift);

                    // EasterEggEnabled is set to true at its declaration. That leaves this
                    // combination reachable, and it is checked before the recall modifier, so it
                    // takes priority.
                    if (EasterEggEnabled && rightAlt && rightShift)
                    {
                        // Easter egg: RightAlt+RightShift+DroneToggle cycles drone behaviour
                        if (controller.droneBehaviour.IsFloating)
                        {
                            controller.CycleDroneBehaviour();
                        }
                        else
                        {
                            // Activate drone in manual mode
                            controller.ToggleFloatMode();
                            // Wait a frame for drone to actually start floating, then set manual
                            StartCoroutine(DelayedManualMode(controller));
                        }
                    }
                    else if (recallModifierHeld)
                    {
                        // With the recall modifier held, the speaker is sent to the local player
                        // and float mode is not toggled.
                        controller.RecallToPlayer(Character.localCharacter);
                    }
                    else
                    {
                        // Normal drone toggle
                        if (controller.droneBehaviour.IsFloating &&
                            controller.droneBehaviour.CurrentBehaviourMode == DroneBehaviourMode.Manual)
                        {
                            // Cancel manual mode: switch back to orbiting and land
                            controller.droneBehaviour.SwitchBehaviour(DroneBehaviourMode.Orbiting, true);
                            // Turning float off follows the switch back to Orbiting, so a later
                            // toggle starts from orbiting rather than manual.
                            controller.ToggleFloatMode();
                            sPEAKerUI.Instance.ShowToast("Drone Mode: OFF");
                        }
                        else
                        {
                            // In any other case, including floating in a non-manual mode, this
                            // just flips float mode.
                            controller.ToggleFloatMode();
                        }
                    }
                }
                else
                {
                    Log("[Plugin] Could not find controller to initiate Drone/Recall mode.", "warning");
                }
            }
      // The queue opens only when the speaker is on and the local player last held it or is the
      // drone's follow target.
      if (Input.GetKeyDown(QueueUIKey))
      {
        // Returning here also skips the YouTube and Space checks for this frame.
        if (AudioMaster.IsYouTubeMode) return; // Disable Queue UI during YouTube Radio mode
        Controller controller = TheObserver.Instance.GetControllerInstance();
        if (controller != null && controller.IsTurnedOn && (controller.item.lastHolderCharacter == Character.localCharacter ||
                                                            (controller.droneBehaviour != null &&
                                                             controller.droneBehaviour.FollowTarget == Character.localCharacter)))
        {
          Log("[Plugin] QueueUI key pressed. Toggling Queue UI.", "info");
          QueueUI.Instance.ToggleQueue();
        }
      }

            // When the YouTube module is not enabled, the key only shows a toast.
            if (Input.GetKeyDown(YouTubeKey))
            {
                if (ytModuleCompatibility.enabled)
                {
                    ytModuleCompatibility.HandleYouTubeKeyPress();
                }
                else
                {
                    sPEAKerUI.Instance.ShowToast("YouTube Radio is not available");
                }
            }
            // Space bar: only if overlay visible and the user pressed space
            var overlay = YouTubeUI.Instance;
            // Space is forwarded only while the YouTube overlay exists and is visible, and only
            // when the module is enabled.
            if (overlay != null && overlay.IsVisible() && Input.GetKeyDown(KeyCode.Space))
            {
                if (ytModuleCompatibility.enabled)
                {
                    ytModuleCompatibility.HandleYouTubeSpaceKey();
                }
            }
        }

    /// <summary>
    /// Used by the easter-egg shortcut after ToggleFloatMode. It waits one frame, then switches to
    /// Manual only if the drone is floating and not already in Manual.
    /// </summary>
    private static IEnumerator DelayedManualMode(Controller controller)
    {
      // Wait a frame for the drone to start floating
      yield return null;
      if (controller.droneBehaviour.IsFloating &&
          controller.droneBehaviour.CurrentBehaviourMode != DroneBehaviourMode.Manual)
      {
        // SwitchBehaviour reports success; the toast appears only when the switch happened.
        if (controller.droneBehaviour.SwitchBehaviour(DroneBehaviourMode.Manual, true))
        {
          sPEAKerUI.Instance.ShowToast("Drone Mode: Manual");
        }
      }
    }

    /// <summary>
    /// Unsubscribes from scene loads and clears Instance, so any later use of Instance finds null.
    /// </summary>
    private void OnDestroy()
    {
      Log("[Plugin] Plugin destroying...", "info");
      SceneManager.sceneLoaded -= OnSceneLoaded;
      Instance = null;
    }

    /// <summary>
    /// Runs on every scene load once InitSpeaker has subscribed it.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
      Log($"[Plugin] Scene loaded: {scene.name}", "info");
      // Observer state is reset on every scene, before any spawn below, so a speaker from the
      // previous scene is not tracked.
      TheObserver.Instance.ResetState();
      // Only the scene named exactly "Airport" reloads fonts, sets up the airport editor and may
      // spawn at the airport.
      if (scene.name == "Airport")
      {
        sPEAKerUI.Instance.AttemptFontReload();
        if (ytModuleCompatibility.enabled)
        {
          ytModuleCompatibility.ReloadYouTubeUIFont();
        }
        // The airport data folder is resolved from the directory of the plugin's assembly:
        // data/airport beside the DLL.
        string dataPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "data");
        string airportPath = Path.Combine(dataPath, "airport");

        AirportEditor.Initialize(airportPath);

        if (SpawnAtAirport)
        {
          Log("[Plugin] Spawning at airport.", "info");
          StartCoroutine(LobbySpawn());
        }
      }
      // Any scene whose name starts with "Level_" counts as a level; only a connected master
      // client spawns there, so each room gets one spawn.
      if (scene.name.StartsWith("Level_"))
      {
        if (SpawnAtGameStart)
        {
          if (PhotonNetwork.IsConnected && PhotonNetwork.IsMasterClient)
          {
            StartCoroutine(DelayedSpawn());
          }
        }
      }
    }

    /// <summary>
    /// Writes entries into the game's shared localization table. The indexer replaces any existing
    /// entry with the same key. Lists with thirteen strings hold one string per language slot; the
    /// two single-string entries hold one value.
    /// </summary>
    private void AddLocalizedStrings()
    {
      LocalizedText.mainTable["NAME_SPEAKER"] = new List<string>()
      {
        "sPEAKer"
      };

      LocalizedText.mainTable["..."] = new List<string>()
      {
        "..."
      };

      LocalizedText.mainTable["VOLUME"] = new List<string>()
      {
        "Volume", "Volume", "Volume", "Lautstärke", "Volumen", "Volumen", "Volume", "Громкость", "Гучність", "音量", "音量", "音量", "볼륨"
      };

      LocalizedText.mainTable["TURN ON"] = new List<string>()
      {
        "Turn On", "Allumer", "Accendere", "Einschalten", "Encender", "Encender", "Ligar", "Включить", "Увімкнути", "打开", "打開", "オンにする", "켜기"
      };

      LocalizedText.mainTable["PAUSE"] = new List<string>()
      {
        "Pause", "Pause", "Pausa", "Pause", "Pausa", "Pausa", "Pausar", "Пауза", "Пауза", "暂停", "暫停", "一時停止", "일시정지"
      };

      LocalizedText.mainTable["SHUFFLE"] = new List<string>()
      {
        "Shuffle", "Aléatoire", "Casuale", "Zufallswiedergabe", "Aleatorio", "Aleatorio", "Aleatório", "Перемешать", "Перемішати", "随机播放", "隨機播放", "シャッフル", "셔플"
      };

      LocalizedText.mainTable["PREVIOUS"] = new List<string>()
      {
        "Previous", "Précédent", "Precedente", "Vorheriger", "Anterior", "Anterior", "Anterior", "Предыдущий", "Попередній", "上一首", "上一首", "前へ", "이전"
      };

      LocalizedText.mainTable["LOOP"] = new List<string>()
      {
        "Loop", "Répéter", "Ripeti", "Wiederholen", "Repetir", "Repetir", "Repetir", "Повторить", "Повторити", "循环", "循環", "リピート", "반복"
      };

      LocalizedText.mainTable["START RADIO"] = new List<string>()
      {
        "Start Radio", "Lancer la Radio", "Avvia Radio", "Radio starten", "Iniciar Radio", "Iniciar Radio", "Iniciar Rádio", "Запустить радио", "Запустити радіо", "播放电台", "播放電台", "ラジオを開始", "라디오 시작"
      };

      LocalizedText.mainTable["BUFFERING"] = new List<string>()
      {
        "Buffering...", "Chargement...", "Caricamento...", "Wird geladen...", "Cargando...", "Cargando...", "Carregando...", "Загрузка...", "Завантаження...", "缓冲中...", "正在緩衝...", "バッファリング中...", "버퍼링..."
      };

      LocalizedText.mainTable["SHUFFLE_ON"] = new List<string>()
      {
        "Shuffle is ON", "Lecture aléatoire activée", "Riproduzione casuale ON", "Zufallswiedergabe EIN", "Aleatorio activado", "Aleatorio activado", "Ordem aleatória LIGADA", "Вперемешку ВКЛ", "Перемішування УВІМК", "随机播放已开启", "隨機播放已開啟", "シャッフルオン", "셔플 켜짐"
      };

      LocalizedText.mainTable["SHUFFLE_OFF"] = new List<string>()
      {
        "Shuffle is OFF", "Lecture aléatoire désactivée", "Riproduzione casuale OFF", "Zufallswiedergabe AUS", "Aleatorio desactivado", "Aleatorio desactivado", "Ordem aleatória DESLIGADA", "Вперемешку ВЫКЛ", "Перемішування ВИМК", "随机播放已关闭", "隨機播放已關閉", "シャッフルオフ", "셔플 꺼짐"
      };

      LocalizedText.mainTable["LOOP_OFF"] = new List<string>()
      {
        "Loop is OFF", "Répétition désactivée", "Ripetizione OFF", "Wiederholung AUS", "Repetir desactivado", "Repetir desactivado", "Repetição DESLIGADA", "Повтор ВЫКЛ", "Повтор ВИМК", "循环已关闭", "循環已關閉", "ループオフ", "반복 꺼짐"
      };

      LocalizedText.mainTable["LOOPING_ALL"] = new List<string>()
      {
        "Looping ALL songs", "Répétition de TOUS les titres", "Ripetizione di TUTTI i brani", "Wiederhole ALLE Titel", "Repitiendo TODAS las canciones", "Repitiendo TODAS las canciones", "Repetindo TODAS as músicas", "Повтор ВСЕХ песен", "Повтор УСІХ пісень", "循环播放全部歌曲", "循環播放全部歌曲", "全曲をループ再生", "모든 곡 반복"
      };

      LocalizedText.mainTable["LOOPING_CURRENT"] = new List<string>()
      {
        "Looping CURRENT song", "Répétition du titre ACTUEL", "Ripetizione del brano ATTUALE", "Wiederhole AKTUELLEN Titel", "Repitiendo canción ACTUAL", "Repitiendo canción ACTUAL", "Repetindo música ATUAL", "Повтор ТЕКУЩЕЙ песни", "Повтор ПОТОЧНОЇ пісні", "单曲循环", "單曲循環", "この曲をループ再生", "현재 곡 반복"
      };

      LocalizedText.mainTable["NO_PREVIOUS_SONGS"] = new List<string>()
      {
        "No previous songs available", "Aucun titre précédent disponible", "Nessun brano precedente disponibile", "Keine vorherigen Titel verfügbar", "No hay canciones anteriores", "No hay canciones anteriores", "Nenhuma música anterior disponível", "Нет предыдущих песен", "Немає попередніх пісень", "没有上一首歌曲", "沒有上一首歌曲", "前の曲はありません", "이전 곡 없음"
      };

      LocalizedText.mainTable["PREVIOUS_SONG_NOT_CACHED"] = new List<string>()
      {
        "Previous song no longer cached", "Le titre précédent n'est plus en cache", "Brano precedente non più in cache", "Vorheriger Titel nicht mehr zwischengespeichert", "La canción anterior ya no está en caché", "La canción anterior ya no está en caché", "Música anterior não está mais em cache", "Предыдущая песня удалена из кэша", "Попередню пісню видалено з кешу", "上一首歌曲已不在缓存中", "上一首歌曲已不在快取中", "前の曲はキャッシュされていません", "이전 곡이 더 이상 캐시되지 않음"
      };

      LocalizedText.mainTable["MIXTAPE_BY"] = new List<string>()
      {
        "Mixtape by", "Mixtape par", "Mixtape di", "Mixtape von", "Mixtape de", "Mixtape de", "Mixtape por", "Микстейп от", "Мікстейп від", "音乐合集，创作者：", "音樂合輯，創作者：", "ミックステープ作成者：", "믹스테이프 작성자:"
      };
    }

    private void ApplyPatches()
    {
      Harmony harmony = new Harmony("pritara.sPEAKer");
      // Applies every Harmony patch class defined in this assembly under this plugin's Harmony id.
      harmony.PatchAll(Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Waits six seconds after the airport loads, then creates a room-owned speaker at a fixed seat
    /// position, turned 90 degrees about the vertical axis.
    /// </summary>
    private static IEnumerator LobbySpawn()
    {
      yield return new WaitForSeconds(6.0f);

      Vector3 seatPosition = new Vector3(-6.89f, 1.7f, 87.27f);
      Quaternion seatRotation = Quaternion.Euler(0, 90f, 0);

      // InstantiateItemRoom creates the object as a room item using the prefab name, so it does
      // not belong to the local player.
      PhotonNetwork.InstantiateItemRoom(_prefab.name, seatPosition, seatRotation);

      Log("[Plugin] Spawned sPEAKer at Airport seat.", "info");
    }

    /// <summary>
    /// After five seconds, finds the first character owned by the master client and drops a
    /// room-owned speaker near it, then stops.
    /// </summary>
    private static IEnumerator DelayedSpawn()
    {
      yield return new WaitForSeconds(5.0f);
      Photon.Realtime.Player masterClient = PhotonNetwork.MasterClient;
      foreach (var character in Character.AllCharacters)
      {
        // Skips every character that the master client does not own, including null entries.
        if (!Equals(character?.photonView.Owner, masterClient))
          continue;

        // Each insideUnitSphere call returns a new random point, so the x and z offsets differ,
        // each within ±1.5 units; the spawn is 5 units above the character's centre. For example,
        // z values of 0.4 and -0.8 give offsets of +0.6 on x and -1.2 on z.
        Vector3 spawnPoint = new Vector3(character.Center.x + UnityEngine.Random.insideUnitSphere.z * 1.5f, character.Center.y + 5.0f, character.Center.z + UnityEngine.Random.insideUnitSphere.z * 1.5f);
        PhotonNetwork.InstantiateItemRoom(_prefab.name, spawnPoint, Quaternion.identity);
        break;
      }
    }

    public void SpawnAtHand()
    {
      // Instantiates through the "0_Items/" resource path, 3 units above the local character, and
      // owned by this client.
      var spawnedSpeaker = PhotonNetwork.Instantiate(
          "0_Items/" + _prefab.name,
          Character.localCharacter.Center + Vector3.up * 3.0f,
          Quaternion.identity);

      // We are doing this step because opening /reload from interface's console
      // does not actually despawn the item from player's hands...
      spawnedSpeaker.GetComponent<Item>().Interact(Character.localCharacter);
    }

    /// <summary>
    /// Writes nothing unless DebugMode is on. The type string chooses the level: "info", "warning"
    /// or "error", and any other value is logged as info.
    /// </summary>
    public static void Log(string message, string type = "info")
    {
      if (!DebugMode) return;
      switch (type)
      {
        case "info": LogObj.LogInfo(message); break;
        case "warning": LogObj.LogWarning(message); break;
        case "error": LogObj.LogError(message); break;
        default: LogObj.LogInfo(message); break;
      }
    }
  }
}
