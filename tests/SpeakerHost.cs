// Starts 003_sPEAKerScripts through the host on the music in SpeakerMusic/ (and the videos in
// SpeakerVideos/), as a new game process each time; shared by the speaker tests.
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

internal static class SpeakerHost
{
    internal static readonly string[] Parts = { "PEAKLib.Core", "003_sPEAKerScripts" };
    internal static string TestDir([CallerFilePath] string here = "") => Path.GetDirectoryName(here);
    internal static string MusicDir() => Path.Combine(TestDir(), "SpeakerMusic");

    // The part's statics as a new game process has them, taken before any start.
    internal static readonly Dictionary<FieldInfo, object> initialStatics = typeof(AudioMaster).Assembly.GetTypes()
        .Where(t => !t.ContainsGenericParameters)
        .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        .Where(f => !f.IsLiteral).ToDictionary(f => f, f => f.GetValue(null));

    /// <summary>A new game process: the part's statics are back as they were at its start.</summary>
    internal static void ResetStatics()
    {
        foreach (var (f, value) in initialStatics)
        {
            object now = f.GetValue(null);
            if (value == null || value is string || value.GetType().IsValueType || value is UnityEngine.Object) { if (!f.IsInitOnly) f.SetValue(null, value); }
            else if (!f.IsInitOnly) f.SetValue(null, Activator.CreateInstance(value.GetType(), true));
            else now.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(now, null);
        }
        typeof(MilestoneTracker).GetField("_unlocked", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(MilestoneTracker.Instance, new HashSet<string>());
    }

    internal static GameHost Start(string gameDir = null, bool room = false, string extraConfig = "", bool downloader = false)
    {
        Engine.Reset();                          // the last game's objects go (OnDisable, OnDestroy) before its statics do
        ResetStatics();
        gameDir = gameDir ?? TestHost.NewGameDir();
        string config = Path.Combine(gameDir, "BepInEx", "config", "pritara.sPEAKer.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        if (!File.Exists(config)) File.WriteAllText(config, $"[Audio Loading]\nExternalAudioFolderPath = {MusicDir()}\n{extraConfig}");
        File.WriteAllText(Path.Combine(gameDir, "BepInEx", "config", "pritara.ytModule.cfg"), $"[Library]\nVideoFolder = {Path.Combine(TestDir(), "SpeakerVideos")}\n");
        var host = new GameHost(gameDir, downloader ? Parts.Append("YouTubeDownloader").ToArray() : Parts) { HostRoom = room }.Start();
        RunUntil(() => AudioMaster.IsInitialized, "the music to load");
        return host;
    }

    /// <summary>Frames run until the condition holds; the part's loading also waits on real time.</summary>
    internal static void RunUntil(Func<bool> condition, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting for " + what);
            Engine.Frame();
        }
    }

    internal static Controller AtAirport(GameHost host)
    {
        host.Execute("scene Airport");
        RunUntil(() => TheObserver.Instance.GetControllerInstance() != null && TheObserver.Instance.DoessPEAKerExist(), "the airport speaker");
        return TheObserver.Instance.GetControllerInstance();
    }

    internal static string Hud(string element) =>
        UnityEngine.Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t.name == element && t.transform.parent?.name == "sPEAKerUICanvas")?.text;

    internal static void Use(Controller c, bool primary)
    {
        if (primary) c.item.isUsingPrimary = true; else c.item.isUsingSecondary = true;
        Engine.Frame();
        c.item.isUsingPrimary = c.item.isUsingSecondary = false;
        Engine.Frame();
    }
}
