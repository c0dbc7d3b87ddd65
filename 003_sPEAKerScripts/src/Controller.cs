/*
 * Drives a speaker item: each frame it turns fresh primary and secondary use presses and scroll
 * input into playback commands, which the Photon master client broadcasts itself and other clients
 * send to the host as requests. The HandleNetwork* methods apply the resulting state to
 * AudioMaster's shared mixtape audio source and rewrite the item's interact prompts, so local
 * state follows what arrives over the network rather than what was pressed. Setup waits up to
 * about five seconds for AudioMaster, then subscribes to scroll, copies the clip list and adopts
 * any playback already running. In YouTube mode the prompts follow YouTubePlayer's state each
 * frame and every command goes through Netcode. When the item is pocketed (disabled), the audio
 * follows the holder and the follow target is cached in Netcode, and re-enabling refreshes the
 * prompt one frame later.
 */
using Photon.Pun;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Zorro.ControllerSupport;

namespace sPEAKer.Scripts
{
  /// <summary>
  /// Sits on the speaker's GameObject next to Item. The fields hold a local copy of playback state,
  /// while the audio itself plays on AudioMaster's static MixtapeAudioSource.
  /// </summary>
  public class Controller : MonoBehaviour
  {
  /// <summary>
  /// Overwritten in Start by GetComponent, so any value assigned in the inspector is replaced.
  /// </summary>
  public Item item;
  private bool _isInitialized;
  /// <summary>
  /// True only during the sound-effect wait inside TurnOnSequence; PrimaryUse, HandleSecondaryUse
  /// and the toggles ignore input while it is set.
  /// </summary>
  private bool _isTurningOn;
  /// <summary>
  /// Stopped together with IsTurnedOn true means the speaker is on but idle, and the next primary
  /// press then starts playback directly instead of running the turn-on sequence.
  /// </summary>
  public bool IsTurnedOn;
  /// <summary>
  /// Last frame's use flags, kept so Update reacts only on the frame a press begins.
  /// </summary>
  private bool _wasUsingPrimary;
  private bool _wasUsingSecondary;
  /// <summary>
  /// Indexes _currentAudioClips and also AudioMaster.IndexToSongHash, so both must list songs in
  /// the same order.
  /// </summary>
  private int _currentSongIndex;
  private AudioClip[] _currentAudioClips;

  /// <summary>
  /// Written by UpdateMainPrompt and the network handlers; Update compares it with YouTubePlayer's
  /// state to spot changes.
  /// </summary>
  private PlaybackState _playbackState = PlaybackState.Stopped; // Stopped, Playing, Paused
  /// <summary>
  /// Volume change per scroll step for mouse input; gamepad uses 0.005 instead (see HandleScroll).
  /// </summary>
  private const float VolumeStep = 0.05f;
  private bool _wasPocketed;
  public bool _audioIsFollowingCharacter;
  /// <summary>
  /// -1 means no follow target; OnDisable sets it to the holder's view ID.
  /// </summary>
  private int _followTargetPhotonViewID = -1;
  private Character _pocketedByCharacter;
  public DroneBehaviour droneBehaviour;

  /// <summary>
  /// Set by a non-host in TurnOnSequence and cleared either by OnSyncCompleted or by the
  /// five-second timeout.
  /// </summary>
  private bool _waitingForSyncBeforeTurnOn = false;
  /// <summary>
  /// Time.time threshold: HandleNetworkFloatModeToggle plays pairing sounds only once Time.time
  /// exceeds this value.
  /// </summary>
  public static float SuppressFXWindow;

  private void Awake()
  {
    // Set up drone behaviour component
    droneBehaviour = GetComponent<DroneBehaviour>();
    // Ensures droneBehaviour is never null for InitializeWhenReady, the float-mode methods and
    // HandleNetworkFloatModeToggle.
    if (droneBehaviour == null)
    {
      droneBehaviour = gameObject.AddComponent<DroneBehaviour>();
    }
  }
  
  private void Start()
  {
    Plugin.Log("[Controller] Start called for " + gameObject.name);
    
    item = GetComponent<Item>();
    // Without an Item the coroutine is never started, so scroll handling and clip loading never
    // happen.
    if (item == null)
    {
      Plugin.Log("[Controller] No Item component found on " + gameObject.name, "error");
      return;
    }
    
    // Both singletons are ensured before waiting, since the wait below polls
    // AudioMaster.IsInitialized.
    AudioMaster.EnsureInitialized();
    Netcode.EnsureInitialized();
    
    StartCoroutine(InitializeWhenReady());
  }

  private IEnumerator InitializeWhenReady()
  {
    Plugin.Log("[Controller] Waiting for AudioMaster to initialize...");
    
    // Wait for AudioMaster to be ready
    int waitCount = 0;
    // Polls every 0.1 s, at most 50 times, which gives the five-second limit logged below.
    while (!AudioMaster.IsInitialized && waitCount < 50) // Max 5 seconds
    {
      yield return new WaitForSeconds(0.1f);
      waitCount++;
    }
    
    if (!AudioMaster.IsInitialized)
    {
      Plugin.Log("[Controller] AudioMaster failed to initialize after 5 seconds!", "error");
      yield break;
    }
    
    // Continue with initialization
    item.OnScrolled += HandleScroll;

    // ToArray copies the list at this moment, so clips AudioMaster loads later are not seen by
    // this controller.
    _currentAudioClips = AudioMaster.LoadedAudioClips.ToArray();
    
    Plugin.Log($"[Controller] Loaded {_currentAudioClips.Length} audio clips");

    // The shared source follows the speaker while it lies in the world; OnDisable redirects it to
    // the holding character.
    AudioMaster.Instance.SetFollow(transform);
    // Must run after the clip array is set, because SyncWithPersistentAudio bounds-checks against
    // it.
    SyncWithPersistentAudio();
    droneBehaviour.CreateSearchRadiusIndicator();

    _isInitialized = true;
    TheObserver.Instance.OnsPEAKerSpawned(this);
  }

  private void Update()
  {
    // Milestone: Enjoy the silence - sPEAKer pushed away and playing
    if (Plugin.MilestonesEnabled && AudioMaster.CurrentPlaybackState == PlaybackState.Playing)
    {
      // Milestone check: only counts while mixtape state is Playing and a local character exists.
      var localChar = Character.localCharacter;
      if (localChar != null)
      {
        // Distance check (sPEAKer pushed away 60 meters)
        float dist = Vector3.Distance(transform.position, localChar.Center);
        
        // Example: local character 62 m from the speaker passes, 59.9 m does not.
        if (dist >= 60f) 
        {
          MilestoneTracker.Instance.UnlockEnjoyTheSilence();
        }
      }
    }
    
    // Update prompt when state changes (handles song-end transitions)
    if (AudioMaster.IsYouTubeMode)
    {
      // In YouTube mode the prompt is driven by polling, since a song can end without any press.
      var state = YouTubePlayer.Instance.CurrentPlaybackState;
      var loadState = YouTubePlayer.Instance.CurrentLoadingState;
      
      // Only update if something changed
      if (_playbackState != state)
      {
        // UpdateMainPrompt also stores the new state in _playbackState, so this branch fires once
        // per change.
        UpdateMainPrompt(state);
      }
      else if (_playbackState == PlaybackState.Stopped)
      {
        // Check for buffering state change
        string expected = (loadState == LoadingState.Loading) ? "BUFFERING" : "START RADIO";
        // While stopped, the prompt follows the load state: Loading shows BUFFERING, anything else
        // START RADIO; the string compare avoids rewriting it every frame.
        if (item.UIData.mainInteractPrompt != expected) 
        {
            item.UIData.mainInteractPrompt = expected;
        }
      }
    }
    
    bool usingPrimary = item.isUsingPrimary;
    // Edge detection: an action runs only on the frame the flag goes from false to true, so
    // holding the button does not repeat it.
    if (usingPrimary && !_wasUsingPrimary)
    {
      PrimaryUse();
    }
    _wasUsingPrimary = usingPrimary;

    bool usingSecondary = item.isUsingSecondary;
    if (usingSecondary && !_wasUsingSecondary)
    {
      HandleSecondaryUse();
    }
    _wasUsingSecondary = usingSecondary;

    // Update secondary prompt based on modifiers
    UpdateSecondaryPrompt();
  }

  private void HandleSecondaryUse()
  {
    // Ignored while the turn-on sound plays.
    if (_isTurningOn) return;

    // Modifier precedence is Ctrl, then Shift, then Alt; in YouTube mode Ctrl is not checked.
    // Example: Ctrl and Shift held on a mixtape gives shuffle.
    bool shuffleHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    bool prevHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    bool loopHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

    if (AudioMaster.IsYouTubeMode)
    {
      if (prevHeld)
      {
        Netcode.Instance.SendYouTubePreviousRequest();
      }
      else if (loopHeld)
      {
        ToggleYouTubeLoop();
      }
      else
      {
        Netcode.Instance.SendYouTubeSkipRequest();
      }
    }
    else
    {
      // The same order as UpdateSecondaryPrompt, so the shown prompt names the action that will
      // run.
      if (shuffleHeld) ToggleShuffle();
      else if (prevHeld) PreviousSong();
      else if (loopHeld) ToggleLoop();
      else NextSong();
    }
  }

  /// <summary>
  /// Updates the main interact prompt based on current playback state.
  /// Called when state changes or when a new song starts.
  /// </summary>
  public void UpdateMainPrompt(PlaybackState newState)
  {
    // Setting both fields here lets callers resync local state from any external state with a
    // single call.
    _playbackState = newState;
    IsTurnedOn = newState != PlaybackState.Stopped;
    
    if (AudioMaster.IsYouTubeMode && newState == PlaybackState.Stopped)
    {
        // Reads load state through ytModuleCompatibility, while Update reads
        // YouTubePlayer.Instance directly.
        var loadState = ytModuleCompatibility.GetCurrentLoadingState();
        if (loadState == LoadingState.Loading)
        {
            item.UIData.mainInteractPrompt = "BUFFERING";
        }
        else
        {
            item.UIData.mainInteractPrompt = "START RADIO";
        }
    }
    else
    {
        // Outside YouTube mode, or when not stopped, the label comes from the state alone; a state
        // not listed leaves the prompt unchanged.
        switch (newState)
        {
          case PlaybackState.Playing:
            item.UIData.mainInteractPrompt = "PAUSE";
            break;
          case PlaybackState.Paused:
            item.UIData.mainInteractPrompt = "PLAY";
            break;
          case PlaybackState.Stopped:
            item.UIData.mainInteractPrompt = "TURN ON";
            break;
        }
    }
    
    Plugin.Log($"[Controller] Main prompt updated to: {item.UIData.mainInteractPrompt}");
  }
  
  /// <summary>
  /// Updates the secondary interact prompt dynamically based on modifier keys.
  /// </summary>
  private void UpdateSecondaryPrompt()
  {
    bool shuffleHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    bool prevHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    bool loopHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    
    // NEXT matches the action HandleSecondaryUse takes when no modifier is held.
    string prompt = "NEXT";
    
    if (AudioMaster.IsYouTubeMode)
    {
      if (prevHeld) prompt = "PREVIOUS";
      else if (loopHeld) prompt = "LOOP";
    }
    else
    {
      if (shuffleHeld) prompt = "SHUFFLE";
      else if (prevHeld) prompt = "PREVIOUS";
      else if (loopHeld) prompt = "LOOP";
    }
    
    if (item.UIData.secondaryInteractPrompt != prompt)
    {
      item.UIData.secondaryInteractPrompt = prompt;
    }
  }

  private void PrimaryUse()
  {
    // Blocks presses both during the sync wait and during the turn-on sound.
    if (_isTurningOn || _waitingForSyncBeforeTurnOn) return;
    
    // YouTube dispatch keys on the prompt text: START RADIO opens the URL entry, whose callback
    // sends the play request; any other prompt, BUFFERING included, sends a pause toggle.
    if (AudioMaster.IsYouTubeMode && item.UIData.mainInteractPrompt == "START RADIO")
    {
       YouTubeUI.Instance.Show((url) => {
           ytModuleCompatibility.SendYouTubePlayRequest(url);
       });
    }
    else if (AudioMaster.IsYouTubeMode)
    {
       // Toggle Pause in Youtube Mode
       Plugin.Log("[Controller] Primary pressed in YouTube Mode. Requesting Toggle Pause.");
       Netcode.Instance.SendYouTubeTogglePauseRequest();
    }
    else
    {
      Plugin.Log($"[Controller] Primary pressed. Current state: {_playbackState}");
      
      // Mixtape state machine: Stopped and off runs TurnOnSequence, Stopped and on starts
      // playback, Playing pauses, Paused resumes. The prompt is changed before the network
      // confirms.
      switch (_playbackState)
      {
        case PlaybackState.Stopped:
          if (!IsTurnedOn)
          {
            StartCoroutine(TurnOnSequence());
          }
          else
          {
            item.UIData.mainInteractPrompt = "PAUSE";
            StartPlayback();
          }
          break;

        case PlaybackState.Playing:
          item.UIData.mainInteractPrompt = "PLAY";
          PausePlayback();
          break;

        case PlaybackState.Paused:
          item.UIData.mainInteractPrompt = "PAUSE";
          ResumePlayback();
          break;
      }
    }
  }

  private void HandleScroll(float scrollAmount)
  {
    // No shared audio source means no volume control.
    if (AudioMaster.MixtapeAudioSource == null) return;

    InputScheme inputScheme = InputHandler.GetCurrentUsedInputScheme();
    // Example: volume 0.5, one mouse step up gives 0.55, a gamepad step gives 0.505; 0.98 plus
    // 0.05 is clamped to 1.
    float step = inputScheme == InputScheme.Gamepad ? 0.005f : VolumeStep;

    float newVol = AudioMaster.NetworkVolume;
    if (scrollAmount > 0f) newVol += step;
    else if (scrollAmount < 0f) newVol -= step;

    newVol = Mathf.Clamp(newVol, 0f, 1f);

    // Not applied locally here; in this class volume is set only in HandleNetworkVolumeChange.
    Netcode.Instance.SendVolumeChange(newVol);
  }

  #region Song Control

  private IEnumerator TurnOnSequence()
  {
    // Placeholder prompt shown for the whole sequence until a real state replaces it.
    item.UIData.mainInteractPrompt = "...";

    // Non-hosts request a sync first, since they might be out of sync
    // and should not turn on yet.
    if (!PhotonNetwork.IsMasterClient)
    {
      Plugin.Log("[Controller] Non-host turning on sPEAKer. Requesting sync first to prevent state contamination.");
      // The flag also makes PrimaryUse ignore presses until the wait ends.
      _waitingForSyncBeforeTurnOn = true;
      Netcode.Instance.RequestResyncFromHost();
      
      // Wait for sync to complete or timeout after 5 seconds
      float syncTimeout = 5f;
      float syncWaitTime = 0f;
      // Counts elapsed frame time until OnSyncCompleted clears the flag or five seconds pass,
      // checking once per frame.
      while (_waitingForSyncBeforeTurnOn && syncWaitTime < syncTimeout)
      {
        syncWaitTime += Time.deltaTime;
        yield return null;
      }
      
      // On timeout the flag is cleared here so PrimaryUse accepts presses again.
      if (_waitingForSyncBeforeTurnOn)
      {
        Plugin.Log("[Controller] Sync timeout before turn-on. Proceeding anyway.", "warning");
        _waitingForSyncBeforeTurnOn = false;
      }
      
      // After sync, check if the sPEAKer is already turned on
      if (AudioMaster.CurrentPlaybackState != PlaybackState.Stopped || _playbackState != PlaybackState.Stopped)
      {
        Plugin.Log($"[Controller] After sync: sPEAKer is already turned on (AudioMaster: {AudioMaster.CurrentPlaybackState}, Controller: {_playbackState}). Updating UI and aborting turn-on sequence.");
        // Another player may have turned it on: either AudioMaster or this controller (possibly
        // updated by HandleSyncStateUpdate during the wait) not being Stopped adopts AudioMaster's
        // state and skips the turn-on sound and message.
        _isTurningOn = false;
        IsTurnedOn = true;
        _playbackState = AudioMaster.CurrentPlaybackState;
        UpdateMainPrompt(AudioMaster.CurrentPlaybackState);
        yield break;
      }
      
      Plugin.Log("[Controller] After sync: sPEAKer is indeed off. Continuing with turn-on sequence.");
    }

    // Set only after the sync wait; during the wait _waitingForSyncBeforeTurnOn holds primary
    // presses off, and the "..." prompt is the cue shown then.
    _isTurningOn = true;
    
    // The host reaches this without any sync wait.
    Netcode.Instance.SendPlayTurnOn();
    
    // Milestone: Genesis (turned on)
    if (Plugin.MilestonesEnabled) MilestoneTracker.Instance.UnlockGenesis();

    // Waits for the length of the turn-on clip, or 0.5 s if that clip is missing, before playback
    // can start.
    float waitTime = SoundEffects.TurnOn != null ? SoundEffects.TurnOn.length : 0.5f;
    yield return new WaitForSeconds(waitTime);

    IsTurnedOn = true;
    _isTurningOn = false;

    // TurnOnAndPlay decides between starting right away and staying Paused with PLAY shown; from
    // Paused the next press resumes from AudioMaster.CurrentPausedTime.
    if (Plugin.TurnOnAndPlay)
    {
      _playbackState = PlaybackState.Playing;
      item.UIData.mainInteractPrompt = "PAUSE";
      StartPlayback();
    }
    else
    {
      _playbackState = PlaybackState.Paused;
      item.UIData.mainInteractPrompt = "PLAY";
    }
  }

  private void ToggleShuffle()
  {
    if (_isTurningOn) return;
    
    if (PhotonNetwork.IsMasterClient)
    {
      // The host applies the shuffle itself; other clients ask the host.
      AudioMaster.Instance.Master_ShuffleQueue(true);
    }
    else
    {
      Netcode.Instance.SendRequestShuffleQueue();
    }
  }

  private void ToggleLoop()
  {
    if (_isTurningOn) return;
    
    if (PhotonNetwork.IsMasterClient)
    {
      AudioMaster.ToggleLoop();
    }
    else
    {
      Netcode.Instance.SendRequestLoopToggle();
    }
  }
  
  private void ToggleYouTubeLoop()
  {
    // Radio loop flips between None and One; the local value changes at once on every client, but
    // only the host broadcasts it: a client asks the host to.
    YouTubePlayer.YouTubeLoopState = YouTubePlayer.YouTubeLoopState == LoopState.None 
        ? LoopState.One 
        : LoopState.None;

    if (PhotonNetwork.IsMasterClient)
    {
        Netcode.Instance.SendYouTubeLoopStateChange((int)YouTubePlayer.YouTubeLoopState);
    }
    else
    {
        Netcode.Instance.SendYouTubeLoopStateRequest((int)YouTubePlayer.YouTubeLoopState);
    }
    
    // The toast shows the new local value, even on a client whose request the host has not yet
    // handled.
    string msg = YouTubePlayer.YouTubeLoopState == LoopState.One ? "Looping CURRENT song" : "Loop is OFF";
    sPEAKerUI.Instance.ShowToast(msg);
    Plugin.Log($"[Controller] YouTube loop toggled: {YouTubePlayer.YouTubeLoopState}");
  }

  public void ToggleFloatMode()
  {
    // Turning off is allowed only with no follow target or when the local character is the target;
    // turning on always sends -1 as target and no recall.
    if (droneBehaviour.IsFloating)
    {
      // Only the followed player (if any) can turn float mode off
      if (droneBehaviour.FollowTarget == null || droneBehaviour.FollowTarget == Character.localCharacter)
      {
          Plugin.Log("[Controller] Toggling float mode OFF.");
          Netcode.Instance.SendFloatModeToggle(false, -1, false);
      }
      else
      {
          Plugin.Log("[Controller] Request to disable float mode denied. Only the target player (" + droneBehaviour.FollowTarget.name + ") can do this.", "warning");
      }
    }
    else
    {
      Plugin.Log("[Controller] Toggling float mode ON. Hover and search engaged.");
      Netcode.Instance.SendFloatModeToggle(true, -1, false);
    }
  }

  public void CycleDroneBehaviour()
  {
    // Cycling has no effect unless the drone is floating.
    if (!droneBehaviour.IsFloating)
    {
      Plugin.Log("[Controller] Cannot cycle drone behavior - not floating");
      return;
    }
    
    droneBehaviour.CycleBehaviour();
  }

  public void RecallToPlayer(Character recallingPlayer)
  {
      if (recallingPlayer == null)
      {
          Plugin.Log("[Controller] RecallToPlayer called with a null player.", "warning");
          return;
      }

      Plugin.Log("[Controller] Recalling to player: " + recallingPlayer.name);
      int targetViewId = recallingPlayer.photonView.ViewID;
      // Recall switches floating on with the caller's view ID as target and the recall flag set,
      // which stops HandleNetworkFloatModeToggle from playing pairing sounds.
      Netcode.Instance.SendFloatModeToggle(true, targetViewId, true); 
  }

  private void StartPlayback()
  {
    // Needs at least one clip and the shared source.
    if (_currentAudioClips == null || _currentAudioClips.Length == 0 || AudioMaster.MixtapeAudioSource == null)
    {
      Plugin.Log("[Controller] Cannot start playback: no audio clips available", "warning");
      return;
    }

    Plugin.Log("[Controller] Starting playback...");
    
    if (PhotonNetwork.IsMasterClient)
    {
      // Only the index is sent here; receivers get a song hash in HandleNetworkStartPlayback.
      Netcode.Instance.BroadcastStartPlayback(_currentSongIndex);
    }
    else
    {
      Netcode.Instance.SendRequestStartPlayback(_currentSongIndex);
    }
  }

  private void PausePlayback()
  {
    if (_playbackState != PlaybackState.Playing) return;
    
    // The pause position is read from the live source, or 0 if there is none.
    float pauseTime = AudioMaster.MixtapeAudioSource != null ? AudioMaster.MixtapeAudioSource.time : 0f;
    
    Plugin.Log($"[Controller] Pausing at {pauseTime}s");
    
    if (PhotonNetwork.IsMasterClient)
    {
      Netcode.Instance.BroadcastPausePlayback(pauseTime);
    }
    else
    {
      Netcode.Instance.SendRequestPausePlayback(pauseTime);
    }
  }

  private void ResumePlayback()
  {
    if (_playbackState != PlaybackState.Paused) return;
    
    // Resumes from AudioMaster's stored pause time rather than the source's current time.
    float resumeTime = AudioMaster.CurrentPausedTime;
    
    Plugin.Log($"[Controller] Resuming from {resumeTime}s");
    
    if (PhotonNetwork.IsMasterClient)
    {
      Netcode.Instance.BroadcastResumePlayback(resumeTime);
    }
    else
    {
      Netcode.Instance.SendRequestResumePlayback(resumeTime);
    }
  }

  private void NextSong()
  {
    if (PhotonNetwork.IsMasterClient)
    {
      // Switching needs at least two clips.
      if (_currentAudioClips == null || _currentAudioClips.Length <= 1)
      {
        Plugin.Log("[Controller] Not enough songs to switch", "info");
        return;
      }
      // AudioMaster picks the next index; its hash and the local clip name travel together so
      // peers without the song can still show the name.
      _currentSongIndex = AudioMaster.GetNextSongIndex(_currentSongIndex);
      
      Plugin.Log("[Controller] Switching to song " + (_currentSongIndex + 1));
      
      string songHash = AudioMaster.IndexToSongHash[_currentSongIndex];
      string songName = _currentAudioClips[_currentSongIndex].name;
      
      Netcode.Instance.SendNextSong(songHash, songName);
    }
    else
    {
      Netcode.Instance.SendRequestNextSong();
    }
  }

  private void PreviousSong()
  {
    // Milestone: Now, sing it back!
    if (Plugin.MilestonesEnabled) MilestoneTracker.Instance.UnlockSingItBack();

    if (PhotonNetwork.IsMasterClient)
    {
      if (_currentAudioClips == null || _currentAudioClips.Length <= 1)
      {
        Plugin.Log("[Controller] Not enough songs to switch", "info");
        return;
      }
      _currentSongIndex = AudioMaster.GetPreviousSongIndex(_currentSongIndex);

      Plugin.Log("[Controller] Switching to previous song " + (_currentSongIndex + 1));
      
      string songHash = AudioMaster.IndexToSongHash[_currentSongIndex];
      string songName = _currentAudioClips[_currentSongIndex].name;
      
      // Previous reuses the next-song message with the chosen hash; receivers cannot tell the
      // direction.
      Netcode.Instance.SendNextSong(songHash, songName);
    }
    else
    {
      Netcode.Instance.SendRequestPreviousSong();
    }
  }

  private void PlayCurrentSong()
  {
    // Bounds guard: _currentSongIndex may come from AudioMaster or a hash lookup.
    if (_currentSongIndex < 0 || _currentSongIndex >= _currentAudioClips.Length)
    {
      Plugin.Log("[Controller] Invalid sound index: " + _currentSongIndex, "error");
      return;
    }

    if (AudioMaster.MixtapeAudioSource == null)
    {
      Plugin.Log("[Controller] Persistent audio source is null!", "error");
      return;
    }

    AudioClip clipToPlay = _currentAudioClips[_currentSongIndex];
    if (clipToPlay == null)
    {
      Plugin.Log("[Controller] Clip at index " + _currentSongIndex + " is null!", "error");
      return;
    }

    // Plays on AudioMaster's shared source.
    AudioMaster.MixtapeAudioSource.clip = clipToPlay;
    AudioMaster.MixtapeAudioSource.Play();
    
    Plugin.Log("[Controller] Playing sound " + (_currentSongIndex + 1) + ": " + clipToPlay.name);
    
    // Named mixtapes show "Name - clip" plus author outside YouTube mode; otherwise only the clip
    // name, with author info hidden.
    MixtapeInfo mixtapeInfo = AudioMaster.GetMixtapeForSongIndex(_currentSongIndex);
    
    if (!string.IsNullOrEmpty(mixtapeInfo.Name) && !AudioMaster.IsYouTubeMode)
    {
      sPEAKerUI.Instance.ShowToast(mixtapeInfo.Name + " - " + clipToPlay.name);
      sPEAKerUI.Instance.ShowAuthorInfo(mixtapeInfo.Author, AudioMaster.IsYouTubeMode);
    }
    else
    {
      sPEAKerUI.Instance.ShowToast(clipToPlay.name);
      sPEAKerUI.Instance.HideAuthorInfo();
    }
    
    // Duration comes from the clip length, not from the source position.
    sPEAKerUI.Instance.ShowDuration(clipToPlay.length);
  }
  #endregion

  #region Network Event Handlers

  public void HandleNetworkStartPlayback(string songHash, string songName)
  {
    Plugin.Log("[Controller] CLIENT RECEIVED: HandleNetworkStartPlayback - songHash=" + songHash, "info");
    // Set before the lookup, so the white-noise fallback also counts as Playing.
    _playbackState = PlaybackState.Playing;
    
    // Look up song index from hash
    if (AudioMaster.SongHashToIndex.TryGetValue(songHash, out int songIndex))
    {
      // Hash to local index; if the hash is unknown, _currentSongIndex keeps its old value and
      // that value goes to UpdatePlaybackState below.
      _currentSongIndex = songIndex;
      PlayCurrentSong();
    }
    else
    {
      // Song not available, play white noise as fallback
      Plugin.Log("[Controller] Song not available locally, playing white noise", "warning");
      AudioMaster.MixtapeAudioSource.clip = SoundEffects.WhiteNoise;
      AudioMaster.MixtapeAudioSource.Play();
      sPEAKerUI.Instance.ShowToast(songName);
    }
    
    // Records a start position of 0 seconds.
    AudioMaster.UpdatePlaybackState(PlaybackState.Playing, _currentSongIndex, 0f);
    
    // Start monitoring for auto-skip (only host does this)
    if (PhotonNetwork.IsMasterClient && !AudioMaster.IsYouTubeMode)
    {
      // Only the host, and only in mixtape mode, watches for the song end.
      AudioMaster.Instance.StartAutoSkipMonitoring();
    }
  }

  public void HandleNetworkPausePlayback(float pauseTime)
  {
    Plugin.Log($"[Controller] HandleNetworkPausePlayback at {pauseTime}s", "info");
    _playbackState = PlaybackState.Paused;
    // The song index is unchanged; only state and position are recorded.
    AudioMaster.UpdatePlaybackState(PlaybackState.Paused, _currentSongIndex, pauseTime);
    
    // Pause is called only on a source that is playing.
    if (AudioMaster.MixtapeAudioSource != null && AudioMaster.MixtapeAudioSource.isPlaying)
    {
      AudioMaster.MixtapeAudioSource.Pause();
    }
    
    // Stop monitoring when paused (only host does this)
    if (PhotonNetwork.IsMasterClient)
    {
      AudioMaster.Instance.StopAutoSkipMonitoring();
    }
  }

  public void HandleNetworkResumePlayback(float resumeTime)
  {
    Plugin.Log($"[Controller] HandleNetworkResumePlayback from {resumeTime}s", "info");
    _playbackState = PlaybackState.Playing;
    AudioMaster.UpdatePlaybackState(PlaybackState.Playing, _currentSongIndex, resumeTime);
    
    if (AudioMaster.MixtapeAudioSource != null)
    {
      // If clip is null (might happen on sync), try to play the current song first
      if (AudioMaster.MixtapeAudioSource.clip == null)
      {
        // With no clip, PlayCurrentSong loads and starts the current song; the lines below then
        // seek to resumeTime.
        PlayCurrentSong();
      }
      
      AudioMaster.MixtapeAudioSource.time = resumeTime;
      AudioMaster.MixtapeAudioSource.UnPause();
    }
    
    // Resume monitoring when playback resumes (only host does this)
    if (PhotonNetwork.IsMasterClient && !AudioMaster.IsYouTubeMode)
    {
      AudioMaster.Instance.StartAutoSkipMonitoring();
    }
  }

  public void HandleNetworkStopPlayback()
  {
    Plugin.Log("[Controller] HandleNetworkStopPlayback called", "info");
    _playbackState = PlaybackState.Stopped;
    IsTurnedOn = false;
    item.UIData.mainInteractPrompt = "TURN ON";
    // Records index 0 and position 0 for the stopped state.
    AudioMaster.UpdatePlaybackState(PlaybackState.Stopped, 0, 0f);
    
    // Stop and clip clearing run only while the source reports isPlaying.
    if (AudioMaster.MixtapeAudioSource != null && AudioMaster.MixtapeAudioSource.isPlaying)
    {
      AudioMaster.MixtapeAudioSource.Stop();
      AudioMaster.MixtapeAudioSource.clip = null; // Clear the clip
    }
    
    // Stop monitoring when stopped (only host does this)
    if (PhotonNetwork.IsMasterClient)
    {
        AudioMaster.Instance.StopAutoSkipMonitoring();
    }

    sPEAKerUI.Instance.HideDuration();
    sPEAKerUI.Instance.HideAuthorInfo();
  }

  // Event handlers for PERSISTENT AUDIO SOURCE
  public void HandleNetworkNextSong(string songHash, string songName)
  {
    Plugin.Log("[Controller] HandleNetworkNextSong called. songHash=" + songHash, "info");
    
    if (AudioMaster.Instance != null)
    {
      // AudioMaster performs the actual switch; the local index changes only if the hash is known
      // here.
      AudioMaster.Instance.HandleNextSong(songHash, songName);
      if (!string.IsNullOrEmpty(songHash) && AudioMaster.SongHashToIndex.TryGetValue(songHash, out int idx))
      {
          _currentSongIndex = idx;
      }
    }
    
    // Always update local UI state when a song change notification arrives
    // This is crucial for songs that end and auto-switch
    _playbackState = PlaybackState.Playing;
    // Sets Playing even when no song is found, so the prompt reads PAUSE after an automatic
    // switch.
    UpdateMainPrompt(PlaybackState.Playing);
  }

  public void HandleNetworkVolumeChange(float newVolume)
  {
    Plugin.Log("[Controller] HandleNetworkVolumeChange called with value " + newVolume, "info");
    
    // The one place in this class that sets the volume.
    AudioMaster.Instance.SetVolume(newVolume);
  }

  // Client-side request handlers - forward to master for processing
  public void HandleRequestNextSong()
  {
    Plugin.Log("[Controller] HandleRequestNextSong called", "info");
    // Runs the same path as a local press; on the host this picks the song and broadcasts it.
    NextSong();
  }
  
  public void HandleRequestPreviousSong()
  {
    Plugin.Log("[Controller] HandleRequestPreviousSong called", "info");
    PreviousSong();
  }

  public void HandleNetworkFloatModeToggle(bool isFloating, int targetViewId, bool isRecall)
  {
    // The previous values are kept so the sound choice below can react to transitions.
    bool wasFloating = droneBehaviour.IsFloating;
    bool wasFollowing = droneBehaviour.IsFollowingTarget();

    droneBehaviour.IsBeingRecalled = isRecall;
    droneBehaviour.IsFloating = isFloating;

    if (droneBehaviour.IsFloating)
    {
      PhotonView photonView = PhotonView.Find(targetViewId);
      // A view ID with no matching view, such as -1, leaves FollowTarget null, so the drone hovers
      // without following.
      droneBehaviour.FollowTarget = photonView?.GetComponent<Character>();

      bool isFollowing = droneBehaviour.IsFollowingTarget();

      // Sounds play only outside recalls and after SuppressFXWindow: Pairing when it starts
      // floating with no target, Paired when an already floating drone gains a target.
      if (!isRecall && Time.time > SuppressFXWindow)
      {
          // Start pairing animation
          if (!wasFloating && !isFollowing)
          {
              AudioMaster.PlayFX(SoundEffects.Pairing);
          }
          // Play sound when transitioning to following
          else if (wasFloating && !wasFollowing && isFollowing)
          {
              AudioMaster.PlayFX(SoundEffects.Paired);
          }
      }

      // Enable rigidbody for hovering
      droneBehaviour.SetRigidbodyState(true);
    }
    else
    {
      // Leaving float mode clears recall and target and asks for the next search to be logged.
      droneBehaviour.IsBeingRecalled = false;
      droneBehaviour.FollowTarget = null;
      droneBehaviour.shouldLogNextSearch = true;
      
      // Disable rigidbody to return to ground position
      droneBehaviour.SetRigidbodyState(false);
    }
  }

  /// <summary>
  /// Called when AudioMaster synchronization is complete and UI should be refreshed.
  /// </summary>
  /// <param name="networkState">The current playback state</param>
  /// <param name="songHash">The current song hash</param>
  public void HandleSyncStateUpdate(PlaybackState networkState, string songHash)
  {
    Plugin.Log($"[Controller] HandleSyncStateUpdate: State={networkState}, Hash={songHash}", "info");
    
    // The host's state replaces local state; IsTurnedOn is true for any state but Stopped.
    _playbackState = networkState;
    IsTurnedOn = networkState != PlaybackState.Stopped;

    // Update local song index from hash
    if (!string.IsNullOrEmpty(songHash) && AudioMaster.SongHashToIndex.TryGetValue(songHash, out int index))
    {
      // An empty or unknown hash keeps the current index.
      _currentSongIndex = index;
    }
    
    // Always update the UI state after sync, regardless of current state
    // This ensures the UI reflects the actual state from the leader
    UpdateMainPrompt(networkState);
    
    Plugin.Log($"[Controller] Sync state update complete. State={_playbackState}, Index={_currentSongIndex}, TurnedOn={IsTurnedOn}", "info");
  }

  #endregion
  
  private void OnDestroy()
  {
    Plugin.Log("[Controller] OnDestroy called");
    
    if (item != null)
    {
      item.OnScrolled -= HandleScroll;
    }
  }

  private void OnDisable()
  {
    Plugin.Log("[Controller] OnDisable called.", "info");
    // Runs only when a holder is recorded, which is the pocketing case.
    if (item == null || item.lastHolderCharacter == null)
      return;

    _wasPocketed = true;
    _pocketedByCharacter = item.lastHolderCharacter;
    // While the speaker is disabled, audio follows the holder, and the view ID goes into Netcode's
    // cache.
    AudioMaster.Instance.SetFollow(_pocketedByCharacter);
    _followTargetPhotonViewID = _pocketedByCharacter.photonView.ViewID;
    _audioIsFollowingCharacter = true;
    
    Netcode.Instance.CachedFollowViewID = _followTargetPhotonViewID;
    Netcode.Instance.CachedIsFollowingCharacter = _audioIsFollowingCharacter;
    
    TheObserver.Instance.OnsPEAKerPocketed(_pocketedByCharacter);
  }

  void OnEnable()
  {
    Plugin.Log($"[Controller] OnEnable called. sPEAKer being unpocketed. {_wasPocketed} {(AudioMaster.Instance == null)}", "info");
    
    // Restore state if needed
    if (_wasPocketed)
    {
      // Reports an unpocket only for a component that was pocketed earlier.
      TheObserver.Instance.OnsPEAKerUnpocketed(this);
    }
    
    // Restore cached state for new GameObject instances
    Netcode.Instance.CachedFollowViewID = _followTargetPhotonViewID;
    Netcode.Instance.CachedIsFollowingCharacter = _audioIsFollowingCharacter;
    
    // The prompt refresh is delayed so it reads state after other components have run.
    StartCoroutine(DelayedUIUpdate());
  }
  
  /// <summary>
  /// Coroutine to allow a frame to pass before updating UI, ensuring sync has completed.
  /// </summary>
  private IEnumerator DelayedUIUpdate()
  {
    // Waits one frame.
    yield return null;
    
    PlaybackState currentState;
    
    if (AudioMaster.IsYouTubeMode)
    {
      // The state source depends on mode: YouTubePlayer for radio, AudioMaster for mixtapes.
      currentState = YouTubePlayer.Instance.CurrentPlaybackState;
    }
    else
    {
      currentState = AudioMaster.CurrentPlaybackState;
    }
    
    UpdateMainPrompt(currentState);
    
    // The index is taken from AudioMaster, whatever the local value was.
    _currentSongIndex = AudioMaster.CurrentSongIndex;
    
    Plugin.Log($"[Controller] Delayed UI update complete. Final state: {_playbackState}", "info");
  }

  /// <summary>
  /// Called when network synchronization completes (triggered by AudioMaster).
  /// Handles the case where a non-host client was waiting for sync before turning on.
  /// </summary>
  public void OnSyncCompleted()
  {
    // Only clears the flag; TurnOnSequence's loop sees this on its next frame and goes on.
    if (_waitingForSyncBeforeTurnOn)
    {
      Plugin.Log("[Controller] Sync completed before turn-on. Continuing with turn-on sequence.", "info");
      _waitingForSyncBeforeTurnOn = false;
    }

  }

  /// <summary>
  /// Synchronizes the Controller state with any existing persistent playback
  /// This method should be called when the Controller reinitializes while audio is already playing
  /// </summary>
  private void SyncWithPersistentAudio()
  {
    // Only a source that is playing is adopted; a paused source leaves local state as it was.
    if (AudioMaster.MixtapeAudioSource == null || !AudioMaster.MixtapeAudioSource.isPlaying)
    {
      Plugin.Log("[Controller] No active playback to sync with.", "info");
      return;
    }

    // Update internal state to reflect actual playback state
    _playbackState = PlaybackState.Playing;
    IsTurnedOn = true;

    // Get the actual current song index from AudioMaster
    _currentSongIndex = AudioMaster.CurrentSongIndex;
    // An out-of-range index is reset to 0 below.
    if (_currentSongIndex >= 0 && _currentSongIndex < _currentAudioClips.Length)
    {
      // Verify that the persistent audio is playing the expected clip
      var persistentClip = AudioMaster.MixtapeAudioSource.clip;
      var expectedClip = _currentAudioClips[_currentSongIndex];
      
      // Clips are compared by name; a mismatch is only logged.
      if (persistentClip != null && expectedClip != null && persistentClip.name == expectedClip.name)
      {
          Plugin.Log("[Controller] Synced with existing playback. song " + (_currentSongIndex + 1) + ": " + expectedClip.name, "info");
      }
      else
      {
        Plugin.Log("[Controller] Song mismatch detected during sync. client might be playing white noise", "info");
      }
    }
    else
    {
      Plugin.Log("[Controller] Invalid song index during sync: " + _currentSongIndex, "warning");
      _currentSongIndex = 0;
    }

    // Start monitoring for auto-skip if master
    if (PhotonNetwork.IsMasterClient)
    {
      AudioMaster.Instance.StartAutoSkipMonitoring();
    }
  }
  
  public void KillYourself()
  {
    // Photon's networked destroy rather than Unity's local Destroy.
    PhotonNetwork.Destroy(gameObject);
  }
  
  }
}
