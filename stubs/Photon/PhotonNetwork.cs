// Stand-in for PUN's PhotonNetwork: the state of this one client. The host starts it offline
// (where, as in the real service, the local player is the master client of an offline room) or
// hosting a room that remote players can join; a remote player's messages are not run here.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        private static readonly List<object> callbackTargets = new List<object>();
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int nextActor = 1;
        private static int nextViewId = 1001;

        public static bool OfflineMode { get; private set; } = true;
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => LocalPlayer != null && MasterClient == LocalPlayer;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => CurrentRoom != null;
        public static bool IsConnectedAndReady => CurrentRoom != null;
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        /// <summary>Not a PUN API: the game starts offline; the local player is alone and the master client.</summary>
        public static Player StartOffline(string nickName, string userId)
        {
            Reset();
            OfflineMode = true;
            return Open("offline room", nickName, userId);
        }

        /// <summary>Not a PUN API: the local player creates a room and hosts it (is its master client).</summary>
        public static Player HostRoom(string roomName, string nickName, string userId)
        {
            Reset();
            OfflineMode = false;
            return Open(roomName, nickName, userId);
        }

        private static Player Open(string roomName, string nickName, string userId)
        {
            CurrentRoom = new Room(roomName);
            LocalPlayer = new Player(nextActor++, nickName, userId, true);
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            CurrentRoom.MasterClientId = LocalPlayer.ActorNumber;
            return LocalPlayer;
        }

        private static void Reset()
        {
            callbackTargets.Clear(); views.Clear();
            nextActor = 1; nextViewId = 1001;
            CurrentRoom = null; LocalPlayer = null;
        }

        /// <summary>Not a PUN API: a remote player joins the hosted room; the callbacks hear OnPlayerEnteredRoom.</summary>
        public static Player AddRemotePlayer(string nickName, string userId)
        {
            if (CurrentRoom == null || OfflineMode) throw new InvalidOperationException("No room is hosted: nobody can join an offline game.");
            var player = new Player(nextActor++, nickName, userId, false);
            CurrentRoom.Players[player.ActorNumber] = player;
            foreach (var target in callbackTargets.ToArray())
                if (target is IInRoomCallbacks cb) cb.OnPlayerEnteredRoom(player);
            return player;
        }

        /// <summary>The master client hands its role to another player of the room.</summary>
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!IsMasterClient || masterClientPlayer == null || CurrentRoom.GetPlayer(masterClientPlayer.ActorNumber) == null) return false;
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            return true;
        }

        public static void AddCallbackTarget(object target) { if (!callbackTargets.Contains(target)) callbackTargets.Add(target); }
        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        /// <summary>A new view id for an object that the given actor owns.</summary>
        public static int AllocateViewID(int ownerId) => nextViewId++;

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                Debug.LogError($"Failed to Load prefab '{prefabName}'. Verify the Prefab is registered.");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.OwnerActorNr = LocalPlayer?.ActorNumber ?? 0;
                view.ViewID = AllocateViewID(view.OwnerActorNr);
            }
            return go;
        }

        public static void Destroy(PhotonView targetView) { if (targetView != null) Destroy(targetView.gameObject); }
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (view != null && !view.IsMine && !IsMasterClient)
            {
                Debug.LogError($"Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: {view}");
                return;
            }
            UnityEngine.Object.Destroy(targetGo);
        }
    }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public partial class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    /// <summary>Registers itself for the network's callbacks while enabled.</summary>
    public partial class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnLeftRoom() { }
    }
}
