/*
 * Runs the checkpoint-save plugin inside a GameHost and drives it with console-style commands such
 * as scene, give, stat, afflict, campfire, key and wait. Each test then checks the HUD dump from
 * Show, the host log, or the JSON save files read back with Newtonsoft. The save paths are built
 * here with backslashes to match the plugin's own, so on Linux each one is a single file name
 * inside the BepInEx folder. Start clears the plugin's writable static floats before each host,
 * because the once-per-minute save and the wait-before-loading message depend on them. Without
 * that, one test's timers would leak into the next in the same process.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Host;
using Newtonsoft.Json;
using PEAK_Checkpoint_Save;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class CheckpointTests
{
    /// <summary>
    /// The only plugin name passed to every GameHost built in Start.
    /// </summary>
    private const string Part = "004_PEAKCheckpointSave";
    // The part builds its paths with backslashes: on Linux they are parts of file names in BepInEx/.
    private static string SaveDir => Paths.PluginPath + @"\Checkpoint_Save";
    /// <summary>
    /// The offline slot that single-player campfires write and the load key reads; tests parse or
    /// delete it directly.
    /// </summary>
    private static string OfflineSave => SaveDir + @"\peak_save_0_offline.json";
    /// <summary>
    /// One co-op file per user id: for example, CoopSave("alice") ends in
    /// \Coop\peak_save_0_alice.json, and the room tests expect "host" and "alice".
    /// </summary>
    private static string CoopSave(string userId) => SaveDir + @"\Coop\peak_save_0_" + userId + ".json";

    /// <summary>
    /// Passing an existing gameDir starts a second launch over the same files, which the
    /// settings-version test needs; room sets HostRoom for the co-op tests.
    /// </summary>
    private static GameHost Start(string gameDir = null, bool room = false)
    {
        // A new game process: the part's static timers start at 0, as the game's time does.
        foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            if (f.FieldType == typeof(float) && !f.IsInitOnly && !f.IsLiteral) f.SetValue(null, 0f);
        // A null gameDir gets a brand-new game directory from TestHost.
        return new GameHost(gameDir ?? TestHost.NewGameDir(), new[] { Part }) { HostRoom = room }.Start();
    }

    /// <summary>
    /// Matches the exact MessageText field in the HUD dump, so case and punctuation must agree.
    /// </summary>
    private static void Shows(GameHost host, string message) => Assert.Contains($"MessageText: \"{message}\"", host.Show());
    private static Plugin.SaveData Read(string file) => JsonConvert.DeserializeObject<Plugin.SaveData>(File.ReadAllText(file));
    /// <summary>
    /// The local character's live status array, indexed by status type; load tests compare it with
    /// the saved values.
    /// </summary>
    private static float[] Statuses => Character.localCharacter.refs.afflictions.currentStatuses;

    [Fact]
    public void TryGetKey_MapsAMemberNameToItsValue_AndNothingElse()
    {
        // TryGetKey is private and static, so it is reached by reflection.
        MethodInfo tryGetKey = typeof(Plugin).GetMethod("TryGetKey", BindingFlags.Static | BindingFlags.NonPublic);
        bool Try(string name, out DataEntryKey key)
        {
            // Invoke writes the out value back into slot 1 of this array.
            object[] args = { name, null };
            bool found = (bool)tryGetKey.Invoke(null, args);
            key = (DataEntryKey)args[1];
            return found;
        }
        // Every declared member name must map back to that same member.
        foreach (DataEntryKey member in Enum.GetValues(typeof(DataEntryKey)))
        {
            Assert.True(Try(member.ToString(), out DataEntryKey key));
            Assert.Equal(member, key);
        }
        // Enum.TryParse would accept a numeric string like "4", and every enum has a value__
        // field, so these refusals pin the lookup to exact member names; "fuel" must fail too.
        Assert.False(Try("value__", out _));
        Assert.False(Try("4", out _));
        Assert.False(Try("fuel", out _));
    }

    [Fact]
    public void SettingsVersion_IsWrittenAtTheFirstStart_AndAnOlderOneCleansTheLegacySaveUp()
    {
        // The first start writes version 3.
        var host = Start();
        Assert.Equal("3", File.ReadAllText(SaveDir + @"\settingsVersion"));
        // Quitting ends the first process, so the next Start behaves as a fresh launch over the
        // same directory.
        host.Execute("quit");

        // An older version plus a legacy-named offline save imitates an old install; the next
        // start must delete that file and write 3 again.
        File.WriteAllText(SaveDir + @"\settingsVersion", "2");
        File.WriteAllText(SaveDir + @"\peak_save_offline.json", "{}");
        Start(host.GameDir);
        Assert.False(File.Exists(SaveDir + @"\peak_save_offline.json"));
        Assert.Equal("3", File.ReadAllText(SaveDir + @"\settingsVersion"));
    }

    [Fact]
    public void Campfire_SavesOffline_OncePerMinute_NeverForStart_AndEndsLoadingForTheRound()
    {
        var host = Start();
        // Lighting the Start campfire writes no save.
        host.Run("scene Airport", "scene Level_0", "campfire Start");
        Assert.False(File.Exists(OfflineSave));

        // Item 12 goes to slot 0 and item 24 to slot 1, item 6 becomes the backpack holding 33,
        // and status 1 is set to 0.3. The player stands at the Jungle start when the Alpine
        // campfire is lit.
        host.Run("give 12", "give 6", "give 24", "stat 0 Fuel 0.4", "stat 1 CookedAmount 2", "give 33 backpack",
            "stat b0 ItemUses 2", "afflict 1 0.3", "segment Jungle", "campfire Alpine");
        Shows(host, "SAVED GAME PROGRESS");
        Plugin.SaveData save = Read(OfflineSave);
        // The stored position is where the player stood (the Jungle start), while segment is the
        // campfire's, Alpine.
        Assert.Equal(MapHandler.SegmentStart(Segment.Jungle), new Vector3(save.posX, save.posY, save.posZ));
        Assert.Equal(Segment.Alpine, save.segment);
        Assert.Equal("Level_0", save.sceneName);
        // The backpack item is absent from this list; it is stored as hasBackpack plus its own
        // item list.
        Assert.Equal(new ushort[] { 12, 24 }, save.inventoryItemStates.Select(s => s.itemId));
        Assert.Equal(0.4f, save.inventoryItemStates[0].values["Fuel"].value);
        Assert.Equal(2f, save.inventoryItemStates[1].values["CookedAmount"].value);
        Assert.True(save.hasBackpack);
        Assert.Equal(33, save.backpackItemStates.Single().itemId);
        Assert.Equal(2f, save.backpackItemStates[0].values["ItemUses"].value);
        Assert.Equal(0.3f, save.afflictions_current[1]);

        // 59 s after the first save the campfire does not save, so the count stays 2 despite item
        // 45. After 1.1 s more, past 60 s, it saves and the count becomes 3.
        host.Run("wait 59", "give 45", "campfire Alpine");
        Assert.Equal(2, Read(OfflineSave).inventoryItemStates.Count);
        host.Run("wait 1.1", "campfire Alpine");
        Assert.Equal(3, Read(OfflineSave).inventoryItemStates.Count);

        // Saving in this round also closes loading for it.
        host.Execute("key F6");
        Shows(host, "YOU CAN LOAD ONLY ONCE PER ROUND!");
    }

    [Fact]
    public void LoadKey_InANewRound_JumpsToTheSavedSegment_RestoresTheSave_AndSkipsFallDamageFor20s()
    {
        var host = Start();
        host.Run("scene Level_0", "give 12", "give 6", "stat 0 Fuel 0.4", "give 33 backpack", "stat b0 ItemUses 2",
            "afflict 1 0.3", "segment Jungle", "campfire Alpine");
        // Airport then Level_0 starts a new round; item 45 and status 2 are added first, so the
        // checks below show the save replaces them.
        host.Run("scene Airport", "scene Level_0", "give 45", "afflict 2 0.5", "key F6");
        Shows(host, "SAVE GAME LOADED!");
        // The loading panel appears at once and is gone 2 s later.
        Assert.Contains("Panel/Text: \"Loading savegame...\"", host.Show());

        host.Execute("wait 2");
        string show = host.Show();
        Assert.DoesNotContain("Loading savegame...", show);
        Assert.Equal(Segment.Alpine, MapHandler.Instance.GetCurrentSegment());
        // The head is placed at the saved segment's start, not at the saved Jungle position.
        Assert.Equal(MapHandler.SegmentStart(Segment.Alpine), Character.localCharacter.Head);
        Assert.Contains("slot 0: Lantern (12) Fuel=0.4", show);
        // Item 45 from the new round is gone.
        Assert.Contains("slot 1: empty", show);
        Assert.Contains("backpack: Backpack (6)", show);
        Assert.Contains("b0: EnergyDrink (33) ItemUses=2", show);
        // Status 2's new 0.5 is cleared, and status 1 is back to 0.3.
        Assert.Equal(new[] { 0f, 0.3f, 0f }, Statuses.Take(3));

        // Fall damage is skipped for a while after loading: at 2 s none is taken, and at 21 s it
        // is taken again.
        Assert.Equal("no fall damage", host.Execute("fall").Trim());
        host.Execute("wait 19");
        Assert.StartsWith("fall damage taken", host.Execute("fall"));

        host.Execute("key F6");
        Shows(host, "YOU CAN LOAD ONLY ONCE PER ROUND!");
    }

    [Fact]
    public void LoadKey_ChecksInOrder_Airport_HardMode_OncePerRound_Wait_NoFile()
    {
        var host = Start();
        // Each step below clears one check so that the next message in the named order appears.
        host.Run("scene Airport", "key F6");
        Shows(host, "PLEASE LOAD INTO A LEVEL FIRST.");
        host.Run("scene Level_0", "key F6");
        Shows(host, "NO SAVE FILE FOUND!");

        // The campfire saves and marks the round, so the hard-mode refusal must come before the
        // once-per-round one.
        host.Run("campfire Jungle");
        Plugin.Instance.configOnetimeLoad.Value = true;
        host.Execute("key F6");
        Shows(host, "YOU CAN LOAD ONLY ONCE IN HARDMODE!");
        Plugin.Instance.configOnetimeLoad.Value = false;
        host.Execute("key F6");
        Shows(host, "YOU CAN LOAD ONLY ONCE PER ROUND!");

        // A new round allows one load.
        host.Run("scene Airport", "scene Level_0", "key F6");
        Shows(host, "SAVE GAME LOADED!");
        host.Run("wait 1", "key F6");
        Shows(host, "YOU CAN LOAD ONLY ONCE PER ROUND!");
        // The Airport check still comes first after a load.
        host.Run("scene Airport", "key F6");
        Shows(host, "PLEASE LOAD INTO A LEVEL FIRST.");
        // With the file gone in a new round, the wait check must come before the missing-file
        // check. About 1 s after the load, the remaining wait prints as 10 to 19 seconds.
        File.Delete(OfflineSave);
        host.Run("scene Level_0", "key F6");
        Assert.Matches("MessageText: \"PLEASE WAIT 1[0-9] SECONDS BEFORE LOADING AGAIN.\"", host.Show());
    }

    [Fact]
    public void HardMode_LoadsTheSave_ThenDeletesIt()
    {
        var host = Start();
        Plugin.Instance.configOnetimeLoad.Value = true;
        host.Run("scene Level_0", "give 12", "stat 0 Fuel 0.6", "afflict 3 0.2", "campfire Jungle");
        // In hard mode a load restores the lantern's fuel and status 3, then deletes the offline
        // save.
        host.Run("scene Airport", "scene Level_0", "key F6", "wait 2");
        Assert.Contains("slot 0: Lantern (12) Fuel=0.6", host.Show());
        Assert.Equal(0.2f, Statuses[3]);
        Assert.False(File.Exists(OfflineSave));
    }

    [Fact]
    public void HostingARoom_ACampfireWritesOneCoopFilePerPlayer_AndTheLoadKeyLoadsTheHosts()
    {
        var host = Start(room: true);
        // Alice joins as a second player, and the campfire writes one co-op file per user id.
        host.Run("scene Level_0", "join Alice", "give 12", "stat 0 Fuel 0.7", "afflict 0 0.2", "segment Jungle", "campfire Alpine");
        Shows(host, "SAVED GAME PROGRESS");
        Assert.Equal(12, Read(CoopSave("host")).inventoryItemStates.Single().itemId);
        Plugin.SaveData alice = Read(CoopSave("alice"));
        Assert.Empty(alice.inventoryItemStates);
        // Alice's saved position is 1.5 m along x from the Jungle start where the host stands.
        Assert.Equal(MapHandler.SegmentStart(Segment.Jungle) + new Vector3(1.5f, 0f, 0f), new Vector3(alice.posX, alice.posY, alice.posZ));
        // The files are BepInEx/"plugins\Checkpoint_Save\Coop\..." here: the folder the part lists for its clean-ups is empty.
        Assert.Empty(Directory.GetFiles(SaveDir + @"\Coop"));

        // In a new round with item 24 given, the load applies the host's own file: the lantern at
        // fuel 0.7 and status 0 at 0.2.
        host.Run("scene Airport", "scene Level_0", "give 24", "key F6", "wait 2");
        Assert.Contains("slot 0: Lantern (12) Fuel=0.7", host.Show());
        Assert.Equal(Segment.Alpine, MapHandler.Instance.GetCurrentSegment());
        Assert.Equal(0.2f, Statuses[0]);
    }

    [Fact]
    public void LoadingAtTheSummit_TeleportsToItsCampfire_AndBringsTheOtherPlayers()
    {
        var host = Start(room: true);
        host.Run("scene Level_0", "join Alice", "segment Alpine", "campfire Summit");
        // After a Summit campfire and a load, every character, Alice included, ends at the same
        // fixed point while the segment reads Alpine.
        host.Run("scene Airport", "scene Level_0", "key F6", "wait 4");
        var campfire = new Vector3(-0.91186905f, 840.8689f, 1713.6833f);
        Assert.Equal(Segment.Alpine, MapHandler.Instance.GetCurrentSegment());
        Assert.All(Character.AllCharacters, ch => Assert.Equal(campfire, ch.Head));
    }

    [Fact]
    public void AsAClient_TheCampfireAsksTheHostToSave_AndOnlyTheHostLoads()
    {
        var host = Start(room: true);
        host.Run("scene Level_0", "join Alice");
        // The other player becomes master, so the local game acts as a client.
        PhotonNetwork.SetMasterClient(PhotonNetwork.PlayerListOthers.Single());
        host.Run("scene Airport", "key F6");
        Shows(host, "PLEASE LOAD INTO A LEVEL FIRST.");
        host.Run("scene Level_0", "key F6");
        // The level check comes before the host-only check.
        Shows(host, "ONLY THE HOST CAN LOAD THE SAVE!");

        host.Execute("campfire Alpine");
        // As a client, the campfire sends RPC_RequestSave to the master instead of saving, so no
        // local co-op file appears.
        Assert.True(host.Logged("RPC RPC_RequestSave (MasterClient) of view 742 is for the other clients"));
        Assert.False(File.Exists(CoopSave("host")));

        // The host tells its clients that a campfire was lit: they do not ask again for a minute.
        host.Log.Clear();
        PhotonView.Find(742).RPC("RPC_RecentlyLitCampfire", RpcTarget.All);
        // Without that RPC, a campfire 1.1 s later would log RPC_RequestSave again.
        host.Run("wait 1.1", "campfire Alpine");
        Assert.False(host.Logged("RPC_RequestSave"));
    }

    [Fact]
    public void TheRpcHandlers_RunWhenTheirMessagesArrive()
    {
        var host = Start(room: true);
        host.Run("scene Level_0", "join Alice", "give 12");
        PhotonView view = PhotonView.Find(742);

        // Handled here as master: both co-op files are written and the round is marked as saved.
        view.RPC("RPC_RequestSave", RpcTarget.MasterClient);
        Assert.True(File.Exists(CoopSave("host")) && File.Exists(CoopSave("alice")));
        host.Execute("key F6");
        Shows(host, "YOU CAN LOAD ONLY ONCE PER ROUND!");

        // The text shows in upper case; with "2" as the last argument it is gone 2.1 s later.
        view.RPC("RPC_SendMessage", RpcTarget.All, "Hello climbers", "0,1,0", "2");
        Shows(host, "HELLO CLIMBERS");
        host.Execute("wait 2.1");
        Assert.DoesNotContain("HELLO CLIMBERS", host.Show());

        // The first argument is a bool as a string: "true" shows the panel with the given text,
        // and "false" hides it.
        view.RPC("RPC_Loadingscreen", RpcTarget.All, "true", "0,1,1", "Loading savegame...");
        Assert.Contains("Panel/Text: \"Loading savegame...\"", host.Show());
        view.RPC("RPC_Loadingscreen", RpcTarget.All, "false", "0,1,1", "null");
        Assert.DoesNotContain("Loading savegame...", host.Show());

        // Only the local player's user id applies: "alice" leaves status 0 at 0, while "host" sets
        // it to 0.5.
        view.RPC("RPC_ApplyAfflictions", RpcTarget.All, "alice", new float[10] { 0.5f, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
        Assert.Equal(0f, Statuses[0]);
        view.RPC("RPC_ApplyAfflictions", RpcTarget.All, "host", new float[10] { 0.5f, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
        Assert.Equal(0.5f, Statuses[0]);

        view.RPC("RPC_RequestFalldamageProtection", RpcTarget.All);
        Assert.Equal("no fall damage", host.Execute("fall").Trim());

        // The host counts player 2 as 1 of 2 ready.
        view.RPC("RPC_ClientReady", RpcTarget.MasterClient, 2);
        Assert.True(host.Logged("Player 2 reported READY. ReadyCount=1/2"));
    }

    [Fact]
    public void ResetMapSegment_ClosesTheLuggage_AndRemovesDroppedItems()
    {
        var host = Start();
        // Opens the luggage and drops slot 0, the lantern, into the world.
        host.Run("scene Level_0", "give 12", "give 24", "open", "drop 0");
        Assert.Contains("in the world: Lantern(Clone)", host.Show());

        // Called directly; 0.1 s later the luggage is closed and the dropped lantern destroyed,
        // while held items stay.
        Plugin.Instance.ResetMapSegment();
        host.Execute("wait 0.1");
        string show = host.Show();
        Assert.Contains("Luggage: Closed", show);
        Assert.DoesNotContain("in the world:", show);
        Assert.Contains("slot 1: Marshmallow (24)", show);
        // One luggage touched and no chests.
        Assert.True(host.Logged("touched luggage=1, chests=0"));
        Assert.True(host.Logged("destroyed=1"));
    }
}
