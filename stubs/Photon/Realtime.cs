// Stand-in for Photon Realtime's Player and Room (the players of the one room this process knows:
// the local player and the remote players that joined it) and ExitGames.Client.Photon's Hashtable.
using System.Collections.Generic;
using System.Linq;

namespace Photon.Realtime
{
    public partial class Player
    {
        public Player(int actorNumber, string nickName, string userId, bool isLocal)
        {
            ActorNumber = actorNumber; NickName = nickName; UserId = userId; IsLocal = isLocal;
        }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; }
        public bool IsLocal { get; }
        public bool IsInactive { get; set; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
    }

    public partial class Room
    {
        public Room(string name) { Name = name; }
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player p) ? p : null;
        public int MasterClientId { get; internal set; }
    }
}

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable (the parts name this namespace).</summary>
    public partial class Hashtable : Dictionary<object, object> { }
}
