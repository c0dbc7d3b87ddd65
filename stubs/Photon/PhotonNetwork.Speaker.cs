// Stand-in for the game's addition to PUN's PhotonNetwork: InstantiateItemRoom, which makes a
// room-owned copy of an item prefab (registered as "0_Items/<name>") that outlives its creator.
using UnityEngine;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        public static GameObject InstantiateItemRoom(string itemPrefabName, Vector3 position, Quaternion rotation)
        {
            GameObject go = Instantiate("0_Items/" + itemPrefabName, position, rotation);
            // Owner 0 is the room: the master client controls it, whoever made it.
            if (go != null) foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true)) view.OwnerActorNr = 0;
            return go;
        }
    }
}
