// The speaker's music jobs (003_sPEAKerScripts) through the host, hosting a room, on the music in
// SpeakerMusic/ (beat 3 s, tone 4.08 s, hum 2 s, the mixtape "Test Tape" with ride 5 s): spawning
// and recall, primary and secondary use, the song end by loop state, the volume wheel, the queue
// window, pocketing, the observer's respawn and the late joiner's sync.
using System;
using System.Linq;
using System.Reflection;
using Host;
using Newtonsoft.Json;
using Photon.Pun;
using sPEAKer.Scripts;
using UnityEngine;
using Xunit;

using static SpeakerHost;

/// <summary>
/// Each test starts its own host and drives it with the host's text commands through Run and
/// Execute. It then reads the results straight from AudioMaster's static state and from the HUD
/// texts, so a test sees the state the commands leave behind.
/// </summary>
public class SpeakerMusicTests
{
    /// <summary>
    /// Without this line the queue has a fifth song, portal, as the queue window test shows. With
    /// it, ride is the queue's last song, which the song-end test relies on.
    /// </summary>
    private const string ShortQueue = "LoadDemoSong = false\n";   // the queue is the four songs, no demo song
    /// <summary>
    /// With this section, one primary use plays the turn-on sound and then starts the first queued
    /// song. SpeakerTests starts without it, and there a second primary use is needed to play.
    /// </summary>
    private const string AutoPlay = "[Playback]\nTurnOnAndPlay = true\n";

    /// <summary>
    /// Pocketed and destroyed speakers have no Controller in the scene. Counting these tells spawn,
    /// recall, pocketing and respawn apart.
    /// </summary>
    private static Controller[] Speakers() => UnityEngine.Object.FindObjectsOfType<Controller>();
    /// <summary>
    /// Gives null both when paused and when stopped, so a null result alone does not tell those
    /// states apart; the tests check CurrentPlaybackState for that.
    /// </summary>
    private static string Playing() => AudioMaster.MixtapeAudioSource.isPlaying ? AudioMaster.MixtapeAudioSource.clip.name : null;
    /// <summary>The audio source playing that sound effect (the part's effects source).</summary>
    private static AudioSource Effect(string clip) => UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.clip != null && s.clip.name == clip);
    /// <summary>
    /// Each queued hash goes through SongHashToIndex to an index into LoadedAudioClips, giving clip
    /// names in queue order. A hash missing from the map throws, which fails the test.
    /// </summary>
    private static string[] Queue() => AudioMaster.SongQueue.Select(h => AudioMaster.LoadedAudioClips[AudioMaster.SongHashToIndex[h]].name).ToArray();

    /// <summary>
    /// Only rows under the list's "Content" parent are counted. They are ordered by sibling index,
    /// so the result follows the window's display order, such as "1. beat".
    /// </summary>
    private static string[] Rows() => UnityEngine.Object.FindObjectsOfType<SongQueueItem>().Where(r => r.transform.parent.name == "Content")
        .OrderBy(r => r.transform.GetSiblingIndex()).Select(r => r.transform.Find("SongTitle").GetComponent<TMPro.TMP_Text>().text).ToArray();

    /// <summary>A hosted room at the Airport, the speaker turned on and playing the first song in hand.</summary>
    private static (GameHost, Controller) PlayingInHand(string config = "")
    {
        // AutoPlay is appended after the caller's config, so the caller's lines come first in the
        // file.
        GameHost host = Start(room: true, extraConfig: config + AutoPlay);
        AtAirport(host);
        host.Execute("key F4");                  // the seat's speaker is recalled into the hand
        host.Execute("wait 0.2");
        // The speaker is taken from TheObserver after F4, because a recall puts a new Controller
        // in the hand rather than moving the old one.
        Controller speaker = TheObserver.Instance.GetControllerInstance();
        // The 1 s wait covers the turn-on sound before the first song starts. Asserting beat fixes
        // a known starting song for every caller.
        host.Run("use primary", "wait 1");
        Assert.Equal("beat", Playing());
        return (host, speaker);
    }

    [Fact]
    public void F4_SpawnsTheSpeakerInHand_AndWithItOnTheGroundRecallsIt()
    {
        // With this off, no speaker exists at the Airport, so F4 has to spawn one; the 7 s wait
        // lets the scene settle first.
        GameHost host = Start(room: true, extraConfig: "[Spawning]\nSpawnAtAirport = false\n");
        host.Run("scene Airport", "wait 7");
        Assert.Empty(Speakers());
        host.Run("key F4", "wait 0.2");
        Controller first = Speakers().Single();
        Assert.Equal(ItemState.Held, first.item.itemState);
        Assert.Same(Character.localCharacter, first.item.holderCharacter);
        // A freshly spawned speaker is in the hand and off.
        Assert.Equal("TURN ON", first.item.UIData.mainInteractPrompt);

        host.Execute("key F4");                  // held: no recall
        Assert.Same(first, Speakers().Single());
        // The speaker is dropped and the character warped away, so F4 now finds it on the ground
        // and recalls it.
        host.Run("drop", "warp 10 0 0", "key F4", "wait 0.2");
        Controller recalled = Speakers().Single();
        Assert.NotSame(first, recalled);
        Assert.Equal(ItemState.Held, recalled.item.itemState);
        // The new speaker sits at the hand's place after the warp to (10, 0, 0), offset by (0.3,
        // 1, 0.5).
        Assert.Equal(new Vector3(10.3f, 1f, 0.5f), recalled.transform.position);
        Assert.Equal("TURN ON", recalled.item.UIData.mainInteractPrompt);

        host.Execute("quit");
        // Shutdown with a recalled speaker must log no NullReferenceException.
        Assert.False(host.Logged("NullReferenceException"));
    }

    [Fact]
    public void Level0_SpawnsOneAboveTheHostAfterFiveSeconds()
    {
        GameHost host = Start(room: true);
        // At 4.9 s after loading Level_0 there is still no speaker. At 5.1 s, after the next 0.2 s
        // wait, there is exactly one.
        host.Run("scene Level_0", "wait 4.9");
        Assert.Empty(Speakers());
        host.Execute("wait 0.2");
        Vector3 at = Speakers().Single().transform.position, me = Character.localCharacter.Center;
        // It appears five units above the host's centre, and within 1.5 of it on x and z.
        Assert.Equal(me.y + 5f, at.y, 3);
        Assert.InRange(Math.Abs(at.x - me.x), 0f, 1.5f);
        Assert.InRange(Math.Abs(at.z - me.z), 0f, 1.5f);
    }

    [Fact]
    public void PrimaryUse_TurnsOnWithItsSound_PlaysTheFirstQueuedSong_PausesAndResumesWhereItWas()
    {
        GameHost host = Start(room: true, extraConfig: AutoPlay);
        Controller speaker = AtAirport(host);
        host.Run("pickup", "use primary");
        // The turn-on sound starts at once, and the prompt shows "..." until the song begins.
        Assert.True(Effect("turnon").isPlaying);
        Assert.Equal("...", speaker.item.UIData.mainInteractPrompt);
        host.Execute("wait 1");
        // The playing index, mapped through IndexToSongHash, must be the queue's first hash:
        // playback starts at the head of the queue.
        Assert.Equal(AudioMaster.SongQueue[0], AudioMaster.IndexToSongHash[AudioMaster.CurrentSongIndex]);
        Assert.Equal("beat", Playing());
        Assert.Equal("beat", Hud("Toast"));
        Assert.Equal("PAUSE", speaker.item.UIData.mainInteractPrompt);

        host.Run("wait 1", "use primary");
        float pausedAt = AudioMaster.MixtapeAudioSource.time;
        Assert.Equal(PlaybackState.Paused, AudioMaster.CurrentPlaybackState);
        Assert.Equal("PLAY", speaker.item.UIData.mainInteractPrompt);
        host.Execute("wait 1");
        // A second later the time is unchanged, so pausing holds the song's position.
        Assert.Equal(pausedAt, AudioMaster.MixtapeAudioSource.time);
        host.Run("use primary", "wait 0.5");
        Assert.Equal("beat", Playing());
        // Resuming continues from the paused position: pausedAt + 0.5 after 0.5 s, rounded to one
        // decimal.
        Assert.Equal(pausedAt + 0.5f, AudioMaster.MixtapeAudioSource.time, 1);
        // The song has played about 1.5 s of its 3 s. The display shows whole seconds, so 1.5
        // reads "0:01".
        Assert.Equal("0:01 / 0:03", Hud("Duration"));
    }

    [Fact]
    public void SecondaryUse_Next_ShiftPrevious_AltCyclesTheLoopWithItsToast_CtrlShufflesTheQueue()
    {
        (GameHost host, Controller speaker) = PlayingInHand();
        // Three nexts from beat step through tone and hum to ride.
        host.Run("use secondary", "use secondary", "use secondary");
        Assert.Equal("ride", Playing());
        // Shift goes back one song, from ride to hum, and toasts it.
        host.Execute("use secondary shift");
        Assert.Equal("hum", Playing());
        Assert.Equal("hum", Hud("Toast"));

        // Each alt use steps the loop state from None to All, to One, then back to None, with its
        // own toast.
        foreach (var (loop, toast) in new[] { (LoopState.All, "Looping ALL songs"), (LoopState.One, "Looping CURRENT song"), (LoopState.None, "Loop is OFF") })
        {
            host.Execute("use secondary alt");
            Assert.Equal(loop, AudioMaster.CurrentLoopState);
            Assert.Equal(toast, Hud("Toast"));
        }

        string[] before = Queue();
        host.Execute("use secondary ctrl");
        Assert.Equal("Queue has been shuffled!", Hud("Toast"));
        // A shuffle keeps the same songs, only in a new order.
        Assert.Equal(before.OrderBy(n => n), Queue().OrderBy(n => n));
        Assert.Equal("hum", Playing());          // the song playing goes on
    }

    [Fact]
    public void AtASongsEnd_LoopAllWrapsToTheFirst_OnePlaysItAgain_NoneGoesOnAndStopsAtTheQueuesEnd()
    {
        (GameHost host, Controller speaker) = PlayingInHand(ShortQueue);
        // Three nexts reach ride, the last of the four. The 5.5 s wait outlasts its 5 s, so with
        // loop All it wraps to beat.
        host.Run("use secondary", "use secondary", "use secondary", "use secondary alt", "wait 5.5");   // ride, the last; loop All
        Assert.Equal("beat", Playing());
        // The alt use sets loop One, and two nexts go beat, tone, hum. The 2.6 s wait outlasts
        // hum's 2 s, so hum restarts near 0.
        host.Run("use secondary alt", "use secondary", "use secondary", "wait 2.6");                    // loop One, hum
        Assert.Equal("hum", Playing());
        Assert.InRange(AudioMaster.MixtapeAudioSource.time, 0f, 0.6f);
        // With loop None, hum ends and the next song, ride, starts.
        host.Run("use secondary alt", "wait 2.6");                                                      // loop None
        Assert.Equal("ride", Playing());
        // Ride is the last song and nothing loops, so at its end playback stops. The prompt
        // returns to TURN ON and the duration hides.
        host.Execute("wait 5.5");
        Assert.Null(Playing());
        Assert.Equal(PlaybackState.Stopped, AudioMaster.CurrentPlaybackState);
        Assert.Equal("TURN ON", speaker.item.UIData.mainInteractPrompt);
        Assert.Null(Hud("Duration"));
    }

    [Fact]
    public void Scroll_StepsTheVolumeByAFiftieth_StopsAt0And1_WithTheVolMaxSoundOnceAt1()
    {
        (GameHost host, _) = PlayingInHand();
        // Each scroll step is 0.05 from the starting 0.35: 0.35 + 2 × 0.05 = 0.45. The mixtape
        // source here plays at half the network volume.
        host.Execute("scroll 2");
        Assert.Equal(0.45f, AudioMaster.NetworkVolume, 4);
        Assert.Equal(0.45f * 0.5f, AudioMaster.MixtapeAudioSource.volume, 4);
        // 0.45 − 12 × 0.05 would be −0.15, so the volume holds at 0.
        host.Execute("scroll -12");
        Assert.Equal(0f, AudioMaster.NetworkVolume);
        // From 0, twenty steps reach 1 and the last five are held there. The volmax sound is
        // logged only once, although five steps land on 1.
        host.Execute("scroll 25");
        Assert.Equal(1f, AudioMaster.NetworkVolume);
        Assert.Equal(1, host.Log.Count(l => l.Contains("Playing sound effect: volmax")));
        Assert.NotNull(Effect("volmax"));
    }

    [Fact]
    public void Scroll_WithAGamepad_StepsATenthOfTheMouseStep()
    {
        (GameHost host, _) = PlayingInHand();
        // The input scheme is static and shared by every test, so it is restored in finally even
        // when the scroll throws.
        Zorro.ControllerSupport.InputHandler.CurrentScheme = Zorro.ControllerSupport.InputScheme.Gamepad;
        try { host.Execute("scroll 3"); }
        finally { Zorro.ControllerSupport.InputHandler.CurrentScheme = Zorro.ControllerSupport.InputScheme.KeyboardMouse; }
        // A gamepad step is 0.005, a tenth of a mouse step: 0.35 + 3 × 0.005 = 0.365.
        Assert.Equal(0.365f, AudioMaster.NetworkVolume, 4);
    }

    [Fact]
    public void QueueWindow_OnlyWhileOn_ListsTheQueue_ClickSelectsThenPlays_DragReorders()
    {
        GameHost host = Start(room: true, extraConfig: AutoPlay);
        AtAirport(host);
        host.Run("pickup", "key U");
        Assert.False(QueueUI.Instance.isOpen);   // the speaker is off
        // U only opens the window once the speaker has been turned on and is playing.
        host.Run("use primary", "wait 1", "key U");
        Assert.True(QueueUI.Instance.isOpen);
        Assert.Equal(new[] { "1. beat", "2. tone", "3. hum", "4. ride", "5. portal" }, Rows());
        // The row whose hash is the fourth queued one is ride, the mixtape song, so it shows the
        // mixtape's art.
        SongQueueItem ride = UnityEngine.Object.FindObjectsOfType<SongQueueItem>().Single(r => r.SongHash == AudioMaster.SongQueue[3]);
        Assert.NotNull(ride.transform.Find("ArtMaskRect/MixtapeArt"));   // the mixtape's icon

        // The first click only marks the row "play now", and beat keeps playing. A second click on
        // the same row plays it.
        host.Execute("click ride");
        Assert.True(ride.playNowText.activeSelf);
        Assert.Equal("beat", Playing());
        host.Execute("click ride");
        Assert.Equal("ride", Playing());

        // The drag changes the queue and the row numbering together.
        host.Execute("drag hum 0");              // dropped on the first row: before it
        Assert.Equal(new[] { "hum", "beat", "tone", "ride", "portal" }, Queue());
        Assert.Equal(new[] { "1. hum", "2. beat", "3. tone", "4. ride", "5. portal" }, Rows());
        // With five rows, index 5 lies past the last one.
        host.Execute("drag beat 5");             // below the last row: last
        Assert.Equal(new[] { "hum", "tone", "ride", "portal", "beat" }, Queue());
        host.Execute("key U");
        Assert.False(QueueUI.Instance.isOpen);
    }

    [Fact]
    public void QueueWindow_Shuffles_ResetsAfterAHoldOf1Point5Seconds_OpensItsHelp_AndCloses()
    {
        (GameHost host, _) = PlayingInHand();
        host.Execute("key U");
        string[] original = Queue();
        // The rows are renumbered in the shuffled order.
        host.Execute("click Shuffle");
        Assert.Equal("Queue has been shuffled!", Hud("Toast"));
        Assert.Equal(Queue().Select((n, i) => $"{i + 1}. {n}"), Rows());
        // The queue is set to the original order reversed, with names mapped back to hashes
        // through their clip index, so a reset is visible.
        AudioMaster.Instance.Master_UpdateQueue(original.Reverse().Select(n => AudioMaster.IndexToSongHash[AudioMaster.LoadedAudioClips.FindIndex(c => c.name == n)]).ToList());
        // A 1.2 s hold is under the 1.5 s needed, so the queue is unchanged.
        host.Execute("press Reset 1.2");
        Assert.Equal(original.Reverse(), Queue());
        // A 1.6 s hold brings back the order the queue had when the window opened.
        host.Execute("press Reset 1.6");
        Assert.Equal(original, Queue());

        host.Execute("click ?");
        // The help panel replaces the main panel rather than opening beside it.
        Assert.True(GameObject.Find("HelpPanel") != null && GameObject.Find("sPEAKerPanel") == null);
        host.Execute("click Close");
        // Close shuts the whole window, not only the help.
        Assert.False(QueueUI.Instance.isOpen);
    }

    [Fact]
    public void QueueOrder_AJoinedClientsRequest_IsAppliedByTheHostForEveryone()
    {
        (GameHost host, _) = PlayingInHand();
        host.Execute("join Ann");
        string[] reversed = AudioMaster.SongQueue.AsEnumerable().Reverse().ToArray();
        // The request is sent as Ann. The host logs it and applies the queue, and the queue order
        // ends up equal to Ann's reversed list.
        PhotonNetwork.RunAsRemote(PhotonNetwork.PlayerListOthers.Single(), () => Netcode.Instance.SendRequestUpdateQueue(reversed));
        Assert.True(host.Logged("Master received Update Queue Request with 5 songs."));
        Assert.Equal(reversed, AudioMaster.SongQueue);
    }

    [Fact]
    public void Pocketed_TheMusicGoesOnWithTheCarrier_AndTheObserverDoesNotRespawnIt()
    {
        (GameHost host, _) = PlayingInHand();
        // Pocketing takes the speaker out of the scene.
        host.Execute("pocket");
        Assert.Empty(Speakers());
        Assert.True(TheObserver.Instance.IsPocketed());
        // The 8 s wait is longer than the observer's missing-for-5-s check, yet no recovery
        // starts. The music source follows the carrier to the warp point.
        host.Run("warp 20 0 5", "wait 8");
        Assert.Equal(new Vector3(20f, 0f, 5f), AudioMaster.MixtapeAudioSource.transform.position);
        Assert.NotNull(Playing());
        Assert.Empty(Speakers());
        Assert.False(host.Logged("We must recover"));
    }

    [Fact]
    public void DestroyedSpeaker_IsRespawnedByTheObserverWithinAboutEightSeconds_AsADrone()
    {
        GameHost host = Start(room: true);
        AtAirport(host);
        // One second after the destroy there is no speaker.
        host.Run("destroy sPEAKer", "wait 1");
        Assert.Empty(Speakers());
        host.Execute("wait 8");                  // checked every 2 s, missing for 5 s: respawned, then it floats 1 s later
        Assert.True(host.Logged("Controller missing but should exist. Suspicious."));
        Controller respawned = Speakers().Single();
        // The respawned speaker floats as a drone, and its respawn sound is in the scene.
        Assert.True(respawned.droneBehaviour.IsFloating);
        Assert.True(host.Logged("sPEAKer successfully respawned as a drone."));
        Assert.NotNull(Effect("respawn"));
    }

    [Fact]
    public void DestroyedSpeaker_WithNoHostCharacterToRespawnItAt_IsTriedAgainAtEachCheck()
    {
        GameHost host = Start(room: true);
        AtAirport(host);
        // With the host's character gone there is nowhere to respawn. The 12 s wait spans several
        // 2 s checks, so the failure is logged more than once.
        host.Run("destroy sPEAKer", "destroy Character", "wait 12");
        Assert.True(host.Log.Count(l => l.Contains("Cannot find any valid character for recovery. Will retry on next validation cycle.")) > 1);
    }

    [Fact]
    public void Join_TheHostSendsItsState_AndTheJoinersClientTakesItAndConfirms()
    {
        (GameHost host, Controller speaker) = PlayingInHand();
        host.Run("scroll 5", "use secondary", "use secondary alt", "use secondary ctrl", "wait 1");   // 0.6, tone, loop All, shuffled
        host.Execute("join Ann");
        // The host sends its state to the new player and calls the sync RPC on its view.
        Assert.True(host.Logged("HOST SENDING SYNC DATA to Ann: State=1"));
        Assert.True(host.Logged("RPC RPC_InitiateSync of view"));
        Photon.Realtime.Player ann = PhotonNetwork.PlayerListOthers.Single();

        // What the host sends (SendSyncToPlayer), then Ann's client as it starts: nothing plays, default volume,
        // no loop, the queue in load order.
        string json = JsonConvert.SerializeObject(typeof(Netcode).GetMethod("PrepareCurrentSyncData", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Netcode.Instance, null));
        string[] hostQueue = Queue();
        // The host's queue and time are captured before the reset below wipes them.
        float hostTime = AudioMaster.MixtapeAudioSource.time;
        AudioMaster.Instance.StopAllPlayback();
        AudioMaster.Instance.SetVolume(0.35f);
        AudioMaster.Instance.HandleNetworkLoopStateChange(0);
        // IndexToSongHash ordered by key gives the hashes in load order.
        AudioMaster.Instance.HandleNetworkQueueSync(AudioMaster.IndexToSongHash.OrderBy(p => p.Key).Select(p => p.Value).ToArray());
        MethodInfo initiate = typeof(Netcode).GetMethod("RPC_InitiateSync", BindingFlags.Instance | BindingFlags.NonPublic);
        // RPC_InitiateSync is called as Ann, so the local AudioMaster has to rebuild the host's
        // state from the JSON.
        PhotonNetwork.RunAsRemote(ann, () => initiate.Invoke(Netcode.Instance, new object[] { json }));

        Assert.Equal("tone", Playing());
        // The time matches the host's to two decimals, so the sync seeks into the song rather than
        // restarting it.
        Assert.Equal(hostTime, AudioMaster.MixtapeAudioSource.time, 2);
        Assert.Equal(0.6f, AudioMaster.NetworkVolume, 3);
        Assert.Equal(LoopState.All, AudioMaster.CurrentLoopState);
        Assert.Equal(hostQueue, Queue());
        Assert.Equal("PAUSE", speaker.item.UIData.mainInteractPrompt);
        Assert.True(host.Logged("HOST RECEIVED CONFIRMATION from Ann: State=1"));   // the confirmation reached the host
        Assert.True(host.Logged("Sync successful with Ann."));
    }
}
