// 003_sPEAKerScripts through the host: its own classes (sPEAKerUI, MilestoneTracker, AirportEditor)
// in the jobs that rest on them, on the music in SpeakerMusic/ (DroneBehaviour's are in
// SpeakerDroneTests.cs, ytModuleCompatibility's in SpeakerYouTubeTests.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Host;
using Peak.UI;
using sPEAKer.Scripts;
using TMPro;
using UnityEngine;
using Xunit;

using static SpeakerHost;

/// <summary>
/// These tests start a host without a room and check the speaker's UI, loading, volume and Airport
/// screens.
/// </summary>
public class SpeakerTests
{
    [Fact]
    public void Loading_ShowsItsPhases_LoadsEachSongWithItsTrueLength_AndASecondStartReusesTheHashes()
    {
        // A fresh game folder makes the first start hash every file. The second start in the same
        // folder then finds them cached.
        string dir = TestHost.NewGameDir();
        GameHost host = Start(dir);
        Assert.True(host.Logged("[sPEAKerUI] Loading phase: Loading Test Tape..."));
        Assert.True(host.Logged("[sPEAKerUI] sPEAKer ready: 5 songs"));
        var lengths = AudioMaster.LoadedAudioClips.ToDictionary(c => c.name, c => c.length);
        Assert.Equal(3f, lengths["beat"], 2);
        Assert.InRange(lengths["tone"], 4f, 4.1f); // the MP3 encoder pads its last frame
        Assert.Equal(2f, lengths["hum"], 2);
        Assert.Equal(5f, lengths["ride"], 2);
        // Ride's hash is found by clip name and mapped back to its song index, and that index
        // belongs to the mixtape "Test Tape".
        Assert.Equal("Test Tape", AudioMaster.GetMixtapeForSongIndex(AudioMaster.SongHashToIndex[AudioMaster.IndexToSongHash.First(p => AudioMaster.LoadedAudioClips[p.Key].name == "ride").Value]).Name);
        // The part's data folder is beside its assembly (here the test's build of it).
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(AudioMaster).Assembly.Location), "data", "file_hashes.json")));
        host.Execute("wait 3.5");
        Assert.Null(Hud("Loading"));            // the indicator goes a few seconds after loading
        host.Execute("quit");

        host = Start(dir);
        // Every file hashed on the first start is found in the cache, and none is hashed again.
        Assert.True(host.Logged("[Cache] Stats: 4 hits, 0 misses."));
    }

    [Fact]
    public void Playing_ToastsTheSong_ShowsItsAdvancingTime_AndTheMixtapeAuthor()
    {
        GameHost host = Start();
        Controller speaker = AtAirport(host);
        Use(speaker, true);                      // turn on: the turn-on sound, then paused
        host.Execute("wait 1.2");
        // Without AutoPlay, the speaker waits paused after the turn-on sound.
        Assert.Equal("PLAY", speaker.item.UIData.mainInteractPrompt);
        Use(speaker, true);                      // play the first song
        Assert.Equal("beat", Hud("Toast"));
        // Beat is not on a mixtape, so no author line shows.
        Assert.Null(Hud("AuthorInfo"));
        host.Execute("wait 2.1");
        Assert.Equal("0:02 / 0:03", Hud("Duration"));
        // Three nexts reach ride. A mixtape song toasts as "mixtape - song" and shows the
        // mixtape's author.
        for (int i = 0; i < 3; i++) Use(speaker, false);
        Assert.Equal("Test Tape - ride", Hud("Toast"));
        Assert.Equal("Mixtape by The Testers", Hud("AuthorInfo"));
        Assert.Equal("0:00 / 0:05", Hud("Duration"));
        host.Execute("wait 3.2");
        Assert.Null(Hud("Toast"));               // a toast lasts a few seconds
        Assert.Equal("0:03 / 0:05", Hud("Duration"));
    }

    [Fact]
    public void PauseMenuSlider_SetsTheLocalVolumeOnly_AndRecordsNoMilestoneWhileMilestonesAreOff()
    {
        GameHost host = Start();
        AtAirport(host);
        GUIManager.instance.pauseMenu.SetActive(true);
        // The pause menu is shown, and one frame is run so its sliders are built before they are
        // searched.
        Engine.Frame();
        AudioLevelSlider row = UnityEngine.Object.FindObjectsOfType<AudioLevelSlider>().Single(r => r.playerName.text == "sPEAKer");
        Assert.Equal("100%", row.percent.text);
        row.slider.value = 0.25f;
        // Only the last value counts.
        row.slider.value = 0.75f;
        Assert.Equal(0.75f, AudioMaster.LocalVolumeMultiplier);
        // The network volume stays at its starting 0.35; the slider changes only the local
        // multiplier, which scales the source: 0.35 × 0.75.
        Assert.Equal(0.35f, AudioMaster.NetworkVolume);
        Assert.Equal(0.35f * 0.75f, AudioMaster.MixtapeAudioSource.volume, 4);
        Assert.False(host.Logged("Milestone unlocked: MyWay"));
    }

    [Fact]
    public void Airport_GetsVisualizersOnItsScreens_ThatFollowThePlayingSource()
    {
        GameHost host = Start();
        Controller speaker = AtAirport(host);
        AudioVisualizer[] visualizers = UnityEngine.Object.FindObjectsOfType<AudioVisualizer>();
        Assert.Equal(new[] { "sPEAKerScreen_Gate", "sPEAKerScreen_Lounge" }, visualizers.Select(v => v.name).OrderBy(n => n));
        var screen = (RenderTexture)visualizers[0].GetComponent<Renderer>().material.mainTexture;
        host.Execute("wait 1");
        Assert.Equal(0, screen.DrawCount);      // nothing plays: nothing is drawn
        // Playback of song index 0 is started directly through Netcode, without the item.
        Netcode.Instance.BroadcastStartPlayback(0);
        host.Execute("wait 1");
        // About one draw per frame over the second, while the source plays.
        Assert.InRange(screen.DrawCount, 50, 70);
    }

    [Fact]
    public void Airport_WithRenderVisualizersOff_GetsNoVisualizers()
    {
        GameHost host = Start(extraConfig: "[Playback]\nRenderVisualizers = false\n");
        AtAirport(host);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<AudioVisualizer>());
    }
}
