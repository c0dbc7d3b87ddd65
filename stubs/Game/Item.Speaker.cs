// Stand-in for the game's item in the world, as the speaker uses it: its state (on the ground,
// held, in a bag), who holds it and held it last, the use buttons and the scroll wheel while held
// (the local holder's wheel turns reach OnScrolled),
// its on-screen prompts (UIData), Interact (a character takes it in hand), item data, the player's
// slot check and the Backpack item.
using System;
using System.Linq;
using UnityEngine;

public enum ItemState { Ground, Held, InBackpack }

public partial class Item
{
    [Serializable]
    public partial class ItemUIData
    {
        public string itemName = "";
        public bool hasMainInteract = true;
        public string mainInteractPrompt = "";
        public bool hasSecondInteract;
        public string secondaryInteractPrompt = "";
        public bool hasScrollingInteract;
        public string scrollInteractPrompt = "";
    }

    public ItemState itemState = ItemState.Ground;
    public Character holderCharacter;
    public Character lastHolderCharacter;
    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    /// <summary>The holder turned the scroll wheel by that much.</summary>
    public Action<float> OnScrolled;

    /// <summary>While the local character holds it, the frame's turn of the scroll wheel reaches OnScrolled.</summary>
    private void Update()
    {
        if (itemState == ItemState.Held && holderCharacter != null && holderCharacter == Character.localCharacter && Input.mouseScrollDelta.y != 0f)
            OnScrolled?.Invoke(Input.mouseScrollDelta.y);
    }

    /// <summary>The character takes the item in hand: it is held and follows them.</summary>
    public void Interact(Character interactor)
    {
        if (interactor == null) return;
        itemState = ItemState.Held;
        holderCharacter = interactor;
        lastHolderCharacter = interactor;
        transform.SetParent(interactor.transform, false);
        transform.localPosition = new Vector3(0.3f, 1f, 0.5f);
        Debug.Log($"{interactor.characterName} picked up {name}");
    }

    /// <summary>The item's data entry of that key, made when it has none yet.</summary>
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (data == null) { data = new ItemInstanceData(Guid.NewGuid()); ItemInstanceDataHandler.AddInstanceData(data); }
        return data.TryGetDataEntry(key, out T entry) ? entry : data.RegisterNewEntry<T>(key);
    }
}

/// <summary>A backpack lying in the world: its slots are its data entry.</summary>
public partial class Backpack : Item { }

public partial class Player
{
    /// <summary>True when one of the player's slots (the backpack slot and the temporary one too) holds that item.</summary>
    public bool HasInAnySlot(ushort itemID) =>
        itemSlots.Concat(new ItemSlot[] { backpackSlot, tempFullSlot }).Any(s => s != null && !s.IsEmpty() && s.prefab.itemID == itemID);
}
