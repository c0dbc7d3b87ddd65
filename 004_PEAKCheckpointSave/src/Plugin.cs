/*
 * Saves a player's checkpoint to JSON whenever a campfire is lit, and restores it when the load
 * key is pressed; the checkpoint covers map segment, head position, inventory, backpack contents,
 * item data values and afflictions. A Harmony postfix on the campfire interaction triggers the
 * save. Offline it calls SavePlayerOffline; in co-op the master client runs SavePlayerCoop, which
 * writes one file per matched Player/Character pair, and other clients ask the master through
 * RPC_RequestSave. Loading is host-only: LoadPlayerOffline or LoadPlayerCoop start
 * JumpToMapSegment, which moves the map and teleports with retries, together with
 * LoadInventoryDelayed, which rebuilds each player's items through reflection helpers that reach
 * private item data. Static time stamps and the loadedSaveFileThisRound flag decide when saves and
 * loads are allowed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Peak.Network;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace PEAK_Checkpoint_Save
{
    [BepInPlugin(Id, Id, "0.3.3")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Compared in CheckConfigVersion with the number stored in the settingsVersion file. When
        /// the stored number is lower, or the file is missing, the legacy offline save and every
        /// co-op save are deleted. The value is also written into each SaveData.
        /// </summary>
        public readonly int settingsVersion = 3;

        /// <summary>
        /// A Time.time stamp. Patch_FallDamage_Protection skips fall damage while Time.time is
        /// below it. Its starting value of 0 means no protection is active at startup.
        /// </summary>
        internal static float NoFallDamageUntil = 0f;

        internal static ManualLogSource Log { get; private set; } = null!;
        /// <summary>
        /// Serves as both the plugin GUID and the plugin name in the BepInPlugin attribute.
        /// </summary>
        public const string Id = "PEAK_Checkpoint_Save";
        public static string Name => Id;
        public static string Version => "0.3.3";
        /// <summary>
        /// Every config entry stays null until Awake binds it. Update and the overlay builders read
        /// these entries directly, so none of them may run before Awake.
        /// </summary>
        public ConfigEntry<KeyboardShortcut> configLoadKey = null!;
        public ConfigEntry<bool> configAfflictions = null!;
        public ConfigEntry<bool> configInventory = null!;
        public ConfigEntry<bool> configItemStats = null!;
        public ConfigEntry<bool> configOnetimeLoad = null!;
        public ConfigEntry<bool> configEnableLoadingscreen = null!;
        public ConfigEntry<float> configLoadingscreenTextXPosition = null!;
        public ConfigEntry<float> configLoadingscreenTextYPosition = null!;
        public ConfigEntry<int> configLoadingscreenTextFontsize = null!;
        public ConfigEntry<float> configTextmessageXPosition = null!;
        public ConfigEntry<float> configTextmessageYPosition = null!;
        public ConfigEntry<int> configTextmessageFontsize = null!;
        public ConfigEntry<bool> configLegacyLoad = null!;
        public ConfigEntry<bool> configLegacySaveFile = null!;
        /// <summary>
        /// The teleport settings work together. Frames to wait is the pause between position
        /// checks. Retry count caps the number of re-warps. Try time is the overall window in
        /// seconds. The Y offset is the vertical tolerance that triggers a re-warp, and the X and Z
        /// offsets are the horizontal tolerance that counts as arrival.
        /// </summary>
        public ConfigEntry<int> configTeleportFramesToWait = null!;
        public ConfigEntry<int> configRetryTeleportCount = null!;
        public ConfigEntry<int> configTeleportTryTime = null!;
        public ConfigEntry<float> configTeleportYOffset = null!;
        public ConfigEntry<float> configTeleportXOffset = null!;
        public ConfigEntry<float> configTeleportZOffset = null!;
        public ConfigEntry<bool> configTeleportTropicsWorkaround = null!;

        /// <summary>
        /// Assigned in Awake. The Harmony patch classes and static entry points reach the plugin's
        /// instance state and its PhotonView through this field.
        /// </summary>
        public static Plugin Instance = null!;
        private Harmony? _harmony;

        /// <summary>
        /// Photon actor numbers added by RPC_ClientReady on the master. AllPlayersReady needs every
        /// active room member to appear in this set.
        /// </summary>
        private readonly HashSet<int> _readyActors = new HashSet<int>();

        /// <summary>
        /// Result of the first successful GetLocalPlayer search. Unity's overloaded == makes a
        /// destroyed Player compare equal to null, which forces a new search on the next call.
        /// </summary>
        private Player cachedPlayer = null!;
        private AudioClip msgSound = null!;
        /// <summary>
        /// The PhotonView that Awake adds with a fixed ViewID. Because every client's plugin uses
        /// the same ID, RPCs sent by method name reach the matching plugin component on the other
        /// machines.
        /// </summary>
        private PhotonView pv = null!;
        public List<ulong> playerList;
        public bool sent_userID = false;

        
        /// <summary>
        /// The loading overlay hierarchy is built once by EnsureLoadingOverlay and then shown or
        /// hidden by LoadingScreen.
        /// </summary>
        private GameObject? _loadingOverlay;
        private TextMeshProUGUI? _loadingTMP;
        private Image? _loadingImage;
        private Text? _loadingText;
        
        private Vector2 msgPosition = new Vector2(0.5f, 0.1f);
        
        private GameObject? _messageOverlay;
        private TextMeshProUGUI? _messageTMP;
        /// <summary>
        /// An unscaled-time deadline. Update hides the message overlay after it passes, so the
        /// countdown also runs while Time.timeScale is 0.
        /// </summary>
        private float _messageHideTime = 0f;
        
        /// <summary>
        /// Both cooldowns are Time.time stamps and are static so the nested Harmony patch can read
        /// and write them. Setting one to Time.time - 1 clears it immediately.
        /// </summary>
        internal static float LoadCooldownUntil = 0f;
        internal static float CampfireSaveCooldownUntil = 0f;

        private int loadedSaveFile = 0;

        private bool _localReadySent = false;
        private bool _doingWorldReset = false;
        /// <summary>
        /// Set when a save is loaded and whenever a qualifying campfire is lit. Update clears it on
        /// every frame spent in the Airport scene. While it is set, both load methods refuse to
        /// load unless legacy load is enabled.
        /// </summary>
        private bool loadedSaveFileThisRound = false;

        /// <summary>
        /// Resolved once when the type initialises. TryGetEntryObject and TrySetOrCreateEntry treat
        /// this field's value as an IDictionary keyed by DataEntryKey. If GetField finds nothing,
        /// the null-conditional calls make both helpers return false instead of throwing.
        /// </summary>
        private static readonly FieldInfo _iidDataField = typeof(ItemInstanceData).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// Cached handle to Player.AddItem(ushort, ItemInstanceData, out ItemSlot). Whichever of
        /// the two AddItem helpers runs first looks it up, and the other reuses it.
        /// </summary>
        private static MethodInfo? _playerAddItemMethod;
        
        /// <summary>
        /// Harmony patch that runs the checkpoint save after a campfire interaction finishes.
        /// </summary>
        [HarmonyPatch(typeof(Campfire))]
        public static class Campfire_AutoSave_Patch
        {
            /// <summary>
            /// As a postfix it runs after the game's Interact_CastFinished, on every client that
            /// executes that method.
            /// </summary>
            [HarmonyPatch("Interact_CastFinished")]
            [HarmonyPostfix]
            public static void AutoSaveOnCampfire(Campfire __instance)
            {
                // Campfires whose advanceToSegment is Segment.Start never trigger a save.
                if (__instance.advanceToSegment == Segment.Start)
                {
                    return;
                }

                // Set before the cooldown check, so any qualifying campfire blocks loading for the
                // rest of the round, even one that is not saved because of the cooldown.
                Instance.loadedSaveFileThisRound = true;

                // Suppresses duplicate saves for 60 seconds. For example, a campfire lit at
                // Time.time 100 sets the stamp to 160, and any campfire finished before then
                // returns here.
                if (CampfireSaveCooldownUntil > Time.time)
                {
                    return;
                }

                CampfireSaveCooldownUntil = Time.time + 60f;

                if (Plugin.Instance == null)
                {
                    Debug.LogError("[Checkpoint_Save] Plugin.Instance is NULL! Autosave failed.");
                    return;
                }

                Plugin.Instance.Logger.LogInfo("[Checkpoint_Save] Campfire lit → Autosave triggered.");

                // Offline there is no master role to coordinate, so the save is written directly
                // for the local player.
                if (PhotonNetwork.OfflineMode)
                {
                    Plugin.Instance.SavePlayerOffline();
                    return;
                }
                else
                {
                    // The master tells the other clients to start their own 60-second cooldown,
                    // then writes save files for every player. A non-master client asks the master
                    // to save instead. RPC_RequestSave on the master then saves and sets the
                    // master's cooldown.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        Instance.pv.RPC("RPC_RecentlyLitCampfire", RpcTarget.Others);
                        Instance.SavePlayerCoop();
                    }
                    else
                    {
                        Instance.pv.RPC("RPC_RequestSave", RpcTarget.MasterClient);
                    }
                    return;
                }
            }
        }
        
        /// <summary>
        /// Overwrites the stamp instead of extending it. A call with 20 seconds at Time.time 5
        /// protects until 25, and a later call with fewer seconds can shorten an active window.
        /// </summary>
        internal static void ActivateFallDamageProtection(float seconds)
        {
            NoFallDamageUntil = Time.time + seconds;
        }

        [HarmonyPatch(typeof(CharacterMovement))]
        [HarmonyPatch("CheckFallDamage")]
        internal class Patch_FallDamage_Protection
        {
            /// <summary>
            /// Harmony skips the patched CheckFallDamage when a prefix returns false, so no fall
            /// damage is checked while the protection stamp lies in the future.
            /// </summary>
            private static bool Prefix(CharacterMovement __instance)
            {
                if (Time.time < NoFallDamageUntil)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The JSON shape written with Newtonsoft.Json's default settings. The segment enum is
        /// therefore stored as a number, and the lists and arrays are written as JSON arrays.
        /// </summary>
        [Serializable]
        public class SaveData
        {
            public int settingsVersion;

            /// <summary>
            /// Taken from the character's Head position when one is available, otherwise from the
            /// Player transform.
            /// </summary>
            public float posX;
            public float posY;
            public float posZ;
            public string sceneName;
            
            /// <summary>
            /// Chooses the branch in JumpToMapSegment. Saves made without a MapHandler in the scene
            /// store Segment.Start, which matches no branch there, so no jump happens.
            /// </summary>
            public Segment segment;

            public bool hasBackpack;
            public bool isSkeleton;

            /// <summary>
            /// Holds one entry per non-empty main inventory slot, in slot order.
            /// </summary>
            public List<SavedItemState> inventoryItemStates;

            public List<SavedBackpackItemState> backpackItemStates;
            
            /// <summary>
            /// A copy of the afflictions' currentStatuses array. It is applied on load only when
            /// its length equals the live array's length.
            /// </summary>
            public float[] afflictions_current;
        }

        /// <summary>
        /// slotIndex counts saved items, not slot positions. LoadPlayerInventory does not read it
        /// and re-adds the items in list order through Player.AddItem.
        /// </summary>
        [Serializable]
        public class SavedItemState
        {
            public int slotIndex;
            public ushort itemId;

            /// <summary>
            /// Keyed by the names that TryGetKey resolves to a DataEntryKey. Names that no longer
            /// resolve are skipped on load.
            /// </summary>
            public Dictionary<string, SavedEntry> values = new Dictionary<string, SavedEntry>();
        }

        /// <summary>
        /// Unlike SavedItemState, slotIndex here is the real backpack slot position.
        /// LoadBackpackFromSave places the item in exactly that slot and skips indices past the
        /// backpack's slot count.
        /// </summary>
        [Serializable]
        public class SavedBackpackItemState
        {
            public byte slotIndex;
            public ushort itemId;
            public Dictionary<string, SavedEntry> values = new Dictionary<string, SavedEntry>();
        }

        /// <summary>
        /// type holds the assembly-qualified name of the entry class, so a missing entry can be
        /// recreated with Type.GetType and Activator. value is always a float and is converted back
        /// to the entry's member type when written.
        /// </summary>
        [Serializable]
        public class SavedEntry
        {
            public string? type;
            public float value;
        }
        
        /// <summary>
        /// Order matters here. The save folders must exist before CheckConfigVersion writes to
        /// them, and config entries are bound last, before any Update can read them.
        /// </summary>
        private void Awake()
        {
            if (!Directory.Exists(Paths.PluginPath + @"\Checkpoint_Save"))
            {
                Directory.CreateDirectory(Paths.PluginPath + @"\Checkpoint_Save");
            }
            if (!Directory.Exists(Paths.PluginPath + @"\Checkpoint_Save\Coop"))
            {
                Directory.CreateDirectory(Paths.PluginPath + @"\Checkpoint_Save\Coop");
            }
            // Can delete every existing save file. Runs once per game start, before anything reads
            // a save.
            CheckConfigVersion();

            // PatchAll applies every [HarmonyPatch] class in this assembly, including the nested
            // campfire and fall-damage patches.
            _harmony = new Harmony("peak.checkpoint.save.harmony");
            _harmony.PatchAll();
            
            Instance = this;
            playerList = new List<ulong>();

            // The view is added at runtime and given the same fixed ID on every client. Photon
            // routes an RPC to the view with the matching ID, so a different ID on one machine
            // would drop that machine's RPCs.
            pv = gameObject.AddComponent<PhotonView>();
            pv.ViewID = 742;

            configLoadKey = Config.Bind("General", "loadKey", new KeyboardShortcut(KeyCode.F6), "Key for loading your save game (Default: F6)");
            configAfflictions = Config.Bind("General", "enableAfflictions", true, "Enable save/load of your current afflictions. (hunger, poison, cold, sleep, skeleton...)");
            configInventory = Config.Bind("General", "enableInventory", true, "Enable save/load of your inventory and backpack items.");
            configItemStats = Config.Bind("General", "enableItemStats", true, "Enable save/load of the item stats. (cooking amount, fuel, rope length...)");
            configOnetimeLoad = Config.Bind("General", "enableOnetimeLoad", false, "If enabled, you can only load once, until you reach the next checkpoint to save again. (Call it hardmode or so)");
            configEnableLoadingscreen = Config.Bind("Loadingscreen", "enableLoadingscreen", true, "If enabled, you will see a loading screen while loading the savegame");
            configLoadingscreenTextXPosition = Config.Bind("Loadingscreen", "loadingscreenTextXPosition", 0.0f, "the X position for the text in the loadingscreen. Example: 0.5 = middle of the screen | 1 = right | 0 = left");
            configLoadingscreenTextYPosition = Config.Bind("Loadingscreen", "loadingscreenTextYPosition", 0.0f, "the Y position for the text in the loadingscreen. Example: 0.5 = middle of the screen | 1 = top | 0 = bottom");
            configLoadingscreenTextFontsize = Config.Bind("Loadingscreen", "loadingscreenFontsize", 64, "the fontsize of the text in the loadingscreen.");
            configTextmessageXPosition = Config.Bind("Textmessage", "TextmessageXPosition", 0.0f, "the X position for the textmessage. Example: 0.5 = middle of the screen | 1 = right | 0 = left");
            configTextmessageYPosition = Config.Bind("Textmessage", "TextmessageYPosition", 0.0f, "the Y position for the textmessage. Example: 0.5 = middle of the screen | 1 = top | 0 = bottom");
            configTextmessageFontsize = Config.Bind("Textmessage", "TextmessageFontsize", 64, "the fontsize of the textmessage.");
            configLegacyLoad = Config.Bind("Legacy Options", "enableLegacyLoad", false, "If enabled, you can load more than once in the current round (use at your own risk)");
            configLegacySaveFile = Config.Bind("Legacy Options", "enableLegacySaveFile", false, "If enabled, you have just one save file which works for every difficulty (like it was before version 0.3.0)");
            configTeleportFramesToWait = Config.Bind("Teleport (DO NOT CHANGE IF YOU DO NOT KNOW WHAT YOU DO!)", "teleportFramesToWait", 30, "Game frames to wait between teleport tries");
            configRetryTeleportCount = Config.Bind("Teleport (DO NOT CHANGE IF YOU DO NOT KNOW WHAT YOU DO!)", "retryTeleportCount", 30, "How often it will try to teleport the client to the save location");
            configTeleportTryTime = Config.Bind("Teleport (DO NOT CHANGE IF YOU DO NOT KNOW WHAT YOU DO!)", "timeToTryTeleportation", 30, "How long will it try to teleport (in seconds)");
            configTeleportYOffset = Config.Bind("Teleport (DO NOT CHANGE IF YOU DO NOT KNOW WHAT YOU DO!)", "teleportYOffset", 2f, "the Y offset for teleportation check");
            configTeleportXOffset = Config.Bind("Teleport (DO NOT CHANGE IF YOU DO NOT KNOW WHAT YOU DO!)", "teleportXOffset", 6f, "the X offset for teleportation check");
            configTeleportZOffset = Config.Bind("Teleport (DO NOT CHANGE IF YOU DO NOT KNOW WHAT YOU DO!)", "teleportZOffset", 6f, "the Z offset for teleportation check");
            configTeleportTropicsWorkaround = Config.Bind("Teleport (DO NOT CHANGE IF YOU DO NOT KNOW WHAT YOU DO!)", "teleportTropicsWorkaround", false, "If enabled, tries to teleport to the first campfire instead of loading the next map segment");
        }

        /// <summary>
        /// Runs once per frame. It polls the load key, expires the on-screen message, and re-arms
        /// loading while the Airport scene is active.
        /// </summary>
        private void Update()
        {
            // IsDown is true only on the frame the shortcut is pressed, so holding the key
            // triggers one load attempt.
            if (configLoadKey.Value.IsDown())
            {
                if (PhotonNetwork.OfflineMode)
                {
                    LoadPlayerOffline();
                }
                else
                {
                    LoadPlayerCoop();
                }
            }
            
            if (_messageOverlay != null && _messageOverlay.activeSelf &&
                Time.unscaledTime > _messageHideTime)
            {
                _messageOverlay.SetActive(false);
            }

            // Because this runs on every frame in that scene, loading is re-enabled whenever
            // players return there, whatever was loaded or lit before.
            if (SceneManager.GetActiveScene().name == "Airport")
            {
                loadedSaveFileThisRound = false;
            }
        }

        /// <summary>
        /// Offline always counts as ready, and non-master clients always get false. Inactive
        /// players are ignored. For example, with actors 1, 2 and 3 where 3 is inactive and the
        /// ready set is {1, 2}, the result is true.
        /// </summary>
        private bool AllPlayersReady()
        {
            if (PhotonNetwork.OfflineMode) return true;
            if (!PhotonNetwork.IsMasterClient) return false;

            var all = PhotonNetwork.PlayerList;
            if (all == null || all.Length == 0) return false;

            foreach (var p in all)
            {
                if (p.IsInactive) continue;
                if (!_readyActors.Contains(p.ActorNumber))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the number stored in settingsVersion with the current settingsVersion. Example:
        /// the file holds "2" and the current value is 3, so the legacy offline save and every file
        /// in Coop are deleted and "3" is written back. Only the legacy offline file name is
        /// deleted here; per-ascent offline saves are left alone.
        /// </summary>
        public void CheckConfigVersion()
        {
            if (File.Exists(Paths.PluginPath + @"\Checkpoint_Save\settingsVersion"))
            {
                var oldVersion = Convert.ToInt32(File.ReadAllText(Paths.PluginPath + @"\Checkpoint_Save\settingsVersion"));
                if (oldVersion < settingsVersion)
                {
                    // Each deletion sits in its own empty catch, so a missing or locked file does
                    // not stop the version file from being rewritten.
                    try { File.Delete(Path.Combine(Paths.PluginPath + @"\Checkpoint_Save\peak_save_offline.json")); } catch { }
                    File.WriteAllText(Paths.PluginPath + @"\Checkpoint_Save\settingsVersion", settingsVersion.ToString());
                    try
                    {
                        foreach (var file in Directory.GetFiles(Path.Combine(Paths.PluginPath + @"\Checkpoint_Save\Coop")))
                        {
                            File.Delete(file);
                        }
                    }
                    catch { }
                }
            }
            else
            {
                // A missing version file is treated like an outdated one: the current number is
                // written and any old saves are removed.
                File.WriteAllText(Paths.PluginPath + @"\Checkpoint_Save\settingsVersion", settingsVersion.ToString());
                try { File.Delete(Path.Combine(Paths.PluginPath + @"\Checkpoint_Save\peak_save_offline.json")); } catch { }
                try
                {
                    foreach (var file in Directory.GetFiles(Path.Combine(Paths.PluginPath + @"\Checkpoint_Save\Coop")))
                    {
                        File.Delete(file);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The color argument only matters the first time, when the overlay is created; after that
        /// the text color is set from it on every call. A new call replaces the text and restarts
        /// the timer, so overlapping messages replace each other instead of queuing.
        /// </summary>
        public void ShowMessage(string text, Color color, float duration = 2.5f)
        {
            EnsureMessageOverlay(color);
            // The text is uppercased here as well as by the UpperCase font style set when the
            // overlay is built.
            _messageTMP!.text = text.ToUpperInvariant();
            _messageTMP.color = color;

            _messageOverlay!.SetActive(true);
            _messageHideTime = Time.unscaledTime + duration;
        }

        /// <summary>
        /// Builds the loading overlay only once. DontDestroyOnLoad keeps it alive across the scene
        /// changes a segment jump can cause. Its sort order of 9999 places it above the message
        /// overlay's 9998, and it starts hidden.
        /// </summary>
        private void EnsureLoadingOverlay(Color color)
        {
            if (_loadingOverlay != null) return;

            var loadingOverlay = new GameObject("CheckpointSave_LoadingOverlay");
            DontDestroyOnLoad(loadingOverlay);
            _loadingOverlay = loadingOverlay;

            var loadingOverlayCanvas = loadingOverlay.AddComponent<Canvas>();
            loadingOverlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            loadingOverlayCanvas.sortingOrder = 9999;

            loadingOverlay.AddComponent<CanvasScaler>();
            loadingOverlay.AddComponent<GraphicRaycaster>();

            // The panel is stretched over the whole canvas with zero offsets and filled with
            // opaque black, so it hides the world while loading.
            var panel = new GameObject("Panel");
            panel.transform.SetParent(loadingOverlay.transform, false);
            _loadingImage = panel.AddComponent<Image>();
            _loadingImage.color = new Color(0f, 0f, 0f, 1f);

            var panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = Vector2.zero;
            panelRect.anchorMax = Vector2.one;
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            
            var loadingOverlayTextObj = new GameObject("Text");
            loadingOverlayTextObj.transform.SetParent(panel.transform, false);
            _loadingTMP = loadingOverlayTextObj.AddComponent<TextMeshProUGUI>();
            _loadingTMP!.text = "Loading savegame...";
            _loadingTMP.alignment = TextAlignmentOptions.Center;
            _loadingTMP.fontSize = configLoadingscreenTextFontsize.Value;
            _loadingTMP.color = color;
            _loadingTMP.textWrappingMode = TextWrappingModes.NoWrap;
            _loadingTMP.fontStyle = FontStyles.UpperCase;
            _loadingTMP.characterSpacing = 6f;
            _loadingTMP.wordSpacing = 0f;
            _loadingTMP.lineSpacing = 0f;

            // Font names are tried in the order given; the first one found among the loaded
            // TMP_FontAsset objects wins.
            _loadingTMP.font = FindTMPFont(
                "DarumaDropOne-Regular SDF",
                "Pangolin-Regular SDF",
                "Montserrat-Medium SDF",
                "LiberationSans SDF"
            );

            // If no listed font is loaded, the first TMP font asset of any kind is used. The font
            // stays null only when no TMP font is loaded at all.
            if (_loadingTMP.font == null)
            {
                _loadingTMP.font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
            }

            var loadingOverlayTextRect = loadingOverlayTextObj.GetComponent<RectTransform>();
            // A config value of 0 means "use the default band". With X=0 and Y=0 the anchors span
            // (0, 0.85) to (1, 0.95), a wide strip near the top. With X=0.5 and Y=0.2 both anchors
            // become (0.5, 0.2), giving a zero-size rect, and because wrapping is off the text
            // overflows centered on that point.
            loadingOverlayTextRect.anchorMin = new Vector2(configLoadingscreenTextXPosition.Value != 0f ? configLoadingscreenTextXPosition.Value : 0.0f, configLoadingscreenTextYPosition.Value != 0f ? configLoadingscreenTextYPosition.Value : 0.85f);
            loadingOverlayTextRect.anchorMax = new Vector2(configLoadingscreenTextXPosition.Value != 0f ? configLoadingscreenTextXPosition.Value : 1f, configLoadingscreenTextYPosition.Value != 0f ? configLoadingscreenTextYPosition.Value : 0.95f);
            loadingOverlayTextRect.offsetMin = Vector2.zero;
            loadingOverlayTextRect.offsetMax = Vector2.zero;

            loadingOverlay.SetActive(false);
        }

        /// <summary>
        /// Works like EnsureLoadingOverlay but builds no background panel. Its sort order of 9998
        /// keeps messages below the loading screen.
        /// </summary>
        private void EnsureMessageOverlay(Color color)
        {
            if (_messageOverlay != null) return;

            var messageOverlay = new GameObject("CheckpointSave_MessageOverlay");
            DontDestroyOnLoad(messageOverlay);
            _messageOverlay = messageOverlay;

            var messageOverlayCanvas = messageOverlay.AddComponent<Canvas>();
            messageOverlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            messageOverlayCanvas.sortingOrder = 9998;

            messageOverlay.AddComponent<CanvasScaler>();
            messageOverlay.AddComponent<GraphicRaycaster>();

            var messageOverlayTextObj = new GameObject("MessageText");
            messageOverlayTextObj.transform.SetParent(messageOverlay.transform, false);
            _messageTMP = messageOverlayTextObj.AddComponent<TextMeshProUGUI>();
            _messageTMP.alignment = TextAlignmentOptions.Center;
            _messageTMP.fontSize = configTextmessageFontsize.Value;
            _messageTMP.color = color;
            _messageTMP.textWrappingMode = TextWrappingModes.NoWrap;
            _messageTMP.fontStyle = FontStyles.UpperCase;
            _messageTMP.characterSpacing = 6f;
            // There is no fallback font search here, unlike the loading overlay, so the font stays
            // null if none of the names is loaded.
            _messageTMP.font = FindTMPFont(
                "DarumaDropOne-Regular SDF",
                "Pangolin-Regular SDF",
                "Montserrat-Medium SDF",
                "LiberationSans SDF"
            );

            var r = _messageTMP.rectTransform;
            // Uses the same anchor rule as the loading text: zero config values give the 0.85 to
            // 0.95 top band, and non-zero values pin the text to a single point.
            r.anchorMin = new Vector2(configTextmessageXPosition.Value != 0f ? configTextmessageXPosition.Value : 0.0f, configTextmessageYPosition.Value != 0f ? configTextmessageYPosition.Value : 0.85f);
            r.anchorMax = new Vector2(configTextmessageXPosition.Value != 0f ? configTextmessageXPosition.Value : 1f, configTextmessageYPosition.Value != 0f ? configTextmessageYPosition.Value : 0.95f);
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;

            messageOverlay.SetActive(false);
        }

        /// <summary>
        /// Scans all loaded font assets once per requested name, comparing names
        /// case-insensitively. Earlier names take priority, and the method returns null when none
        /// match.
        /// </summary>
        private TMP_FontAsset? FindTMPFont(params string[] fontNames)
        {
            foreach (var name in fontNames)
            {
                var font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                    .FirstOrDefault(x => x.name.Equals(name, StringComparison.OrdinalIgnoreCase));

                if (font != null)
                    return font;
            }

            return null;
        }

        /// <summary>
        /// The enableLoadingscreen setting gates both showing and hiding. When an RPC carries this
        /// call to another client, that client's own setting decides whether anything is shown.
        /// </summary>
        private void LoadingScreen(bool enableLoadingScreen, Color color, string msg = "Loading savegame...")
        {
            if (configEnableLoadingscreen.Value)
            {
                if (enableLoadingScreen)
                {
                    EnsureLoadingOverlay(color);
                    // Only the show path replaces the text. Hide calls ignore msg, which is why
                    // the hide RPC can pass a placeholder string.
                    if (_loadingTMP != null) _loadingTMP.text = msg;
                    _loadingOverlay!.SetActive(true);
                }
                else
                {
                    if (_loadingOverlay != null) _loadingOverlay.SetActive(false);
                }
            }
        }

        private MapHandler? GetMapHandler() => UnityEngine.Object.FindFirstObjectByType<MapHandler>();

        /// <summary>
        /// Prefers the Player whose PhotonView IsMine. If none matches, it takes the first Player
        /// found; FindObjectsSortMode.None gives no defined order. Either result is cached for
        /// later calls.
        /// </summary>
        private Player? GetLocalPlayer()
        {
            if (cachedPlayer != null)
                return cachedPlayer;
            
            var allPlayers = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
            foreach (var p in allPlayers)
            {
                var characterView = p.GetComponent<PhotonView>();
                if (characterView != null && characterView.IsMine)
                {
                    cachedPlayer = p;
                    Logger.LogInfo("[Checkpoint_Save] Local Player via PhotonView.IsMine found.");
                    return cachedPlayer;
                }
            }
            
            // With no Player in the scene, cachedPlayer stays null and the method returns null, so
            // the next call searches again.
            if (allPlayers.Length > 0)
            {
                cachedPlayer = allPlayers[0];
                Logger.LogWarning("[Checkpoint_Save] Local Player randomised (used first Player).");
            }

            return cachedPlayer;
        }

        /// <summary>
        /// Builds the save path for the current mode. Legacy mode gives peak_save_offline.json
        /// offline and Coop\peak_save_&lt;userId&gt;.json online. Otherwise the current ascent is
        /// part of the name. For example, ascent 2 offline gives peak_save_2_offline.json, and user
        /// "abc" online gives Coop\peak_save_2_abc.json. The userId is ignored offline.
        /// </summary>
        private string? GetPlayerSaveFile(string userId)
        {
            if (configLegacySaveFile.Value)
            {
                try
                {
                    if (PhotonNetwork.OfflineMode)
                    {
                        return Path.Combine(Paths.PluginPath + @"\Checkpoint_Save\peak_save_offline.json");
                    }
                    else
                    {
                        return Path.Combine(Paths.PluginPath + @"\Checkpoint_Save\Coop\peak_save_" + userId + ".json");
                    }
                }
                catch 
                {
                    return null;
                }
            }
            else
            {
                try
                {
                    if (PhotonNetwork.OfflineMode)
                    {
                        return Path.Combine(String.Format(@"{0}\Checkpoint_Save\peak_save_{1}_offline.json", Paths.PluginPath, Ascents.currentAscent));
                    }
                    else
                    {
                        return Path.Combine(String.Format(@"{0}\Checkpoint_Save\Coop\peak_save_{1}_{2}.json", Paths.PluginPath, Ascents.currentAscent, userId));
                    }
                }
                catch 
                {
                    return null;
                }                
            }
        }

        /// <summary>
        /// Runs on the loading machine. It shows the loading screen locally and on the other
        /// clients, waits, then moves everyone to the saved segment. The loading screen is hidden
        /// later by LoadInventoryDelayed, not here. A save whose segment is Start matches no case,
        /// so only the loading screen appears.
        /// </summary>
        private IEnumerator JumpToMapSegment(SaveData data)
        {
             LoadingScreen(true, Color.cyan);
             if (!PhotonNetwork.OfflineMode)
             {
                 // The color travels as an "r,g,b" string that RPC_Loadingscreen splits and parses
                 // back into a Color.
                 pv.RPC("RPC_Loadingscreen", RpcTarget.Others, "true", $"{Color.cyan.r},{Color.cyan.g},{Color.cyan.b}", "Loading savegame...");
             }

             // Waits 30 rendered frames, about half a second at 60 fps, before requesting the
             // segment change.
             for (int i = 0; i < 30; i++) yield return null;
 
             switch (data.segment)
             {
                 case Segment.BeachA:
                     // Every branch first gives all clients 20 seconds of fall-damage protection
                     // through RPC_RequestFalldamageProtection. In Photon offline mode
                     // RpcTarget.All also runs the call locally.
                     pv.RPC("RPC_RequestFalldamageProtection", RpcTarget.All);
                     // With the workaround enabled, the segment is not changed. Instead it waits
                     // another 60 frames and warps the player to fixed coordinates through
                     // TeleportToPosition.
                     if (configTeleportTropicsWorkaround.Value)
                     {
                         for (int i = 0; i < 60; i++) yield return null;
                         Vector3 oldTropics = new Vector3(-14.954073f, 288.4341f, 100.45227f);
                         StartCoroutine(TeleportToPosition(oldTropics));
                         break;
                     }
                     MapHandler.JumpToSegment(Segment.BeachA);
                     break;
                 case Segment.Jungle:
                     pv.RPC("RPC_RequestFalldamageProtection", RpcTarget.All);
                     MapHandler.JumpToSegment(Segment.Jungle);
                     break;
                 case Segment.Alpine:
                     pv.RPC("RPC_RequestFalldamageProtection", RpcTarget.All);
                     MapHandler.JumpToSegment(Segment.Alpine);
                     break;
                 // Summit has no direct jump here. It jumps to Alpine, waits 60 frames, then
                 // teleports to fixed coordinates with TeleportToPosition's retry loop.
                 case Segment.Summit:
                     pv.RPC("RPC_RequestFalldamageProtection", RpcTarget.All);
                     MapHandler.JumpToSegment(Segment.Alpine);
                     for (int i = 0; i < 60; i++) yield return null;
                     Vector3 campfire = new Vector3(-0.91186905f, 840.8689f, 1713.6833f);
                     StartCoroutine(TeleportToPosition(campfire));
                     break;
             }
        }
        
        /// <summary>
        /// Sends an initial warp to all clients, then checks the local head position every
        /// configTeleportFramesToWait frames until configTeleportTryTime seconds pass. A vertical
        /// miss larger than the Y offset triggers a re-warp half a unit above the target. With the
        /// default retry count of 30, the loop gives up after the 31st re-warp. Arrival within the
        /// X and Z offsets ends the loop and, online, starts pulling the other players to the host.
        /// </summary>
        private IEnumerator TeleportToPosition(Vector3 pos)
        {
            if (Character.localCharacter == null)
            {
                yield break;
            }

            Character.localCharacter.photonView.RPC("WarpPlayerRPC", RpcTarget.All, pos, true);
            
            float startTimeLocal = Time.time;
            int triedTeleportLocal = 0;
            while (Time.time - startTimeLocal < configTeleportTryTime.Value)
            {
                if (Character.localCharacter == null)
                {
                    yield break;
                }

                // Example with defaults: a head at y=100 against a target at y=840 is off by more
                // than 2, so a re-warp is sent. A head at y=839 falls inside the tolerance and
                // goes on to the horizontal test.
                if (Mathf.Abs(Character.localCharacter.Head.y - pos.y) > configTeleportYOffset.Value)
                {
                    try
                    {
                        var target = pos + new Vector3(0f, 0.5f, 0f);
                        
                        if (Character.localCharacter.photonView != null)
                        {
                            Character.localCharacter.photonView.RPC("WarpPlayerRPC", RpcTarget.All, target, true);
                        }
                            
                        Logger.LogInfo($"[Checkpoint_Save] TeleportClientToHost: warped {Character.localCharacter.player.name} to {target}");
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning($"[Checkpoint_Save] TeleportClientToHost failed: {e}");
                        ShowMessage("Something went wrong while teleporting =(", Color.red, 5f);
                    }
                    triedTeleportLocal += 1;
                    if (triedTeleportLocal > configRetryTeleportCount.Value)
                    {
                        yield break;
                    }
                }
                else
                {
                    // When the height matches but X or Z is outside its tolerance, no re-warp is
                    // sent. The loop keeps waiting and rechecking until the time window runs out.
                    if (Mathf.Abs(Character.localCharacter.Head.x - pos.x) < configTeleportXOffset.Value &&
                        Mathf.Abs(Character.localCharacter.Head.z - pos.z) < configTeleportZOffset.Value)
                    {
                        if (!PhotonNetwork.OfflineMode)
                        {
                            StartCoroutine(TeleportClientToHost());
                        }
                        yield break;
                    }
                }

                for (int i = 0; i < configTeleportFramesToWait.Value; i++)
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Captures the host's head position before waiting 60 frames, so later host movement is
        /// not followed. The other characters are then handled one after another. Each gets the
        /// same warp, re-warp and tolerance loop as TeleportToPosition, but a give-up or an arrival
        /// only moves on to the next character.
        /// </summary>
        private IEnumerator TeleportClientToHost()
        {
            Vector3 hostPos = Character.localCharacter.Head;
            
            for (int i = 0; i < 60; i++) yield return null;
            
            // The loop runs over every character except the local one, so it also covers players
            // whose warp arrives late.
            foreach (Character ch in Character.AllCharacters)
            {
                if (ch != Character.localCharacter && ch != null)
                {
                    ch.photonView.RPC("WarpPlayerRPC", RpcTarget.All, hostPos, true);
                    
                    float startTime = Time.time;
                    int tried = 0;

                    while (Time.time - startTime < configTeleportTryTime.Value)
                    {
                        if (Mathf.Abs(ch.Head.y - hostPos.y) > configTeleportYOffset.Value)
                        {
                            try
                            {
                                var target = hostPos + new Vector3(0f, 0.5f, 0f);

                                if (ch.photonView != null)
                                {
                                    ch.photonView.RPC("WarpPlayerRPC", RpcTarget.All, target, true);
                                }
                            
                                Logger.LogInfo($"[Checkpoint_Save] TeleportClientToHost: warped {ch.player.name} to {target}");
                            }
                            catch (Exception e)
                            {
                                Logger.LogWarning($"[Checkpoint_Save] TeleportClientToHost failed: {e}");
                                ShowMessage("Something went wrong while teleporting =(", Color.red, 5f);
                            }
                            
                            tried += 1;
                            if (tried > configRetryTeleportCount.Value)
                            {
                                break;
                            }
                        }
                        else
                        {
                            if (Mathf.Abs(ch.Head.x - hostPos.x) < configTeleportXOffset.Value &&
                                Mathf.Abs(ch.Head.z - hostPos.z) < configTeleportZOffset.Value)
                            {
                                break;   
                            }
                        }
                        
                        for (int i = 0; i < configTeleportFramesToWait.Value; i++) yield return null;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the loading machine. After 30 frames, it pairs each Player with the Character of
        /// the same user id and reads that user's save file. It then rebuilds the inventory,
        /// restores the backpack, syncs the result and applies afflictions. A player whose file is
        /// missing or unreadable gets a null data object and is skipped. Finally it hides the
        /// loading screen everywhere, and in co-op one-time mode it deletes all co-op saves.
        /// </summary>
        private IEnumerator LoadInventoryDelayed()
        {
            for (int i = 0; i < 30; i++) yield return null;

            var players = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
            foreach (var player in players)
            {
                foreach (var ch in Character.AllCharacters)
                {
                    // Only a matching user id links a Player component to its Character, so
                    // players without a Character get nothing restored.
                    if (NetworkingUtilities.GetUserId(ch.player) == NetworkingUtilities.GetUserId(player))
                    {
                        var file = GetPlayerSaveFile(NetworkingUtilities.GetUserId(ch.player));
                        string json;
                        SaveData? data = null;
                        var view = player.GetComponent<PhotonView>();
                        
                        // Any read or parse failure is swallowed and leaves data null, so one bad
                        // file does not stop the other players from being restored.
                        try
                        {
                            json = File.ReadAllText(file!);
                            data = JsonConvert.DeserializeObject<SaveData>(json);
                        }
                        catch
                        {
                            json = null!;
                            data = null;
                        }

                        // Offline one-time mode deletes the file right after reading it, so the
                        // next load attempt finds no save until a campfire writes a new one.
                        if (configOnetimeLoad.Value && PhotonNetwork.OfflineMode)
                        {
                            try
                            {
                                File.Delete(file!);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError($"[Checkpoint_Save] Error while deleting save files: {ex}");
                            }
                        }

                        if (configInventory.Value && data != null)
                        {
                            // When hasBackpack is set, LoadPlayerInventory adds item id 6 before
                            // the saved items. The backpack restore below depends on the backpack
                            // slot already holding a backpack.
                            LoadPlayerInventory(data, player, ch, view);
                            
                            if (view != null && view.Owner != null && data.backpackItemStates.Count > 0)
                            {
                                LoadBackpackFromSave(player, data);
                            }

                            // Pushes the rebuilt slots to the other clients at once through the
                            // player's own view, because the changes above were made only on this
                            // machine.
                            SendSyncInventory(player, true);
                        }

                        if (configAfflictions.Value && data != null)
                        {
                            // Offline, the statuses are copied straight into the character's
                            // afflictions. A length mismatch skips the copy without any message,
                            // and failures in either step are swallowed.
                            if (PhotonNetwork.OfflineMode)
                            {
                                try
                                {
                                    try { if (data.isSkeleton) ch.data.SetSkeleton(true); } catch { }

                                    var afflictions = ch.refs.afflictions;
                                    if (data.afflictions_current != null && 
                                        afflictions.currentStatuses != null && 
                                        afflictions.currentStatuses.Length == data.afflictions_current.Length)
                                    {
                                        Array.Copy(data.afflictions_current, afflictions.currentStatuses, afflictions.currentStatuses.Length);
                                    }
                                }
                                catch { }
                            }
                            else
                            {
                                // Online, the master sets the skeleton state on its copy of the
                                // character and sends the statuses to the owner of that player's
                                // PhotonView. That client's RPC_ApplyAfflictions checks the user
                                // id before copying them.
                                if (PhotonNetwork.IsMasterClient && data.afflictions_current != null && data != null)
                                {
                                    try { if (data.isSkeleton) ch.data.SetSkeleton(true); } catch { }
                                    
                                    try
                                    {
                                        var targetPv = player.GetComponent<PhotonView>();
                                        if (targetPv != null)
                                        {
                                            pv.RPC("RPC_ApplyAfflictions", targetPv.Owner, NetworkingUtilities.GetUserId(player), data.afflictions_current);
                                        }
                                        else
                                        {
                                            Logger.LogWarning("[Checkpoint_Save] LoadInventoryDelayed: Player has no PhotonView, cannot send afflictions RPC.");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.LogWarning($"[Checkpoint_Save] LoadInventoryDelayed: failed to send afflictions RPC: {e}");
                                    }
                                }
                            }
                        }

                        // Spreads the per-player work over frames, 10 frames between players.
                        for (int i = 0; i < 10; i++) yield return null;
                    }
                }
            }

            // A final 30-frame wait gives the sync RPCs time to go out before the loading screen
            // is hidden locally and on the other clients.
            for (int i = 0; i < 30; i++) yield return null;
            LoadingScreen(false, Color.cyan);
            if (!PhotonNetwork.OfflineMode)
            {
                pv.RPC("RPC_Loadingscreen", RpcTarget.Others, "false", $"{Color.cyan.r},{Color.cyan.g},{Color.cyan.b}", "null");

                // The one-time load deletes the coop saves only once every player's has been read.
                if (configOnetimeLoad.Value)
                {   
                    try
                    {
                        if (PhotonNetwork.IsMasterClient)
                        {
                            var files = Directory.GetFiles(Path.Combine(Paths.PluginPath+@"\Checkpoint_Save\Coop"));
                            foreach (var f in files)
                            {
                                File.Delete(f);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"[Checkpoint_Save] Error while deleting save files: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing if the player or its PhotonView is missing. It builds an InventorySyncData
        /// from the main slots, the backpack slot and the temporary slot, serializes it to a
        /// managed array, and sends SyncInventoryRPC to every other client. Exceptions are logged
        /// and not rethrown.
        /// </summary>
        private void SendSyncInventory(Player player, bool immediate = true)
        {
            try
            {
                if (player == null) return;
                var view = player.GetComponent<PhotonView>();
                if (view == null) return;
                
                var payload = new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot);
                var managedArray = IBinarySerializable.ToManagedArray(payload);
                view.RPC("SyncInventoryRPC", RpcTarget.Others, managedArray, immediate);
            }
            catch (Exception e)
            {
                Logger.LogWarning($"[Checkpoint_Save] SendSyncInventory failed: {e}");
            }
        }

        /// <summary>
        /// Clears every main slot and the backpack slot first, then re-adds items: the backpack
        /// item when hasBackpack is set, followed by the saved items in list order. Each clear is
        /// wrapped in its own catch, so one failing slot does not stop the rest.
        /// </summary>
        private void LoadPlayerInventory(SaveData data, Player player, Character ch, PhotonView playerview)
        {
            if (player == null)
            {
                Logger.LogWarning("[Checkpoint_Save] LoadPlayerInventory: no player.");
                return;
            }

            if (player.itemSlots != null)
            {
                foreach (var slot in player.itemSlots)
                {
                    if (slot != null)
                    {
                        try { slot.EmptyOut(); } catch { }
                    }
                }
            }

            try { player.backpackSlot.EmptyOut(); } catch { }

            if (ch == null || ch.photonView == null)
            {
                Logger.LogWarning("[Checkpoint_Save] LoadPlayerInventory: missing Character or photonView.");
                return;
            }

            // The backpack is added before the saved items. AddItemToInventory's result is not
            // checked; only an exception is logged.
            if (data.hasBackpack)
            {
                try
                {
                    AddItemToInventory(player, 6);
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"[Checkpoint_Save] SpawnBackpackItemsFromSave: instantiate failed for 'Backpack': {e}");
                }
            }

            // For each saved item, AddItem creates its own instance data, and the created slot
            // comes back through the out parameter. Items for which AddItem reports no slot are
            // skipped, along with their stored values.
            if (data.inventoryItemStates.Count > 0)
            {
                foreach (var state in data.inventoryItemStates)
                {
                    if (state == null) continue;
                    if (!TryAddItemToInventory(player, state.itemId, out ItemSlot createdSlot)) continue;
                    if (createdSlot == null) continue;

                    var inst = createdSlot.data;
                    if (inst == null) continue;

                    // Each saved value is written into the new item's data entry. A missing entry
                    // is created from the stored type name. Values that cannot be applied are
                    // logged and the next value is tried.
                    if (configItemStats.Value)
                    {
                        foreach (var kv in state.values)
                        {
                            if (!TryGetKey(kv.Key, out DataEntryKey entryKey)) continue;
                            var saved = kv.Value;
                            if (saved == null) continue;
                            if (!TrySetOrCreateEntry(inst, entryKey, saved.type, saved.value))
                                Logger.LogInfo($"[Checkpoint_Save] Load: could not apply '{kv.Key}' for item {state.itemId}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties every backpack slot, then refills it from the save. Each saved item gets a fresh
        /// ItemInstanceData with a new Guid, registered with ItemInstanceDataHandler before being
        /// added at its stored slot. Example: a backpack with 4 slots and a saved slotIndex of 5
        /// skips that item. Unknown item ids are skipped as well.
        /// </summary>
        private void LoadBackpackFromSave(Player player, SaveData data)
        {
            if (player == null || data == null) return;
            if (data.backpackItemStates == null || data.backpackItemStates.Count == 0) return;

            var backpackData = GetBackpackData(player);
            if (backpackData == null || backpackData.itemSlots == null) return;

            for (int i = 0; i < backpackData.itemSlots.Length; i++)
                backpackData.itemSlots[i]?.EmptyOut();

            foreach (var state in data.backpackItemStates)
            {
                if (state == null) continue;
                if (state.slotIndex >= backpackData.itemSlots.Length) continue;

                if (!ItemDatabase.TryGetItem(state.itemId, out Item? prefab) || prefab == null) continue;

                var inst = new ItemInstanceData(Guid.NewGuid());
                ItemInstanceDataHandler.AddInstanceData(inst);

                backpackData.AddItem(prefab, inst, state.slotIndex);

                // The stored values go to the instance data that ends up in the target slot after
                // AddItem, read back from that slot.
                var targetSlot = backpackData.itemSlots[state.slotIndex];
                var bpInst = targetSlot?.data;
                if (bpInst == null) continue;

                if (configItemStats.Value && state.values != null)
                {
                    foreach (var kv in state.values)
                    {
                        if (!TryGetKey(kv.Key, out DataEntryKey entryKey)) continue;
                        var saved = kv.Value;
                        if (saved == null) continue;
                        TrySetOrCreateEntry(bpInst, entryKey, saved.type, saved.value);
                    }
                }
            }

            Logger.LogInfo($"[Checkpoint_Save] Backpack states loaded for {NetworkingUtilities.GetUserId(player)} (items={data.backpackItemStates.Count}).");
        }

        /// <summary>
        /// Returns null when the player has no backpack in its slot or the slot has no instance
        /// data. If the BackpackData entry is missing, it registers a new one and reads it again,
        /// so a backpack without stored contents comes back with an empty BackpackData.
        /// </summary>
        private BackpackData GetBackpackData(Player p)
        {
            if (p == null || p.backpackSlot == null || !p.backpackSlot.hasBackpack)
                return null;
            var slot = p.backpackSlot;
            if (slot.data == null)
                return null;

            BackpackData bp = null;
            DataEntryKey key = DataEntryKey.BackpackData;

            if (!slot.data.TryGetDataEntry<BackpackData>(key, out bp) || bp == null)
            {
                slot.data.RegisterNewEntry<BackpackData>(key);
                slot.data.TryGetDataEntry<BackpackData>(key, out bp);
            }
            return bp;
        }

        /// <summary>
        /// Invokes Player.AddItem through reflection with a fresh ItemInstanceData. It returns true
        /// whenever the call does not throw, whether or not a slot received the item, and the slot
        /// written to the out parameter is not read.
        /// </summary>
        private bool AddItemToInventory(Player player, ushort itemId)
        {
            if (player == null) return false;

            try
            {
                if (_playerAddItemMethod == null)
                {
                    _playerAddItemMethod = typeof(Player).GetMethod(
                        "AddItem",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null,
                        new Type[] { typeof(ushort), typeof(ItemInstanceData), typeof(ItemSlot).MakeByRefType() },
                        null
                    );

                    if (_playerAddItemMethod == null)
                    {
                        Logger.LogError("[Checkpoint_Save] AddItemToInventory: Player.AddItem(...) method not found.");
                        return false;
                    }
                }

                ItemInstanceData inst = new ItemInstanceData(Guid.NewGuid());

                ItemSlot addedToSlot = null;
                // Reflection passes out parameters through the argument array. addedToSlot is only
                // a placeholder, and the value the method writes lands in args[2].
                object[] args = new object[] { itemId, inst, addedToSlot };
                _playerAddItemMethod.Invoke(player, args);

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("[Checkpoint_Save] AddItemToInventory error: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the item's private entry dictionary directly, so any entry class can be fetched
        /// without knowing its type. It returns false for a null instance, an unexpected field
        /// value, a missing key or a null entry.
        /// </summary>
        private bool TryGetEntryObject(ItemInstanceData inst, DataEntryKey key, out object? entryObj)
        {
            entryObj = null;
            if (inst == null) return false;

            var innerRaw = _iidDataField?.GetValue(inst);
            if (!(innerRaw is System.Collections.IDictionary innerDict))
                return false;

            if (!innerDict.Contains(key))
                return false;

            entryObj = innerDict[key];
            return entryObj != null;
        }

        /// <summary>
        /// Looks for a member named "Value", first as a property and then as a field, and converts
        /// whatever it holds to a float. Example: a bool Value of true becomes 1f through
        /// Convert.ToSingle. Entries with no "Value" member, or values that cannot be converted,
        /// return false.
        /// </summary>
        private bool TryReadEntryNumeric(object entryObj, out float value)
        {
            value = 0f;
            if (entryObj == null) return false;

            var t = entryObj.GetType();

            var vp = t.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (vp != null)
            {
                object vRaw;
                try { vRaw = vp.GetValue(entryObj); } catch { return false; }
                return TryConvertToFloat(vRaw, out value);
            }

            var vf = t.GetField("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (vf != null)
            {
                object vRaw;
                try { vRaw = vf.GetValue(entryObj); } catch { return false; }
                return TryConvertToFloat(vRaw, out value);
            }

            return false;
        }

        /// <summary>
        /// Writes into the existing entry when the dictionary has one for the key. Otherwise it
        /// resolves the saved type name, creates an instance with the parameterless constructor,
        /// stores it under the key, and then writes the value. If the final write fails, the
        /// created entry stays in the dictionary with its default contents.
        /// </summary>
        private bool TrySetOrCreateEntry(ItemInstanceData inst, DataEntryKey key, string? entryTypeName, float value)
        {
            if (inst == null) return false;

            var innerRaw = _iidDataField?.GetValue(inst);
            if (!(innerRaw is System.Collections.IDictionary innerDict))
                return false;

            object? entryObj = null;
            if (innerDict.Contains(key)) entryObj = innerDict[key];

            if (entryObj == null)
            {
                Type? t = null;
                if (!string.IsNullOrEmpty(entryTypeName))
                    t = Type.GetType(entryTypeName!, throwOnError: false);

                if (t == null)
                {
                    Logger.LogWarning($"[Checkpoint_Save] Cannot resolve entry type '{entryTypeName}' for key {key}");
                    return false;
                }

                try
                {
                    entryObj = Activator.CreateInstance(t)!;
                    innerDict[key] = entryObj;
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"[Checkpoint_Save] Failed to create entry type '{t.FullName}': {e.Message}");
                    return false;
                }
            }

            return TryWriteEntryNumeric(entryObj, value);
        }

        /// <summary>
        /// Handles the common numeric types directly and leaves the rest to Convert.ToSingle, which
        /// also accepts bools and numeric strings. Anything that throws returns false. Large
        /// integers lose precision: a long of 123456789 becomes 123456792f.
        /// </summary>
        private bool TryConvertToFloat(object v, out float value)
        {
            value = 0f;
            if (v == null) return false;

            try
            {
                if (v is float f) { value = f; return true; }
                if (v is double d) { value = (float)d; return true; }
                if (v is int i) { value = i; return true; }
                if (v is long l) { value = l; return true; }
                if (v is short s) { value = s; return true; }
                if (v is byte b) { value = b; return true; }
                value = Convert.ToSingle(v);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts the float back to the member's declared type with Convert.ChangeType, trying a
        /// writable property first and then a field. Example: 3.7 stored into an int becomes 4,
        /// because Convert rounds to nearest, and 2.5 becomes 2 because ties go to the even number.
        /// Any non-zero float written to a bool becomes true.
        /// </summary>
        private bool TryWriteEntryNumeric(object entryObj, float value)
        {
            if (entryObj == null) return false;

            var t = entryObj.GetType();

            var vp = t.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A read-only "Value" property falls through to the field lookup below.
            if (vp != null && vp.CanWrite)
            {
                var targetType = vp.PropertyType;
                var boxed = Convert.ChangeType(value, targetType);
                try { vp.SetValue(entryObj, boxed); return true; } catch { }
            }

            var vf = t.GetField("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (vf != null)
            {
                var targetType = vf.FieldType;
                var boxed = Convert.ChangeType(value, targetType);
                try { vf.SetValue(entryObj, boxed); return true; } catch { }
            }

            return false;
        }
        
        /// <summary>
        /// Passes null instance data so AddItem creates its own, then reads the slot AddItem
        /// reports through the out parameter. It returns false when AddItem reports no slot, when
        /// the method cannot be found, or when the call throws.
        /// </summary>
        private bool TryAddItemToInventory(Player player, ushort itemId, out ItemSlot createdSlot)
        {
            createdSlot = null!;
            if (player == null) return false;

            try
            {
                if (_playerAddItemMethod == null)
                {
                    _playerAddItemMethod = typeof(Player).GetMethod(
                        "AddItem",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null,
                        new Type[] { typeof(ushort), typeof(ItemInstanceData), typeof(ItemSlot).MakeByRefType() },
                        null
                    );
                    if (_playerAddItemMethod == null)
                    {
                        Logger.LogError("[Checkpoint_Save] Player.AddItem not found.");
                        return false;
                    }
                }

                ItemInstanceData emptyInst = null;
                ItemSlot addedToSlot = null;
                object[] args = new object[] { itemId, emptyInst, addedToSlot };
                
                _playerAddItemMethod.Invoke(player, args);

                // The out value reaches the caller only through args[2]; the local addedToSlot
                // variable is never updated by the invoke.
                createdSlot = args[2] as ItemSlot;
                return createdSlot != null;
            }
            catch (Exception ex)
            {
                Logger.LogError("[Checkpoint_Save] AddItemToInventory_GetSlot error: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Runs only offline or on the master. The first pass resets loot containers, found by
        /// substring matches on their type names, through reflection. The second pass destroys
        /// runtime-spawned networked objects that look like items and are not attached to a player.
        /// Each pass is wrapped separately, so a failure in the first still lets the second run.
        /// </summary>
        public void ResetMapSegment()
        {
            if (!PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient) return;

            try
            {
                int luggagesReset = 0;
                int chestsReset = 0;

                // FindObjectsOfType(true) includes inactive objects. The matching is
                // substring-based, so "RespawnChest" matches the first chest test, and a name such
                // as "ChestRespawner" matches the combined Chest-and-Respawn test.
                foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                {
                    if (mb == null) continue;

                    string typeName = mb.GetType().Name;

                    if (typeName.IndexOf("Luggage", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        luggagesReset++;
                        ResetLootObjectGeneric(mb, new[] { "ResetRecievedData", "SetKinematicAndResetSyncData", "Reset", "Refresh", "Rebuild", "Invalidate" });
                    }
                    else if (typeName.IndexOf("RespawnChest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             (typeName.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 &&
                              typeName.IndexOf("Respawn", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        chestsReset++;
                        ResetLootObjectGeneric(mb, new[] { "Reset", "Refresh", "Rebuild", "Invalidate" });
                    }
                }

                Logger.LogInfo($"[Checkpoint_Save] ResetWorldLoot: touched luggage={luggagesReset}, chests={chestsReset}");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[Checkpoint_Save] ResetWorldLoot failed: {ex}");
            }

            try
            {
                int destroyed = 0;
                int skipped = 0;

                foreach (var view in UnityEngine.Object.FindObjectsOfType<PhotonView>(true))
                {
                    if (view == null) continue;

                    bool isRoom;
                    try { isRoom = view.IsRoomView; }
                    catch { skipped++; continue; }

                    // Room views belong to the scene rather than to a player, so only views
                    // created at runtime are considered for destruction.
                    if (isRoom) continue;

                    var go = view.gameObject;
                    if (go == null) continue;

                    // Objects under a Player or Character, such as items being held, are never
                    // destroyed.
                    if (go.GetComponentInParent<Player>(true) != null || go.GetComponentInParent<Character>(true) != null)
                    {
                        skipped++;
                        continue;
                    }

                    // An object counts as item-like when it has a Rigidbody on itself or a child,
                    // plus either a component named Item or ItemPickup, or "Item", "Pickup" or
                    // "Drop" in its name. Example: an object named "RopeDrop" with a Rigidbody
                    // matches through "Drop".
                    bool isItemLike =
                        go.GetComponentInChildren<Rigidbody>(true) != null &&
                        (
                            go.GetComponent("Item") != null ||
                            go.GetComponent("ItemPickup") != null ||
                            go.name.IndexOf("Item", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            go.name.IndexOf("Pickup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            go.name.IndexOf("Drop", StringComparison.OrdinalIgnoreCase) >= 0
                        );

                    if (!isItemLike)
                    {
                        skipped++;
                        continue;
                    }

                    // Online, PhotonNetwork.Destroy removes the object on every client; the
                    // master-only guard at the top of the method is what allows that call.
                    if (!PhotonNetwork.OfflineMode)
                        PhotonNetwork.Destroy(view);
                    else
                        UnityEngine.Object.Destroy(go);

                    destroyed++;
                }

                Logger.LogInfo($"[Checkpoint_Save] ResetDroppedRuntimeItems: destroyed={destroyed}, skipped={skipped}");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[Checkpoint_Save] ResetDroppedRuntimeItems failed: {ex}");
            }
        }

        /// <summary>
        /// Clears the usual opened and looted flags, sets the state enums to their zero value,
        /// calls the first reset-style method that exists and succeeds, and finally re-enables
        /// interaction. Members the object lacks are ignored.
        /// </summary>
        private void ResetLootObjectGeneric(MonoBehaviour obj, string[] methodNames)
        {
            TrySetBoolFieldOrProp(obj, "opened", false);
            TrySetBoolFieldOrProp(obj, "isOpened", false);
            TrySetBoolFieldOrProp(obj, "hasOpened", false);
            TrySetBoolFieldOrProp(obj, "looted", false);
            TrySetBoolFieldOrProp(obj, "isLooted", false);
            
            TrySetEnumToDefault(obj, "state");
            TrySetEnumToDefault(obj, "luggageState");
            
            // The list order sets the priority. Only the first method that is found and runs
            // without throwing is called.
            foreach (var m in methodNames)
            {
                if (TryInvokeNoArg(obj, m))
                    break;
            }
            
            TrySetBoolFieldOrProp(obj, "canInteract", true);
            TrySetBoolFieldOrProp(obj, "interactable", true);
        }

        /// <summary>
        /// Accepts only parameterless instance methods. Overloaded names make GetMethod throw an
        /// ambiguity exception, which is caught and reported as false, the same as a method that
        /// throws.
        /// </summary>
        private bool TryInvokeNoArg(object inst, string methodName)
        {
            try
            {
                var t = inst.GetType();
                var mi = t.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (mi == null) return false;
                if (mi.GetParameters().Length != 0) return false;
                mi.Invoke(inst, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries a field first and then a writable property. Each is set only when its type is
        /// exactly bool, and every failure is swallowed.
        /// </summary>
        private void TrySetBoolFieldOrProp(object inst, string name, bool value)
        {
            try
            {
                var t = inst.GetType();
                var fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && fi.FieldType == typeof(bool))
                {
                    fi.SetValue(inst, value);
                    return;
                }
                var pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi != null && pi.CanWrite && pi.PropertyType == typeof(bool))
                {
                    pi.SetValue(inst, value);
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the enum member whose numeric value is 0, which may not be a named member of that
        /// enum.
        /// </summary>
        private void TrySetEnumToDefault(object inst, string name)
        {
            try
            {
                var t = inst.GetType();
                var fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null && fi.FieldType.IsEnum)
                {
                    var def = Enum.ToObject(fi.FieldType, 0);
                    fi.SetValue(inst, def);
                    return;
                }
                var pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi != null && pi.CanWrite && pi.PropertyType.IsEnum)
                {
                    var def = Enum.ToObject(pi.PropertyType, 0);
                    pi.SetValue(inst, def);
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Collects the local player's position, scene, main-slot items with their data values,
        /// backpack contents, map segment, skeleton flag and afflictions. It writes them as
        /// indented JSON, replacing any earlier file at that path. Any exception shows a red
        /// message and leaves the previous file as it was.
        /// </summary>
        public void SavePlayerOffline()
        {
            try
            {
                Player? player = GetLocalPlayer();
                if (player == null)
                {
                    ShowMessage("No Player found – cannot save progress!", Color.red, 5f);
                    Logger.LogError("[Checkpoint_Save] no Player found – cannot save progress.");
                    return;
                }

                var filename = GetPlayerSaveFile(NetworkingUtilities.GetUserId(player));

                var localChar = Character.localCharacter;
                Vector3 pos;
                if (localChar != null)
                {
                    // The character's Head is preferred. The Player transform is used only when no
                    // local character exists.
                    pos = localChar.Head; 
                }
                else
                {
                    Logger.LogWarning("[Checkpoint_Save] Character.localCharacter is null – used player.transform as fallback.");
                    pos = player.transform.position;
                }

                var scene = SceneManager.GetActiveScene().name;

                var items = new List<SavedItemState>();
                if (player.itemSlots != null)
                {
                    int slotIdx = 0;
                    foreach (var slot in player.itemSlots)
                    {
                        if (slot == null || slot.IsEmpty()) continue;
                        
                        var prefab = slot.prefab;
                        if (prefab == null) continue;
                        
                        var inst = slot.data;
                        if (inst == null) continue;

                        var state = new SavedItemState { itemId = prefab.itemID, slotIndex = slotIdx };
                        
                        // Each value is saved only if TryGetKey resolves the name, the item has
                        // that entry, and its Value reads as a number. Example: an ItemUses entry
                        // whose int Value is 3 becomes {"type": "<assembly-qualified name>",
                        // "value": 3.0}.
                        if (TryGetKey("ItemUses", out DataEntryKey iuKey))
                        {
                            // Items with id 66 never get ItemUses or UseRemainingPercentage saved.
                            if (TryGetEntryObject(inst, iuKey, out object iuObj) && TryReadEntryNumeric(iuObj, out float iuVal) && prefab.itemID != 66)
                                state.values["ItemUses"] = new SavedEntry { type = iuObj.GetType().AssemblyQualifiedName! , value = iuVal };
                        }
                        
                        if (TryGetKey("PetterItemUses", out DataEntryKey piuKey))
                        {
                            if (TryGetEntryObject(inst, piuKey, out object piuObj) && TryReadEntryNumeric(piuObj, out float piuVal))
                                state.values["PetterItemUses"] = new SavedEntry { type = piuObj.GetType().AssemblyQualifiedName!, value = piuVal };
                        }
                        
                        if (TryGetKey("UseRemainingPercentage", out DataEntryKey urpKey))
                        {
                            if (TryGetEntryObject(inst, urpKey, out object urpObj) && TryReadEntryNumeric(urpObj, out float urpVal) && prefab.itemID != 66)
                                state.values["UseRemainingPercentage"] = new SavedEntry { type = urpObj.GetType().AssemblyQualifiedName!, value = urpVal };
                        }

                        if (TryGetKey("CookedAmount", out DataEntryKey caKey))
                        {
                            if (TryGetEntryObject(inst, caKey, out object caObj) && TryReadEntryNumeric(caObj, out float caVal))
                                state.values["CookedAmount"] = new SavedEntry { type = caObj.GetType().AssemblyQualifiedName!, value = caVal };
                        }

                        if (TryGetKey("Fuel", out DataEntryKey fuelKey))
                        {
                            if (TryGetEntryObject(inst, fuelKey, out object fuelObj) && TryReadEntryNumeric(fuelObj, out float fuelVal))
                                state.values["Fuel"] = new SavedEntry { type = fuelObj.GetType().AssemblyQualifiedName!, value = fuelVal };
                        }
                        
                        if (TryGetKey("Color", out DataEntryKey colorKey))
                        {
                            if (TryGetEntryObject(inst, colorKey, out object colorObj) && TryReadEntryNumeric(colorObj, out float colorVal))
                                state.values["Color"] = new SavedEntry { type = colorObj.GetType().AssemblyQualifiedName!, value = colorVal };
                        }
                        
                        if (TryGetKey("Scale", out DataEntryKey scaleKey))
                        {
                            if (TryGetEntryObject(inst, scaleKey, out object scaleObj) && TryReadEntryNumeric(scaleObj, out float scaleVal))
                                state.values["Scale"] = new SavedEntry { type = scaleObj.GetType().AssemblyQualifiedName!, value = scaleVal };
                        }

                        if (TryGetKey("value__", out DataEntryKey valueKey))
                        {
                            if (TryGetEntryObject(inst, valueKey, out object valueObj) && TryReadEntryNumeric(valueObj, out float valueVal))
                                state.values["value__"] = new SavedEntry { type = valueObj.GetType().AssemblyQualifiedName!, value = valueVal };
                        }
                        
                        if (TryGetKey("Used", out DataEntryKey usedKey))
                        {
                            if (TryGetEntryObject(inst, usedKey, out object usedObj) && TryReadEntryNumeric(usedObj, out float usedVal))
                                state.values["Used"] = new SavedEntry { type = usedObj.GetType().AssemblyQualifiedName!, value = usedVal };
                        }
                        
                        if (TryGetKey("SpawnedBees", out DataEntryKey spawnedBeesKey))
                        {
                            if (TryGetEntryObject(inst, spawnedBeesKey, out object spawnedBeesObj) && TryReadEntryNumeric(spawnedBeesObj, out float spawnedBeesVal))
                                state.values["SpawnedBees"] = new SavedEntry { type = spawnedBeesObj.GetType().AssemblyQualifiedName!, value = spawnedBeesVal };
                        }
                        
                        if (TryGetKey("ScreamTime", out DataEntryKey screamTimeKey))
                        {
                            if (TryGetEntryObject(inst, screamTimeKey, out object screamTimeObj) && TryReadEntryNumeric(screamTimeObj, out float screamTimeVal))
                                state.values["ScreamTime"] = new SavedEntry { type = screamTimeObj.GetType().AssemblyQualifiedName!, value = screamTimeVal };
                        }

                        if (TryGetKey("FlareActive", out DataEntryKey flareActiveKey))
                        {
                            if (TryGetEntryObject(inst, flareActiveKey, out object flareActiveObj) && TryReadEntryNumeric(flareActiveObj, out float flareActiveVal))
                                state.values["FlareActive"] = new SavedEntry { type = flareActiveObj.GetType().AssemblyQualifiedName!, value = flareActiveVal };
                        }

                        if (TryGetKey("InstanceID", out DataEntryKey instanceIDKey))
                        {
                            if (TryGetEntryObject(inst, instanceIDKey, out object instanceIDObj) && TryReadEntryNumeric(instanceIDObj, out float instanceIDVal))
                                state.values["InstanceID"] = new SavedEntry { type = instanceIDObj.GetType().AssemblyQualifiedName!, value = instanceIDVal };
                        }

                        // slotIdx advances only for saved items. Slots [A, empty, B] give A
                        // slotIndex 0 and B slotIndex 1.
                        items.Add(state);
                        slotIdx++;
                    }
                }
                
                var backpackData = GetBackpackData(player);
                var backpackItems = new List<SavedBackpackItemState>();
                
                try
                {
                    if (backpackData != null && backpackData.itemSlots != null)
                    {
                        // The byte counter matches SavedBackpackItemState.slotIndex and stores the
                        // backpack's real slot position.
                        for (byte bpSlotIdx = 0; bpSlotIdx < backpackData.itemSlots.Length; bpSlotIdx++)
                        {
                            var bpSlot = backpackData.itemSlots[bpSlotIdx];
                            if (bpSlot == null || bpSlot.IsEmpty()) continue;
                            var prefab = bpSlot.prefab;
                            if (prefab == null) continue;
                            var inst = bpSlot.data;
                            if (inst == null) continue;

                            var bpState = new SavedBackpackItemState
                            {
                                slotIndex = bpSlotIdx,
                                itemId = bpSlot.prefab.itemID
                            };
                            
                            if (TryGetKey("ItemUses", out DataEntryKey iuKey))
                            {
                                if (TryGetEntryObject(inst, iuKey, out object iuObj) && TryReadEntryNumeric(iuObj, out float iuVal) && prefab.itemID != 66)
                                    bpState.values["ItemUses"] = new SavedEntry { type = iuObj.GetType().AssemblyQualifiedName!, value = iuVal };
                            }
                            
                            if (TryGetKey("PetterItemUses", out DataEntryKey piuKey))
                            {
                                if (TryGetEntryObject(inst, piuKey, out object piuObj) && TryReadEntryNumeric(piuObj, out float piuVal))
                                    bpState.values["PetterItemUses"] = new SavedEntry { type = piuObj.GetType().AssemblyQualifiedName!, value = piuVal };
                            }
                            
                            if (TryGetKey("UseRemainingPercentage", out DataEntryKey urpKey))
                            {
                                if (TryGetEntryObject(inst, urpKey, out object urpObj) && TryReadEntryNumeric(urpObj, out float urpVal) && prefab.itemID != 66)
                                    bpState.values["UseRemainingPercentage"] = new SavedEntry { type = urpObj.GetType().AssemblyQualifiedName!, value = urpVal };
                            }

                            if (TryGetKey("CookedAmount", out DataEntryKey caKey))
                            {
                                if (TryGetEntryObject(inst, caKey, out object caObj) && TryReadEntryNumeric(caObj, out float caVal))
                                    bpState.values["CookedAmount"] = new SavedEntry { type = caObj.GetType().AssemblyQualifiedName!, value = caVal };
                            }

                            if (TryGetKey("Fuel", out DataEntryKey fuelKey))
                            {
                                if (TryGetEntryObject(inst, fuelKey, out object fuelObj) && TryReadEntryNumeric(fuelObj, out float fuelVal))
                                    bpState.values["Fuel"] = new SavedEntry { type = fuelObj.GetType().AssemblyQualifiedName!, value = fuelVal };
                            }
                            
                            if (TryGetKey("Color", out DataEntryKey colorKey))
                            {
                                if (TryGetEntryObject(inst, colorKey, out object colorObj) && TryReadEntryNumeric(colorObj, out float colorVal))
                                    bpState.values["Color"] = new SavedEntry { type = colorObj.GetType().AssemblyQualifiedName!, value = colorVal };
                            }
                            
                            if (TryGetKey("Scale", out DataEntryKey scaleKey))
                            {
                                if (TryGetEntryObject(inst, scaleKey, out object scaleObj) && TryReadEntryNumeric(scaleObj, out float scaleVal))
                                    bpState.values["Scale"] = new SavedEntry { type = scaleObj.GetType().AssemblyQualifiedName!, value = scaleVal };
                            }

                            if (TryGetKey("value__", out DataEntryKey valueKey))
                            {
                                if (TryGetEntryObject(inst, valueKey, out object valueObj) && TryReadEntryNumeric(valueObj, out float valueVal))
                                    bpState.values["value__"] = new SavedEntry { type = valueObj.GetType().AssemblyQualifiedName!, value = valueVal };
                            }
                            
                            if (TryGetKey("Used", out DataEntryKey usedKey))
                            {
                                if (TryGetEntryObject(inst, usedKey, out object usedObj) && TryReadEntryNumeric(usedObj, out float usedVal))
                                    bpState.values["Used"] = new SavedEntry { type = usedObj.GetType().AssemblyQualifiedName!, value = usedVal };
                            }
                            
                            if (TryGetKey("SpawnedBees", out DataEntryKey spawnedBeesKey))
                            {
                                if (TryGetEntryObject(inst, spawnedBeesKey, out object spawnedBeesObj) && TryReadEntryNumeric(spawnedBeesObj, out float spawnedBeesVal))
                                    bpState.values["SpawnedBees"] = new SavedEntry { type = spawnedBeesObj.GetType().AssemblyQualifiedName!, value = spawnedBeesVal };
                            }
                            
                            if (TryGetKey("ScreamTime", out DataEntryKey screamTimeKey))
                            {
                                if (TryGetEntryObject(inst, screamTimeKey, out object screamTimeObj) && TryReadEntryNumeric(screamTimeObj, out float screamTimeVal))
                                    bpState.values["ScreamTime"] = new SavedEntry { type = screamTimeObj.GetType().AssemblyQualifiedName!, value = screamTimeVal };
                            }

                            if (TryGetKey("FlareActive", out DataEntryKey flareActiveKey))
                            {
                                if (TryGetEntryObject(inst, flareActiveKey, out object flareActiveObj) && TryReadEntryNumeric(flareActiveObj, out float flareActiveVal))
                                    bpState.values["FlareActive"] = new SavedEntry { type = flareActiveObj.GetType().AssemblyQualifiedName!, value = flareActiveVal };
                            }

                            if (TryGetKey("InstanceID", out DataEntryKey instanceIDKey))
                            {
                                if (TryGetEntryObject(inst, instanceIDKey, out object instanceIDObj) && TryReadEntryNumeric(instanceIDObj, out float instanceIDVal))
                                    bpState.values["InstanceID"] = new SavedEntry { type = instanceIDObj.GetType().AssemblyQualifiedName!, value = instanceIDVal };
                            }

                            backpackItems.Add(bpState);
                        }
                    }
                }
                catch { }

                var afflictions = Character.localCharacter.refs.afflictions;
                
                MapHandler? mapHandler = GetMapHandler();

                // With no MapHandler found the segment is stored as Start, which makes a later
                // load skip the segment jump.
                var data = new SaveData
                {
                    settingsVersion = this.settingsVersion,
                    posX = pos.x,
                    posY = pos.y,
                    posZ = pos.z,
                    sceneName = scene,
                    segment = mapHandler != null ? mapHandler.GetCurrentSegment() : Segment.Start,
                    hasBackpack = player.backpackSlot != null && player.backpackSlot.hasBackpack,
                    isSkeleton = Character.localCharacter.data.isSkeleton,
                    inventoryItemStates = items,
                    backpackItemStates = backpackItems,
                    afflictions_current = afflictions.currentStatuses.ToArray()
                };

                File.WriteAllText(filename!, JsonConvert.SerializeObject(data, Formatting.Indented));
                ShowMessage("Saved game progress", Color.green, 4f);
                Logger.LogInfo($"[Checkpoint_Save] Position + inventory saved. Pos: {pos} Scene: {scene}, Items: {items.Count}");
            }
            catch (Exception ex)
            {
                ShowMessage("Something went wrong while saving progress =(", Color.red, 5f);
                Logger.LogError($"[Checkpoint_Save] Error while saving progress: {ex}");
            }
        }

        /// <summary>
        /// Only the master deletes the existing co-op saves for the current ascent, or the
        /// legacy-named files in legacy mode, before writing new ones. After a save, the folder
        /// holds files only for players present at that moment. Each Player is matched to the
        /// Character with the same user id, and one file is written per match.
        /// </summary>
        public void SavePlayerCoop()
        {
            try
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    try
                    {
                        var files = Directory.GetFiles(Path.Combine(Paths.PluginPath + @"\Checkpoint_Save\Coop"));
                        foreach (var file in files)
                        {
                            if (!configLegacySaveFile.Value)
                            {
                                // Example: with ascent 1 this matches "peak_save_1_abc.json" but
                                // not "peak_save_10_abc.json", because the trailing underscore
                                // must come right after the ascent number.
                                if (file.Contains($"peak_save_{Ascents.currentAscent}_"))
                                {
                                    File.Delete(file);
                                }
                            }
                            else
                            {
                                if (file.Contains("peak_save_765"))
                                {
                                    File.Delete(file);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"[Checkpoint_Save] Error while deleting save files: {ex}");
                    }
                }
                // This overload of FindObjectsOfType skips inactive objects, so inactive Player
                // objects get no save file.
                foreach (Player player in UnityEngine.Object.FindObjectsOfType<Player>())
                {
                    foreach (Character ch in Character.AllCharacters)
                    {
                        if (NetworkingUtilities.GetUserId(ch.player) == NetworkingUtilities.GetUserId(player))
                        {
                            if (player == null)
                            {
                                ShowMessage("No Player found – cannot save progress!", Color.red, 5f);
                                Logger.LogError("[Checkpoint_Save] no Player found – cannot save progress.");
                                return;
                            }
                            
                            var filename = GetPlayerSaveFile(NetworkingUtilities.GetUserId(player));
                            
                            Vector3 pos;
                            if (ch != null)
                            {
                                // Each player's position comes from their own matched Character,
                                // not from the local character used by the offline save.
                                pos = ch.Head; 
                            }
                            else
                            {
                                Logger.LogWarning("[Checkpoint_Save] Character.localCharacter is null – used player.transform as fallback.");
                                pos = player.transform.position;
                            }
                            
                            var scene = SceneManager.GetActiveScene().name;
                            
                            var items = new List<SavedItemState>();
                            if (player.itemSlots != null)
                            {
                                int slotIdx = 0;
                                foreach (var slot in player.itemSlots)
                                {
                                    if (slot == null || slot.IsEmpty()) continue;
                        
                                    var prefab = slot.prefab;
                                    if (prefab == null) continue;
                        
                                    var inst = slot.data;
                                    if (inst == null) continue;

                                    var state = new SavedItemState { itemId = prefab.itemID, slotIndex = slotIdx };
                        
                                    if (TryGetKey("ItemUses", out DataEntryKey iuKey))
                                    {
                                        if (TryGetEntryObject(inst, iuKey, out object iuObj) && TryReadEntryNumeric(iuObj, out float iuVal) && prefab.itemID != 66)
                                            state.values["ItemUses"] = new SavedEntry { type = iuObj.GetType().AssemblyQualifiedName! , value = iuVal };
                                    }
                        
                                    if (TryGetKey("PetterItemUses", out DataEntryKey piuKey))
                                    {
                                        if (TryGetEntryObject(inst, piuKey, out object piuObj) && TryReadEntryNumeric(piuObj, out float piuVal))
                                            state.values["PetterItemUses"] = new SavedEntry { type = piuObj.GetType().AssemblyQualifiedName!, value = piuVal };
                                    }
                        
                                    if (TryGetKey("UseRemainingPercentage", out DataEntryKey urpKey))
                                    {
                                        if (TryGetEntryObject(inst, urpKey, out object urpObj) && TryReadEntryNumeric(urpObj, out float urpVal) && prefab.itemID != 66)
                                            state.values["UseRemainingPercentage"] = new SavedEntry { type = urpObj.GetType().AssemblyQualifiedName!, value = urpVal };
                                    }

                                    if (TryGetKey("CookedAmount", out DataEntryKey caKey))
                                    {
                                        if (TryGetEntryObject(inst, caKey, out object caObj) && TryReadEntryNumeric(caObj, out float caVal))
                                            state.values["CookedAmount"] = new SavedEntry { type = caObj.GetType().AssemblyQualifiedName!, value = caVal };
                                    }

                                    if (TryGetKey("Fuel", out DataEntryKey fuelKey))
                                    {
                                        if (TryGetEntryObject(inst, fuelKey, out object fuelObj) && TryReadEntryNumeric(fuelObj, out float fuelVal))
                                            state.values["Fuel"] = new SavedEntry { type = fuelObj.GetType().AssemblyQualifiedName!, value = fuelVal };
                                    }
                        
                                    if (TryGetKey("Color", out DataEntryKey colorKey))
                                    {
                                        if (TryGetEntryObject(inst, colorKey, out object colorObj) && TryReadEntryNumeric(colorObj, out float colorVal))
                                            state.values["Color"] = new SavedEntry { type = colorObj.GetType().AssemblyQualifiedName!, value = colorVal };
                                    }
                        
                                    if (TryGetKey("Scale", out DataEntryKey scaleKey))
                                    {
                                        if (TryGetEntryObject(inst, scaleKey, out object scaleObj) && TryReadEntryNumeric(scaleObj, out float scaleVal))
                                            state.values["Scale"] = new SavedEntry { type = scaleObj.GetType().AssemblyQualifiedName!, value = scaleVal };
                                    }

                                    if (TryGetKey("value__", out DataEntryKey valueKey))
                                    {
                                        if (TryGetEntryObject(inst, valueKey, out object valueObj) && TryReadEntryNumeric(valueObj, out float valueVal))
                                            state.values["value__"] = new SavedEntry { type = valueObj.GetType().AssemblyQualifiedName!, value = valueVal };
                                    }
                        
                                    if (TryGetKey("Used", out DataEntryKey usedKey))
                                    {
                                        if (TryGetEntryObject(inst, usedKey, out object usedObj) && TryReadEntryNumeric(usedObj, out float usedVal))
                                            state.values["Used"] = new SavedEntry { type = usedObj.GetType().AssemblyQualifiedName!, value = usedVal };
                                    }
                        
                                    if (TryGetKey("SpawnedBees", out DataEntryKey spawnedBeesKey))
                                    {
                                        if (TryGetEntryObject(inst, spawnedBeesKey, out object spawnedBeesObj) && TryReadEntryNumeric(spawnedBeesObj, out float spawnedBeesVal))
                                            state.values["SpawnedBees"] = new SavedEntry { type = spawnedBeesObj.GetType().AssemblyQualifiedName!, value = spawnedBeesVal };
                                    }
                        
                                    if (TryGetKey("ScreamTime", out DataEntryKey screamTimeKey))
                                    {
                                        if (TryGetEntryObject(inst, screamTimeKey, out object screamTimeObj) && TryReadEntryNumeric(screamTimeObj, out float screamTimeVal))
                                            state.values["ScreamTime"] = new SavedEntry { type = screamTimeObj.GetType().AssemblyQualifiedName!, value = screamTimeVal };
                                    }

                                    if (TryGetKey("FlareActive", out DataEntryKey flareActiveKey))
                                    {
                                        if (TryGetEntryObject(inst, flareActiveKey, out object flareActiveObj) && TryReadEntryNumeric(flareActiveObj, out float flareActiveVal))
                                            state.values["FlareActive"] = new SavedEntry { type = flareActiveObj.GetType().AssemblyQualifiedName!, value = flareActiveVal };
                                    }

                                    if (TryGetKey("InstanceID", out DataEntryKey instanceIDKey))
                                    {
                                        if (TryGetEntryObject(inst, instanceIDKey, out object instanceIDObj) && TryReadEntryNumeric(instanceIDObj, out float instanceIDVal))
                                            state.values["InstanceID"] = new SavedEntry { type = instanceIDObj.GetType().AssemblyQualifiedName!, value = instanceIDVal };
                                    }

                                    items.Add(state);
                                    slotIdx++;
                                }
                            }
                
                            var backpackData = GetBackpackData(player);
                            var backpackItems = new List<SavedBackpackItemState>();
                
                            try
                            {
                                if (backpackData != null && backpackData.itemSlots != null)
                                {
                                    for (byte bpSlotIdx = 0; bpSlotIdx < backpackData.itemSlots.Length; bpSlotIdx++)
                                    {
                                        var bpSlot = backpackData.itemSlots[bpSlotIdx];
                                        if (bpSlot == null || bpSlot.IsEmpty()) continue;
                                        var prefab = bpSlot.prefab;
                                        if (prefab == null) continue;
                                        var inst = bpSlot.data;
                                        if (inst == null) continue;

                                        var bpState = new SavedBackpackItemState
                                        {
                                            slotIndex = bpSlotIdx,
                                            itemId = bpSlot.prefab.itemID
                                        };
                            
                                        if (TryGetKey("ItemUses", out DataEntryKey iuKey))
                                        {
                                            if (TryGetEntryObject(inst, iuKey, out object iuObj) && TryReadEntryNumeric(iuObj, out float iuVal) && prefab.itemID != 66)
                                                bpState.values["ItemUses"] = new SavedEntry { type = iuObj.GetType().AssemblyQualifiedName!, value = iuVal };
                                        }
                            
                                        if (TryGetKey("PetterItemUses", out DataEntryKey piuKey))
                                        {
                                            if (TryGetEntryObject(inst, piuKey, out object piuObj) && TryReadEntryNumeric(piuObj, out float piuVal))
                                                bpState.values["PetterItemUses"] = new SavedEntry { type = piuObj.GetType().AssemblyQualifiedName!, value = piuVal };
                                        }
                            
                                        if (TryGetKey("UseRemainingPercentage", out DataEntryKey urpKey))
                                        {
                                            if (TryGetEntryObject(inst, urpKey, out object urpObj) && TryReadEntryNumeric(urpObj, out float urpVal) && prefab.itemID != 66)
                                                bpState.values["UseRemainingPercentage"] = new SavedEntry { type = urpObj.GetType().AssemblyQualifiedName!, value = urpVal };
                                        }

                                        if (TryGetKey("CookedAmount", out DataEntryKey caKey))
                                        {
                                            if (TryGetEntryObject(inst, caKey, out object caObj) && TryReadEntryNumeric(caObj, out float caVal))
                                                bpState.values["CookedAmount"] = new SavedEntry { type = caObj.GetType().AssemblyQualifiedName!, value = caVal };
                                        }

                                        if (TryGetKey("Fuel", out DataEntryKey fuelKey))
                                        {
                                            if (TryGetEntryObject(inst, fuelKey, out object fuelObj) && TryReadEntryNumeric(fuelObj, out float fuelVal))
                                                bpState.values["Fuel"] = new SavedEntry { type = fuelObj.GetType().AssemblyQualifiedName!, value = fuelVal };
                                        }
                            
                                        if (TryGetKey("Color", out DataEntryKey colorKey))
                                        {
                                            if (TryGetEntryObject(inst, colorKey, out object colorObj) && TryReadEntryNumeric(colorObj, out float colorVal))
                                                bpState.values["Color"] = new SavedEntry { type = colorObj.GetType().AssemblyQualifiedName!, value = colorVal };
                                        }
                            
                                        if (TryGetKey("Scale", out DataEntryKey scaleKey))
                                        {
                                            if (TryGetEntryObject(inst, scaleKey, out object scaleObj) && TryReadEntryNumeric(scaleObj, out float scaleVal))
                                                bpState.values["Scale"] = new SavedEntry { type = scaleObj.GetType().AssemblyQualifiedName!, value = scaleVal };
                                        }

                                        if (TryGetKey("value__", out DataEntryKey valueKey))
                                        {
                                            if (TryGetEntryObject(inst, valueKey, out object valueObj) && TryReadEntryNumeric(valueObj, out float valueVal))
                                                bpState.values["value__"] = new SavedEntry { type = valueObj.GetType().AssemblyQualifiedName!, value = valueVal };
                                        }
                            
                                        if (TryGetKey("Used", out DataEntryKey usedKey))
                                        {
                                            if (TryGetEntryObject(inst, usedKey, out object usedObj) && TryReadEntryNumeric(usedObj, out float usedVal))
                                                bpState.values["Used"] = new SavedEntry { type = usedObj.GetType().AssemblyQualifiedName!, value = usedVal };
                                        }
                            
                                        if (TryGetKey("SpawnedBees", out DataEntryKey spawnedBeesKey))
                                        {
                                            if (TryGetEntryObject(inst, spawnedBeesKey, out object spawnedBeesObj) && TryReadEntryNumeric(spawnedBeesObj, out float spawnedBeesVal))
                                                bpState.values["SpawnedBees"] = new SavedEntry { type = spawnedBeesObj.GetType().AssemblyQualifiedName!, value = spawnedBeesVal };
                                        }
                            
                                        if (TryGetKey("ScreamTime", out DataEntryKey screamTimeKey))
                                        {
                                            if (TryGetEntryObject(inst, screamTimeKey, out object screamTimeObj) && TryReadEntryNumeric(screamTimeObj, out float screamTimeVal))
                                                bpState.values["ScreamTime"] = new SavedEntry { type = screamTimeObj.GetType().AssemblyQualifiedName!, value = screamTimeVal };
                                        }

                                        if (TryGetKey("FlareActive", out DataEntryKey flareActiveKey))
                                        {
                                            if (TryGetEntryObject(inst, flareActiveKey, out object flareActiveObj) && TryReadEntryNumeric(flareActiveObj, out float flareActiveVal))
                                                bpState.values["FlareActive"] = new SavedEntry { type = flareActiveObj.GetType().AssemblyQualifiedName!, value = flareActiveVal };
                                        }

                                        if (TryGetKey("InstanceID", out DataEntryKey instanceIDKey))
                                        {
                                            if (TryGetEntryObject(inst, instanceIDKey, out object instanceIDObj) && TryReadEntryNumeric(instanceIDObj, out float instanceIDVal))
                                                bpState.values["InstanceID"] = new SavedEntry { type = instanceIDObj.GetType().AssemblyQualifiedName!, value = instanceIDVal };
                                        }

                                        backpackItems.Add(bpState);
                                    }
                                }
                            }
                            catch { }

                            // Afflictions and the skeleton flag are also read from the matched
                            // character, so every player's file holds that player's own state.
                            var afflictions = ch.refs.afflictions;
                
                            MapHandler? mapHandler = GetMapHandler();

                            var playerData = new SaveData
                            {
                                settingsVersion = this.settingsVersion,
                                posX = pos.x,
                                posY = pos.y,
                                posZ = pos.z,
                                sceneName = scene,
                                segment = mapHandler != null ? mapHandler.GetCurrentSegment() : Segment.Start,
                                hasBackpack = player.backpackSlot != null && player.backpackSlot.hasBackpack,
                                isSkeleton = ch.data.isSkeleton,
                                inventoryItemStates = items,
                                backpackItemStates = backpackItems,
                                afflictions_current = afflictions.currentStatuses.ToArray()
                            };

                            File.WriteAllText(filename!, JsonConvert.SerializeObject(playerData, Formatting.Indented));
                            // The message and its RPC run once per saved player. A save with three
                            // players shows it three times, and each copy replaces the one before.
                            ShowMessage("Saved game progress", Color.green, 4f);
                            pv.RPC("RPC_SendMessage", RpcTarget.Others, "Saved game progress", $"{Color.green.r},{Color.green.g},{Color.green.b}", "4");
                            Logger.LogInfo($"[Checkpoint_Save] Position + inventory saved. Pos: {pos} Scene: {scene}, Items: {items.Count}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMessage("Something went wrong while saving progress =(", Color.red, 5f);
                Logger.LogError($"[Checkpoint_Save] Error while saving progress: {ex}");
            }
        }
        
        /// <summary>
        /// Checks run in this order: not in the Airport scene, host only, one-time rule,
        /// once-per-round rule, then the 15-second cooldown. After that the file is resolved and
        /// read, and the segment jump and inventory restore start. The loader's own offline save
        /// determines whether a save exists.
        /// </summary>
        public void LoadPlayerOffline()
        {
            try
            {
                if (SceneManager.GetActiveScene().name == "Airport")
                {
                    ShowMessage("Please load into a level first.", Color.red, 3f);
                    Logger.LogError("[Checkpoint_Save] Tried to load save at Airport!");
                    return;
                }

                if (!PhotonNetwork.IsMasterClient)
                {
                    ShowMessage("Only the host can load the save!", Color.red, 3f);
                    Logger.LogError("[Checkpoint_Save] Tried to load as client!");
                    return;
                }

                // The hardmode check comes before the legacy check, so the hardmode refusal
                // applies even when legacy load is enabled.
                if (loadedSaveFileThisRound && configOnetimeLoad.Value)
                {
                    ShowMessage("You can load only once in Hardmode!", Color.red, 3f);
                    Logger.LogError("[Checkpoint_Save] Tried to load again in Hardmode!");
                    return;
                }
                    
                if (loadedSaveFileThisRound && !configLegacyLoad.Value)
                {
                    ShowMessage("You can load only once per round!", Color.red, 3f);
                    Logger.LogError("[Checkpoint_Save] Tried to load again in one round!");
                    return;
                }
                if (LoadCooldownUntil > Time.time)
                {
                    // Example: 14.6 seconds left shows "15 seconds". 0.4 seconds left shows "0
                    // second", because Convert.ToInt32 rounds to the nearest integer and the
                    // plural is used only above 1.
                    string plural = LoadCooldownUntil - Time.time > 1f ? "seconds" : "second";   
                    ShowMessage($"Please wait {Convert.ToInt32(LoadCooldownUntil - Time.time)} {plural} before loading again.", Color.red, 3f);
                    return;
                }
                string file = null!;
                try
                {
                    // Offline paths ignore the user id, so an empty string is enough.
                    file = GetPlayerSaveFile("")!;   
                }
                catch
                {
                    file = null!;
                }
                
                // File.Exists returns false for a null path, so a path failure is reported as a
                // missing save file.
                if (!File.Exists(file))
                {
                    ShowMessage("No save file found!", Color.red, 4f);
                    Logger.LogWarning("[Checkpoint_Save] No save file found.");
                    return;
                }

                var player = GetLocalPlayer();
                var json = File.ReadAllText(file);
                var data = JsonConvert.DeserializeObject<SaveData>(json);


                // Both coroutines start in the same frame and run side by side. The inventory
                // restore waits its own 30 frames, independently of the segment jump.
                StartCoroutine(JumpToMapSegment(data!));
                StartCoroutine(LoadInventoryDelayed());

                ShowMessage("Save game loaded!", Color.cyan, 4f);
                // A successful load starts the 15-second load cooldown and moves the campfire
                // cooldown into the past, so the next qualifying campfire saves at once.
                LoadCooldownUntil = Time.time + 15f;
                CampfireSaveCooldownUntil = Time.time - 1f;
                loadedSaveFileThisRound = true;
            }
            catch (Exception ex)
            {
                ShowMessage("Error while loading save file!", Color.red, 5f);
                Logger.LogError($"[Checkpoint_Save] Error while loading save file: {ex}");
                // After a failed load the cooldown is cleared, so another attempt can be made
                // straight away.
                LoadCooldownUntil = Time.time - 1f;
            }
        }
        
        /// <summary>
        /// Runs the same guards as the offline load. Only the host's own file is checked for
        /// existence; LoadInventoryDelayed then restores every player from their own files. The
        /// "loaded" message is also sent to the other clients.
        /// </summary>
        public void LoadPlayerCoop()
        {
            try
            {
                if (SceneManager.GetActiveScene().name == "Airport")
                {
                    ShowMessage("Please load into a level first.", Color.red, 3f);
                    Logger.LogError("[Checkpoint_Save] Tried to load save at Airport!");
                    return;
                }

                if (!PhotonNetwork.IsMasterClient)
                {
                    ShowMessage("Only the host can load the save!", Color.red, 3f);
                    Logger.LogError("[Checkpoint_Save] Tried to load as client!");
                    return;
                }

                if (loadedSaveFileThisRound && configOnetimeLoad.Value)
                {
                    ShowMessage("You can load only once in Hardmode!", Color.red, 3f);
                    Logger.LogError("[Checkpoint_Save] Tried to load again in Hardmode!");
                    return;
                }
                    
                if (loadedSaveFileThisRound && !configLegacyLoad.Value)
                {
                    ShowMessage("You can load only once per round!", Color.red, 3f);
                    Logger.LogError("[Checkpoint_Save] Tried to load again in one round!");
                    return;
                }
                if (LoadCooldownUntil > Time.time)
                {
                    string plural = LoadCooldownUntil - Time.time > 1f ? "seconds" : "second";   
                    ShowMessage($"Please wait {Convert.ToInt32(LoadCooldownUntil - Time.time)} {plural} before loading again.", Color.red, 3f);
                    return;
                }

                var player = GetLocalPlayer();
                string file = null!;
                try
                {
                    file = GetPlayerSaveFile(NetworkingUtilities.GetUserId(player))!;   
                }
                catch
                {
                    file = null!;
                }
                
                if (!File.Exists(file))
                {
                    ShowMessage("No save file found!", Color.red, 4f);
                    Logger.LogWarning("[Checkpoint_Save] No save file found.");
                    return;
                }

                var json = File.ReadAllText(file);
                var data = JsonConvert.DeserializeObject<SaveData>(json);

                StartCoroutine(JumpToMapSegment(data!));
                StartCoroutine(LoadInventoryDelayed());

                ShowMessage("Save game loaded!", Color.cyan, 4f);
                pv.RPC("RPC_SendMessage", RpcTarget.Others, "Save game loaded!", $"{Color.cyan.r},{Color.cyan.g},{Color.cyan.b}", "4");
                LoadCooldownUntil = Time.time + 15f;
                CampfireSaveCooldownUntil = Time.time - 1f;
                loadedSaveFileThisRound = true;
            }
            catch (Exception ex)
            {
                ShowMessage("Error while loading save file!", Color.red, 5f);
                Logger.LogError($"[Checkpoint_Save] Error while loading save file: {ex}");
                LoadCooldownUntil = Time.time - 1f;
            }
        }

        /// <summary>
        /// Sent by non-master clients when they light a campfire. Only the master acts on it: it
        /// saves every player, starts its 60-second cooldown, and blocks further loads this round.
        /// </summary>
        [PunRPC]
        public void RPC_RequestSave()
        {
            Logger.LogInfo("[Checkpoint_Save] RPC: Save requested.");
            if (PhotonNetwork.IsMasterClient)
            {
                SavePlayerCoop();
                CampfireSaveCooldownUntil = Time.time + 60f;
                loadedSaveFileThisRound = true;
            }
        }

        /// <summary>
        /// Gives non-master clients the same 60-second cooldown as the master, so they do not send
        /// their own save requests for campfires finished during that window.
        /// </summary>
        [PunRPC]
        public void RPC_RecentlyLitCampfire()
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                CampfireSaveCooldownUntil = Time.time + 60f;
            }
        }
        
        /// <summary>
        /// Called on every client during a segment jump and gives each one 20 seconds without fall
        /// damage.
        /// </summary>
        [PunRPC]
        public void RPC_RequestFalldamageProtection()
        {
            Logger.LogInfo("[Checkpoint_Save] RPC: Falldamage protection requested.");
            ActivateFallDamageProtection(20f);
        }
        
        /// <summary>
        /// Parses the "r,g,b" string and the duration sent by the master. Example: "0,1,0" with "4"
        /// shows a green message for 4 seconds.
        /// </summary>
        [PunRPC]
        public void RPC_SendMessage(string message, string color, string time)
        {
            string[] colorParts = color.Split(',');
            Color c = new Color(Convert.ToSingle(colorParts[0]), Convert.ToSingle(colorParts[1]), Convert.ToSingle(colorParts[2]));
            ShowMessage(message, c, Convert.ToSingle(time));
        }

        /// <summary>
        /// Convert.ToBoolean accepts "true" or "false" in any letter case. Any other text throws
        /// before the loading screen changes.
        /// </summary>
        [PunRPC]
        public void RPC_Loadingscreen(string enableLoadingScreen, string color, string message)
        {
            string[] colorParts = color.Split(',');
            Color c = new Color(Convert.ToSingle(colorParts[0]), Convert.ToSingle(colorParts[1]), Convert.ToSingle(colorParts[2]));
            LoadingScreen(Convert.ToBoolean(enableLoadingScreen), c, message);
        }

        /// <summary>
        /// Sent to the owner of the target player's view, and every receiver checks the id against
        /// its own local player, so only the intended player applies the statuses. They are copied
        /// only when the array lengths match exactly.
        /// </summary>
        [PunRPC]
        public void RPC_ApplyAfflictions(string userId, float[] statuses)
        {
            try
            {
                Player? player = GetLocalPlayer();
                if (player == null)
                {
                    Logger.LogWarning("[Checkpoint_Save] RPC_ApplyAfflictions: no local player.");
                    return;
                }

                if (NetworkingUtilities.GetUserId(player) != userId)
                    return;

                var ch = Character.localCharacter;
                if (ch == null)
                {
                    Logger.LogWarning("[Checkpoint_Save] RPC_ApplyAfflictions: no local Character.");
                    return;
                }

                var afflictions = ch.refs.afflictions;
                if (statuses != null && afflictions.currentStatuses != null && afflictions.currentStatuses.Length == statuses.Length)
                {
                    Array.Copy(statuses, afflictions.currentStatuses, afflictions.currentStatuses.Length);
                }
                else
                {
                    Logger.LogWarning("[Checkpoint_Save] RPC_ApplyAfflictions: length mismatch or null.");
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"[Checkpoint_Save] RPC_ApplyAfflictions error: {e}");
            }
        }
        
        /// <summary>
        /// Only the master records readiness. HashSet.Add returns false for an actor already in the
        /// set, so repeat reports add nothing and log nothing.
        /// </summary>
        [PunRPC]
        public void RPC_ClientReady(int actorNumber)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            if (_readyActors.Add(actorNumber))
            {
                Logger.LogInfo($"[Checkpoint_Save] Player {actorNumber} reported READY. ReadyCount={_readyActors.Count}/{PhotonNetwork.PlayerList.Length}");
            }
        }
    }
}
