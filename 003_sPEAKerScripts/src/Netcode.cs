/*
 * Relays a music speaker's playback, queue, volume, loop, drone and YouTube state between players
 * in a Photon room through one persistent component with a fixed PhotonView. Most actions follow
 * one path: any client calls a Send/Request method that sends an RPC to the master client, the
 * master calls a Broadcast/Send method that sends an RPC to everyone, and each RPC_ handler passes
 * the change on to the Controller found through TheObserver, to AudioMaster or to
 * ytModuleCompatibility. Late joiners go through a handshake: the master serializes a
 * NetworkSyncData snapshot to JSON, the client applies it and echoes it back, and the master
 * compares it and either acknowledges or resends once. The Cached* properties mirror the last
 * broadcast playback state, and their follow fields go into each snapshot.
 */
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Zorro.Core;
using Random = UnityEngine.Random;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// Process-wide singleton that owns the PhotonView every RPC in this class goes through;
    /// because PUN routes an RPC by ViewID, all clients must end up with the same ViewID on this
    /// object, which Awake arranges.
    /// </summary>
    public class Netcode : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Set either by the Instance getter or by Awake; once set, any other Netcode that wakes up
        /// destroys its own GameObject.
        /// </summary>
        private static Netcode _instance;
        /// <summary>
        /// Assigned only in Awake; every Send/Broadcast method dereferences it, so they depend on
        /// Awake having run on the surviving instance.
        /// </summary>
        private PhotonView _photonView;

        public static Netcode Instance
        {
            get
            {
                // Lazy lookup: reuse a Netcode already in the loaded scenes before creating one,
                // so a component placed elsewhere is never duplicated.
                if (_instance == null)
                {
                    _instance = FindAnyObjectByType<Netcode>();
                    if (_instance == null)
                    {
                        GameObject netcodeObj = new GameObject("sPEAKerNetcode");
                        // Unity runs Awake inside AddComponent, before the assignment below
                        // completes, so Awake sees _instance as null, takes its else branch and
                        // sets up the PhotonView.
                        _instance = netcodeObj.AddComponent<Netcode>();
                        // Keeps the object alive across scene loads so the PhotonView, the cached
                        // state and the retry bookkeeping survive level changes.
                        UnityEngine.Object.DontDestroyOnLoad(netcodeObj);
                        Plugin.Log("[Netcode] Created new instance and marked as DontDestroyOnLoad.", "info");
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Reads Instance only for its side effect, so a caller can force the object and its
        /// PhotonView to exist before sending or receiving any RPC.
        /// </summary>
        public static void EnsureInitialized()
        {
            Plugin.Log("[Netcode] EnsureInitialized called.", "info");
            var _ = Instance;
        }

        void Awake()
        {
            Plugin.Log("[Netcode] Awake called.", "info");
            // A second Netcode, from a scene copy or a duplicate AddComponent, removes itself so
            // that only one PhotonView with this ViewID ever exists.
            if (_instance != null && _instance != this)
            {
                Plugin.Log("[Netcode] Duplicate instance detected, destroying.", "info");
                Destroy(gameObject);
            }
            else
            {
                _instance = this;
                // A PhotonView already on the GameObject is kept as is, including its ViewID; the
                // fixed ID below applies only to a view this method adds.
                _photonView = GetComponent<PhotonView>();
                if (_photonView == null)
                {
                    _photonView = gameObject.AddComponent<PhotonView>();
                    // The ViewID is the first four bytes of an MD5 hash of a fixed string read as
                    // an Int32, so every client computes the same ID on its own without Photon
                    // allocating one, and RPCs sent from one client reach this object on the
                    // others.
                    var hash = System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("pritara.sPEAKer.Netcode"));
                    _photonView.ViewID = BitConverter.ToInt32(hash, 0);
                }
                // Also applied on the path through the Instance getter; calling it twice on the
                // same object has no further effect.
                DontDestroyOnLoad(gameObject);
                Plugin.Log("[Netcode] Instance set and marked as DontDestroyOnLoad.", "info");
            }
        }
        /// <summary>
        /// Stores a PlaybackState cast to int; the start, pause, resume and stop RPC handlers
        /// update it on every client.
        /// </summary>
        public int CachedPlaybackState { get; set; } = 0;
        public string CachedSongHash { get; set; } = "";
        public string CachedSongName { get; set; } = "";
        /// <summary>
        /// Follow target sent in each sync snapshot; -1 means none, and SyncWithNetwork treats any
        /// value of 0 or less as follow the speaker's own transform.
        /// </summary>
        public int CachedFollowViewID { get; set; } = -1;
        public bool CachedIsFollowingCharacter { get; set; } = false;
        /// <summary>
        /// Time.time of the last rotation RPC actually sent, used by SendDroneRotation to throttle.
        /// </summary>
        private float _lastRotationSyncTime = 0f;

        // Tracks which clients we've already retried sync with to prevent infinite loops
        private Dictionary<string, bool> _hasRetriedSync = new Dictionary<string, bool>();

        // ========== SENDER METHODS ========== //

        public void SendRequestDanceEmote()
        {
            // The client only asks; the master picks the move so that every client plays the same
            // one.
            _photonView.RPC("RPC_RequestDanceEmote", RpcTarget.MasterClient);
        }

        [PunRPC]
        private void RPC_RequestDanceEmote()
        {
            // Non-master receivers ignore the request, so the move is chosen in exactly one place.
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log("[Netcode] Master received Dance Emote Request", "info");

                // Let the drone (Master) select the emote and broadcast it
                var ctrl = TheObserver.Instance.GetControllerInstance();
                if (ctrl != null)
                {
                    var droneBeh = ctrl.GetComponent<DroneBehaviour>();
                    // A request arriving while the drone is not floating is dropped without a
                    // reply.
                    if (droneBeh != null && droneBeh.IsFloating)
                    {
                        var emoteFunc = droneBeh.SelectWeightedRandomMoveForNetwork();
                        // Only the selected method's name crosses the network; each receiver
                        // resolves it again through StartNetworkDance, so renaming a dance method
                        // on DroneBehaviour changes the string that is sent.
                        string moveName = emoteFunc.Method.Name;
                        Plugin.Log($"[Netcode] Master selected dance move: {moveName}", "info");

                        // RpcTarget.All includes the master, so the master starts its own dance
                        // through the same RPC handler as everyone else.
                        _photonView.RPC("RPC_DanceEmote", RpcTarget.All, moveName);
                    }
                }
            }
        }
        [PunRPC]
        private void RPC_DanceEmote(string moveName)
        {
            Plugin.Log($"[Netcode] RPC_DanceEmote called with move: {moveName}", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                var droneBeh = ctrl.GetComponent<DroneBehaviour>();
                if (droneBeh != null)
                {
                    // Clients without a placed controller or DroneBehaviour skip the dance
                    // silently.
                    droneBeh.StartNetworkDance(moveName);
                }
            }
        }

        /// <summary>
        /// Master-only entry point for starting a song; the index is checked against both the
        /// loaded clips and the hash map, and only the hash and clip name go over the network,
        /// never the local index.
        /// </summary>
        public void BroadcastStartPlayback(int soundIndex)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // Example: with 3 loaded clips, index 3 or -1 is rejected, and index 2 is also
                // rejected if IndexToSongHash has no entry for 2.
                if (soundIndex < 0 || soundIndex >= AudioMaster.LoadedAudioClips.Count ||
                    !AudioMaster.IndexToSongHash.TryGetValue(soundIndex, out string songHash))
                {
                    Plugin.Log($"[Netcode] Ignoring start playback for unknown sound index {soundIndex}", "warning");
                    return;
                }
                string songName = AudioMaster.LoadedAudioClips[soundIndex].name;
                _photonView.RPC("RPC_StartPlayback", RpcTarget.All, songHash, songName);
            }
        }

        /// <summary>
        /// On a non-master this does nothing; clients go through SendRequestPausePlayback so the
        /// master rebroadcasts.
        /// </summary>
        public void BroadcastPausePlayback(float pauseTime)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_PausePlayback", RpcTarget.All, pauseTime);
            }
        }

        public void BroadcastResumePlayback(float resumeTime)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_ResumePlayback", RpcTarget.All, resumeTime);
            }
        }

        /// <summary>
        /// The (object) cast makes PUN send the string array as one RPC argument; without it C#
        /// would pass the array itself as the params object[] and each hash would become a separate
        /// argument.
        /// </summary>
        public void BroadcastSongQueue(string[] songHashes)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_SyncQueue", RpcTarget.All, (object)songHashes);
            }
        }

        /// <summary>
        /// Any client may call this; the master's RPC_RequestStartPlayback passes the index to
        /// BroadcastStartPlayback, where it is validated.
        /// </summary>
        public void SendRequestStartPlayback(int soundIndex)
        {
            _photonView.RPC("RPC_RequestStartPlayback", RpcTarget.MasterClient, soundIndex);
        }

        public void SendRequestPausePlayback(float pauseTime)
        {
            _photonView.RPC("RPC_RequestPausePlayback", RpcTarget.MasterClient, pauseTime);
        }

        public void SendRequestResumePlayback(float resumeTime)
        {
            _photonView.RPC("RPC_RequestResumePlayback", RpcTarget.MasterClient, resumeTime);
        }

        /// <summary>
        /// Master-only; there is no request counterpart here for clients.
        /// </summary>
        public void SendStopPlayback()
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_StopPlayback", RpcTarget.All);
            }
        }

        /// <summary>
        /// Sent straight to all clients with no master check or relay, so any player can change the
        /// volume for everyone.
        /// </summary>
        public void SendVolumeChange(float newVolume)
        {
            _photonView.RPC("RPC_SetVolume", RpcTarget.All, newVolume);
        }
        /// <summary>
        /// Master-only; receivers without a controller still update AudioMaster through
        /// RPC_NextSong's fallback.
        /// </summary>
        public void SendNextSong(string songHash, string songName)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_NextSong", RpcTarget.All, songHash, songName);
            }
        }

        /// <summary>
        /// The master runs the controller's own NextSong so that queue and shuffle handling stay on
        /// the master, which then broadcasts the result.
        /// </summary>
        public void SendRequestNextSong()
        {
            _photonView.RPC("RPC_RequestNextSong", RpcTarget.MasterClient);
        }

        public void SendRequestPreviousSong()
        {
            _photonView.RPC("RPC_RequestPreviousSong", RpcTarget.MasterClient);
        }

        /// <summary>
        /// Plays the turn-on sound effect on every client, the sender included, with no master
        /// check.
        /// </summary>
        public void SendPlayTurnOn()
        {
            _photonView.RPC("RPC_PlayTurnOn", RpcTarget.All);
        }

        /// <summary>
        /// Master-only broadcast of a LoopState value cast to int.
        /// </summary>
        public void SendLoopStateChange(int loopState)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_SetLoopState", RpcTarget.All, loopState);
            }
        }
        /// <summary>
        /// Master-only broadcast of the shuffle flag to every client.
        /// </summary>
        public void SendShuffleStateChange(bool isEnabled)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_BroadcastShuffleState", RpcTarget.All, isEnabled);
            }
        }

        /// <summary>
        /// Routed to the master, which decides the new shuffle state.
        /// </summary>
        public void SendRequestShuffleToggle()
        {
            _photonView.RPC("RPC_RequestShuffleToggle", RpcTarget.MasterClient);
        }

        public void SendRequestShuffleQueue()
        {
            _photonView.RPC("RPC_RequestShuffleQueue", RpcTarget.MasterClient);
        }

        /// <summary>
        /// The song is identified by hash, which every client can match against its own hash table.
        /// </summary>
        public void SendRequestPlaySongByHash(string songHash)
        {
            _photonView.RPC("RPC_RequestPlaySongByHash", RpcTarget.MasterClient, songHash);
        }

        /// <summary>
        /// Same (object) cast as BroadcastSongQueue, so the whole array arrives as one argument.
        /// </summary>
        public void SendRequestUpdateQueue(string[] newQueue)
        {
            _photonView.RPC("RPC_RequestUpdateQueue", RpcTarget.MasterClient, (object)newQueue);
        }

        /// <summary>
        /// The master replies only to the sender through RPC_RequestQueueState.
        /// </summary>
        public void SendRequestQueueState()
        {
            _photonView.RPC("RPC_RequestQueueState", RpcTarget.MasterClient);
        }

        /// <summary>
        /// The master toggles the loop through AudioMaster.ToggleLoop.
        /// </summary>
        public void SendRequestLoopToggle()
        {
            _photonView.RPC("RPC_RequestLoopToggle", RpcTarget.MasterClient);
        }
        /// <summary>
        /// Sent to everyone, the sender included, so the local drone changes through the same
        /// handler as remote ones.
        /// </summary>
        public void SendFloatModeToggle(bool isFloating, int targetViewId, bool isRecall = false)
        {
            Plugin.Log($"[Netcode] Sending Float Mode Toggle RPC: Floating={isFloating}, Target={targetViewId}, IsRecall={isRecall}", "info");
            _photonView.RPC("RPC_FloatModeToggle", RpcTarget.All, isFloating, targetViewId, isRecall);
        }
        /// <summary>
        /// driverViewID lets each receiver work out whether its own character is the driver.
        /// </summary>
        public void SendDroneMode(int modeInt, int driverViewID)
        {
            Plugin.Log($"[Netcode] Sending Drone Mode RPC: Mode={modeInt}, Driver={driverViewID}", "info");
            _photonView.RPC("RPC_DroneMode", RpcTarget.All, modeInt, driverViewID);
        }

        /// <summary>
        /// Sends both laser poses so every client spawns the same effect at the same place.
        /// </summary>
        public void SendLaserFire(Vector3 leftPos, Quaternion leftRot, Vector3 rightPos, Quaternion rightRot, int effectType)
        {
            Plugin.Log($"[Netcode] Sending Laser Fire RPC: EffectType={effectType}", "info");
            _photonView.RPC("RPC_LaserFire", RpcTarget.All, leftPos, leftRot, rightPos, rightRot, effectType);
        }

        /// <summary>
        /// Rate-limited and sent only to others, since the sender already has this rotation.
        /// </summary>
        public void SendDroneRotation(Quaternion rotation)
        {
            // Example: calls at 1.00s, 1.03s and 1.06s send the first and third, because 0.03 is
            // under the limit and 0.06 is not.
            if (Time.time - _lastRotationSyncTime < 0.05f) return; // 20Hz cap
            _lastRotationSyncTime = Time.time;
            _photonView.RPC("RPC_DroneRotation", RpcTarget.Others, rotation);
        }
        // ========== MASTER CLIENT PHOTON MESSAGES ========== //

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            // Only the Master Client should try to send sync data.
            if (!PhotonNetwork.IsMasterClient) return;

            // Only the master reaches this point, so every late joiner gets one snapshot, from the
            // master.
            Plugin.Log($"[Netcode] Player {newPlayer.NickName} entered room. Checking if sync is needed.", "info");

            // Check if an sPEAKer instance already exists in the scene.
            if (TheObserver.Instance.DoessPEAKerExist())
            {
                Plugin.Log($"[Netcode] sPEAKer instance exists. Initiating sync with {newPlayer.NickName}.", "info");
                // The snapshot is built now, at join time; if the master's state changes before
                // the joiner confirms, the comparison in RPC_SyncConfirmation sees a mismatch.
                NetworkSyncData data = PrepareCurrentSyncData();
                Plugin.Log($"[Netcode] HOST SENDING SYNC DATA to {newPlayer.NickName}: State={data.PlaybackStateInt}, Song={data.SongHash}, Time={data.PlaybackTime}, Volume={data.Volume}", "info");
                SendSyncToPlayer(newPlayer, data);
            }
            else
            {
                Plugin.Log($"[Netcode] No sPEAKer instance found. No sync needed for {newPlayer.NickName}.", "info");
            }
        }

        /// <summary>
        /// PUN fills in PhotonMessageInfo by itself, which is why RequestResyncFromHost sends no
        /// arguments.
        /// </summary>
        [PunRPC]
        private void RPC_ResyncRequest(PhotonMessageInfo info)
        {
            // Only the Master Client should handle resync requests from individual players.
            if (!PhotonNetwork.IsMasterClient) return;

            Photon.Realtime.Player requestingPlayer = info.Sender;
            Plugin.Log($"[Netcode] Received resync request from {requestingPlayer.NickName}. Sending current state.", "info");

            // Send current sync data to the requesting player.
            NetworkSyncData currentData = PrepareCurrentSyncData();
            Plugin.Log($"[Netcode] HOST SENDING RESYNC DATA to {requestingPlayer.NickName}: State={currentData.PlaybackStateInt}, Song={currentData.SongHash}, Time={currentData.PlaybackTime}, Volume={currentData.Volume}", "info");
            // Uses the same path as a new join, so the resync also ends with a confirmation and a
            // comparison.
            SendSyncToPlayer(requestingPlayer, currentData);
        }

        /// <summary>
        /// Last step of the handshake, run on the master: the client's echo is compared with the
        /// master's state as it is now.
        /// </summary>
        [PunRPC]
        private void RPC_SyncConfirmation(string syncDataJson, PhotonMessageInfo info)
        {
            // This RPC is received by the Master Client from a specific player.
            if (!PhotonNetwork.IsMasterClient) return;

            Photon.Realtime.Player sender = info.Sender;
            // A malformed or "null" JSON payload gives null here, and the handshake stops without
            // a retry or a success message.
            NetworkSyncData confirmationData = JsonConvert.DeserializeObject<NetworkSyncData>(syncDataJson);

            if (confirmationData == null)
            {
                Plugin.Log($"[Netcode] Failed to deserialize sync confirmation from {sender.NickName}", "error");
                return;
            }

            Plugin.Log($"[Netcode] HOST RECEIVED CONFIRMATION from {sender.NickName}: State={confirmationData.PlaybackStateInt}, Song={confirmationData.SongHash}, Time={confirmationData.PlaybackTime}, Volume={confirmationData.Volume}", "info");

            // Verify if the confirmed sync data matches the intended data.
            NetworkSyncData currentData = PrepareCurrentSyncData();
            Plugin.Log($"[Netcode] HOST CURRENT DATA for comparison: State={currentData.PlaybackStateInt}, Song={currentData.SongHash}, Time={currentData.PlaybackTime}, Volume={currentData.Volume}", "info");
            // The echo holds exactly the data the master sent, so a mismatch means the master's
            // state moved on after sending, for example the song changed or playback drifted by
            // more than a second.
            if (IsSyncDataMatching(currentData, confirmationData))
            {
                Plugin.Log($"[Netcode] Sync successful with {sender.NickName}.", "info");
                // Clearing the flag means a later resync from this player gets its own retry
                // again.
                _hasRetriedSync.Remove(sender.UserId);
                // Aimed at the confirming player only, not the whole room.
                _photonView.RPC("RPC_SyncSuccess", sender);
            }
            else
            {
                // Only retry once to prevent infinite loops
                if (!_hasRetriedSync.ContainsKey(sender.UserId))
                {
                    Plugin.Log($"[Netcode] SYNC MISMATCH with {sender.NickName}. RETRYING SYNC (first attempt).", "info");
                    Plugin.Log($"[Netcode] HOST SENDING RETRY DATA to {sender.NickName}: State={currentData.PlaybackStateInt}, Song={currentData.SongHash}, Time={currentData.PlaybackTime}, Volume={currentData.Volume}", "info");
                    // Keyed by Photon UserId; a player whose entry is still set gets forced
                    // success on the next mismatch instead of another resend.
                    _hasRetriedSync[sender.UserId] = true; // Mark that we've retried
                    SendSyncToPlayer(sender, currentData);
                }
                else
                {
                    // Already retried once, accept the sync to prevent infinite loop
                    Plugin.Log($"[Netcode] SYNC MISMATCH with {sender.NickName}. Already retried once - accepting sync as-is.", "info");
                    // Second mismatch in a row: the entry is cleared and success is sent anyway,
                    // so a master whose state keeps changing cannot keep one client in a resend
                    // loop.
                    _hasRetriedSync.Remove(sender.UserId);
                    _photonView.RPC("RPC_SyncSuccess", sender); // Force accept the sync
                }
            }
        }

        // ========== CLIENT (LATE-JOINER) PHOTON MESSAGES ========== //

        [PunRPC]
        private void RPC_InitiateSync(string syncDataJson)
        {
            // This method is called on the late-joiner's machine (or receiving machine).
            if (PhotonNetwork.IsMasterClient) return; // Should not be received by master, but good to check.

            // Null-safe log, because the JSON string has not been checked yet.
            Plugin.Log($"[Netcode] CLIENT RECEIVED SYNC DATA (JSON length: {syncDataJson?.Length ?? 0})", "info");
            // Returns null for a payload of "null", which the check below handles; the handshake
            // then never completes for this client.
            NetworkSyncData data = JsonConvert.DeserializeObject<NetworkSyncData>(syncDataJson);
            if (data == null)
            {
                Plugin.Log("[Netcode] Failed to deserialize sync data from host!", "error");
                return;
            }
            Plugin.Log($"[Netcode] CLIENT RECEIVED: State={data.PlaybackStateInt}, Song={data.SongHash}, Time={data.PlaybackTime}, Volume={data.Volume}", "info");
            // State is applied before confirming, so the master's RPC_SyncSuccess, which triggers
            // OnSyncCompleted, arrives only after local playback has been set.
            SyncWithNetwork(data);
            Plugin.Log($"[Netcode] CLIENT SENDING CONFIRMATION to host", "info");
            // Echoes the data as received, not local state read back, so the master's comparison
            // tests whether its own state still matches what it sent.
            SendSyncConfirmation(data); // Send confirmation back to the host.
        }

        [PunRPC]
        private void RPC_SyncSuccess()
        {
            // Sent by the master after a match or after the one allowed retry.
            Plugin.Log("[Netcode] CLIENT RECEIVED: Sync handshake completed successfully.", "info");
            
            // Signal to Controller that sync is complete
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                // Without a placed controller the success message is logged and otherwise dropped.
                ctrl.OnSyncCompleted();
            }
        }

        /// <summary>
        /// Client-side trigger for a fresh snapshot; on the master it returns at once.
        /// </summary>
        public void RequestResyncFromHost()
        {
            if (PhotonNetwork.IsMasterClient) return; // Master should not request resync from itself.

            Plugin.Log("[Netcode] CLIENT REQUESTING: Manual resync from host.", "info");
            _photonView.RPC("RPC_ResyncRequest", RpcTarget.MasterClient);
        }

        private void SendSyncToPlayer(Photon.Realtime.Player player, NetworkSyncData data)
        {
            // The snapshot travels as one JSON string produced by Newtonsoft, and the receiver
            // deserializes it with the same library.
            string jsonData = JsonConvert.SerializeObject(data);
            Plugin.Log($"[Netcode] Sending sync to {player.NickName}. JSON length: {jsonData.Length}", "info");
            // Sent to this player only, not broadcast.
            _photonView.RPC("RPC_InitiateSync", player, jsonData); // Send directly to the player.
        }

        private void SendSyncConfirmation(NetworkSyncData syncData)
        {
            string jsonData = JsonConvert.SerializeObject(syncData);
            // Always addressed to the master client, which is the only receiver that acts on it.
            _photonView.RPC("RPC_SyncConfirmation", RpcTarget.MasterClient, jsonData); // Send to Master Client.
        }

        /// <summary>
        /// Builds the master's current snapshot; the playback time depends on the state: Paused
        /// sends CurrentPausedTime, Playing sends the mixtape source's live time, and any other
        /// state sends 0.
        /// </summary>
        private NetworkSyncData PrepareCurrentSyncData()
        {
            Controller controller = TheObserver.Instance.GetControllerInstance();
            var droneBehaviour = (controller != null) ? controller.GetComponent<DroneBehaviour>() : null;

            // Get actual playback time from the appropriate audio source
            float actualPlaybackTime = 0f;
            // Fallback volume, and a playback time of 0, for when no mixtape AudioSource exists
            // yet.
            float volume = 0.35f;
            if (AudioMaster.MixtapeAudioSource != null)
            {
                actualPlaybackTime = AudioMaster.MixtapeAudioSource.time;
                volume = AudioMaster.NetworkVolume;
                Plugin.Log($"[Netcode] PrepareCurrentSyncData - AudioSource.time={actualPlaybackTime}, Volume={volume}, IsPlaying={AudioMaster.MixtapeAudioSource.isPlaying}", "info");
            }
            
            // If paused, use the stored pause time; otherwise use actual playback time
            float playbackTimeToSend = AudioMaster.CurrentPlaybackState == PlaybackState.Paused 
                ? AudioMaster.CurrentPausedTime 
                : (AudioMaster.CurrentPlaybackState == PlaybackState.Playing ? actualPlaybackTime : 0f);
            
            Plugin.Log($"[Netcode] PrepareCurrentSyncData - Final PlaybackTime={playbackTimeToSend}, CurrentPlaybackState={AudioMaster.CurrentPlaybackState}, CurrentPausedTime={AudioMaster.CurrentPausedTime}", "info");

            // Example: stopped gives an empty hash and name; playing index 2 with 5 clips gives
            // that clip's hash and name. SongName is also empty when the index is at or past the
            // clip count. The float and follow-target fields come from the drone, with false and
            // -1 when there is none.
            var data = new NetworkSyncData
            {
                PlaybackStateInt = (int)AudioMaster.CurrentPlaybackState,
                SongHash = AudioMaster.CurrentPlaybackState != PlaybackState.Stopped
                    ? AudioMaster.IndexToSongHash.GetValueOrDefault(AudioMaster.CurrentSongIndex, "")
                    : "",
                SongName = AudioMaster.CurrentPlaybackState != PlaybackState.Stopped && AudioMaster.CurrentSongIndex < AudioMaster.LoadedAudioClips.Count
                    ? AudioMaster.LoadedAudioClips[AudioMaster.CurrentSongIndex].name
                    : "",
                PlaybackTime = playbackTimeToSend,
                Volume = volume,
                FollowViewID = CachedFollowViewID,
                IsFollowingCharacter = CachedIsFollowingCharacter,
                LoopStateInt = (int)AudioMaster.CurrentLoopState,
                YouTubeLoopStateInt = ytModuleCompatibility.enabled ? ytModuleCompatibility.GetYouTubeLoopState() : 0,
                IsYouTubeMode = AudioMaster.IsYouTubeMode,
                IsFloating = droneBehaviour != null ? droneBehaviour.IsFloating : false,
                FollowTargetViewID = (droneBehaviour != null && droneBehaviour.FollowTarget != null) ? droneBehaviour.FollowTarget.photonView.ViewID : -1,
                SongQueue = AudioMaster.SongQueue.ToArray()
            };
            
            // The YouTube fields are filled only in YouTube mode with a current track; otherwise
            // they stay at NetworkSyncData's defaults.
            if (AudioMaster.IsYouTubeMode && YouTubePlayer.Instance.currentTrack != null)
            {
                data.CurrentYouTubeTitle = YouTubePlayer.Instance.currentTrack.title;
                data.CurrentYouTubeUrl = YouTubePlayer.Instance.currentTrack.url;
                // Only the URLs of YouTubePlayer's queue are sent, not the full track objects.
                data.YouTubeQueueUrls = YouTubePlayer.Instance.songQueue.Select(track => track.url).ToArray();
            }
            
            return data;
        }

        /// <summary>
        /// Decides whether a client's echo still matches the master: exact match for ids, flags and
        /// strings, a 0.01 tolerance on volume, 1 second on playback time, and an order-sensitive
        /// comparison of the queue.
        /// </summary>
        private bool IsSyncDataMatching(NetworkSyncData expected, NetworkSyncData received)
        {
            bool basicFieldsMatch = expected.PlaybackStateInt == received.PlaybackStateInt &&
                   expected.SongHash == received.SongHash &&
                   expected.SongName == received.SongName &&
                   Mathf.Abs(expected.Volume - received.Volume) < 0.01f &&
                   expected.FollowViewID == received.FollowViewID &&
                   expected.IsFollowingCharacter == received.IsFollowingCharacter &&
                   expected.LoopStateInt == received.LoopStateInt &&
                   expected.YouTubeLoopStateInt == received.YouTubeLoopStateInt &&
                   expected.IsYouTubeMode == received.IsYouTubeMode &&
                   expected.IsFloating == received.IsFloating &&
                   expected.FollowTargetViewID == received.FollowTargetViewID;

            // Compare PlaybackTime and SongQueue separately to handle specialized checks
            bool playbackTimeMatch = Mathf.Abs(expected.PlaybackTime - received.PlaybackTime) <= 1f; // Tolerance for 1 second difference
            // Example: queues [a, b] and [b, a] have the same length but fail on the first
            // element, and [a] against [a, b] fails on length alone.
            bool queueMatch = expected.SongQueue.Length == received.SongQueue.Length;
            if (queueMatch)
            {
                for (int i = 0; i < expected.SongQueue.Length; i++)
                {
                    if (expected.SongQueue[i] != received.SongQueue[i])
                    {
                        queueMatch = false;
                        break;
                    }
                }
            }

            // Example: expected 10.0s and received 10.8s pass the time check; 11.2s gives a diff
            // of 1.2 and fails.
            Plugin.Log($"[Netcode] IsSyncDataMatching - BasicMatch={basicFieldsMatch}, PlaybackTimeMatch={playbackTimeMatch} (diff={Mathf.Abs(expected.PlaybackTime - received.PlaybackTime)}), QueueMatch={queueMatch}", "info");
            return basicFieldsMatch && playbackTimeMatch && queueMatch;
        }

        /// <summary>
        /// Applies a snapshot on a client in a fixed order: volume, loop, float mode, queue, follow
        /// target, then mode-specific playback, then the controller UI, which therefore sees
        /// playback already set.
        /// </summary>
        private void SyncWithNetwork(NetworkSyncData syncData)
        {
            Plugin.Log($"[Netcode] SyncWithNetwork started. - State={syncData.PlaybackStateInt}, Song={syncData.SongHash}, Time={syncData.PlaybackTime}, Volume={syncData.Volume}, IsYouTubeMode={syncData.IsYouTubeMode}", "info");

            // Apply volume first (common to both modes)
            Plugin.Log($"[Netcode] Setting volume to {syncData.Volume}", "info");
            // Volume and loop are applied in both modes, before any playback starts.
            AudioMaster.Instance.SetVolume(syncData.Volume);

            // Apply loop state
            Plugin.Log($"[Netcode] Setting loop state to {(LoopState)syncData.LoopStateInt}", "info");
            AudioMaster.Instance.HandleNetworkLoopStateChange(syncData.LoopStateInt);


            // Apply float state
            var controller = TheObserver.Instance.GetControllerInstance();
            if (controller != null)
            {
                // isRecall is false here, so a sync sets the float state without being treated as
                // a recall.
                controller.HandleNetworkFloatModeToggle(syncData.IsFloating, syncData.FollowTargetViewID, false);
            }

            // Apply queue
            if (syncData.SongQueue != null && syncData.SongQueue.Length > 0)
            {
                // An empty or null queue is skipped, so the client keeps whatever queue it already
                // had.
                AudioMaster.Instance.HandleNetworkQueueSync(syncData.SongQueue);
            }

            // Apply follow target
            if (syncData.FollowViewID > 0)
            {
                // Only positive ids are looked up; -1 from ResetCachedState falls to the else
                // branch and follows the speaker itself.
                var followTarget = PhotonView.Find(syncData.FollowViewID);
                if (followTarget != null)
                {
                    Plugin.Log($"[Netcode] Setting follow target to PhotonView {syncData.FollowViewID}", "info");
                    // A character target goes through SetFollow(Character); anything else follows
                    // the PhotonView's transform.
                    if (syncData.IsFollowingCharacter)
                    {
                        var character = followTarget.GetComponent<Character>();
                        if (character != null)
                        {
                            AudioMaster.Instance.SetFollow(character);
                        }
                    }
                    else
                    {
                        AudioMaster.Instance.SetFollow(followTarget.transform);
                    }
                }
                else
                {
                    // The target is not on this client yet; the follow target is left unchanged.
                    Plugin.Log($"[Netcode] PhotonView {syncData.FollowViewID} not found for follow target", "warning");
                }
            }
            else
            {
                // Without a controller the follow target is left unchanged as well.
                Plugin.Log("[Netcode] Setting follow target to speaker transform", "info");
                if (controller != null)
                {
                    AudioMaster.Instance.SetFollow(controller.transform);
                }
            }

            // Handle YouTube mode sync
            if (syncData.IsYouTubeMode && ytModuleCompatibility.enabled)
            {
                // Needs both the flag in the snapshot and the YouTube module on this client; if
                // the snapshot is in YouTube mode but the module is disabled, neither branch runs
                // and only the UI update below happens.
                Plugin.Log("[Netcode] Syncing YouTube mode state", "info");
                
                // Force enter YouTube mode if not already
                if (!AudioMaster.IsYouTubeMode)
                {
                    Plugin.Log("[Netcode] Entering YouTube mode for late joiner", "info");
                    ytModuleCompatibility.HandleNetworkEnterYouTubeMode();
                }

                // The track is rebuilt from the synced URL and title only, and played through the
                // network path.
                var track = new ytTrack(syncData.CurrentYouTubeUrl, "Sync") { title = syncData.CurrentYouTubeTitle };
                YouTubePlayer.Instance.HandleNetworkPlay(track);
            }
            else if (!syncData.IsYouTubeMode)
            {
                // Standard mode sync
                AudioMaster.UpdatePlaybackState(
                    (PlaybackState)syncData.PlaybackStateInt,
                    AudioMaster.SongHashToIndex.GetValueOrDefault(syncData.SongHash ?? "", 0),
                    syncData.PlaybackStateInt == (int)PlaybackState.Paused ? syncData.PlaybackTime : 0f
                );
                
                // Handle if the received data is for a song that might already be loaded
                if (!string.IsNullOrEmpty(syncData.SongHash))
                {
                    // UpdatePlaybackState has already received the state, the index (0 for an
                    // unknown or missing hash) and the paused time; this block also drives the
                    // AudioSource directly, but only when the hash is known on this client.
                    if (AudioMaster.SongHashToIndex.TryGetValue(syncData.SongHash, out int index))
                    {
                        AudioClip clip = AudioMaster.LoadedAudioClips[index];
                        AudioMaster.MixtapeAudioSource.clip = clip;
                        // The time is set before Play or Pause. Example: Playing at 30s starts the
                        // clip at 30s and shows its toast and duration; Paused at 30s leaves it
                        // paused there.
                        AudioMaster.MixtapeAudioSource.time = syncData.PlaybackTime;
                        
                        if (syncData.PlaybackStateInt == (int)PlaybackState.Playing)
                        {
                            AudioMaster.MixtapeAudioSource.Play();
                            sPEAKerUI.Instance.ShowToast(syncData.SongName);
                            sPEAKerUI.Instance.ShowDuration(clip.length);
                        }
                        else
                        {
                            // Any state other than Playing ends up here; a Stopped snapshot
                            // carries an empty hash and never reaches this branch.
                            AudioMaster.MixtapeAudioSource.Pause();
                        }
                    }
                }
            }
            
            // Update controller UI
            if (controller != null)
            {
                // Passes the raw hash, which may be empty, for the controller to refresh its UI.
                controller.HandleSyncStateUpdate((PlaybackState)syncData.PlaybackStateInt, syncData.SongHash);
            }
        }

        /// <summary>
        /// Resets cached state values from the current AudioMaster state.
        /// </summary>
        public void ResetCachedState()
        {
            // Copies the same fields PrepareCurrentSyncData would read and clears the follow cache
            // to -1/false, so the next snapshot sends joiners to follow the speaker transform.
            CachedPlaybackState = (int)AudioMaster.CurrentPlaybackState;
            CachedSongHash = AudioMaster.CurrentPlaybackState != PlaybackState.Stopped 
                ? AudioMaster.IndexToSongHash.GetValueOrDefault(AudioMaster.CurrentSongIndex, "") 
                : "";
            CachedSongName = AudioMaster.CurrentPlaybackState != PlaybackState.Stopped && AudioMaster.CurrentSongIndex < AudioMaster.LoadedAudioClips.Count
                ? AudioMaster.LoadedAudioClips[AudioMaster.CurrentSongIndex].name 
                : "";
            CachedFollowViewID = -1;
            CachedIsFollowingCharacter = false;
            Plugin.Log($"[Netcode] Reset cached state from AudioMaster - State={CachedPlaybackState}, Song={CachedSongHash}", "info");
        }

        // ========== NETWORK RPC METHODS ==========

        [PunRPC]
        private void RPC_StartPlayback(string songHash, string songName)
        {
            // Runs on every client, the master included, because the broadcast targets All.
            Plugin.Log($"[Netcode] RPC_StartPlayback called - hash={songHash}, name={songName}", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                ctrl.HandleNetworkStartPlayback(songHash, songName);
            }

            //Vis
            AirportEditor.PlayAllVisualizers(AudioMaster.ActiveSource);

            // The cache is updated whether or not a controller exists on this client.
            CachedPlaybackState = (int)PlaybackState.Playing;
            CachedSongHash = songHash;
            CachedSongName = songName;
        }

        [PunRPC]
        private void RPC_PausePlayback(float pauseTime)
        {
            // Only the state is cached; the pause time goes to the controller and AudioMaster
            // keeps its own copy.
            Plugin.Log($"[Netcode] RPC_PausePlayback at {pauseTime}s", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                ctrl.HandleNetworkPausePlayback(pauseTime);
            }
            CachedPlaybackState = (int)PlaybackState.Paused;
        }

        [PunRPC]
        private void RPC_ResumePlayback(float resumeTime)
        {
            Plugin.Log($"[Netcode] RPC_ResumePlayback from {resumeTime}s", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                ctrl.HandleNetworkResumePlayback(resumeTime);
            }
            CachedPlaybackState = (int)PlaybackState.Playing;
        }

        [PunRPC]
        private void RPC_RequestStartPlayback(int soundIndex)
        {
            // Validation and the rebroadcast happen in BroadcastStartPlayback, which checks
            // mastership again.
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log($"[Netcode] Master received Start Playback Request", "info");
                BroadcastStartPlayback(soundIndex);
            }
        }

        [PunRPC]
        private void RPC_RequestPausePlayback(float pauseTime)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log($"[Netcode] Master received Pause Playback Request", "info");
                BroadcastPausePlayback(pauseTime);
            }
        }

        [PunRPC]
        private void RPC_RequestResumePlayback(float resumeTime)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log($"[Netcode] Master received Resume Playback Request", "info");
                BroadcastResumePlayback(resumeTime);
            }
        }

        [PunRPC]
        private void RPC_SyncQueue(string[] songHashes)
        {
            // Used both for room-wide broadcasts and for direct replies to RPC_RequestQueueState.
            Plugin.Log($"[Netcode] Received queue sync RPC with {songHashes.Length} songs.", "info");
            AudioMaster.Instance.HandleNetworkQueueSync(songHashes);
        }

        [PunRPC]
        private void RPC_StopPlayback()
        {
            // The cached state becomes Stopped even when no controller is present.
            Plugin.Log("[Netcode] RPC_StopPlayback called", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                ctrl.HandleNetworkStopPlayback();
            }
            CachedPlaybackState = (int)PlaybackState.Stopped;
        }

        [PunRPC]
        private void RPC_NextSong(string songHash, string songName)
        {
            // Cached hash and name follow every next-song broadcast, whichever branch handles it.
            Plugin.Log($"[Netcode] RPC_NextSong called - hash={songHash}, name={songName}", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                ctrl.HandleNetworkNextSong(songHash, songName);
            }
            else
            {
                // Controller hasn't been placed yet, update AudioMaster directly
                AudioMaster.Instance.HandleNextSong(songHash, songName);
            }
            CachedSongHash = songHash;
            CachedSongName = songName;
        }



        /// <summary>
        /// Runs the controller's private NextSong through reflection; if the method cannot be
        /// found, the ?. call below makes the request a silent no-op.
        /// </summary>
        [PunRPC]
        private void RPC_RequestNextSong()
        {
            Plugin.Log("[Netcode] RPC_RequestNextSong called", "info");
            if (PhotonNetwork.IsMasterClient)
            {
                var ctrl = TheObserver.Instance.GetControllerInstance();
                if (ctrl != null)
                {
                    // We must invoke the NextSong method on the controller to handle shuffle queue things correctly
                    var method = ctrl.GetType().GetMethod("NextSong", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // NextSong is called with no arguments, so its signature must stay
                    // parameterless.
                    method?.Invoke(ctrl, null);
                }
            }
        }

        [PunRPC]
        private void RPC_RequestPreviousSong()
        {
            Plugin.Log("[Netcode] RPC_RequestPreviousSong called", "info");
            if (PhotonNetwork.IsMasterClient)
            {
                var ctrl = TheObserver.Instance.GetControllerInstance();
                if (ctrl != null)
                {
                    // We must invoke the PreviousSong method on the controller to handle shuffle queue things correctly
                    var method = ctrl.GetType().GetMethod("PreviousSong", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // Same reflection call as RPC_RequestNextSong, for the private PreviousSong
                    // method.
                    method?.Invoke(ctrl, null);
                }
            }
        }

        [PunRPC]
        private void RPC_SetVolume(float newVolume)
        {
            Plugin.Log($"[Netcode] RPC_SetVolume called with value {newVolume}", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                // Unlike RPC_NextSong, there is no AudioMaster fallback here: clients without a
                // controller keep their old volume.
                ctrl.HandleNetworkVolumeChange(newVolume);
            }
        }
        [PunRPC]
        private void RPC_PlayTurnOn()
        {
            Plugin.Log("[Netcode] RPC_PlayTurnOn called", "info");
            // Plays locally on each receiver; there is no state to cache.
            AudioMaster.PlayFX(SoundEffects.TurnOn);
        }

        [PunRPC]
        private void RPC_SetLoopState(int loopState)
        {
            Plugin.Log($"[Netcode] RPC_SetLoopState called with value {loopState}", "info");
            // Goes straight to AudioMaster, so it works before a controller is placed.
            AudioMaster.Instance.HandleNetworkLoopStateChange(loopState);
        }

        [PunRPC]
        private void RPC_RequestLoopToggle()
        {
            // Every receiver logs this line, but only the master acts on it.
            Plugin.Log($"[Netcode] Master received Loop Toggle Request", "info");
            if (PhotonNetwork.IsMasterClient)
            {
                AudioMaster.ToggleLoop();
            }
        }

        [PunRPC]
        private void RPC_FloatModeToggle(bool isFloating, int targetViewId, bool isRecall)
        {
            Plugin.Log($"[Netcode] Received Float Mode Toggle RPC: Floating={isFloating}, Target={targetViewId}, IsRecall={isRecall}", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                // Clients without a controller ignore the toggle; a joiner picks up the float
                // state later through a sync snapshot.
                ctrl.HandleNetworkFloatModeToggle(isFloating, targetViewId, isRecall);
            }
        }

        [PunRPC]
        private void RPC_DroneMode(int modeInt, int driverViewID)
        {
            Plugin.Log($"[Netcode] Received Drone Mode RPC: Mode={modeInt}, Driver={driverViewID}", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                var droneBeh = ctrl.GetComponent<DroneBehaviour>();
                if (droneBeh != null)
                {
                    // Example: if the local character's ViewID is 1001 and driverViewID is 1001,
                    // this client is the driver; with no local character it is never the driver.
                    bool isLocalDriver = Character.localCharacter != null && Character.localCharacter.photonView.ViewID == driverViewID;
                    droneBeh.NetworkSwitchBehaviour(modeInt, isLocalDriver);
                }
            }
        }

        [PunRPC]
        private void RPC_LaserFire(Vector3 leftPos, Quaternion leftRot, Vector3 rightPos, Quaternion rightRot, int effectType)
        {
            Plugin.Log($"[Netcode] Received Laser Fire RPC: EffectType={effectType}", "info");
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                var droneBeh = ctrl.GetComponent<DroneBehaviour>();
                if (droneBeh != null)
                {
                    // The spawn happens only where a controller and a DroneBehaviour exist.
                    droneBeh.NetworkSpawnLasers(leftPos, leftRot, rightPos, rightRot, effectType);
                }
            }
        }

        [PunRPC]
        private void RPC_DroneRotation(Quaternion rotation)
        {
            var ctrl = TheObserver.Instance.GetControllerInstance();
            if (ctrl != null)
            {
                var droneBeh = ctrl.GetComponent<DroneBehaviour>();
                if (droneBeh != null && droneBeh.DroneRigidbody != null)
                {
                    // MoveRotation hands the rotation to the physics step instead of setting the
                    // transform directly.
                    droneBeh.DroneRigidbody.MoveRotation(rotation);
                }
            }
        }

        [PunRPC]
        private void RPC_RequestShuffleQueue()
        {
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log("[Netcode] Master received Shuffle Queue Request", "info");
                // Only the master shuffles; the result reaches others through AudioMaster's own
                // broadcast path.
                AudioMaster.Instance.Master_ShuffleQueue(true);
            }
        }

        [PunRPC]
        private void RPC_RequestPlaySongByHash(string songHash)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log($"[Netcode] Master received Play Song by Hash Request: {songHash}", "info");
                // The hash is passed on unchecked; AudioMaster resolves it on the master.
                AudioMaster.Instance.Master_PlaySongByHash(songHash);
            }
        }

        [PunRPC]
        private void RPC_RequestUpdateQueue(string[] newQueue)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log($"[Netcode] Master received Update Queue Request with {newQueue.Length} songs.", "info");
                // Converted to a List because Master_UpdateQueue takes one.
                AudioMaster.Instance.Master_UpdateQueue(newQueue.ToList(), true);
            }
        }

        [PunRPC]
        private void RPC_RequestQueueState(PhotonMessageInfo info)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                Plugin.Log($"[Netcode] Master received Queue State Request from {info.Sender.NickName}.", "info");
                // The reply goes only to the requester, cast so the array arrives as one argument.
                _photonView.RPC("RPC_SyncQueue", info.Sender, (object)AudioMaster.SongQueue.ToArray());
            }
        }

        // ========== YOUTUBE FARM NETWORK METHODS ==========

        public void SendEnterYouTubeMode()
        {
            // Skipped when not connected and ready, so offline use sends no RPC.
            if (PhotonNetwork.IsConnectedAndReady)
            {
                _photonView.RPC("RPC_EnterYouTubeMode", RpcTarget.All);
            }
        }

        public void SendExitYouTubeMode()
        {
            if (PhotonNetwork.IsConnectedAndReady)
            {
                _photonView.RPC("RPC_ExitYouTubeMode", RpcTarget.All);
            }
        }

        public void SendYouTubePlayRequest(string url)
        {
            if (PhotonNetwork.IsConnectedAndReady)
            {
                // The URL goes to the master, which starts the session through
                // Master_StartSession.
                _photonView.RPC("RPC_YouTubePlayRequest", RpcTarget.MasterClient, url);
            }
        }

        public void SendYouTubeTogglePauseRequest()
        {
            if (PhotonNetwork.IsConnectedAndReady)
            {
                _photonView.RPC("RPC_YouTubeTogglePauseRequest", RpcTarget.MasterClient);
            }
        }

        public void SendYouTubeSkipRequest()
        {
            if (PhotonNetwork.IsConnectedAndReady)
            {
                _photonView.RPC("RPC_YouTubeSkipRequest", RpcTarget.MasterClient);
            }
        }

        public void BroadcastYouTubePlay(ytTrack track, Photon.Realtime.Player target = null)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // Serialized with Unity's JsonUtility, matching the FromJson call in
                // RPC_YouTubePlay.
                string trackJson = JsonUtility.ToJson(track);
                if (target != null)
                {
                    // A target sends the track to one player, for example a single late joiner.
                    _photonView.RPC("RPC_YouTubePlay", target, trackJson);
                }
                else
                {
                    // Others, not All, so the master does not receive its own play broadcast.
                    _photonView.RPC("RPC_YouTubePlay", RpcTarget.Others, trackJson);
                }
            }
        }

        public void BroadcastYouTubePause(float pauseTime)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // Unlike BroadcastYouTubePlay, the pause reaches the master as well.
                _photonView.RPC("RPC_YouTubePause", RpcTarget.All, pauseTime);
            }
        }

        public void BroadcastYouTubeResume()
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_YouTubeResume", RpcTarget.All);
            }
        }

        public void BroadcastYouTubeStop()
        {
            if (PhotonNetwork.IsMasterClient)
            {
                _photonView.RPC("RPC_YouTubeStop", RpcTarget.All);
            }
        }

        public void SendYouTubeSync(string songHash, bool isPlaying, float currentTime)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // Others only; the master is the source of this state.
                _photonView.RPC("RPC_YouTubeSync", RpcTarget.Others, songHash, isPlaying, currentTime);
            }
        }

        public void SendYouTubeQueueSync(ytTrack[] queueTracks, Photon.Realtime.Player target = null)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // Newtonsoft is used for the array, matching RPC_YouTubeQueueSync; the whole JSON
                // is also written to the log.
                string jsonArray = JsonConvert.SerializeObject(queueTracks);
                Plugin.Log($"[Netcode] Sending YouTube queue sync. Tracks: {queueTracks?.Length ?? 0}, JSON: {jsonArray}", "info");

                if (target != null)
                {
                    _photonView.RPC("RPC_YouTubeQueueSync", target, jsonArray);
                }
                else
                {
                    // With no target the queue goes to everyone, the master included.
                    _photonView.RPC("RPC_YouTubeQueueSync", RpcTarget.All, jsonArray);
                }
            }
        }

        public void SendYouTubeReadyConfirmation()
        {
            if (PhotonNetwork.IsConnectedAndReady)
            {
                // Sent to all, but only the master acts on it in RPC_YouTubeClientReady; the actor
                // number identifies the ready client.
                _photonView.RPC("RPC_YouTubeClientReady", RpcTarget.All, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        public void SendYouTubePreviousRequest()
        {
            // This request has no connection check, unlike the other YouTube senders.
            _photonView.RPC("RPC_YouTubePreviousRequest", RpcTarget.MasterClient);
        }

        public void SendYouTubeLoopStateChange(int loopState)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // Master-only broadcast; clients reach it through SendYouTubeLoopStateRequest.
                _photonView.RPC("RPC_YouTubeLoopState", RpcTarget.All, loopState);
            }
        }

        public void SendYouTubeLoopStateRequest(int loopState)
        {
            if (PhotonNetwork.IsConnectedAndReady)
            {
                // The master handler calls SendYouTubeLoopStateChange, whose mastership check
                // makes the rebroadcast come from the master alone.
                _photonView.RPC("RPC_YouTubeLoopStateRequest", RpcTarget.MasterClient, loopState);
            }
        }

        public void RequestYouTubeSyncTime()
        {
            if (!PhotonNetwork.IsMasterClient && PhotonNetwork.IsConnectedAndReady)
            {
                // Starts a round trip: the master answers with RPC_ReceiveYouTubeSyncTime, sent to
                // this client only.
                _photonView.RPC("RPC_RequestYouTubeSyncTime", RpcTarget.MasterClient);
            }
        }

        public void SendYouTubeSyncRequest()
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                // The actor number tells the master which client to resync.
                _photonView.RPC("RPC_YouTubeSyncRequest", RpcTarget.MasterClient, PhotonNetwork.LocalPlayer.ActorNumber);
            }
        }

        // ========== YOUTUBE FARM NETWORK RPCs ==========

        [PunRPC]
        private void RPC_EnterYouTubeMode()
        {
            Plugin.Log("[Netcode] RPC_EnterYouTubeMode called", "info");
            // Each YouTube handler does nothing when the YouTube module is not enabled on this
            // client.
            if (ytModuleCompatibility.enabled)
            {
                ytModuleCompatibility.HandleNetworkEnterYouTubeMode();
            }
        }

        [PunRPC]
        private void RPC_ExitYouTubeMode()
        {
            Plugin.Log("[Netcode] RPC_ExitYouTubeMode called", "info");
            if (ytModuleCompatibility.enabled)
            {
                ytModuleCompatibility.HandleNetworkExitYouTubeMode();
            }
        }

        [PunRPC]
        private void RPC_YouTubePlayRequest(string url)
        {
            // The YouTube request handlers act only on the master and only when the module is
            // enabled there.
            if (PhotonNetwork.IsMasterClient && ytModuleCompatibility.enabled)
            {
                Plugin.Log($"[Netcode] Master received YouTube Play Request for url={url}", "info");
                ytModuleCompatibility.Master_StartSession(url);
            }
        }

        [PunRPC]
        private void RPC_YouTubeTogglePauseRequest()
        {
            if (PhotonNetwork.IsMasterClient && ytModuleCompatibility.enabled)
            {
                Plugin.Log($"[Netcode] Master received YouTube Toggle Pause Request", "info");
                ytModuleCompatibility.Master_TogglePause();
            }
        }

        [PunRPC]
        private void RPC_YouTubeSkipRequest()
        {
            if (PhotonNetwork.IsMasterClient && ytModuleCompatibility.enabled)
            {
                Plugin.Log($"[Netcode] Master received YouTube Skip Request", "info");
                ytModuleCompatibility.Master_SkipToNext();
            }
        }

        [PunRPC]
        private void RPC_YouTubePlay(string trackJson)
        {
            Plugin.Log($"[Netcode] RPC_YouTubePlay called - trackJson={trackJson}", "info");
            if (ytModuleCompatibility.enabled)
            {
                // Same JsonUtility format as BroadcastYouTubePlay.
                ytTrack track = JsonUtility.FromJson<ytTrack>(trackJson);
                ytModuleCompatibility.HandleNetworkPlay(track);
            }
        }

        [PunRPC]
        private void RPC_YouTubePause(float pauseTime)
        {
            Plugin.Log($"[Netcode] RPC_YouTubePause called - time={pauseTime}", "info");
            if (ytModuleCompatibility.enabled)
            {
                ytModuleCompatibility.HandleNetworkPause(pauseTime);
            }
        }

        [PunRPC]
        private void RPC_YouTubeResume()
        {
            Plugin.Log("[Netcode] RPC_YouTubeResume called", "info");
            if (ytModuleCompatibility.enabled)
            {
                ytModuleCompatibility.HandleNetworkResume();
            }
        }

        [PunRPC]
        private void RPC_YouTubeStop()
        {
            Plugin.Log("[Netcode] RPC_YouTubeStop called", "info");
            if (ytModuleCompatibility.enabled)
            {
                ytModuleCompatibility.HandleNetworkStop();
            }
        }

        [PunRPC]
        private void RPC_YouTubeSync(string songHash, bool isPlaying, float currentTime)
        {
            Plugin.Log($"[Netcode] RPC_YouTubeSync called - hash={songHash}, playing={isPlaying}, time={currentTime}", "info");
            if (ytModuleCompatibility.enabled)
            {
                ytModuleCompatibility.HandleNetworkYouTubeSync(songHash, isPlaying, currentTime);
            }
        }

        [PunRPC]
        private void RPC_YouTubeQueueSync(string jsonQueue)
        {
            Plugin.Log($"[Netcode] RPC_YouTubeQueueSync received JSON: {jsonQueue}", "info");
            // JsonUtility cannot read a top-level array, so both ends of the queue sync use
            // Newtonsoft.
            ytTrack[] queue = JsonConvert.DeserializeObject<ytTrack[]>(jsonQueue);

            // A null result, for example from a payload of "null", is logged and the local queue
            // is left as it was.
            if (queue == null)
            {
                Plugin.Log("[Netcode] Failed to deserialize ytTrack[]!", "error");
            }
            else
            {
                Plugin.Log($"[Netcode] RPC_YouTubeQueueSync called - {queue.Length} songs", "info");
                if (ytModuleCompatibility.enabled)
                {
                    ytModuleCompatibility.HandleNetworkYouTubeQueueSync(queue);
                }
            }
        }

        [PunRPC]
        private void RPC_YouTubeClientReady(int clientActorNumber)
        {
            // Reaches everyone through SendYouTubeReadyConfirmation, but only the master handles
            // it.
            if (PhotonNetwork.IsMasterClient && ytModuleCompatibility.enabled)
            {
                ytModuleCompatibility.HandleClientReady(clientActorNumber);
            }
        }

        [PunRPC]
        private void RPC_YouTubePreviousRequest()
        {
            if (PhotonNetwork.IsMasterClient && ytModuleCompatibility.enabled)
            {
                ytModuleCompatibility.Master_PlayPrevious();
            }
        }

        [PunRPC]
        private void RPC_YouTubeLoopState(int loopState)
        {
            if (ytModuleCompatibility.enabled)
            {
                // The state is applied before it is logged, and only where the module is enabled.
                ytModuleCompatibility.HandleNetworkYouTubeLoopStateChange(loopState);
                Plugin.Log($"[Netcode] YouTube loop state updated: {(LoopState)loopState}", "info");
            }
        }

        [PunRPC]
        private void RPC_YouTubeLoopStateRequest(int loopState)
        {
            // Runs on the master because the request is addressed there; the call re-checks
            // mastership before broadcasting.
            SendYouTubeLoopStateChange(loopState);
        }

        [PunRPC]
        private void RPC_RequestYouTubeSyncTime(PhotonMessageInfo info)
        {
            if (PhotonNetwork.IsMasterClient && ytModuleCompatibility.enabled)
            {
                // Defaults to 0 when the YouTube source or its clip is missing.
                float currentTime = 0f;
                if (AudioMaster.YouTubeAudioSource != null && AudioMaster.YouTubeAudioSource.clip != null)
                {
                    currentTime = AudioMaster.YouTubeAudioSource.time;
                }

                // Send both time and playing state
                bool isPlaying = YouTubePlayer.Instance.CurrentPlaybackState == PlaybackState.Playing;

                Plugin.Log($"[Netcode] Sending sync time to {info.Sender.NickName}: {currentTime}s, playing={isPlaying}", "info");
                // Time and play state go only to the requesting client.
                _photonView.RPC("RPC_ReceiveYouTubeSyncTime", info.Sender, currentTime, isPlaying);
            }
        }

        [PunRPC]
        private void RPC_ReceiveYouTubeSyncTime(float hostTime, bool isPlaying)
        {
            if (!PhotonNetwork.IsMasterClient && ytModuleCompatibility.enabled)
            {
                Plugin.Log($"[Netcode] Received sync time from host: {hostTime}s, playing={isPlaying}", "info");
                // Notify the YouTube module that we have the sync time, including play state
                ytModuleCompatibility.ApplySyncTime(hostTime, isPlaying);
            }
        }

        [PunRPC]
        private void RPC_YouTubeSyncRequest(int requestingClientActorNumber)
        {
            // Delegates to YouTubePlayer with the requester's actor number.
            YouTubePlayer.Instance.Master_HandleSyncRequest(requestingClientActorNumber);
        }

        // ========== FARM ZOMBIFIED NETWORK METHODS ==========

        public void SendLaserHit(int targetViewID, int effectType, Vector3 knockbackForce)
        {
            // Broadcast to all; only the client that owns the hit character applies anything.
            _photonView.RPC("RPC_LaserHit", RpcTarget.All, targetViewID, effectType, knockbackForce);
        }

        [PunRPC]
        private void RPC_LaserHit(int targetViewID, int effectType, Vector3 knockbackForce)
        {
            // A ViewID that no longer exists, or that belongs to something other than a Character,
            // is ignored.
            PhotonView targetView = PhotonView.Find(targetViewID);
            if (targetView == null) return;

            Character character = targetView.GetComponent<Character>();
            if (character == null) return;

            // Only apply effects locally on the owner's client (where the input/movement occurs)
            if (!character.photonView.IsMine) return;

            Plugin.Log($"[Netcode] Applying laser effect {effectType} to {character.characterName}", "info");

            // Knockback is applied before the switch, so an effectType other than 0 or 1 still
            // pushes the character without changing any status.
            character.AddForce(knockbackForce, 1f, 1f);

            switch (effectType)
            {
                case 0: // Zombify
                    // Adds 0.025 of Injury.
                    character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.025f, false, true, true);
                    break;
                case 1: // Restore
                    // Removes 0.025 of Injury, the same amount case 0 adds.
                    character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.025f, false, false);
                    break;
            }
        }

        // --- LIFECYCLE CLEANUP ---
        public override void OnLeftRoom()
        {
            // Base callbacks run first, then local UI and audio are cleared, so nothing keeps
            // playing after leaving the room.
            base.OnLeftRoom();

            // Clean up any ongoing playing elements tied to this session
            sPEAKerUI.Instance.HideDuration();
            sPEAKerUI.Instance.HideAuthorInfo();
            // Stops all local playback; cached state and retry entries are left as they are.
            AudioMaster.Instance.StopAllPlayback();
        }
    }
}
