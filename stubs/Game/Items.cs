// Stand-in for the game's items and inventory: Item (a prefab with an item id), ItemDatabase with a
// few items, ItemInstanceData (an item's stats: a dictionary of data entries by key), the item
// slots of a player and of a backpack, InventorySyncData and the binary serialization it uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;

public partial class Item : MonoBehaviourPun
{
    public ushort itemID;
}

public partial class ItemDatabase : ScriptableObject
{
    private static ItemDatabase instance;
    public readonly Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static ItemDatabase Instance => instance ?? (instance = Build());

    // The items of this stand-in (prefabs: assets, in no scene). 6 is the backpack, as in the game.
    private static ItemDatabase Build()
    {
        var db = CreateInstance<ItemDatabase>();
        using (Engine.AssetScope())
        {
            foreach (var (id, itemName) in new (ushort, string)[] { (1, "RopeSpool"), (6, "Backpack"), (12, "Lantern"), (24, "Marshmallow"), (33, "EnergyDrink"), (45, "Flare") })
            {
                var go = new GameObject(itemName);
                go.AddComponent<PhotonView>();
                var item = go.AddComponent<Item>();
                item.itemID = id;
                db.itemLookup[id] = item;
            }
        }
        return db;
    }

    public static bool TryGetItem(ushort itemID, out Item item) => Instance.itemLookup.TryGetValue(itemID, out item);
}

/// <summary>The keys of an item's data entries (the part reads (DataEntryKey)7 as the backpack's).</summary>
public enum DataEntryKey : byte
{
    ItemUses = 0, PetterItemUses = 1, UseRemainingPercentage = 2, CookedAmount = 3, Fuel = 4, Color = 5, Scale = 6,
    BackpackData = 7, Used = 8, SpawnedBees = 9, ScreamTime = 10, FlareActive = 11, InstanceID = 12,
    /// <summary>The same key under the name the speaker part uses.</summary>
    Backpack = BackpackData,
}

public abstract partial class DataEntryValue { }
public partial class IntItemData : DataEntryValue { public int Value; }
public partial class OptionableIntItemData : DataEntryValue { public bool HasData = true; public int Value; }
public partial class FloatItemData : DataEntryValue { public float Value; }
public partial class BoolItemData : DataEntryValue { public bool Value; }

/// <summary>The stats of one item instance.</summary>
public partial class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out DataEntryValue v) ? v as T : null;
        return value != null;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        var entry = new T();
        data[key] = entry;
        return entry;
    }
}

/// <summary>Every item instance's data, by guid.</summary>
public static partial class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> instances = new Dictionary<Guid, ItemInstanceData>();
    public static void AddInstanceData(ItemInstanceData instanceData) => instances[instanceData.guid] = instanceData;
}

public partial class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) { itemSlotID = slotID; }
    public bool IsEmpty() => prefab == null;
    public void SetItem(Item itemPrefab, ItemInstanceData instanceData) { prefab = itemPrefab; data = instanceData; }
    public void EmptyOut() { prefab = null; data = null; }
    public override string ToString() => IsEmpty() ? "empty" : prefab.name;
}

public partial class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte slotID) : base(slotID) { }
    public bool hasBackpack => !IsEmpty();
}

public partial class TemporaryItemSlot : ItemSlot
{
    public TemporaryItemSlot(byte slotID) : base(slotID) { }
}

/// <summary>A backpack's own slots: a data entry of the backpack item.</summary>
public partial class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots;

    public BackpackData()
    {
        itemSlots = new ItemSlot[4];
        for (byte i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot(i);
    }

    public void AddItem(Item prefab, ItemInstanceData data, byte backpackSlotID) => itemSlots[backpackSlotID].SetItem(prefab, data);
}

/// <summary>A player's inventory as it goes over the network.</summary>
public partial struct InventorySyncData : IBinarySerializable
{
    public ushort[] itemIDs;
    public Guid[] guids;

    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, TemporaryItemSlot tempFullSlot)
    {
        var all = slots.Concat(new ItemSlot[] { backpackSlot, tempFullSlot }).ToArray();
        itemIDs = all.Select(s => s == null || s.IsEmpty() ? ushort.MaxValue : s.prefab.itemID).ToArray();
        guids = all.Select(s => s?.data?.guid ?? Guid.Empty).ToArray();
    }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write((byte)itemIDs.Length);
        for (int i = 0; i < itemIDs.Length; i++) { writer.Write(itemIDs[i]); writer.Write(guids[i].ToByteArray()); }
    }

    public void Deserialize(BinaryReader reader)
    {
        int n = reader.ReadByte();
        itemIDs = new ushort[n]; guids = new Guid[n];
        for (int i = 0; i < n; i++) { itemIDs[i] = reader.ReadUInt16(); guids[i] = new Guid(reader.ReadBytes(16)); }
    }
}

namespace Zorro.Core.Serizalization
{
    /// <summary>The game's binary serialization (its namespace is spelled so in the game).</summary>
    public partial interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);

        public static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                value.Serialize(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
