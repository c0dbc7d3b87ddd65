// 003_sPEAKerScripts' YouTube radio through the host, hosting a room, with the downloader plug-in's
// stand-in serving the videos and playlist of SpeakerVideos/ (Alpha 2 s, related Bravo and Charlie;
// Bravo 3 s, related Charlie and Delta; Charlie 2 s; Delta 3 s; the playlist PLtestMix: Delta,
// Charlie, Bravo).
using System;
using System.IO;
using System.Linq;
using Host;
using sPEAKer.Scripts;
using TMPro;
using UnityEngine;
using Xunit;

using static SpeakerHost;

/// <summary>
/// Each test hosts a room with the downloader. The cache lives in the temp folder and is shared by
/// all tests, so tests delete or seed the files they depend on.
/// </summary>
public class SpeakerYouTubeTests
{
    /// <summary>
    /// Cached files are named "speaker_yt_" plus the video id, and the tests clean or check them by
    /// that prefix.
    /// </summary>
    private static readonly string Cache = Path.Combine(Path.GetTempPath(), "sPEAKerYT", "Cache");
    private const string Watch = "https://www.youtube.com/watch?v=";

    /// <summary>The host, with the speaker in hand at the airport, in YouTube mode.</summary>
    private static GameHost Radio(out Controller speaker)
    {
        GameHost host = Start(room: true, downloader: true);
        speaker = AtAirport(host);
        // Y enters YouTube mode with the speaker in hand.
        host.Run("pickup", "key Y", "wait 0.5");
        return host;
    }

    /// <summary>Primary use opens the URL box; the URL is typed into it and submitted.</summary>
    private static void Submit(GameHost host, string url) => host.Run("use primary", "wait 0.5", "type " + url, "key Return");

    /// <summary>
    /// Waits until the YouTube source has that video's clip and is playing. The text names what was
    /// awaited if the wait gives up.
    /// </summary>
    private static void RunUntilPlaying(string id) =>
        RunUntil(() => AudioMaster.YouTubeAudioSource.clip?.name == "speaker_yt_" + id && AudioMaster.YouTubeAudioSource.isPlaying, id + " to play");

    /// <summary>
    /// Takes each queued URL's text after '=', the video id.
    /// </summary>
    private static string[] Queued() => YouTubePlayer.Instance.songQueue.Select(t => t.url.Split('=')[1]).ToArray();

    /// <summary>
    /// Null when the box or that element is not shown.
    /// </summary>
    private static string Box(string element) =>
        UnityEngine.Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t.name == element && t.transform.parent?.name == "YouTubePanel")?.text;

    [Fact]
    public void YouTubeKey_WithoutTheDownloaderPlugin_SaysTheRadioIsNotAvailable()
    {
        GameHost host = Start(room: true);
        // Without the downloader, compatibility stays off and Y only toasts.
        Assert.False(ytModuleCompatibility.enabled);
        host.Execute("key Y");
        Assert.Equal("YouTube Radio is not available", Hud("Toast"));
        Assert.False(AudioMaster.IsYouTubeMode);
    }

    [Fact]
    public void YouTubeKey_WithTheDownloader_EntersRadioModeForEveryone_WithTheStartRadioPrompt()
    {
        GameHost host = Radio(out Controller speaker);
        // The mode change goes out as an RPC, so every client switches.
        Assert.True(host.Logged("[Netcode] RPC_EnterYouTubeMode called"));
        Assert.True(AudioMaster.IsYouTubeMode);
        Assert.Same(AudioMaster.YouTubeAudioSource, AudioMaster.ActiveSource);
        Assert.Equal("START RADIO", speaker.item.UIData.mainInteractPrompt);
    }

    [Fact]
    public void UrlBox_OpensOnPrimaryUse_TellsAYouTubeUrlFromAnyOther_AndSpaceClosesIt()
    {
        GameHost host = Radio(out _);
        // Reads the status before Space closes the box, and checks that each URL opens and closes
        // it.
        string StatusOf(string url)
        {
            host.Run("use primary", "wait 0.5", "type " + url);
            Assert.True(YouTubeUI.Instance.IsVisible());
            string status = Box("Status");
            host.Run("key Space", "wait 0.3");
            Assert.False(YouTubeUI.Instance.IsVisible());
            return status;
        }
        Assert.Equal("Invalid YouTube URL", StatusOf("https://example.com/watch?v=vidAlpha001"));
        Assert.Equal("Invalid YouTube URL", StatusOf("https://youtu.be/"));                       // no video id
        Assert.Equal("Invalid YouTube URL", StatusOf("https://www.youtube.com/watch?list=PLtestMix")); // neither a video nor a playlist page
        Assert.Equal("Valid URL - Press ENTER to play", StatusOf("https://youtu.be/vidAlpha001"));
        Assert.Equal("Valid URL - Press ENTER to play", StatusOf("https://www.youtube.com/playlist?list=PLtestMix"));

        Submit(host, "https://example.com/watch?v=vidAlpha001");  // Enter on an invalid URL keeps the box open
        Assert.True(YouTubeUI.Instance.IsVisible());
        Assert.Equal("Please enter a valid YouTube URL first", Box("Status"));
        Assert.False(host.Logged("YouTube Play Request"));
    }

    [Fact]
    public void VideoUrl_PlaysThatVideoFromTheCache_ToastsItsTitle_AndQueuesItsRelatedVideos()
    {
        // Alpha's cached files are deleted so it has to be fetched, which then writes both its
        // audio and its metadata.
        foreach (string f in Directory.Exists(Cache) ? Directory.GetFiles(Cache, "speaker_yt_vidAlpha001.*") : new string[0]) File.Delete(f);
        GameHost host = Radio(out _);
        Submit(host, Watch + "vidAlpha001");
        RunUntilPlaying("vidAlpha001");
        Assert.Equal("Alpha Song", Hud("Toast"));
        Assert.Equal(2f, AudioMaster.YouTubeAudioSource.clip.length, 2);
        Assert.True(File.Exists(Path.Combine(Cache, "speaker_yt_vidAlpha001.ogg")));
        var metadata = JsonUtility.FromJson<ytTrackMetadata>(File.ReadAllText(Path.Combine(Cache, "speaker_yt_vidAlpha001.json")));
        Assert.Equal(("Alpha Song", "Alpha Band"), (metadata.title, metadata.uploader));
        // Alpha's related videos fill the queue in order.
        Assert.Equal(new[] { "vidBravo002", "vidCharl003" }, Queued());
    }

    [Fact]
    public void PlaylistUrl_PlaysThePlaylistsFirstVideo_AndQueuesTheOthersInItsOrder()
    {
        GameHost host = Radio(out _);
        Submit(host, "https://www.youtube.com/playlist?list=PLtestMix");
        RunUntilPlaying("vidDelta004");
        Assert.Equal("Delta Song", Hud("Toast"));
        // The rest of the playlist is queued in its own order.
        Assert.Equal(new[] { "vidCharl003", "vidBravo002" }, Queued());
    }

    [Fact]
    public void SecondaryUse_SkipsToTheNextVideo_WhoseRelatedOnesRefillTheQueue_ShiftGoesBack_AndAltLoopsTheCurrentOne()
    {
        GameHost host = Radio(out _);
        Submit(host, Watch + "vidAlpha001");
        RunUntilPlaying("vidAlpha001");
        host.Execute("use secondary");
        RunUntilPlaying("vidBravo002");
        RunUntil(() => Queued().Length == 3, "the queue's refill");   // fewer than 3 left: Bravo's related are added
        // Charlie is queued twice, once from Alpha's related videos and once from Bravo's.
        Assert.Equal(new[] { "vidCharl003", "vidCharl003", "vidDelta004" }, Queued());
        host.Execute("use secondary shift");
        // Shift goes back to the video played before.
        RunUntilPlaying("vidAlpha001");
        host.Execute("use secondary alt");
        Assert.Equal("Looping CURRENT song", Hud("Toast"));
        Assert.Equal(LoopState.One, YouTubePlayer.YouTubeLoopState);
        int plays = host.Log.Count(l => l.Contains("Broadcasting play for " + Watch + "vidAlpha001"));
        // With loop One, Alpha's end broadcasts a new play of the same URL.
        RunUntil(() => host.Log.Count(l => l.Contains("Broadcasting play for " + Watch + "vidAlpha001")) == plays + 1, "Alpha to start again");
        RunUntilPlaying("vidAlpha001");
        // Looping leaves the queue untouched.
        Assert.Equal(new[] { "vidCharl003", "vidCharl003", "vidDelta004" }, Queued());

        host.Run("join Ann", "drop", "as Ann pickup", "as Ann use secondary alt");   // a joined player's loop goes through the host
        Assert.Equal("Loop is OFF", Hud("Toast"));
        Assert.True(host.Logged("[Netcode] YouTube loop state updated: None"));
    }

    [Fact]
    public void SecondaryUse_WhileTheVideoIsStillDownloading_DropsItsPlay_ButNotItsDownload()
    {
        Directory.CreateDirectory(Cache);
        foreach (string f in Directory.GetFiles(Cache, "speaker_yt_vidDelta004.*")) File.Delete(f);
        foreach (string ext in new[] { ".ogg", ".json" })  // Charlie is cached, so it is ready long before Delta
            File.Copy(Path.Combine(TestDir(), "SpeakerVideos", "vidCharl003" + ext), Path.Combine(Cache, "speaker_yt_vidCharl003" + ext), true);
        GameHost host = Radio(out _);
        Submit(host, "https://www.youtube.com/playlist?list=PLtestMix");
        RunUntil(() => Queued().Length == 2, "the playlist");  // Delta's download has just started
        // Skipping while Delta downloads moves on to Charlie.
        host.Execute("use secondary");
        RunUntilPlaying("vidCharl003");
        host.Execute("use secondary alt");                     // Charlie plays on while Delta's download would end
        // For 300 frames, Delta's finished download must never take over the source.
        for (int i = 0; i < 300; i++)
        {
            Engine.Frame();
            Assert.NotEqual("speaker_yt_vidDelta004", AudioMaster.YouTubeAudioSource.clip?.name);
        }
        // Going back still plays Delta, so its download was kept.
        host.Execute("use secondary shift");
        RunUntilPlaying("vidDelta004");
    }

    [Fact]
    public void QueueSyncsInARow_AtAJoinedClient_LeaveNoDownloadWaitingForever()
    {
        // Bravo is uncached, so each sync starts a real download.
        foreach (string f in Directory.Exists(Cache) ? Directory.GetFiles(Cache, "speaker_yt_vidBravo002.*") : new string[0]) File.Delete(f);
        GameHost host = Radio(out _);
        host.Execute("join Ann");
        Photon.Realtime.Player ann = Photon.Pun.PhotonNetwork.PlayerListOthers.Single();
        var queue = new[] { new ytTrack(Watch + "vidBravo002", "Host") };
        foreach (int _ in new[] { 0, 1 })   // Ann's client preloads Bravo; the next sync replaces that preload mid-download
            Photon.Pun.PhotonNetwork.RunAsRemote(ann, () => YouTubePlayer.Instance.HandleNetworkYouTubeQueueSync(queue));
        Submit(host, Watch + "vidBravo002");
        // If a replaced preload left Bravo's download waiting, this wait would give up.
        RunUntilPlaying("vidBravo002");
    }

    [Fact]
    public void PrimaryUse_PausesTheVideoForEveryone_AndResumesItWhereItStopped()
    {
        GameHost host = Radio(out Controller speaker);
        Submit(host, Watch + "vidBravo002");
        RunUntilPlaying("vidBravo002");
        // Half a second in, primary use pauses the video through an RPC.
        host.Run("wait 0.5", "use primary");
        float at = AudioMaster.YouTubeAudioSource.time;
        Assert.True(host.Logged("[Netcode] RPC_YouTubePause called"));
        Assert.Equal("PLAY", speaker.item.UIData.mainInteractPrompt);
        host.Execute("wait 1");
        Assert.False(AudioMaster.YouTubeAudioSource.isPlaying);
        // The time is held while paused.
        Assert.Equal(at, AudioMaster.YouTubeAudioSource.time);
        host.Run("use primary", "wait 0.5");
        Assert.True(host.Logged("[Netcode] RPC_YouTubeResume called"));
        Assert.Equal("PAUSE", speaker.item.UIData.mainInteractPrompt);
        // After resuming, 0.5 s of play adds 0.45 to 0.6 to the time.
        Assert.InRange(AudioMaster.YouTubeAudioSource.time, at + 0.45f, at + 0.6f);
    }

    [Fact]
    public void AtAVideosEnd_TheNextQueuedOnePlays_AndAfterThePlaylistsLastPlaybackStops()
    {
        GameHost host = Radio(out Controller speaker);
        Submit(host, "https://www.youtube.com/playlist?list=PLtestMix");
        RunUntilPlaying("vidDelta004");
        // Delta's 3 s end is detected, and Charlie starts next.
        RunUntilPlaying("vidCharl003");
        Assert.True(host.Logged("Song end detected"));
        Assert.Equal(new[] { "vidBravo002" }, Queued());   // a playlist is not refilled from related videos
        RunUntilPlaying("vidBravo002");
        // After Bravo the queue is empty, so playback stops through an RPC.
        RunUntil(() => YouTubePlayer.Instance.CurrentPlaybackState == PlaybackState.Stopped, "playback to stop");
        Assert.True(host.Logged("[Netcode] RPC_YouTubeStop called"));
        host.Execute("wait 0.1");
        // The prompt returns to START RADIO after a short wait.
        Assert.Equal("START RADIO", speaker.item.UIData.mainInteractPrompt);
    }

    [Fact]
    public void CtrlY_LeavesRadioModeForEveryone_AndTheSpeakerTurnsOnAndPlaysMusicOnTheAirportScreensAgain()
    {
        GameHost host = Radio(out Controller speaker);
        Submit(host, Watch + "vidCharl003");
        RunUntilPlaying("vidCharl003");
        // Ctrl+Y leaves the mode through an RPC.
        host.Execute("key Y ctrl");
        Assert.True(host.Logged("[Netcode] RPC_ExitYouTubeMode called"));
        Assert.False(AudioMaster.IsYouTubeMode);
        Assert.False(AudioMaster.YouTubeAudioSource.isPlaying);
        Assert.Equal("TURN ON", speaker.item.UIData.mainInteractPrompt);
        host.Run("use primary", "wait 1.2", "use primary");   // turn on, play the first song
        Assert.Equal("beat", Hud("Toast"));
        var screen = (RenderTexture)UnityEngine.Object.FindObjectsOfType<AudioVisualizer>()[0].GetComponent<Renderer>().material.mainTexture;
        int drawn = screen.DrawCount;
        host.Execute("wait 1");
        // The screens draw again, about once per frame, now that mixtape music plays.
        Assert.InRange(screen.DrawCount - drawn, 50, 70);
    }

    [Fact]
    public void CtrlY_WhileASongWasPlaying_ResumesItWhereTheRadioPausedIt()
    {
        GameHost host = Start(room: true, downloader: true);
        Controller speaker = AtAirport(host);
        host.Run("pickup", "use primary", "wait 1.2", "use primary", "wait 1");  // turn on, play the first song
        float at = AudioMaster.MixtapeAudioSource.time;
        // Entering the radio pauses the mixtape song.
        host.Run("key Y", "wait 0.5");
        Assert.False(AudioMaster.MixtapeAudioSource.isPlaying);
        Submit(host, Watch + "vidCharl003");
        RunUntilPlaying("vidCharl003");
        host.Execute("key Y ctrl");
        Assert.True(host.Logged("[Netcode] RPC_ExitYouTubeMode called"));
        Assert.False(AudioMaster.IsYouTubeMode);
        Assert.Null(AudioMaster.YouTubeAudioSource.clip);
        Assert.True(AudioMaster.MixtapeAudioSource.isPlaying);
        // Leaving the mode resumes the song within 0.1 s of where it paused and clears the YouTube
        // clip.
        Assert.InRange(AudioMaster.MixtapeAudioSource.time, at, at + 0.1f);
        Assert.Equal("PAUSE", speaker.item.UIData.mainInteractPrompt);
        host.Execute("use secondary");
        // The next song is tone, so the queue position was kept across the radio.
        Assert.Equal("tone", Hud("Toast"));
    }

    [Fact]
    public void Cache_KeepsTheThirtyLastUsedFilesAtStart()
    {
        Directory.CreateDirectory(Cache);
        // Thirty-five empty files are made, five more than the cache keeps.
        string[] files = Enumerable.Range(0, 35).Select(i => Path.Combine(Cache, $"speaker_yt_cacheTest{i:00}.ogg")).ToArray();
        for (int i = 0; i < files.Length; i++)
        {
            File.WriteAllText(files[i], "");
            File.SetLastAccessTime(files[i], DateTime.Now.AddDays(1).AddMinutes(i));  // used after any other
        }
        try
        {
            Start(downloader: true);
            // All 35 are stamped after any real use. So the thirty kept are exactly files 5 to 34,
            // the five oldest go, and any other cached file goes too.
            Assert.Equal(30, Directory.GetFiles(Cache, "speaker_yt_*").Length);
            Assert.All(files.Take(5), f => Assert.False(File.Exists(f)));
            Assert.All(files.Skip(5), f => Assert.True(File.Exists(f)));
        }
        finally
        {
            // The files are removed even when an assertion fails.
            foreach (string f in files) File.Delete(f);
        }
    }
}
