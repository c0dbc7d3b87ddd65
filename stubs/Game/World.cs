// Stand-in for the game's world in a level: the map's segments (MapHandler: the current segment and
// JumpToSegment, which moves every character to that segment's start), campfires that advance
// the map when lit, luggage that a character opens, the ascent (difficulty) and the network user
// id of a player.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum Segment { Start, BeachA, Jungle, Alpine, Summit }

public partial class MapHandler : Singleton<MapHandler>
{
    public Segment currentSegment = Segment.Start;

    public Segment GetCurrentSegment() => currentSegment;

    /// <summary>Where each segment starts: the characters arrive there, side by side.</summary>
    public static Vector3 SegmentStart(Segment segment) => new Vector3(0f, 100f * (int)segment, 400f * (int)segment);

    public static void JumpToSegment(Segment segment)
    {
        MapHandler map = Instance;
        if (map == null) return;
        map.currentSegment = segment;
        int i = 0;
        foreach (Character ch in Character.AllCharacters.ToArray())
            ch.photonView.RPC("WarpPlayerRPC", RpcTarget.All, SegmentStart(segment) + new Vector3(1.5f * i++, 0f, 0f), true);
        Debug.Log($"MapHandler: jumped to segment {segment}");
    }
}

public partial class Campfire : MonoBehaviour
{
    public Segment advanceToSegment;

    /// <summary>A character has finished lighting the campfire: it burns and the map advances.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        MapHandler map = MapHandler.Instance;
        if (map != null && advanceToSegment > map.currentSegment)
            map.currentSegment = advanceToSegment;
    }
}

public partial class Luggage : MonoBehaviour
{
    public enum LuggageState { Closed, Opened }
    public LuggageState state;

    /// <summary>A character has finished opening the luggage.</summary>
    public void Interact_CastFinished(Character interactor) => state = LuggageState.Opened;
}

/// <summary>The ascent (difficulty) of this run; 0 is the normal climb.</summary>
public static partial class Ascents
{
    public static int currentAscent;
}

namespace Zorro.Core
{
    /// <summary>A component that there is one of: Instance is the live one.</summary>
    public partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance => Object.FindObjectOfType<T>();
    }
}

namespace Peak.Network
{
    public static partial class NetworkingUtilities
    {
        /// <summary>The user id of the network player that owns this player's object.</summary>
        public static string GetUserId(Player player) => player?.photonView?.Owner?.UserId ?? "";
    }
}
