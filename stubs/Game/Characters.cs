// Stand-in for the game's characters and players: Character (its head position, warp RPC,
// skeleton, afflictions, movement with the fall-damage check) and Player (item slots, backpack
// slot, temporary slot, AddItem). Each has a PhotonView owned by its network player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public Player player;
    public CharacterData data;
    public CharacterRefs refs = new CharacterRefs();

    /// <summary>The head's position: the character's transform stands for it.</summary>
    public Vector3 Head => transform.position;
    public bool IsLocal => photonView != null && photonView.IsMine;

    private void Awake()
    {
        data = GetComponent<CharacterData>() ?? gameObject.AddComponent<CharacterData>();
        refs.afflictions = GetComponent<CharacterAfflictions>() ?? gameObject.AddComponent<CharacterAfflictions>();
        refs.movement = GetComponent<CharacterMovement>() ?? gameObject.AddComponent<CharacterMovement>();
        refs.afflictions.character = this;
        refs.movement.character = this;
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = this;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }

    /// <summary>Moves the character there at once (a warp is no fall).</summary>
    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        refs.movement.fallStartHeight = position.y;
    }
}

[Serializable]
public partial class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
}

public partial class CharacterData : MonoBehaviour
{
    public bool isSkeleton;
    public void SetSkeleton(bool skeleton) => isSkeleton = skeleton;
}

public partial class CharacterAfflictions : MonoBehaviour
{
    /// <summary>The status kinds, by index into currentStatuses.</summary>
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public void AddStatus(STATUSTYPE type, float amount) =>
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] + amount);
}

public partial class CharacterMovement : MonoBehaviour
{
    public const float SafeFallHeight = 5f;
    public Character character;
    /// <summary>The height the current fall started from (the character's height when it last stood or warped).</summary>
    public float fallStartHeight;

    private void Start() => fallStartHeight = transform.position.y;

    /// <summary>On landing: a fall higher than SafeFallHeight injures, more the higher it was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckFallDamage()
    {
        float fallen = fallStartHeight - transform.position.y;
        fallStartHeight = transform.position.y;
        if (fallen > SafeFallHeight)
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, (fallen - SafeFallHeight) * 0.02f);
    }
}

public partial class Player : MonoBehaviourPun
{
    public const ushort BackpackItemID = 6;

    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(3);
    public TemporaryItemSlot tempFullSlot = new TemporaryItemSlot(250);
    public Character character;

    /// <summary>Puts the item into the inventory: the backpack into the backpack slot, any other item
    /// into the first empty slot. New instance data is made when none is given.</summary>
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        ItemSlot free = itemID == BackpackItemID ? (backpackSlot.IsEmpty() ? backpackSlot : null) : itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (free == null) return false;
        if (instanceData == null)
        {
            instanceData = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(instanceData);
        }
        free.SetItem(prefab, instanceData);
        slot = free;
        return true;
    }

    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        // A remote player's inventory arrives here: this stand-in keeps each player's slots itself.
    }
}
