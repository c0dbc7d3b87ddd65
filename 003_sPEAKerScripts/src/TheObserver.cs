/*
 * Keeps one networked record of whether the single sPEAKer item exists, where it is (in the world
 * or in someone's pocket) and which item ID it uses, and repairs the game when a client loses
 * sight of it. Spawn, destroy, pocket and unpocket events update the shared fields, and the master
 * client broadcasts existence to the others. A coroutine checks the record against the scene every
 * two seconds and moves through the ObserverState values from suspected to confirmed missing to
 * recovering. Recovery either asks the master for its view of the state or has the master purge
 * every copy and respawn the item as a drone near a chosen player. All RPCs go through one
 * PhotonView whose ID every client derives the same way.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static sPEAKer.Scripts.Controller;
using System.Security.Cryptography;
using System;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// Persistent singleton component. Every client holds one, and only the master client acts on
    /// the requests that change the world.
    /// </summary>
    public class TheObserver : MonoBehaviourPunCallbacks
    {
        private static TheObserver _instance;
        private PhotonView _photonView;
        /// <summary>
        /// Zero means unknown. The inventory checks and scans then report nothing, so a pocketed
        /// item cannot be confirmed.
        /// </summary>
        private ushort _sPEAKerItemID = 0;
        private bool _sPEAKerExists = false;
        private bool _isPocketed = false;
        /// <summary>
        /// Holds the character thought to hold the item. It also serves as the recovery target, so
        /// the recovery paths overwrite it even when nobody is holding the item.
        /// </summary>
        private Character _pocketedByCharacter = null;
        /// <summary>
        /// Cached result of FindsPEAKerController. It is cleared while pocketed because no world
        /// object exists then.
        /// </summary>
        private Controller _lastKnownController = null;
        /// <summary>
        /// -1 stands for no known view. It is sent to clients as part of the authoritative state.
        /// </summary>
        private int _lastKnownViewID = -1;
        private float _lastValidationTime = 0f;
        /// <summary>
        /// Seconds between runs of ValidateState.
        /// </summary>
        private const float VALIDATION_INTERVAL = 2f;
        /// <summary>
        /// A miss must last this long before recovery starts. With two-second checks, a miss first
        /// seen at t=0 is still under the limit at t=2 and t=4 and is confirmed at t=6, the third
        /// miss in a row.
        /// </summary>
        private const float MISSING_CONFIRMATION_TIMEOUT = 5f;
        private float _suspectedMissingStartTime = 0f;
        /// <summary>
        /// Healthy -&gt; SuspectedMissing -&gt; ConfirmedMissing -&gt; Recovering. Any successful
        /// sighting returns it to Healthy.
        /// </summary>
        private ObserverState _currentState = ObserverState.Healthy;
        /// <summary>
        /// Re-entry guard for the master's respawn sequence. It is set in AttemptDroneRecovery and
        /// cleared only in DelayedRespawn's finally block.
        /// </summary>
        private bool _isRecoveringDrone = false;

        /// <summary>
        /// Lazy accessor. It reuses a scene instance if one is found, otherwise it creates a
        /// persistent GameObject that holds the component, so the first caller after a scene change
        /// still gets the same observer.
        /// </summary>
        public static TheObserver Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindAnyObjectByType<TheObserver>();
                    if (_instance == null)
                    {
                        GameObject observerObject = new GameObject("sPEAKerObserver");
                        _instance = observerObject.AddComponent<TheObserver>();
                        DontDestroyOnLoad(observerObject);
                        Plugin.Log("[The Observer] Born.");
                    }
                }
                return _instance;
            }
        }
        /// <summary>
        /// Touching Instance is enough to find or create the observer and so start its validation
        /// coroutine from Awake.
        /// </summary>
        public static void EnsureInitialized()
        {
            Plugin.Log("[The Observer] Ensuring initialization.");
            var _ = Instance;
        }
        private void Awake()
        {
            Plugin.Log("[The Observer] I'm awake.");

            // A second copy, whether added by hand or created before the static was set, removes
            // itself so only one observer runs validation and answers RPCs.
            if (_instance != null && _instance != this)
            {
                Plugin.Log("[The Observer] Duplicate instance found. Destroying.");
                Destroy(gameObject);
                return;
            }
            _instance = this;
            _photonView = GetComponent<PhotonView>();

            // A view is only added when none is present. The ID comes from hashing a fixed string
            // and taking its first four bytes, so every client computes the same number without
            // negotiating and the RPCs reach the matching observer on each machine.
            if (_photonView == null)
            {
                _photonView = gameObject.AddComponent<PhotonView>();
                byte[] hash = System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("pritara.sPEAKer.Observer"));
                _photonView.ViewID = System.BitConverter.ToInt32(hash, 0);
            }
            DontDestroyOnLoad(gameObject);
            Plugin.Log("[The Observer] I now have network power. Commencing observation...");
            // Starts the endless validation loop. It lives as long as this persistent object.
            StartCoroutine(PeriodicStateValidation());
        }
        public bool DoessPEAKerExist()
        {
            return _sPEAKerExists;
        }
        public ushort GetsPEAKerItemID() => _sPEAKerItemID;
        public bool IsPocketed() => _isPocketed;
        /// <summary>
        /// Only the master may spawn. Even when the flag says no item exists, a scene scan can
        /// still find a controller; the flag is then corrected, rebroadcast to clients and the
        /// spawn is refused, so a stale flag cannot cause a second copy.
        /// </summary>
        public bool CanSpawnsPEAKer()
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                Plugin.Log("[The Observer] Spawn DENIED. You're not MasterClient.");
                return false;
            }
            if (_sPEAKerExists)
            {
                Plugin.Log("[The Observer] Spawn DENIED. sPEAKer already exists.");
                return false;
            }
            Controller actualController = FindsPEAKerController();
            if (actualController != null)
            {
                Plugin.Log("[The Observer] Faulty state detected: Controller exists, but sPEAKerExists flag is still false. Correcting state.");
                _sPEAKerExists = true;
                _lastKnownController = actualController;
                BroadcastExistenceState(true);
                return false;
            }
            return true;
        }
        /// <summary>
        /// The cached controller is reused while its object is alive. Otherwise the scene is
        /// scanned again, and the cache is overwritten with the result, which may be null.
        /// </summary>
        public Controller GetControllerInstance()
        {
            if (_lastKnownController != null && _lastKnownController.gameObject != null)
            {
                return _lastKnownController;
            }
            _lastKnownController = FindsPEAKerController();
            return _lastKnownController;
        }
        /// <summary>
        /// Recall needs, in order: the item to exist, a visible controller (a pocketed item has
        /// none), the item lying on the ground, and the drone not following anyone. Each failure
        /// logs its reason and returns false.
        /// </summary>
        public bool CanRecallsPEAKer()
        {
            if (!_sPEAKerExists)
            {
                Plugin.Log("[The Observer] Recall DENIED. sPEAKer does not exist.");
                return false;
            }
            Controller controller = GetControllerInstance();
            if (controller == null)
            {
                Plugin.Log("[The Observer] Recall DENIED. sPEAKer may be pocketed.");
                return false;
            }
            if (controller.item.itemState != ItemState.Ground)
            {
                Plugin.Log($"[The Observer] Recall DENIED. sPEAKer not in the ground (state: {controller.item.itemState})");
                return false;
            }
            if (controller.droneBehaviour.IsFollowingTarget())
            {
                Plugin.Log("[The Observer] Recall DENIED. sPEAKer is following someone.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Resets every tracking field to the state of a fresh world object before the item ID is
        /// settled, so a spawn after a pocket or a failed recovery starts clean.
        /// </summary>
        public void OnsPEAKerSpawned(Controller controller)
        {
            Plugin.Log("[The Observer] OnsPEAKerSpawned called.");
            _sPEAKerExists = true;
            _lastKnownController = controller;
            _isPocketed = false;
            _pocketedByCharacter = null;
            _currentState = ObserverState.Healthy;

            if (controller.item != null && controller.item.photonView != null)
            {
                _lastKnownViewID = controller.item.photonView.ViewID;
            }
            // ID precedence: a non-zero ID already on the item wins over the plugin's. If the item
            // has 0 and the plugin has, say, 42, then 42 is used and written into the item. If
            // both are 0 the ID stays 0 and the inventory lookups are disabled.
            ushort itemIDFromPlugin = Plugin.ItemID;
            ushort itemIDFromItem = controller.item != null ? controller.item.itemID : (ushort)0;
            if (itemIDFromItem != 0)
            {
                _sPEAKerItemID = itemIDFromItem;
                if (itemIDFromPlugin != itemIDFromItem)
                {
                    Plugin.Log($"[The Observer] Our Controller has a non-zero value. Hoo-ray. We will trust it for its efforts.", "warning");
                }
                else
                {
                    Plugin.Log($"[The Observer] ItemID confirmed: {_sPEAKerItemID}");
                }
            }
            else
            {
                if (itemIDFromPlugin == 0)
                {
                    _sPEAKerItemID = 0;
                    Plugin.Log("[The Observer] CRITICAL: ItemID is irrecoverable.", "error");
                }
                else
                {
                    _sPEAKerItemID = itemIDFromPlugin;
                    if (controller.item != null)
                    {
                        controller.item.itemID = itemIDFromPlugin;
                        Plugin.Log($"[The Observer] Controller's item was lacking an identity. It's okay, happens to the best of us. A new identity has been provided.", "warning");
                    }
                    else
                    {
                        Plugin.Log($"[The Observer] Using hardcoded itemID: {_sPEAKerItemID} (Controller item is null)", "warning");
                    }
                }
            }
            // Only the master broadcasts, because clients treat the master's flag as the truth in
            // RPC_SyncExistenceState.
            if (PhotonNetwork.IsMasterClient)
            {
                BroadcastExistenceState(true);
            }
            Plugin.Log($"[The Observer] sPEAKer spawned. ViewID: {_lastKnownViewID}, ItemID: {_sPEAKerItemID}, State: {_currentState}");
        }
        /// <summary>
        /// Clears everything, including the ViewID, and tells clients the item is gone. Validation
        /// then stays Healthy because the existence flag is false.
        /// </summary>
        public void OnsPEAKerDestroyed()
        {
            Plugin.Log("[The Observer] OnsPEAKerDestroyed called.");
            _sPEAKerExists = false;
            _lastKnownController = null;
            _isPocketed = false;
            _pocketedByCharacter = null;
            _lastKnownViewID = -1;
            _currentState = ObserverState.Healthy;
            if (PhotonNetwork.IsMasterClient)
            {
                BroadcastExistenceState(false);
            }
            Plugin.Log("[The Observer] sPEAKer destroyed. State reset.");
        }
        /// <summary>
        /// Existence stays true while pocketed. Clearing the controller makes GetControllerInstance
        /// rescan instead of returning a destroyed reference. The log line needs the character's
        /// PhotonView and owner to be present.
        /// </summary>
        public void OnsPEAKerPocketed(Character pocketedBy)
        {
            Plugin.Log($"[The Observer] OnsPEAKerPocketed by {pocketedBy.photonView.Owner.NickName}.");
            _isPocketed = true;
            _pocketedByCharacter = pocketedBy;
            _lastKnownController = null;
            Plugin.Log($"[The Observer] sPEAKer pocketed. Controller cleared, sPEAKerExists: {_sPEAKerExists}");
        }
        /// <summary>
        /// Takes the new world controller and its view ID. The existence flag is left as it was,
        /// since pocketing never cleared it.
        /// </summary>
        public void OnsPEAKerUnpocketed(Controller controller)
        {
            Plugin.Log("[The Observer] OnsPEAKerUnpocketed called.");
            _isPocketed = false;
            _pocketedByCharacter = null;
            _lastKnownController = controller;
            if (controller.item != null && controller.item.photonView != null)
            {
                _lastKnownViewID = controller.item.photonView.ViewID;
            }
            Plugin.Log($"[The Observer] sPEAKer unpocketed. ViewID: {_lastKnownViewID}.");
        }
        /// <summary>
        /// Same reset as OnsPEAKerDestroyed, but it also clears the suspicion timer and does not
        /// broadcast, so it only affects this client.
        /// </summary>
        public void ResetState()
        {
            Plugin.Log("[The Observer] We're resetting state.");
            _sPEAKerExists = false;
            _lastKnownController = null;
            _isPocketed = false;
            _pocketedByCharacter = null;
            _lastKnownViewID = -1;
            _currentState = ObserverState.Healthy;
            _suspectedMissingStartTime = 0f;
            Plugin.Log("[The Observer] State reset.");
        }
        /// <summary>
        /// Skips checks while outside a room. The wait comes first, so the first check runs two
        /// seconds after Awake.
        /// </summary>
        private IEnumerator PeriodicStateValidation()
        {
            while (true)
            {
                yield return new WaitForSeconds(VALIDATION_INTERVAL);
                if (!PhotonNetwork.InRoom) continue;
                ValidateState();
            }
        }
        /// <summary>
        /// Checks run from cheapest to most expensive: the flag, then a world controller, then the
        /// known holder's inventory, then every character's inventory. The first success resets the
        /// state to Healthy and the timer. Only when all of them fail does DetectDesyncState move
        /// the state machine forward.
        /// </summary>
        private void ValidateState()
        {
            _lastValidationTime = Time.time;
            if (!_sPEAKerExists)
            {
                _currentState = ObserverState.Healthy;
                return;
            }
            Controller controllerInWorld = FindsPEAKerController();
            if (controllerInWorld != null)
            {
                _lastKnownController = controllerInWorld;
                _currentState = ObserverState.Healthy;
                _suspectedMissingStartTime = 0f;
                return;
            }
            // A known holder is trusted only while the item is still in their slots or backpack.
            // If it is not, the case goes straight to the desync path without scanning other
            // players.
            if (_isPocketed && _pocketedByCharacter != null)
            {
                if (!IssPEAKerInInventory(_pocketedByCharacter))
                {
                    Plugin.Log("[The Observer] sPEAKer should be in " + _pocketedByCharacter.photonView.Owner.NickName + "'s pocket, but it's not. They have been robbed.", "error");
                    DetectDesyncState();
                    return;
                }
                _currentState = ObserverState.Healthy;
                _suspectedMissingStartTime = 0f;
                return;
            }
            // The fallback scan asks HasInAnySlot only. A hit adopts that character as the holder
            // so later checks take the cheaper path above.
            Character characterWithsPEAKer = FindPlayerWithsPEAKerInInventory();
            if (characterWithsPEAKer != null)
            {
                Plugin.Log("[The Observer] Found sPEAKer in " + characterWithsPEAKer.photonView.Owner.NickName + "'s pocket. Shame on them. Correcting state.", "warning");
                _isPocketed = true;
                _pocketedByCharacter = characterWithsPEAKer;
                _currentState = ObserverState.Healthy;
                _suspectedMissingStartTime = 0f;
                return;
            }
            DetectDesyncState();
        }
        /// <summary>
        /// Called on each failed check. From Healthy or Recovering it starts the timer. From
        /// SuspectedMissing it waits out MISSING_CONFIRMATION_TIMEOUT. From ConfirmedMissing, a
        /// state that AttemptDroneRecovery and DelayedRespawn also return to after failing, it
        /// retries recovery on every check.
        /// </summary>
        private void DetectDesyncState()
        {
            // A recovery that got no answer is suspected again, so it is asked for again.
            if (_currentState == ObserverState.Healthy || _currentState == ObserverState.Recovering)
            {
                _currentState = ObserverState.SuspectedMissing;
                _suspectedMissingStartTime = Time.time;
                Plugin.Log("[The Observer] Controller missing but should exist. Suspicious.", "warning");
            }
            // Runs in the same call that set the suspicion, so the elapsed time is zero on that
            // first pass and confirmation can only come on a later check.
            if (_currentState == ObserverState.SuspectedMissing)
            {
                float timeSinceSuspected = Time.time - _suspectedMissingStartTime;
                if (timeSinceSuspected >= MISSING_CONFIRMATION_TIMEOUT)
                {
                    _currentState = ObserverState.ConfirmedMissing;
                    Plugin.Log($"[The Observer] Controller has been missing for {timeSinceSuspected}s. We must recover.", "error");
                    TriggerRecovery();
                }
            }
            else if (_currentState == ObserverState.ConfirmedMissing)
            {
                TriggerRecovery();
            }
        }
        /// <summary>
        /// Changes the state to Recovering before acting. The next failed check therefore restarts
        /// suspicion instead of sending the same request every two seconds.
        /// </summary>
        private void TriggerRecovery()
        {
            if (_currentState != ObserverState.ConfirmedMissing) return;
            _currentState = ObserverState.Recovering;
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log("[The Observer] You are the host, and somehow have been desynced. Disgraceful.", "error");
                Plugin.Log("[The Observer] We must respawn sPEAKer.", "warning");
                AttemptDroneRecovery();
            }
            else
            {
                // A client with a known holder asks the master to respawn near that holder's
                // actor. Without one it first asks for the master's view, which may settle things
                // without a respawn.
                if (_isPocketed && _pocketedByCharacter != null)
                {
                    Plugin.Log("[The Observer] Requesting to respawn sPEAKer.", "warning");
                    int holderActorNumber = _pocketedByCharacter.photonView.Owner.ActorNumber;
                    _photonView.RPC(nameof(RPC_RequestDroneRecovery), RpcTarget.MasterClient, holderActorNumber);
                }
                else
                {
                    Plugin.Log("[The Observer] Hold on, I will ask Master what's real.", "warning");
                    _photonView.RPC(nameof(RPC_RequestAuthoritativeState), RpcTarget.MasterClient);
                }
            }
        }
        /// <summary>
        /// Looks in the character's own slots first, then walks the slots of a worn backpack. Any
        /// exception while reading the inventory is logged and counted as not found, so a failed
        /// lookup leads toward recovery rather than stopping validation.
        /// </summary>
        private bool IssPEAKerInInventory(Character character)
        {
            if (character == null || _sPEAKerItemID == 0) return false;
            try
            {
                if (character.player.HasInAnySlot(_sPEAKerItemID)) return true;
                if (character.player.backpackSlot.hasBackpack)
                {
                    var backpackData = character.player.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData backpackDataEntry) ? backpackDataEntry : null;
                    if (backpackData != null)
                    {
                        foreach (var slot in backpackData.itemSlots)
                        {
                            if (!slot.IsEmpty() && slot.prefab.itemID == _sPEAKerItemID) return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log("[The Observer] Error checking inventory for " + character.photonView.Owner.NickName + ": " + e.Message, "error");
                return false;
            }
        }
        /// <summary>
        /// Returns the first character in AllCharacters whose slots contain the ID. If a scan
        /// throws, it logs the error and returns null as if nothing was found.
        /// </summary>
        private Character FindPlayerWithsPEAKerInInventory()
        {
            if (_sPEAKerItemID == 0) return null;
            try
            {
                foreach (Character character in Character.AllCharacters)
                {
                    if (character != null && character.player.HasInAnySlot(_sPEAKerItemID))
                    {
                        Plugin.Log("[The Observer] Found sPEAKer in " + character.photonView.Owner.NickName + "'s inventory");
                        return character;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log("[The Observer] Error scanning inventories: " + e.Message, "error");
            }
            return null;
        }
        /// <summary>
        /// Master only, and guarded against overlap. The target is the last known holder, or else
        /// the master's own character. The purge is sent to all clients, this one included, before
        /// the delayed respawn starts, so no old copy stays next to the new one.
        /// </summary>
        private void AttemptDroneRecovery()
        {
            if (!PhotonNetwork.IsMasterClient) return;

            if (_isRecoveringDrone)
            {
                Plugin.Log("[The Observer] Drone recovery already in progress, ignoring.");
                return;
            }

            Character targetCharacter = _pocketedByCharacter;
            if (targetCharacter == null)
            {
                Plugin.Log("[The Observer] No last known holder. Falling back to master client.", "warning");
                Photon.Realtime.Player masterClient = PhotonNetwork.MasterClient;

                foreach (Character character in Character.AllCharacters)
                {
                    if (character != null && character.photonView.Owner == masterClient)
                    {
                        targetCharacter = character;
                        Plugin.Log("[The Observer] Using master client as recovery target.");
                        break;
                    }
                }
            }

            // Returning to ConfirmedMissing makes the next failed check call TriggerRecovery
            // again, about two seconds later.
            if (targetCharacter == null)
            {
                Plugin.Log("[The Observer] CRITICAL: Cannot find any valid character for recovery. Will retry on next validation cycle.", "error");
                _currentState = ObserverState.ConfirmedMissing;
                return;
            }

            _isRecoveringDrone = true;
            // Remembering the target means a later retry or hard resync aims at the same player.
            _pocketedByCharacter = targetCharacter;


            Plugin.Log("[The Observer] Initiating drone recovery for " + targetCharacter.photonView.Owner.NickName + ".");
            _photonView.RPC(nameof(RPC_KillsPEAKer), RpcTarget.All);
            StartCoroutine(DelayedRespawn(targetCharacter));
        }
        /// <summary>
        /// Waits half a second after the purge, then creates a room item two units above the
        /// target's center, with a flash and a sound. Success sets Healthy. An exception sets
        /// ConfirmedMissing so validation retries. The finally block releases the re-entry guard in
        /// both cases.
        /// </summary>
        private IEnumerator DelayedRespawn(Character targetCharacter)
        {
            yield return new WaitForSeconds(0.5f);

            try
            {
                var sPEAKerAsset = Plugin.Bundle.LoadAsset<GameObject>("assets/sPEAKer.prefab");

                Vector3 spawnPosition = targetCharacter.Center + Vector3.up * 2.0f;

                GameObject spawnedObject = PhotonNetwork.InstantiateItemRoom(
                    sPEAKerAsset.name,
                    spawnPosition,
                    Quaternion.identity
                );

                CreateSpawnFlash(spawnPosition);
                AudioMaster.PlayFX(SoundEffects.Respawn);


                StartCoroutine(DelayedDroneMode(spawnedObject));

                Plugin.Log("[The Observer] sPEAKer successfully respawned as a drone. Hello world!", "warning");
                _currentState = ObserverState.Healthy;
                yield break;
            }
            catch (Exception e)
            {
                Plugin.Log("[The Observer] Exception during respawn: " + e.Message + ". Will retry on next validation cycle.", "error");
                _currentState = ObserverState.ConfirmedMissing;
            }
            finally
            {
                _isRecoveringDrone = false;

            }
        }
        

        /// <summary>
        /// The controller is looked up only to confirm the spawned object is the item. The FX
        /// suppression window runs two seconds from now, and the drone toggle is then sent through
        /// Netcode.
        /// </summary>
        IEnumerator DelayedDroneMode(GameObject spawnedObject)
        {
            CreateSpawnFlash(spawnedObject.transform.position);
            yield return new WaitForSeconds(0.5f);
            Controller controller = spawnedObject.GetComponent<Controller>();
            if (controller == null)
            {
                Plugin.Log("[The Observer] Failed to get Controller for drone mode.", "error");
                yield break;
            }
            Controller.SuppressFXWindow = Time.time + 2f;
            Netcode.Instance.SendFloatModeToggle(true, -1, true);
            Plugin.Log("[The Observer] Drone mode engaged.");
        }
        /// <summary>
        /// Builds a temporary local effect: a bright point light, a two-unit sphere with its
        /// collider removed so it cannot block or push anything, and a lens flare. The new material
        /// is set to premultiplied alpha blending with no depth writes, in render queue 3000, so
        /// the sphere is drawn see-through and emissive.
        /// </summary>
        private void CreateSpawnFlash(Vector3 position)
        {
            GameObject flashObject = new GameObject("sPEAKer_SpawnFlash");
            flashObject.transform.position = position;
            Light mainLight = flashObject.AddComponent<Light>();
            mainLight.type = LightType.Point;
            mainLight.color = Color.white;
            mainLight.intensity = 20f;
            mainLight.range = 25f;
            mainLight.renderMode = LightRenderMode.ForcePixel;
            GameObject glowObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            glowObject.transform.SetParent(flashObject.transform);
            glowObject.transform.localPosition = Vector3.zero;
            glowObject.transform.localScale = Vector3.one * 2f;
            Destroy(glowObject.GetComponent<Collider>());
            Renderer glowRenderer = glowObject.GetComponent<Renderer>();
            Material glowMat = new Material(Shader.Find("Standard"));
            glowMat.SetFloat("_Mode", 3);
            glowMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            glowMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            glowMat.SetInt("_ZWrite", 0);
            glowMat.DisableKeyword("_ALPHATEST_ON");
            glowMat.DisableKeyword("_ALPHABLEND_ON");
            glowMat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            glowMat.renderQueue = 3000;
            glowMat.SetColor("_Color", new Color(1f, 1f, 1f, 0.8f));
            glowMat.SetColor("_EmissionColor", Color.white * 3f);
            glowMat.EnableKeyword("_EMISSION");
            glowRenderer.material = glowMat;
            LensFlare lensFlare = flashObject.AddComponent<LensFlare>();
            lensFlare.brightness = 2f;
            lensFlare.fadeSpeed = 4f;
            StartCoroutine(FadeAndDestroyFlash(flashObject, mainLight, glowRenderer, glowMat));
        }
        /// <summary>
        /// Fades over 0.8 seconds. Light intensity falls as 1 - t², emission and alpha fall
        /// linearly, and the sphere grows to 1.5 times its size. At t = 0.5 the light is at 15 of
        /// its 20 and the sphere is 2.5 units wide. The material is destroyed separately because it
        /// was created in code and is not removed with the GameObject.
        /// </summary>
        private IEnumerator FadeAndDestroyFlash(GameObject flashObject, Light mainLight, Renderer glowRenderer, Material glowMat)
        {
            float duration = 0.8f;
            float elapsed = 0f;
            float startIntensity = mainLight.intensity;
            Color startEmission = glowMat.GetColor("_EmissionColor");
            Color startColor = glowMat.GetColor("_Color");
            Vector3 startScale = glowRenderer.transform.localScale;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                mainLight.intensity = startIntensity * (1f - t * t);
                glowMat.SetColor("_EmissionColor", startEmission * (1f - t));
                Color fadeColor = startColor;
                fadeColor.a = 1f - t;
                glowMat.SetColor("_Color", fadeColor);
                glowRenderer.transform.localScale = startScale * (1f + t * 0.5f);
                yield return null;
            }
            Destroy(flashObject);
            Destroy(glowMat);
        }
        /// <summary>
        /// Sends to Others because the master already holds the value it broadcasts.
        /// </summary>
        private void BroadcastExistenceState(bool exists)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            Plugin.Log($"[The Observer] Broadcasting existence state: {exists}");
            _photonView.RPC(nameof(RPC_SyncExistenceState), RpcTarget.Others, exists);
        }
        /// <summary>
        /// Clients take the host's flag as they get it. If the host says the item exists but it is
        /// neither visible nor pocketed here, suspicion starts at once, so confirmation can come at
        /// the next few checks without a separate first miss.
        /// </summary>
        [PunRPC]
        private void RPC_SyncExistenceState(bool exists)
        {
            if (PhotonNetwork.IsMasterClient) return;
            Plugin.Log($"[The Observer] Received existence state from host: {exists}");
            _sPEAKerExists = exists;
            if (exists && FindsPEAKerController() == null && !_isPocketed)
            {
                Plugin.Log("[The Observer] Host says sPEAKer exists, but we don't see it. Are they lying? Triggering validation.", "info");
                _currentState = ObserverState.SuspectedMissing;
                _suspectedMissingStartTime = Time.time;
            }
        }
        /// <summary>
        /// The master recomputes the truth from its own scene, where a visible controller or a
        /// pocketed state both count as existing, and corrects its flag if needed. It then replies
        /// only to the asking client with a JSON snapshot. Position and ItemState are zero when no
        /// controller is visible.
        /// </summary>
        [PunRPC]
        private void RPC_RequestAuthoritativeState(PhotonMessageInfo info)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            Photon.Realtime.Player sender = info.Sender;
            Plugin.Log($"[The Observer] " + sender.NickName + " requested authoritative state.");
            Controller controller = FindsPEAKerController();
            bool actualExists = controller != null || _isPocketed;
            if (_sPEAKerExists != actualExists)
            {
                Plugin.Log($"[The Observer] State mismatch detected. Our state says '{_sPEAKerExists}', but should be {actualExists}. Correcting.", "warning");
                _sPEAKerExists = actualExists;
            }
            ObserverRecoveryData recoveryData = new ObserverRecoveryData
            {
                Exists = _sPEAKerExists,
                IsPocketed = _isPocketed,
                ViewID = _lastKnownViewID,
                Position = controller != null ? controller.transform.position : Vector3.zero,
                ItemState = controller != null ? (int)controller.item.itemState : 0
            };
            string jsonData = JsonUtility.ToJson(recoveryData);
            _photonView.RPC(nameof(RPC_ReceiveAuthoritativeState), sender, jsonData);
        }
        /// <summary>
        /// Clients overwrite their flags with the master's snapshot. If the item should be on the
        /// ground here but cannot be found, a hard resync is requested after a short delay.
        /// Otherwise the suspicion is cleared.
        /// </summary>
        [PunRPC]
        private void RPC_ReceiveAuthoritativeState(string jsonData)
        {
            if (PhotonNetwork.IsMasterClient) return;
            ObserverRecoveryData data = JsonUtility.FromJson<ObserverRecoveryData>(jsonData);
            Plugin.Log($"[The Observer] Received authoritative state. Exists={data.Exists}, Pocketed={data.IsPocketed}, ViewID={data.ViewID}, ItemState={data.ItemState}");
            _sPEAKerExists = data.Exists;
            _isPocketed = data.IsPocketed;
            _lastKnownViewID = data.ViewID;
            Controller controller = FindsPEAKerController();
            if (data.Exists && controller == null && !data.IsPocketed)
            {
                Plugin.Log("[The Observer] Confirmed desync after receiving authoritative state. This will not do. Requesting hard resync.", "error");
                StartCoroutine(DelayedHardResyncRequest());
            }
            else
            {
                _currentState = ObserverState.Healthy;
                _suspectedMissingStartTime = 0f;
                Plugin.Log("[The Observer] State reconciled successfully. I am happy.");
            }
        }
        /// <summary>
        /// Master only. It picks the last holder or else its own character, marks the item as not
        /// pocketed and goes through the same guarded respawn as local recovery, so overlapping
        /// requests from several clients cause only one respawn.
        /// </summary>
        [PunRPC]
        private void RPC_RequestHardResync(PhotonMessageInfo info)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            Photon.Realtime.Player sender = info.Sender;
            Plugin.Log($"[The Observer] " + sender.NickName + " requested a hard resync.", "warning");
            Character targetCharacter = _pocketedByCharacter;
            if (targetCharacter == null)
            {
                Photon.Realtime.Player masterClient = PhotonNetwork.MasterClient;
                foreach (Character character in Character.AllCharacters)
                {
                    if (character != null && character.photonView.Owner == masterClient)
                    {
                        targetCharacter = character;
                        Plugin.Log("[The Observer] Using master client as fallback target for hard resync.");
                        break;
                    }
                }
            }
            if (targetCharacter == null)
            {
                Plugin.Log("[The Observer] Cannot find valid target for hard resync.", "error");
                _currentState = ObserverState.ConfirmedMissing;
                return;
            }
            _pocketedByCharacter = targetCharacter;
            _isPocketed = false;
            AttemptDroneRecovery();
        }
        /// <summary>
        /// Resolves the actor number first to a room player and then to a Character. If either
        /// lookup fails it logs and returns without changing state. Otherwise it records that
        /// character as the holder and starts the guarded respawn.
        /// </summary>
        [PunRPC]
        private void RPC_RequestDroneRecovery(int targetPlayerActorNumber, PhotonMessageInfo info)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            Photon.Realtime.Player sender = info.Sender;
            Plugin.Log($"[The Observer] {sender.NickName} requested drone recovery for player {targetPlayerActorNumber}.", "warning");
            Photon.Realtime.Player targetPhotonPlayer = PhotonNetwork.CurrentRoom.GetPlayer(targetPlayerActorNumber);
            if (targetPhotonPlayer == null)
            {
                Plugin.Log($"[The Observer] Cannot find Photon player with actor number {targetPlayerActorNumber}.", "error");
                return;
            }
            Character targetCharacter = null;
            foreach (Character character in Character.AllCharacters)
            {
                if (character != null && character.photonView.Owner.ActorNumber == targetPlayerActorNumber)
                {
                    targetCharacter = character;
                    break;
                }
            }
            if (targetCharacter == null)
            {
                Plugin.Log("[The Observer] Cannot find Character for player " + targetPhotonPlayer.NickName + ".", "error");
                return;
            }
            _pocketedByCharacter = targetCharacter;
            _isPocketed = true;
            AttemptDroneRecovery();
        }
        /// <summary>
        /// Runs on every client. Only the master destroys the world object over the network, and
        /// the others remove their local copy. It then empties every matching slot: each
        /// character's own slots and temporary slot, their worn backpacks, and backpacks lying in
        /// the world. Each client compares against its own stored item ID.
        /// </summary>
        [PunRPC]
        private void RPC_KillsPEAKer()
        {
            Plugin.Log("[The Observer] KillsPEAKer called - purging all instances.");

            Controller actualController = FindsPEAKerController();
            if (actualController != null)
            {
                Plugin.Log("[The Observer] Destroying sPEAKer mesh.");
                if (PhotonNetwork.IsMasterClient)
                {
                    PhotonNetwork.Destroy(actualController.gameObject);
                }
                else
                {
                    Destroy(actualController.gameObject);
                }
            }

            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.player == null) continue;
                var player = character.player;
                for (byte i = 0; i < player.itemSlots.Length; i++)
                {
                    var slot = player.itemSlots[i];
                    if (!slot.IsEmpty() && slot.prefab.itemID == _sPEAKerItemID)
                    {
                        Plugin.Log($"[The Observer] Removing sPEAKer from {character.photonView.Owner.NickName}'s inventory slot {i}.");
                        slot.EmptyOut();
                    }
                }
                if (!player.tempFullSlot.IsEmpty() && player.tempFullSlot.prefab.itemID == _sPEAKerItemID)
                {
                    Plugin.Log($"[The Observer] Removing sPEAKer from {character.photonView.Owner.NickName}'s temp slot.");
                    player.tempFullSlot.EmptyOut();
                }
            }

            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.player == null) continue;
                var player = character.player;
                if (player.backpackSlot.hasBackpack)
                {
                    var backpackData = player.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData backpackDataEntry) ? backpackDataEntry : null;
                    if (backpackData != null)
                    {
                        for (byte i = 0; i < backpackData.itemSlots.Length; i++)
                        {
                            var slot = backpackData.itemSlots[i];
                            if (!slot.IsEmpty() && slot.prefab.itemID == _sPEAKerItemID)
                            {
                                Plugin.Log($"[The Observer] Removing sPEAKer from {character.photonView.Owner.NickName}'s equipped backpack slot {i}.");
                                slot.EmptyOut();
                            }
                        }
                    }
                }
            }

            Backpack[] groundBackpacks = FindObjectsOfType<Backpack>();
            foreach (Backpack backpack in groundBackpacks)
            {
                var backpackData = backpack.GetData<BackpackData>(DataEntryKey.Backpack);
                if (backpackData != null)
                {
                    for (byte i = 0; i < backpackData.itemSlots.Length; i++)
                    {
                        var slot = backpackData.itemSlots[i];
                        if (!slot.IsEmpty() && slot.prefab.itemID == _sPEAKerItemID)
                        {
                            Plugin.Log($"[The Observer] Removing sPEAKer from ground backpack slot {i}.");
                            slot.EmptyOut();
                        }
                    }
                }
            }

            Plugin.Log("[The Observer] KillsPEAKer complete. All instances purged.");
        }
        /// <summary>
        /// Waits half a second in case the item was only late to load. It asks for a hard resync
        /// only if the item is still expected on the ground and still not found; otherwise it takes
        /// whatever was found as healthy.
        /// </summary>
        private IEnumerator DelayedHardResyncRequest()
        {
            yield return new WaitForSeconds(0.5f);
            Controller controller = FindsPEAKerController();
            if (controller == null && !_isPocketed && _sPEAKerExists)
            {
                Plugin.Log("[The Observer] Still missing after delay. Requesting hard resync from host.", "error");
                _photonView.RPC(nameof(RPC_RequestHardResync), RpcTarget.MasterClient);
            }
            else
            {
                _currentState = ObserverState.Healthy;
                _suspectedMissingStartTime = 0f;
                _lastKnownController = controller;
                Plugin.Log($"[The Observer] Controller decided to appear during delay. Recovery successful.", "info");
            }
        }
        /// <summary>
        /// Returns the first active object found whose Controller type is declared in the
        /// sPEAKer.Scripts namespace, or null. Inactive objects and pocketed items are not found,
        /// so callers check the pocketed state separately.
        /// </summary>
        private Controller FindsPEAKerController()
        {
            Controller[] allControllers = FindObjectsOfType<Controller>();
            foreach (Controller controller in allControllers)
            {
                if (controller.GetType().Namespace == "sPEAKer.Scripts")
                {
                    return controller;
                }
            }
            return null;
        }
    }
}
