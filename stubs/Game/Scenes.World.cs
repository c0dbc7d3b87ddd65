// Stand-in for what the game's Airport and level scenes hold: a Character and a Player for each
// player in the room (the local one first), and in a level (Level_N) the map, its campfires and
// a luggage.
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameScenes
{
    static partial void BuildMore(Scene scene)
    {
        bool level = scene.name.StartsWith("Level_");
        if (scene.name == "Airport" || level)
        {
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList) SpawnPlayer(p);
        }
        if (level)
        {
            new GameObject("Map").AddComponent<MapHandler>();
            foreach (Segment s in System.Enum.GetValues(typeof(Segment)))
            {
                var fire = new GameObject("Campfire_" + s).AddComponent<Campfire>();
                fire.advanceToSegment = s;
                fire.transform.position = MapHandler.SegmentStart(s) + new Vector3(0f, 0f, -20f);
            }
            new GameObject("Luggage").AddComponent<Luggage>().transform.position = new Vector3(5f, 0f, 10f);
        }
        BuildSpeaker(scene);
    }

    /// <summary>For the other parts' scene content (files *.Speaker.cs).</summary>
    static partial void BuildSpeaker(Scene scene);

    /// <summary>The network player's Player and Character appear in the scene (as the game spawns them
    /// when a scene starts or a player joins).</summary>
    public static Character SpawnPlayer(Photon.Realtime.Player owner)
    {
        var playerObject = new GameObject("Player " + owner.NickName);
        AddView(playerObject, owner);
        var player = playerObject.AddComponent<Player>();

        var characterObject = new GameObject("Character " + owner.NickName);
        characterObject.transform.position = MapHandler.SegmentStart(Segment.Start) + new Vector3(1.5f * (owner.ActorNumber - 1), 0f, 0f);
        AddView(characterObject, owner);
        characterObject.AddComponent<CharacterData>();
        characterObject.AddComponent<CharacterAfflictions>();
        characterObject.AddComponent<CharacterMovement>();
        var character = characterObject.AddComponent<Character>();
        character.player = player;
        player.character = character;
        return character;
    }

    private static void AddView(GameObject go, Photon.Realtime.Player owner)
    {
        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = owner.ActorNumber;
        view.ViewID = PhotonNetwork.AllocateViewID(owner.ActorNumber);
    }
}
