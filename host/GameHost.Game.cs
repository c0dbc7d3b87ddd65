// The host example's game actions (the game's side of the network, the inventory, the map, the
// campfires) and what `show` adds about them: used by 004_PEAKCheckpointSave and the other parts.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace Host
{
    public sealed partial class GameHost
    {
        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same on every machine. Bad text
        /// throws FormatException, which Execute turns into a "command failed" line.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // A new game process: no plug-in's patches yet (a test process starts the game more than once).
        // The game starts offline, or the local player hosts a room (--room).
        partial void BeforeLoadGame()
        {
            // UnpatchAll with no owner id removes every Harmony patch from every owner. This runs
            // in Start before LoadPlugins, so each plug-in's Awake patches a clean game again
            // rather than stacking on the patches of an earlier start.
            new HarmonyLib.Harmony("host").UnpatchAll();
            // HostRoom must be set before Start, since it is read only here.
            if (HostRoom) PhotonNetwork.HostRoom("room", "Host", "host");
            else PhotonNetwork.StartOffline("Player", "player");
        }

        partial void AddGameCommands()
        {
            // Usage is "give <item id> [backpack]", for example "give 12 backpack". ushort.Parse
            // throws on ids above 65535 or below 0, and Execute reports that as a failed command.
            AddCommand("give", (a, o) =>
            {
                Player player = LocalPlayer();
                ushort id = ushort.Parse(a[1], CultureInfo.InvariantCulture);
                if (a.Length > 2 && a[2] == "backpack")
                {
                    // The backpack path fills the first empty backpack slot itself. It registers
                    // fresh instance data under a new Guid before AddItem uses it.
                    BackpackData bp = BackpackOf(player) ?? throw new InvalidOperationException("no backpack");
                    ItemSlot free = bp.itemSlots.FirstOrDefault(s => s.IsEmpty()) ?? throw new InvalidOperationException("the backpack is full");
                    if (!ItemDatabase.TryGetItem(id, out Item prefab)) throw new InvalidOperationException($"no item {id}");
                    var inst = new ItemInstanceData(Guid.NewGuid());
                    ItemInstanceDataHandler.AddInstanceData(inst);
                    bp.AddItem(prefab, inst, free.itemSlotID);
                    o.AppendLine($"{prefab.name} in backpack slot b{free.itemSlotID}");
                }
                else if (player.AddItem(id, null, out ItemSlot slot)) o.AppendLine($"{slot.prefab.name} in slot {(slot is BackpackSlot ? "backpack" : slot.itemSlotID.ToString())}");
                else o.AppendLine($"item {id} not added (unknown item or no free slot)");
                // Advances one frame after the change, as every state-changing command here does.
                Engine.Frame();
            });
            // Usage is "stat <slot> <key> <value>", for example "stat 0 ItemUses 3". The slot name
            // follows SlotOf, and the value's kind follows SetStat. This command runs no frame.
            AddCommand("stat", (a, o) =>
            {
                ItemSlot slot = SlotOf(LocalPlayer(), a[1]);
                if (slot == null || slot.IsEmpty()) throw new InvalidOperationException($"slot {a[1]} is empty");
                // Enum.Parse is case-sensitive here, and an unknown key throws ArgumentException.
                var key = (DataEntryKey)Enum.Parse(typeof(DataEntryKey), a[2]);
                SetStat(slot.data, key, a[3]);
                o.AppendLine($"{slot.prefab.name}: {key} = {a[3]}");
            });
            AddCommand("afflict", (a, o) =>
            {
                Character ch = LocalCharacter();
                // Usage is "afflict <status index> <value>". An index outside currentStatuses
                // throws IndexOutOfRangeException, which is reported as a failed command.
                ch.refs.afflictions.currentStatuses[int.Parse(a[1], CultureInfo.InvariantCulture)] = F(a[2]);
                Engine.Frame();
            });
            AddCommand("warp", (a, o) =>
            {
                // With a name, that player's character is warped (as its owner's client does it).
                Character ch = a.Length > 4 ? Character.AllCharacters.FirstOrDefault(c => c.characterName == a[4]) ?? throw new InvalidOperationException($"no character of {a[4]}") : LocalCharacter();
                // The warp goes out as an RPC to every client, with the position taken from tokens
                // 1 to 3. "warp 0 10 0 Bob" therefore moves Bob's character to (0, 10, 0).
                ch.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new Vector3(F(a[1]), F(a[2]), F(a[3])), false);
                Engine.Frame();
            });
            // Usage is "segment <Segment name>". The name must match an enum member of Segment.
            AddCommand("segment", (a, o) => { MapHandler.JumpToSegment((Segment)Enum.Parse(typeof(Segment), a[1])); Engine.Frame(); });
            AddCommand("campfire", (a, o) =>
            {
                var segment = (Segment)Enum.Parse(typeof(Segment), a[1]);
                // Picks the first campfire in the scene whose advanceToSegment equals the
                // requested segment.
                Campfire fire = UnityEngine.Object.FindObjectsOfType<Campfire>().FirstOrDefault(c => c.advanceToSegment == segment)
                    ?? throw new InvalidOperationException($"no campfire to {segment} in this scene");
                // Calls the campfire's end-of-interaction handler, as if the local character had
                // finished interacting with it.
                fire.Interact_CastFinished(LocalCharacter());
                Engine.Frame();
            });
            AddCommand("fall", (a, o) =>
            {
                Character ch = LocalCharacter();
                // Reads the injury value before and after the check, so the output reports only an
                // increase. If the injury does not rise, it prints "no fall damage".
                float before = ch.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Injury];
                // The character has fallen from 20 m above where it stands; the game checks on landing.
                ch.refs.movement.fallStartHeight = ch.transform.position.y + 20f;
                ch.refs.movement.CheckFallDamage();
                float after = ch.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Injury];
                o.AppendLine(after > before ? $"fall damage taken: injury {before:0.##} -> {after:0.##}" : "no fall damage");
            });
            AddCommand("drop", (a, o) =>
            {
                // The item leaves the slot and lies in the world by the character, a network object of the dropper.
                Character ch = LocalCharacter();
                if (a.Length == 1)
                {
                    // No slot: the item in hand is put on the ground in front of the character.
                    Item held = HeldItem();
                    // Passing true to SetParent keeps the world position. The item is then placed
                    // 1 unit along world z from the character.
                    held.transform.SetParent(null, true);
                    held.transform.position = ch.transform.position + new Vector3(0f, 0f, 1f);
                    held.itemState = ItemState.Ground;
                    held.holderCharacter = null;
                    o.AppendLine($"{held.name} put down at {held.transform.position}");
                    Engine.Frame();
                    return;
                }
                ItemSlot slot = SlotOf(ch.player, a[1]);
                if (slot == null || slot.IsEmpty()) throw new InvalidOperationException($"slot {a[1]} is empty");
                // This branch spawns a new copy of the slot's prefab in the world rather than
                // moving an existing object. A Rigidbody is added to the copy, and its PhotonView
                // gets the local actor as owner and a view id allocated for that owner.
                Item dropped = UnityEngine.Object.Instantiate(slot.prefab, ch.transform.position + new Vector3(0f, 0f, 1f), Quaternion.identity);
                dropped.gameObject.AddComponent<Rigidbody>();
                PhotonView view = dropped.GetComponent<PhotonView>();
                view.OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
                view.ViewID = PhotonNetwork.AllocateViewID(view.OwnerActorNr);
                // The message is written while slot.prefab is still set, because EmptyOut on the
                // next line clears the slot.
                o.AppendLine($"{slot.prefab.name} dropped: {dropped.name}");
                slot.EmptyOut();
                Engine.Frame();
            });
            AddCommand("open", (a, o) =>
            {
                // Only the first Luggage found in the scene is opened.
                Luggage luggage = UnityEngine.Object.FindObjectOfType<Luggage>() ?? throw new InvalidOperationException("no luggage in this scene");
                luggage.Interact_CastFinished(LocalCharacter());
                o.AppendLine($"{luggage.name}: {luggage.state}");
                Engine.Frame();
            });
            AddCommand("join", (a, o) =>
            {
                // Usage is "join <name>". The nickname is the given name, and the second argument
                // is that name in lower case, so "join Bob" passes "Bob" and "bob".
                Photon.Realtime.Player p = PhotonNetwork.AddRemotePlayer(a[1], a[1].ToLowerInvariant());
                // A character is spawned only when some Player object already exists. Joining
                // before a game scene is loaded adds the player to the room without spawning
                // anything.
                if (UnityEngine.Object.FindObjectOfType<Player>() != null) GameScenes.SpawnPlayer(p);
                o.AppendLine($"{p} joined the room");
                Engine.Frame();
            });
            // A joined player's own input (e.g. `as Bob key P`): the command runs as their client runs it
            // (they are the local player, their character the local one); what it sends here arrives after.
            AddCommand("as", (a, o) =>
            {
                // The player is found by exact NickName among the other players.
                Photon.Realtime.Player p = PhotonNetwork.PlayerListOthers.FirstOrDefault(x => x.NickName == a[1]) ?? throw new InvalidOperationException($"{a[1]} has not joined");
                Character me = Character.localCharacter;
                PhotonNetwork.RunAsRemote(p, () =>
                {
                    // If that player has no character, localCharacter becomes null here. Any
                    // nested command that needs it then fails with "no local character".
                    Character.localCharacter = Character.AllCharacters.FirstOrDefault(c => c.photonView.OwnerActorNr == p.ActorNumber);
                    // Tokens after the name are rejoined and run through Execute, so "as Bob key
                    // P" runs "key P". The finally block restores the real local character even
                    // when the nested command throws.
                    try { o.Append(Execute(string.Join(" ", a.Skip(2)))); }
                    finally { Character.localCharacter = me; }
                });
            });
        }

        /// <summary>
        /// Commands call this instead of reading localCharacter directly, so a scene without a
        /// character fails with a clear message rather than a NullReferenceException.
        /// </summary>
        private static Character LocalCharacter() => Character.localCharacter ?? throw new InvalidOperationException("no local character in this scene");
        private static Player LocalPlayer() => LocalCharacter().player;

        private static BackpackData BackpackOf(Player player)
        {
            // Returns null when there is no player or no backpack is worn. Callers use ?. or ?? on
            // the result.
            if (player == null || !player.backpackSlot.hasBackpack) return null;
            ItemInstanceData data = player.backpackSlot.data;
            // The BackpackData entry is created on first use. Even looking up a "b0".."b3" slot
            // through SlotOf therefore adds the entry to the backpack's data.
            if (!data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bp)) bp = data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
            return bp;
        }

        /// <summary>Slot "0".."2" of the inventory, "backpack", or "b0".."b3" inside the backpack.</summary>
        private static ItemSlot SlotOf(Player player, string name)
        {
            // "backpack" is tested before the "b" prefix, because "backpack" also starts with "b".
            if (name == "backpack") return player.backpackSlot;
            // For example, "b2" gives Substring "2", which is backpack slot 2. With no backpack
            // the result is null, which callers report as an empty slot. An index past the end
            // throws.
            if (name.StartsWith("b")) return BackpackOf(player)?.itemSlots[int.Parse(name.Substring(1), CultureInfo.InvariantCulture)];
            // Any other name must be an integer index. Non-numeric text throws FormatException,
            // and an index past the end throws.
            return player.itemSlots[int.Parse(name, CultureInfo.InvariantCulture)];
        }

        // An item stat has the entry kind the game gives that key.
        private static void SetStat(ItemInstanceData data, DataEntryKey key, string value)
        {
            // Each case registers the entry type that matches the key's value kind. Any key not
            // listed is treated as a float.
            switch (key)
            {
                case DataEntryKey.ItemUses: case DataEntryKey.PetterItemUses:
                    data.RegisterNewEntry<OptionableIntItemData>(key).Value = int.Parse(value, CultureInfo.InvariantCulture); break;
                case DataEntryKey.InstanceID:
                    data.RegisterNewEntry<IntItemData>(key).Value = int.Parse(value, CultureInfo.InvariantCulture); break;
                case DataEntryKey.Used: case DataEntryKey.SpawnedBees: case DataEntryKey.FlareActive:
                    // Only "1" or "true" in any case gives true. Any other text, such as "yes" or
                    // "0", stores false.
                    data.RegisterNewEntry<BoolItemData>(key).Value = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                default:
                    data.RegisterNewEntry<FloatItemData>(key).Value = F(value); break;
            }
        }

        partial void ShowGame(StringBuilder o)
        {
            // The character line is skipped when the scene has no local character.
            Character local = Character.localCharacter;
            if (local != null)
                o.AppendLine($"character: position {local.Head}, skeleton {(local.data.isSkeleton ? "yes" : "no")}, afflictions [{string.Join(", ", local.refs.afflictions.currentStatuses.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)))}]");
            MapHandler map = MapHandler.Instance;
            if (map != null) o.AppendLine($"map segment: {map.GetCurrentSegment()}");
            foreach (Player p in UnityEngine.Object.FindObjectsOfType<Player>())
            {
                o.AppendLine($"inventory of {p.name}{(p.photonView.IsMine ? " (local)" : "")}:");
                foreach (ItemSlot s in p.itemSlots) o.AppendLine($"  slot {s.itemSlotID}: {Describe(s)}");
                o.AppendLine($"  backpack: {Describe(p.backpackSlot)}");
                // This lookup only reads: unlike BackpackOf, it never registers a BackpackData
                // entry. That keeps "show" free of side effects on the inventory.
                BackpackData bp = p.backpackSlot.hasBackpack && p.backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData b) ? b : null;
                if (bp != null) foreach (ItemSlot s in bp.itemSlots) o.AppendLine($"    b{s.itemSlotID}: {Describe(s)}");
            }
            foreach (Luggage l in UnityEngine.Object.FindObjectsOfType<Luggage>()) o.AppendLine($"{l.name}: {l.state}");
            // Every Item object found is listed with its position.
            foreach (Item dropped in UnityEngine.Object.FindObjectsOfType<Item>()) o.AppendLine($"in the world: {dropped.name} at {dropped.transform.position}");
            // Every Canvas is printed with the text of all TMP_Text components under it, joined by
            // " | ".
            foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
                o.AppendLine($"overlay {c.name} (shown): {string.Join(" | ", c.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text))}");
        }

        private static string Describe(ItemSlot s)
        {
            if (s.IsEmpty()) return "empty";
            // BackpackData entries are left out because the backpack's contents are printed
            // separately as b0..b3 lines. A typical result looks like "Rope (12) ItemUses=3".
            string stats = string.Join(", ", s.data.data.Where(e => !(e.Value is BackpackData)).Select(e => $"{e.Key}={StatValue(e.Value)}"));
            // When there are no stats, nothing follows the name and id, not even a trailing space.
            return $"{s.prefab.name} ({s.prefab.itemID}){(stats == "" ? "" : " " + stats)}";
        }

        /// <summary>
        /// Entry kinds not matched here print their type name in place of a value.
        /// </summary>
        private static string StatValue(DataEntryValue v) => v switch
        {
            FloatItemData f => f.Value.ToString("0.##", CultureInfo.InvariantCulture),
            IntItemData i => i.Value.ToString(CultureInfo.InvariantCulture),
            OptionableIntItemData oi => oi.Value.ToString(CultureInfo.InvariantCulture),
            BoolItemData b => b.Value ? "true" : "false",
            _ => v.GetType().Name,
        };
    }
}
