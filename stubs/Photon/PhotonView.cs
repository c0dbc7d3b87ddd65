// Stand-in for PUN's PhotonView: a network id on a GameObject, an owner, and RPCs. An RPC runs the
// [PunRPC] method of the object's components here when it is meant for this client (All; the
// master client when the local player is master; the local player); what is meant for the other
// clients only reaches nobody in this one process, and is logged.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public partial class PhotonView : MonoBehaviour
    {
        private int viewId;

        /// <summary>Actor number of the owner; 0 (as for an object of the scene) for a room object, which the master client controls.</summary>
        public int OwnerActorNr { get; set; }

        public int ViewID
        {
            get => viewId;
            set
            {
                if (viewId != 0 && PhotonNetwork.views.TryGetValue(viewId, out PhotonView old) && old == this) PhotonNetwork.views.Remove(viewId);
                viewId = value;
                if (value != 0) PhotonNetwork.views[value] = this;
            }
        }

        public bool IsRoomView => OwnerActorNr == 0;
        public Player Owner => IsRoomView ? PhotonNetwork.MasterClient : PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public bool IsMine => PhotonNetwork.LocalPlayer != null && (IsRoomView ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        public static PhotonView Find(int viewID) => PhotonNetwork.views.TryGetValue(viewID, out PhotonView v) && v ? v : null;

        private void OnDestroy()
        {
            if (viewId != 0 && PhotonNetwork.views.TryGetValue(viewId, out PhotonView v) && ReferenceEquals(v, this)) PhotonNetwork.views.Remove(viewId);
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Sent from a remote player's client (PhotonNetwork.RunAsRemote): what reaches the host's client is kept for it.
            if (PhotonNetwork.ToHost(this, methodName, target != RpcTarget.MasterClient || !PhotonNetwork.LocalPlayer.IsMasterClient, parameters)) return;
            bool here;
            switch (target)
            {
                case RpcTarget.All: case RpcTarget.AllBuffered: case RpcTarget.AllViaServer: case RpcTarget.AllBufferedViaServer: here = true; break;
                case RpcTarget.MasterClient: here = PhotonNetwork.IsMasterClient; break;
                default: here = false; break;
            }
            if (here) Run(methodName, parameters);
            else Debug.Log($"RPC {methodName} ({target}) of view {ViewID} is for the other clients: none runs in this process.");
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (PhotonNetwork.ToHost(this, methodName, targetPlayer != null && targetPlayer.IsLocal, parameters)) return;
            if (targetPlayer != null && targetPlayer.IsLocal) Run(methodName, parameters);
            else Debug.Log($"RPC {methodName} of view {ViewID} goes to player {targetPlayer}: that client does not run in this process.");
        }

        internal void Run(string methodName, object[] parameters, Player sender = null)
        {
            parameters = parameters ?? new object[0];
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName || m.GetCustomAttribute<PunRPC>() == null) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    object[] args = parameters;
                    if (ps.Length == parameters.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                        args = parameters.Concat(new object[] { new PhotonMessageInfo(sender ?? PhotonNetwork.LocalPlayer, this) }).ToArray();
                    if (ps.Length != args.Length) continue;
                    try { m.Invoke(mb, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
            Debug.LogError($"PhotonView with ID {ViewID} has no (enabled) method \"{methodName}\" marked with the [PunRPC] attribute.");
        }

        public override string ToString() => $"View {ViewID} on {(gameObject != null ? gameObject.name : "null")}";
    }

    public readonly partial struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender, PhotonView view) { Sender = sender; photonView = view; }
        public Player Sender { get; }
        public PhotonView photonView { get; }
    }
}
