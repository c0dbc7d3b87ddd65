/*
 * Holds playback, volume, looping, queue and follow settings as plain public fields with no
 * methods, so whatever code fills or reads an instance decides what each value means.
 */
using System;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Random = System.Random;
using BepInEx.Logging;

namespace sPEAKer.Scripts;

public class NetworkSyncData
{
    public int PlaybackStateInt;
    public string SongHash;
    public string SongName;
    public float PlaybackTime;
    public float Volume;
    public int FollowViewID;
    public bool IsFollowingCharacter;
    public int LoopStateInt;
    public int YouTubeLoopStateInt;
    public bool IsFloating;
    public int FollowTargetViewID;
    /// <summary>
    /// Neither array has an initializer, so each starts as null rather than empty until assigned.
    /// </summary>
    public string[] SongQueue;
    public bool IsYouTubeMode;
    public string CurrentYouTubeUrl;
    public string CurrentYouTubeTitle;
    public string[] YouTubeQueueUrls;
    public int DroneBehaviourModeInt;
}
