// Stand-in for PUN's delivery of a remote player's messages to this client: not a PUN API. Code can
// run as a joined player's own client runs it (that player is the local player), and what that
// client sends to this one (all, others, or the master client when this client is master) arrives
// here afterwards, as PUN runs an incoming RPC, with that player as PhotonMessageInfo.Sender.
using System;
using System.Collections.Generic;
using Photon.Realtime;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        private static List<(PhotonView view, string method, object[] parameters)> toHost;

        /// <summary>Not a PUN API: runs the code as the remote player's client, then delivers what it sent here.</summary>
        public static void RunAsRemote(Player remote, Action run)
        {
            if (remote == null || remote.IsLocal) throw new ArgumentException("not a remote player of the room", nameof(remote));
            Player host = LocalPlayer;
            var sent = toHost = new List<(PhotonView, string, object[])>();
            LocalPlayer = remote;
            try { run(); }
            finally { LocalPlayer = host; toHost = null; }
            foreach (var (view, method, parameters) in sent) if (view) view.Run(method, parameters, remote);
        }

        /// <summary>While running as a remote client: a message reaching this client is kept for it (true), else it is dropped (true).</summary>
        internal static bool ToHost(PhotonView view, string method, bool reachesHost, object[] parameters)
        {
            if (toHost == null) return false;
            if (reachesHost) toHost.Add((view, method, parameters));
            return true;
        }
    }
}
