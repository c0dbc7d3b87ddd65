/*
 * Plays YouTube audio in step across a Photon room. The master client picks tracks, keeps the
 * queue, history and loop state, and broadcasts play, pause, resume, stop, sync and queue messages
 * through Netcode. Every peer, the master included, runs the same client path to download a track
 * into a temp cache, load it as an AudioClip and play it. Tracks are cached as speaker_yt_<id>.ogg
 * with a .json metadata file beside them, named by GetSafeSongId, and the activeDownloads set
 * keeps two coroutines from fetching the same file. Per song, the master starts a monitor that
 * moves to the next track near the end and a preload that downloads the first queued tracks; the
 * queue is refilled from a stored playlist or from related videos.
 */
using System;
using System.IO;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using Zorro.Core;
using Photon.Pun;
using UnityEngine.Networking;

namespace sPEAKer.Scripts {
  /// <summary>
  /// Serializable with public fields so JsonUtility.FromJson can fill title and uploader from the
  /// .json file written next to each cached track; only title is read in this class.
  /// </summary>
  [Serializable]
  public class ytTrackMetadata {
    public string title;
    public string uploader;
  }

  /// <summary>
  /// Lives as one persistent component: Instance finds or creates it, and Awake destroys any second
  /// copy.
  /// </summary>
  public class YouTubePlayer : MonoBehaviourPun {
    private string userId = Guid.NewGuid().ToString();
    private static YouTubePlayer _instance;
    // Dev or prod? :)
    private const bool Prod = true;

    // Async download system
    private string tempAudioDir;
    /// <summary>
    /// Hashes of tracks whose download is running. Client_DownloadSongs adds a hash before calling
    /// the download wrapper and removes it afterwards, and other coroutines poll the set to wait
    /// rather than fetch the same file twice.
    /// </summary>
    private HashSet<string> activeDownloads = new HashSet<string>();
    /// <summary>
    /// Consumed by Client_DownloadSongs at the start of its next track: the flag is reset to false
    /// and that batch ends, so one set cancels one batch.
    /// </summary>
    private bool cancelDownloads = false; // Flag to cancel ongoing downloads
    /// <summary>
    /// Null until EnsureAPIReady caches it; passed as an untyped object to each
    /// ytModuleCompatibility wrapper.
    /// </summary>
    private object ytAPI; // IYTAPI object from ytModule
    /// <summary>
    /// Size cap in megabytes handed to the download wrapper with each request.
    /// </summary>
    private const int MaxAudioSizeMb = 100;

    // File cleanup - limit number of cached temp files
    private const int MaxTempFiles = 30;

    // Active coroutine references for cancellation
    private Coroutine downloadCoroutine;
    private Coroutine preloadCoroutine;
    /// <summary>
    /// Stopped and restarted each time the master starts a song, so only one monitor runs.
    /// </summary>
    private Coroutine masterPlaybackMonitorCoroutine;
    /// <summary>
    /// The running Client_PlaySong. HandleNetworkPlay stops it before starting the next, so an
    /// older play cannot finish after a newer one.
    /// </summary>
    private Coroutine pendingPlayCoroutine;

    // Queue settings
    private const int MaxQueueSize = 10;
    /// <summary>
    /// Master_ManageQueue refills once fewer than this many tracks remain; MaxQueueSize caps how
    /// far a refill goes.
    /// </summary>
    private const int MinQueueSize = 3;
    /// <summary>
    /// AddToHistory drops the oldest entry once the list grows past this count.
    /// </summary>
    private const int MaxHistorySize = 20;

    // Queue for master client
    public readonly Queue<ytTrack> songQueue = new Queue<ytTrack>();
    /// <summary>
    /// Tracks in play order. currentHistoryIndex points at the playing one, and entries after it
    /// are the tracks left behind by going back.
    /// </summary>
    private readonly List<ytTrack> playbackHistory = new List<ytTrack>();
    /// <summary>
    /// Filled by PopulateQueueFromPlaylist; QueueNextPlaylistSongs reads it from playlistIndex
    /// onward.
    /// </summary>
    private List<string> fullPlaylistUrls = new List<string>(); // Store all playlist URLs for continued playback

    // Current state
    public ytTrack currentTrack = null;
    
    /// <summary>
    /// Loaded by default, Loading while Client_PlaySong downloads, Error on failure.
    /// HandleNetworkYouTubeSync ignores sync messages unless this is Loaded.
    /// </summary>
    public LoadingState CurrentLoadingState { get; private set; } = LoadingState.Loaded;
    public PlaybackState CurrentPlaybackState { get; private set; } = PlaybackState.Stopped;
    
    // Singleton instance
    public static YouTubePlayer Instance {
      get {
        // Falls back to searching the scene, then to creating a persistent GameObject, so callers
        // never get null.
        if (_instance == null) {
          _instance = FindObjectOfType<YouTubePlayer>();
          if (_instance == null) {
            var go = new GameObject("YouTubePlayer");
            _instance = go.AddComponent<YouTubePlayer>();
            DontDestroyOnLoad(go);
            Plugin.Log("[YouTubePlayer] Created new instance and marked as DontDestroyOnLoad.");
          }
        }
        return _instance;
      }
    }

    /// <summary>
    /// Static, so the loop mode is shared across instances; Client_StopSong resets it to None.
    /// </summary>
    public static LoopState YouTubeLoopState { get; set; } = LoopState.None;
    /// <summary>
    /// Position recorded by the last pause; Client_ResumeSong seeks to it only when it is above
    /// zero.
    /// </summary>
    private float pausedTime = 0f;
    
    /// <summary>
    /// -1 means no history yet; otherwise the index of the playing entry in playbackHistory.
    /// </summary>
    private int currentHistoryIndex = -1;
    /// <summary>
    /// Set only during a playlist session; Master_ManageQueue and HandleAutoNext use it to choose a
    /// playlist refill over related videos.
    /// </summary>
    private string currentPlaylistId = null;
    /// <summary>
    /// Next position in fullPlaylistUrls to be queued.
    /// </summary>
    private int playlistIndex = 0;
    
    // Multiplayer synchronization state
    private HashSet<int> readyClientActorNumbers = new HashSet<int>();
    /// <summary>
    /// True from a non-master's sync request until ApplySyncTime answers or the 5 second wait in
    /// Client_PlaySong runs out; whichever comes first starts playback and clears it.
    /// </summary>
    private bool waitingForSyncResponse = false;
    
    private void Awake() {
      // Keeps the first instance; a later copy destroys its GameObject and returns before touching
      // the cache folders.
      if (_instance != null && _instance != this) {
        Plugin.Log("[YouTubePlayer] Duplicate instance detected, destroying.");
        Destroy(gameObject);
        return;
      }

      _instance = this;
      DontDestroyOnLoad(gameObject);

      // Clean up old client folders from previous sessions
      CleanupOldClientFolders();

      // Initialize temp directory
      tempAudioDir = Path.Combine(Path.GetTempPath(), "sPEAKerYT", "Cache");
      // CreateDirectory does nothing when the folder exists, so a new session reuses tracks cached
      // by earlier ones.
      Directory.CreateDirectory(tempAudioDir);
      
      // Cleanup old temp files if too many exist
      CleanupOldTempFiles();
      
      Plugin.Log($"[YouTubePlayer] YouTubePlayer initialized with temp dir: {tempAudioDir}");
    }

    /// <summary>
    /// The API is looked up and cached once it is ready; until then each call looks it up again.
    /// </summary>
    private bool EnsureAPIReady() {
      if (ytAPI == null) {
        ytAPI = ytModuleCompatibility.GetAPI();
        if (ytAPI == null) {
          Plugin.Log("[YouTubePlayer] ytModule not available", "error");
          return false;
        }
        
        // Additional check: if API exists but wasn't ready, try to initialize again
        if (!ytModuleCompatibility.IsModuleReady()) {
          Plugin.Log("[YouTubePlayer] ytModule not ready (missing binaries)", "error");
          // Cleared so the next call looks the API up again rather than keeping one whose binaries
          // are missing.
          ytAPI = null;
          return false;
        }
      }
      
      return true;
    }

    private void Start() {
      // Builds the sync indicator UI once this component starts.
      PlaybackSyncIndicator.Instance.CreateUI();
    }

    public static void EnsureInitialized() {
      // Reading Instance is enough to find or create the component.
      var _ = Instance;
    }

    private void OnDestroy() {
      Plugin.Log("[YouTubePlayer] OnDestroy called.");
      // Clears the static reference only when it points here, so a destroyed duplicate leaves the
      // live instance registered.
      if (_instance == this) _instance = null;
    }

    // === CLIENT-SIDE METHODS ===

    private IEnumerator Client_PlaySong(ytTrack track) {
      // Plays one track on this peer: downloads it if not cached, reads its title, loads it into
      // the YouTube audio source, then either starts it as master or waits for the master's time.
      // Each failure sets LoadingState.Error and PlaybackState.Stopped and shows a toast.
      if (!EnsureAPIReady()) yield break;

      // Leaving YouTube mode while a play is pending ends it before it touches the audio source.
      if (!AudioMaster.IsYouTubeMode) yield break;
      
      Plugin.Log($"[YouTubePlayer] CLIENT: Playing song: {track.url}");
      
      // Cancel background downloads to prioritize this song
      if (downloadCoroutine != null) {
        StopCoroutine(downloadCoroutine);
        downloadCoroutine = null;
        cancelDownloads = true; // Set flag to stop worker coroutines
        Plugin.Log("[YouTubePlayer] CLIENT: Cancelled background downloads for priority playback");
      }
      
      // Set before the download, so sync messages compare against this track while it loads, and
      // the Loading state makes them wait.
      currentTrack = track;
      AddToHistory(track);
      // The id names the cache files; for a youtu.be or youtube.com link it is the video ID, so
      // every peer derives the same file name.
      string hash = GetSafeSongId(track.url);
      track.hash = hash; // Make sure the track has the hash for ID checking
      string audioPath = Path.Combine(tempAudioDir, $"speaker_yt_{hash}.ogg");
      string metadataPath = Path.ChangeExtension(audioPath, ".json");
      
      // Check if we already have this file
      if (!File.Exists(audioPath)) {
        // Priority download - bypass queue for currently playing song
        Plugin.Log($"[YouTubePlayer] CLIENT: File not found, downloading: {audioPath}");
        CurrentLoadingState = LoadingState.Loading;
        sPEAKerUI.Instance.ShowToast("Downloading...");
        
        // The current track is downloaded at once, bypassing the preload queue, in a coroutine of its
        // own: a play cancelled by the next one still finishes the download and releases its hash.
        yield return StartCoroutine(Client_DownloadSongs(new ytTrack[]{track}));
        
        // Checked again because the download coroutine reports errors only through logs; a missing
        // file is the one failure signal used here.
        if (!File.Exists(audioPath)) {
          Plugin.Log($"[YouTubePlayer] CLIENT: Download failed, cannot play {track.url}", "error");
          CurrentLoadingState = LoadingState.Error;
          CurrentPlaybackState = PlaybackState.Stopped;
          sPEAKerUI.Instance.ShowToast("Download Failed");
          yield break;
        }
      }

      // Read metadata after file exists
      if (File.Exists(metadataPath)) {
        // Unreadable or malformed JSON only costs the title; playback continues with a
        // placeholder.
        try {
          string metadataJson = File.ReadAllText(metadataPath);
          Plugin.Log($"[YouTubePlayer] CLIENT: Metadata JSON content: {metadataJson}");
          var metadata = JsonUtility.FromJson<ytTrackMetadata>(metadataJson);
          Plugin.Log($"[YouTubePlayer] CLIENT: Parsed title: '{metadata?.title ?? "NULL"}'");
          track.title = metadata.title ?? "Unknown Title";
          Plugin.Log($"[YouTubePlayer] CLIENT: Loaded metadata - Title: {track.title}");
        } catch (Exception e) {
          Plugin.Log($"[YouTubePlayer] CLIENT: Failed to load metadata: {e.Message}", "warning");
          track.title = "Unknown Title";
        }
      } else {
        Plugin.Log($"[YouTubePlayer] CLIENT: Metadata file does NOT exist at: {metadataPath}", "warning");
        track.title = "Unknown Title";
      }

      // Load and play the audio
      if (AudioMaster.YouTubeAudioSource == null) {
        Plugin.Log("[YouTubePlayer] CLIENT: YouTubeAudioSource is null", "error");
        CurrentLoadingState = LoadingState.Error;
        CurrentPlaybackState = PlaybackState.Stopped;
        sPEAKerUI.Instance.ShowToast("System Error");
        yield break;
      }

      sPEAKerUI.Instance.ShowToast("Loading...");
      using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + audioPath, AudioType.OGGVORBIS)) {
        ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = true;
        
        yield return www.SendWebRequest();
        
        if (www.result != UnityWebRequest.Result.Success) {
          Plugin.Log($"[YouTubePlayer] CLIENT: Failed to load audio: {www.error}", "error");
          CurrentLoadingState = LoadingState.Error;
          CurrentPlaybackState = PlaybackState.Stopped;
          sPEAKerUI.Instance.ShowToast("Load Failed");
          yield break;
        }
        
        var audioClip = DownloadHandlerAudioClip.GetContent(www);
        if (audioClip == null) {
          Plugin.Log("[YouTubePlayer] CLIENT: AudioClip is null after loading", "error");
          CurrentLoadingState = LoadingState.Error;
          CurrentPlaybackState = PlaybackState.Stopped;
          sPEAKerUI.Instance.ShowToast("Invalid Audio");
          yield break;
        }
        
        // The clip is assigned before the mode check, so a mode change during loading leaves the
        // clip set but silent.
        AudioMaster.YouTubeAudioSource.clip = audioClip;
        
        // Check YouTube mode after loading audio
        if (!AudioMaster.IsYouTubeMode) yield break;
        
        CurrentLoadingState = LoadingState.Loaded;
        CurrentPlaybackState = PlaybackState.Playing;
        string displayTitle = currentTrack != null ? currentTrack.title : audioClip.name;
        Plugin.Log($"[YouTubePlayer] CLIENT: Display - currentTrack.title: '{currentTrack?.title}', audioClip.name: '{audioClip.name}', displayTitle: '{displayTitle}'");

        sPEAKerUI.Instance.ShowToast(displayTitle);
        
        if (currentTrack != null) {
          // Duration is taken from the decoded clip, not from the metadata.
          currentTrack.duration = audioClip.length;
          sPEAKerUI.Instance.ShowDuration(audioClip.length);
        }

        // Send ready confirmation
        Netcode.Instance.SendYouTubeReadyConfirmation();
        
        // Start playback based on role
        if (PhotonNetwork.IsMasterClient) {
          // The master is the time source: it starts at 0 and announces hash, playing and 0
          // seconds so loaded clients line up with it.
          AudioMaster.YouTubeAudioSource.Play();
          Plugin.Log("[YouTubePlayer] MASTER: Broadcasting sync after starting playback");
          Netcode.Instance.SendYouTubeSync(currentTrack.hash, true, 0f);

          // Start monitoring the song time so the master client can skip to the next one
          if (masterPlaybackMonitorCoroutine != null) StopCoroutine(masterPlaybackMonitorCoroutine);
          // Restarted per song because the monitor ends itself after one end detection.
          masterPlaybackMonitorCoroutine = StartCoroutine(Master_MonitorPlayback());
          // Queue pre-download to ensure songs are ready
          if (preloadCoroutine != null) StopCoroutine(preloadCoroutine);
          // Downloads the first five queued tracks so the next skip can play from cache.
          preloadCoroutine = StartCoroutine(Master_PreloadQueue());
        } else {
          Plugin.Log("[YouTubePlayer] CLIENT: Waiting for sync time from master");
          // Set before the request so an early answer reaching ApplySyncTime is not ignored.
          waitingForSyncResponse = true;
          ytModuleCompatibility.RequestYouTubeSyncTime();
          
          // Wait for sync response with timeout
          float timeout = 5.0f;
          float elapsed = 0f;
          // Polls once per frame, adding each frame's time; at 60 frames per second the 5 second
          // limit is about 300 frames.
          while (waitingForSyncResponse && elapsed < timeout) {
            elapsed += Time.deltaTime;
            yield return null;
          }
          
          if (waitingForSyncResponse) {
            Plugin.Log("[YouTubePlayer] CLIENT: Sync timeout, starting at 0:00", "warning");
            // Without an answer the client still plays, starting from the clip's own position.
            AudioMaster.YouTubeAudioSource.Play();
            waitingForSyncResponse = false;
          }
        }
      }
    }

    private IEnumerator Client_DownloadSongs(ytTrack[] tracks) {
      // Downloads the tracks one after another into the cache, skipping cached ones and waiting on
      // ones another coroutine is already fetching. Success is judged by whether the .ogg file
      // exists afterwards.
      if (!EnsureAPIReady()) yield break;
      
      foreach (var track in tracks) {
        // Anonymous types are read-only, so the error callback replaces the whole object to record
        // an error; the lambda captures and reassigns this local.
        var errorWrapper = new { 
          errorOccurred = false,
          errorMessage = ""
        };
        
        // Checked before each track, so a cancel takes effect between downloads, not during one.
        if (cancelDownloads) {
          Plugin.Log($"[YouTubePlayer] CLIENT: Download batch cancelled");
          cancelDownloads = false; // Reset flag
          yield break;
        }
        
        string hash = GetSafeSongId(track.url);
        // basePath has no extension. The wrapper gets it and the .json path, and the audio is then
        // expected at basePath.ogg.
        string basePath = Path.Combine(tempAudioDir, $"speaker_yt_{hash}");

        string audioPath = $"{basePath}.ogg";
        string metadataPath = Path.ChangeExtension(audioPath, ".json");
        
        if (File.Exists(audioPath)) {
          Plugin.Log($"[YouTubePlayer] CLIENT: Song already cached: {track.url}");
          continue;
        }
        
        // Check if already downloading to prevent duplicates
        if (activeDownloads.Contains(hash)) {
          Plugin.Log($"[YouTubePlayer] CLIENT: Download already in progress, waiting for: {track.url}");
          // Polls every half second until the other download releases the hash, then moves on
          // without checking whether that download produced a file.
          while (activeDownloads.Contains(hash)) {
            yield return new WaitForSeconds(0.5f);
          }
          continue;
        }
        
        // Marked before the yield so a concurrent batch reaching this hash waits instead of
        // starting a second download.
        activeDownloads.Add(hash);
        Plugin.Log($"[YouTubePlayer] CLIENT: Starting download for: {track.url}");
        Plugin.Log($"[YouTubePlayer] CLIENT: Target path: {audioPath}");
        
        errorWrapper = new { errorOccurred = false, errorMessage = "" };
        yield return ytModuleCompatibility.DownloadAudioOnlyWrapper(ytAPI, track.url, basePath, metadataPath, MaxAudioSizeMb,
          error => {
            errorWrapper = new { errorOccurred = true, errorMessage = error ?? "Unknown error" };
            Plugin.Log($"[YouTubePlayer] CLIENT: Error callback triggered: {errorWrapper.errorMessage}", "error");
          });
        
        // Released whether the download succeeded or reported an error.
        activeDownloads.Remove(hash);
        
        Plugin.Log($"[YouTubePlayer] CLIENT: Download coroutine completed. errorOccurred={errorWrapper.errorOccurred}");
        
        // A reported error takes precedence over the file check, and no retry is made.
        if (errorWrapper.errorOccurred) {
          Plugin.Log($"[YouTubePlayer] CLIENT: Download failed for {track.url}: {errorWrapper.errorMessage}", "error");
        } else {
          Plugin.Log($"[YouTubePlayer] CLIENT: Checking if file exists at: {audioPath}");
          bool fileExists = File.Exists(audioPath);
          Plugin.Log($"[YouTubePlayer] CLIENT: File exists: {fileExists}");
          
          if (!fileExists) {
            Plugin.Log($"[YouTubePlayer] CLIENT: Download completed but file not found: {audioPath}", "error");
            
            // Check if .part file exists (indicates interrupted download)
            string partPath = audioPath + ".part";
            // A .part file next to the target is read as a sign of an interrupted download and is
            // only logged.
            if (File.Exists(partPath)) {
              Plugin.Log($"[YouTubePlayer] CLIENT: Found .part file, download may have been interrupted", "warning");
            }
          } else {
            Plugin.Log($"[YouTubePlayer] CLIENT: Download successful for {track.url}");
            
            // Check if metadata was created
            if (File.Exists(metadataPath)) {
              Plugin.Log($"[YouTubePlayer] CLIENT: Metadata file created at: {metadataPath}");
              // Log the metadata contents for debugging
              try {
                string metadataContent = File.ReadAllText(metadataPath);
                Plugin.Log($"[YouTubePlayer] CLIENT: Metadata content: {metadataContent}");
              } catch (Exception e) {
                Plugin.Log($"[YouTubePlayer] CLIENT: Could not read metadata: {e.Message}", "warning");
              }
            } else {
              Plugin.Log($"[YouTubePlayer] CLIENT: Metadata file was NOT created at: {metadataPath}", "warning");
            }
          }

          // Small delay between downloads to be polite to YouTube
          yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(1f, 4f));
        }
      }
    }

    private void Client_PauseSong(float timestamp) {
      // Only a playing source is paused, so a repeated pause leaves pausedTime unchanged.
      if (AudioMaster.YouTubeAudioSource != null && AudioMaster.YouTubeAudioSource.isPlaying) {
        AudioMaster.YouTubeAudioSource.Pause();
        CurrentPlaybackState = PlaybackState.Paused;
        pausedTime = timestamp;
        Plugin.Log($"[YouTubePlayer] CLIENT: Paused at {timestamp}s");
      }
    }

    private void Client_ResumeSong() {
      if (AudioMaster.YouTubeAudioSource != null && !AudioMaster.YouTubeAudioSource.isPlaying) {
        // Seek to paused time if needed
        if (pausedTime > 0f) {
          AudioMaster.YouTubeAudioSource.time = pausedTime;
        }
        AudioMaster.YouTubeAudioSource.Play();
        CurrentPlaybackState = PlaybackState.Playing;
        Plugin.Log($"[YouTubePlayer] CLIENT: Resumed from {pausedTime}s");
      }
    }
    
    private void Client_StopSong() {
      // Stops this peer's playback and, on the master, also drops the queue, the history and the
      // monitor and preload coroutines.
      if (downloadCoroutine != null)
        StopCoroutine(downloadCoroutine);
      
      if (AudioMaster.YouTubeAudioSource != null) {
        AudioMaster.YouTubeAudioSource.Stop();
        // With no clip, Client_SyncPlayback returns early and ApplySyncTime skips seeking until a
        // new song loads.
        AudioMaster.YouTubeAudioSource.clip = null;
      }

      CurrentLoadingState = LoadingState.Loaded;
      CurrentPlaybackState = PlaybackState.Stopped;
      if (currentTrack != null) {
        // Blanking the hash makes later sync messages for the stopped track fail the match in
        // HandleNetworkYouTubeSync.
        currentTrack.title = "";
        currentTrack.hash = "";
      }
      YouTubeLoopState = LoopState.None;

      if (PhotonNetwork.IsMasterClient) {
        songQueue.Clear();
        playbackHistory.Clear();
        currentHistoryIndex = -1;
        if (masterPlaybackMonitorCoroutine != null) StopCoroutine(masterPlaybackMonitorCoroutine);
        if (preloadCoroutine != null) StopCoroutine(preloadCoroutine);
      }
      
      Plugin.Log("[YouTubePlayer] CLIENT: Stopped playback");
    }

    private void Client_SyncPlayback(float timestamp, bool isPlaying) {
      if (AudioMaster.YouTubeAudioSource == null || AudioMaster.YouTubeAudioSource.clip == null) {
        Plugin.Log("[YouTubePlayer] CLIENT: Cannot sync, no audio loaded", "warning");
        return;
      }

      // The time is applied even when the play state already matches, so a client that has drifted
      // jumps to the master's position.
      AudioMaster.YouTubeAudioSource.time = timestamp;

      // Update internal state to match master
      if (isPlaying && !AudioMaster.YouTubeAudioSource.isPlaying) {
        AudioMaster.YouTubeAudioSource.Play();
        CurrentPlaybackState = PlaybackState.Playing;
      }
      else if (!isPlaying && AudioMaster.YouTubeAudioSource.isPlaying) {
        AudioMaster.YouTubeAudioSource.Pause();
        CurrentPlaybackState = PlaybackState.Paused;
      }

      Plugin.Log($"[YouTubePlayer] CLIENT: Synced to {timestamp}s, playing: {isPlaying}");
    }

    private void Client_SetLoopState(LoopState state) {
      YouTubeLoopState = state;
      Plugin.Log($"[YouTubePlayer] CLIENT: Loop state set to {state}");
    }

    private void Client_ReplaceQueue(ytTrack[] queue) {
      // Replaces rather than merges, so the queue mirrors the last message from the master.
      songQueue.Clear();
      foreach (var track in queue) {
        songQueue.Enqueue(track);
      }
      Plugin.Log($"[YouTubePlayer] CLIENT: Queue updated with {queue.Length} tracks");
      
      // Ensure clients also preload the queue so they are ready if they become master
      if (!PhotonNetwork.IsMasterClient && queue.Length > 0) {
         // Each new queue restarts the preload from its first five tracks.
         Plugin.Log("[YouTubePlayer] CLIENT: Starting preload of queue");
         if (preloadCoroutine != null) StopCoroutine(preloadCoroutine);
         preloadCoroutine = StartCoroutine(Client_PreloadQueue());
      }
    }
    
    private IEnumerator Client_PreloadQueue() {
       var queueArray = songQueue.ToArray();
       // At most five tracks, the same count the master preloads.
       int preloadCount = Mathf.Min(5, queueArray.Length);
       
       if (preloadCount == 0) yield break;
       
       var tracksToPreload = queueArray.Take(preloadCount).ToArray();
       Plugin.Log($"[YouTubePlayer] CLIENT: Preloading {tracksToPreload.Length} tracks");
       
       // In a coroutine of its own: a preload replaced by the next one still finishes its download
       // and releases its hash.
       yield return StartCoroutine(Client_DownloadSongs(tracksToPreload));
       
       preloadCoroutine = null;
    }
    
    // === MASTER-SIDE METHODS ===
    
    public void Client_RequestSync() {
      // The master holds the state and never asks itself.
      if (PhotonNetwork.IsMasterClient) return;
      
      Plugin.Log("[YouTubePlayer] CLIENT: Requesting sync from master");
      Netcode.Instance.SendYouTubeSyncRequest();
    }

    public void Master_StartSession(string initialUrl) {
      // A playlist URL fills the queue from the playlist and plays its first entry; any other URL
      // plays at once and fills the queue with related videos.
      if (!PhotonNetwork.IsMasterClient) return;

      Plugin.Log("[YouTubePlayer] MASTER: Starting session with URL: " + initialUrl);

      // Clean YouTube Music URLs to regular YouTube (music.youtube.com -> www.youtube.com)
      if (initialUrl.Contains("music.")) {
        initialUrl = initialUrl.Replace("music.", "www.");
        Plugin.Log("[YouTubePlayer] MASTER: Cleaned YouTube Music URL to: " + initialUrl);
      }

      songQueue.Clear();

      // Check if this is a playlist (by ID existence)
      string playlistId = "";
      if (initialUrl.Contains("/playlist?list=")) {
        // Takes the text after list= up to the next &, e.g. .../playlist?list=PLx&si=y gives PLx;
        // with no & IndexOf returns -1 and the ID runs to the end of the URL.
        int start = initialUrl.IndexOf("list=") + 5;
        int end = initialUrl.IndexOf("&", start);
        playlistId = end > 0 ? initialUrl.Substring(start, end - start) : initialUrl.Substring(start);
        currentPlaylistId = playlistId; // Store for continued playback
      }

      Plugin.Log("[YouTubePlayer] MASTER: Playlist ID detected: " + (playlistId ?? "None"));

      // Use the existence of the playlist ID as the primary condition
      if (!string.IsNullOrEmpty(playlistId) && initialUrl.Contains("/playlist?")) {
        Plugin.Log("[YouTubePlayer] MASTER: Identified as playlist, populating queue");
        // The playlist coroutine dequeues and broadcasts the first track itself, so nothing plays
        // until the playlist info arrives.
        StartCoroutine(PopulateQueueFromPlaylist(initialUrl));
      } else {
        Plugin.Log("[YouTubePlayer] MASTER: Identified as single video");
        currentPlaylistId = null;
        fullPlaylistUrls.Clear();
        playlistIndex = 0;
        // The related-videos fetch runs alongside the play broadcast and only appends to the
        // queue.
        StartCoroutine(PopulateQueueFromUrl(initialUrl));
        var track = CreateTrack(initialUrl);
        Master_BroadcastPlay(track);
      }
    }
    
    private void Master_BroadcastPlay(ytTrack track) {
      if (!PhotonNetwork.IsMasterClient) return;
      
      Plugin.Log("[YouTubePlayer] MASTER: Broadcasting play for " + track.url);
      
      // Reset ready tracking for this song
      ResetReadyState();
      
      // Send to all clients
      Netcode.Instance.BroadcastYouTubePlay(track);
      // Start local playback
      HandleNetworkPlay(track);
    }

    public void Master_BroadcastPause() {
      if (!PhotonNetwork.IsMasterClient) return;
      
      // The pause position is the master's source time, or 0 with no source; clients receive the
      // same value and store it as pausedTime.
      float currentTime = AudioMaster.YouTubeAudioSource != null ? AudioMaster.YouTubeAudioSource.time : 0f;
      Plugin.Log($"[YouTubePlayer] MASTER: Broadcasting pause at {currentTime}s");
      
      Netcode.Instance.BroadcastYouTubePause(currentTime);
      Client_PauseSong(currentTime);
    }

    public void Master_BroadcastResume() {
      if (!PhotonNetwork.IsMasterClient) return;
      
      Plugin.Log("[YouTubePlayer] MASTER: Broadcasting resume");
      
      Netcode.Instance.BroadcastYouTubeResume();
      Client_ResumeSong();
    }

    public void Master_BroadcastStop() {
      if (!PhotonNetwork.IsMasterClient) return;
      
      Plugin.Log("[YouTubePlayer] MASTER: Broadcasting stop");
      
      Netcode.Instance.BroadcastYouTubeStop();
      Client_StopSong();
    }
    
    public void Master_TogglePause() {
      if (!PhotonNetwork.IsMasterClient) return;

      // Stopped matches neither case, so toggling with nothing playing does nothing.
      switch (CurrentPlaybackState) {
        case PlaybackState.Playing:
          Master_BroadcastPause();
          break;
        case PlaybackState.Paused:
          Master_BroadcastResume();
          break;
      }
    }

    public void Master_SkipToNext() {
      if (!PhotonNetwork.IsMasterClient) return;

      // Check if we are currently navigating history
      if (currentHistoryIndex >= 0 && currentHistoryIndex < playbackHistory.Count - 1) {
        // After going back, next first walks forward through history, e.g. at index 2 of 5 entries
        // it plays entry 3. If that entry is not cached, the queue's next track is played instead.
        currentHistoryIndex++;
        var historyTrack = playbackHistory[currentHistoryIndex];
        string hash = GetSafeSongId(historyTrack.url);
        string audioPath = Path.Combine(tempAudioDir, $"speaker_yt_{hash}.ogg");
        
        if (File.Exists(audioPath)) {
          Plugin.Log($"[YouTubePlayer] MASTER: Playing next from history: {historyTrack.url}");
           Master_BroadcastPlay(historyTrack); 
           return; 
        }
      }

      if (songQueue.Count == 0) {
        Plugin.Log("[YouTubePlayer] MASTER: Queue empty, cannot skip");
        return;
      }

      // Dequeued first so the queue sent to clients no longer holds the track now starting.
      var nextTrack = songQueue.Dequeue();
      Netcode.Instance.SendYouTubeQueueSync(songQueue.ToArray());
      
      Master_BroadcastPlay(nextTrack);
      // The refill follows the play, seeded with the URL just started, and only acts once fewer
      // than three tracks remain.
      Master_ManageQueue(nextTrack.url);
    }
    
    public void Master_PlayPrevious() {
      if (!PhotonNetwork.IsMasterClient) return;

      // Index 0 is the oldest kept entry, so going back stops there; the track is replayed from
      // history without touching the queue.
      if (currentHistoryIndex > 0) {
        currentHistoryIndex--;
        var track = playbackHistory[currentHistoryIndex];
        Plugin.Log($"[YouTubePlayer] MASTER: Playing previous from history: {track.url}");
        Master_BroadcastPlay(track);
      } else {
        Plugin.Log("[YouTubePlayer] MASTER: No previous track in history");
      }
    }

    public void Master_SetLoopState(LoopState newState) {
      if (!PhotonNetwork.IsMasterClient) return;

      Plugin.Log($"[YouTubePlayer] MASTER: Broadcasting loop state: {newState}");
      // Sent as an int; HandleNetworkYouTubeLoopStateChange casts it back.
      Netcode.Instance.SendYouTubeLoopStateChange((int)newState);
      Client_SetLoopState(newState);
    }

    private void Master_ManageQueue(string lastPlayedUrl) {
      if (!PhotonNetwork.IsMasterClient) return;

      // Refill the queue from the playlist or from related videos
      if (songQueue.Count < MinQueueSize) {
        // A stored playlist takes priority; otherwise related videos of the last played URL are
        // fetched, arriving later through a coroutine.
        if (!string.IsNullOrEmpty(currentPlaylistId)) {
          QueueNextPlaylistSongs();
        } else {
          StartCoroutine(PopulateQueueFromUrl(lastPlayedUrl));
        }
      }
    }

    private IEnumerator Master_PreloadQueue() {
      // Preloads the first five queued tracks; clients run the same preload from
      // Client_ReplaceQueue.
      if (!PhotonNetwork.IsMasterClient) yield break;
      
      var queueArray = songQueue.ToArray();
      int preloadCount = Mathf.Min(5, queueArray.Length);
      
      if (preloadCount == 0) yield break;
      
      var tracksToPreload = queueArray.Take(preloadCount).ToArray();
      Plugin.Log($"[YouTubePlayer] MASTER: Preloading {tracksToPreload.Length} tracks");
      
      yield return StartCoroutine(Client_DownloadSongs(tracksToPreload));
      preloadCoroutine = null;
    }

    private IEnumerator Master_MonitorPlayback() {
      // The loop ends by itself if this peer stops being master.
      while (PhotonNetwork.IsMasterClient) {
        // High-frequency check (200ms) for precision end detection
        yield return new WaitForSeconds(0.2f);

        if (AudioMaster.YouTubeAudioSource == null || AudioMaster.YouTubeAudioSource.clip == null) {
          continue;
        }

        float currentTime = AudioMaster.YouTubeAudioSource.time;
        float totalTime = AudioMaster.YouTubeAudioSource.clip.length;

        // Threshold-based detection: 
        // 1. Is it playing?
        // 2. Is it within 300ms (0.3s) of the end?
        if (CurrentPlaybackState == PlaybackState.Playing && currentTime >= (totalTime - 0.3f)) {
          // With a 180 s clip the check fires once time reaches 179.7 s; a paused song never
          // fires, and ending the coroutine right after keeps one song end from advancing twice.
          Plugin.Log("[YouTubePlayer] MASTER: Song end detected via time threshold.");
          HandleAutoNext();
          yield break; // Single playback cycle event
        }
      }
    }

    private void HandleAutoNext() {
      // Loop One replays the same track, and AddToHistory sees the same URL and leaves history
      // unchanged.
      switch (YouTubeLoopState) {
        case LoopState.One:
          Master_BroadcastPlay(currentTrack);
          break;
        case LoopState.None:
        case LoopState.All:
          // None and All both continue through the queue; they differ only once it is empty, where
          // All restarts a stored playlist from index 0 and None stops every peer.
          if (songQueue.Count > 0) Master_SkipToNext();
          else if (YouTubeLoopState == LoopState.All && !string.IsNullOrEmpty(currentPlaylistId)) {
            // ONLY loop playlist if loop state is All - otherwise stop
            playlistIndex = 0;
            QueueNextPlaylistSongs();
            Master_SkipToNext();
          } else Master_BroadcastStop();
          break;
      }
    }
    
    // === NETWORK EVENT HANDLERS ===

    public void HandleNetworkEnterYouTubeMode() {
      Plugin.Log("[YouTubePlayer] Entering YouTube mode");
      // Local music is paused rather than stopped, so leaving YouTube mode can resume it.
      AudioMaster.PauseLocalAudio();
      AudioMaster.SetYouTubeMode(true);
      AudioMaster.PlayFX(SoundEffects.Party);
      sPEAKerUI.Instance.HideDuration();
      sPEAKerUI.Instance.HideAuthorInfo();
      AirportEditor.PlayAllVisualizers(AudioMaster.ActiveSource);
      
      // Stop automatic local song skipping when YouTube mode is active
      if (PhotonNetwork.IsMasterClient) {
        AudioMaster.Instance.StopAutoSkipMonitoring();
      }
    }

    public void HandleNetworkExitYouTubeMode() {
      Plugin.Log("[YouTubePlayer] Exiting YouTube mode");

      // Stopping first clears the clip and, on the master, the queue, before the mode flag is
      // turned off.
      Client_StopSong();

      sPEAKerUI.Instance.HideDuration();
      sPEAKerUI.Instance.HideAuthorInfo();
      YouTubeUI.Instance.Hide();

      if (downloadCoroutine != null) {
        StopCoroutine(downloadCoroutine);
        downloadCoroutine = null;
        cancelDownloads = true;
        Plugin.Log("[YouTubePlayer] CLIENT: Cancelled background downloads.");
      }

      if (pendingPlayCoroutine != null) {
        StopCoroutine(pendingPlayCoroutine);
        // Ends a play still in progress so it cannot load a clip after YouTube mode is off.
        pendingPlayCoroutine = null;
      }

      AudioMaster.SetYouTubeMode(false);
      AudioMaster.ResumeLocalAudio();
      
      // Restart automatic local song skipping when exiting YouTube mode
      if (PhotonNetwork.IsMasterClient) {
        AudioMaster.Instance.StartAutoSkipMonitoring();
      }
    }

    // The master processed the track, start downloading it here and play it on finish.
    public void HandleNetworkPlay(ytTrack track) {
      // Runs on every peer, including the master through Master_BroadcastPlay and a joining client
      // through Master_HandleSyncRequest.
      Plugin.Log($"[YouTubePlayer] HandleNetworkPlay - URL: '{track.url}', Title: '{track.title ?? "NULL"}'");
      
      // Cancel any pending play requests from queue skipping
      if (pendingPlayCoroutine != null) {
        StopCoroutine(pendingPlayCoroutine);
        pendingPlayCoroutine = null;
      }
      
      pendingPlayCoroutine = StartCoroutine(Client_PlaySong(track));
    }

    public void HandleNetworkPause(float pauseTime) {
      Plugin.Log($"[YouTubePlayer] Received pause command at {pauseTime}s");
      Client_PauseSong(pauseTime);
    }

    public void HandleNetworkResume() {
      Plugin.Log("[YouTubePlayer] Received resume command");
      Client_ResumeSong();
    }

    public void HandleNetworkStop() {
      Plugin.Log("[YouTubePlayer] Received stop command");
      Client_StopSong();
    }

    public void HandleNetworkYouTubeSync(string trackHash, bool isPlaying, float currentTime) {
      // Check if this is the track we currently have
      if (currentTrack == null || currentTrack.hash != trackHash) {
        Plugin.Log($"[YouTubePlayer] Sync received for an unknown track: {trackHash}", "warning");
        return;
      }

      // Check if the track is actually loaded and ready to play
      if (CurrentLoadingState != LoadingState.Loaded) {
        // Syncs that arrive during a download are dropped; the client catches up through its own
        // sync request at the end of Client_PlaySong.
        Plugin.Log($"[YouTubePlayer] Sync received, but we're still downloading track {trackHash}", "warning");
        return;
      }

      Client_SyncPlayback(currentTime, isPlaying);
    }

    public void HandleNetworkYouTubeLoopStateChange(int loopState) {
      Plugin.Log($"[YouTubePlayer] Received loop state: {(LoopState)loopState}");
      Client_SetLoopState((LoopState)loopState);
    }

    public void HandleNetworkYouTubeQueueSync(ytTrack[] tracks) {
      Plugin.Log($"[YouTubePlayer] Received queue sync with {tracks.Length} tracks");
      Client_ReplaceQueue(tracks);
    }
    
    public void HandleClientReady(int actorNumber) {
      // Only master processes ready confirmations
      if (!PhotonNetwork.IsMasterClient) return;
      
      // A set, so repeated confirmations from one actor count once; the count is compared with the
      // room's full player list, master included.
      readyClientActorNumbers.Add(actorNumber);
      Plugin.Log($"[YouTubePlayer] MASTER: Client {actorNumber} ready ({readyClientActorNumbers.Count}/{PhotonNetwork.PlayerList.Length})");
      
      // Update sync indicator
      if (ShouldShowIndicator()) {
        PlaybackSyncIndicator.Instance.UpdateSyncState(
          readyClientActorNumbers.Count, 
          PhotonNetwork.PlayerList.Length, 
          readyClientActorNumbers.Count >= PhotonNetwork.PlayerList.Length
        );
      }
    }
    
    public void ApplySyncTime(float hostTime, bool isPlaying) {
      if (!waitingForSyncResponse) return; // Already synced via timeout
      
      Plugin.Log($"[YouTubePlayer] CLIENT: Received sync response, starting at {hostTime}s");
      waitingForSyncResponse = false;
      
      // Set audio to host's current time and play
      if (AudioMaster.YouTubeAudioSource != null && AudioMaster.YouTubeAudioSource.clip != null) {
        // With isPlaying false the clip is only positioned and stays silent until a resume or sync
        // starts it.
        AudioMaster.YouTubeAudioSource.time = hostTime;
        if (isPlaying) {
          AudioMaster.YouTubeAudioSource.Play();
        }
      }
    }

    private IEnumerator Client_WaitForDownloadThenPlay(ytTrack track) {
      // Waits while the file is missing and the hash is still marked active; if neither holds at
      // the start, it goes straight to the final check.
      string hash = GetSafeSongId(track.url);
      string audioPath = Path.Combine(tempAudioDir, $"speaker_yt_{hash}.ogg");
      
      // Wait until download finishes
      while (!File.Exists(audioPath) && activeDownloads.Contains(hash)) {
        yield return new WaitForSeconds(0.5f);
      }
      
      if (File.Exists(audioPath)) {
        Plugin.Log($"[YouTubePlayer] Download complete, switching to new song");
        StartCoroutine(Client_PlaySong(track));
      } else {
        Plugin.Log($"[YouTubePlayer] Download failed or timed out for {track.url}", "error");
      }
    }
    
    public void Master_HandleSyncRequest(int requestingActorNumber) {
      if (!PhotonNetwork.IsMasterClient) return;
      
      // Sends the current track, and the queue if any, only to the requester, which then runs the
      // same play path as a normal broadcast.
      if (currentTrack == null) {
        Plugin.Log("[YouTubePlayer] MASTER: Sync requested but no track is playing");
        return;
      }
      
      Plugin.Log($"[YouTubePlayer] MASTER: Sending current track to client {requestingActorNumber}");
      
      // Send current track info to the requesting client
       var targetPlayer = PhotonNetwork.CurrentRoom.GetPlayer(requestingActorNumber);
       // The actor may have left since asking, in which case nothing is sent.
       if (targetPlayer != null) {
         Netcode.Instance.BroadcastYouTubePlay(currentTrack, targetPlayer);

         // Send queue only if the client needs to know where it is
         if (songQueue.Count > 0) {
           Plugin.Log($"[YouTubePlayer] MASTER: Sending Queue {requestingActorNumber}");

           Netcode.Instance.SendYouTubeQueueSync(songQueue.ToArray(), targetPlayer);
         }
       }
    }

    // === QUEUE POPULATION ===

    private IEnumerator PopulateQueueFromUrl(string videoUrl) {
      // Appends related videos of a URL to the queue, up to MaxQueueSize, then sends the queue to
      // clients.
      if (!EnsureAPIReady()) yield break;

      Plugin.Log("[YouTubePlayer] Populating queue from URL: " + videoUrl);
      
      // Related URL fetching is always async
      List<string> relatedUrls = null;
      bool hasError = false;
      
      // The callbacks write these locals, which are read after the yield once the wrapper has
      // finished.
      yield return ytModuleCompatibility.GetRelatedVideosWrapper(
        ytAPI, 
        videoUrl, 
        MaxQueueSize,
        urls => relatedUrls = urls,
        error => {
          Plugin.Log($"[YouTubePlayer] Failed to get related videos: {error}", "warning");
          hasError = true;
        }
      );

      if (!hasError && relatedUrls != null && relatedUrls.Count > 0) {
        int added = 0;
        foreach (var relatedUrl in relatedUrls) {
          // MaxQueueSize related URLs are requested but only free slots are filled, e.g. 2 queued
          // tracks leave room for 8.
          if (songQueue.Count >= MaxQueueSize) break;
          
          ytTrack track = CreateTrack(relatedUrl);
          songQueue.Enqueue(track);
          added++;
        }
        
        Plugin.Log($"[YouTubePlayer] Added {added} related videos to queue");
        
        // Notify all clients of the new queue state
        if (PhotonNetwork.IsMasterClient) {
          Netcode.Instance.SendYouTubeQueueSync(songQueue.ToArray());
        }
      } else {
        Plugin.Log($"[YouTubePlayer] No related videos found for {videoUrl}", "warning");
      }
    }

    private IEnumerator PopulateQueueFromPlaylist(string playlistUrl) {
      // Fetches the playlist's entries, stores them all, queues the first batch and starts playing
      // its first entry.
      if (!EnsureAPIReady()) yield break;

      Plugin.Log($"[YouTubePlayer] Populating queue from playlist: {playlistUrl}");
      
      // Playlist info fetching is always async
      object playlistInfo = null;
      bool hasError = false;
      
      yield return ytModuleCompatibility.GetPlaylistInfoWrapper(ytAPI, playlistUrl,
        info => playlistInfo = info,
        error => {
          Plugin.Log($"[YouTubePlayer] Failed to get playlist info: {error}", "warning");
          hasError = true;
        });
      
      if (hasError || playlistInfo == null) {
        Plugin.Log("[YouTubePlayer] No playlist info found", "warning");
        yield break;
      }
      
      string[] urls = ytModuleCompatibility.GetPlaylistEntries(playlistInfo);
      
      if (urls == null || urls.Length == 0) {
        Plugin.Log("[YouTubePlayer] No videos found in playlist", "warning");
        yield break;
      }

      // Store all URLs for continued playback and start from beginning
      fullPlaylistUrls = new List<string>(urls);
      playlistIndex = 0;
      QueueNextPlaylistSongs();

      if (songQueue.Count > 0 && PhotonNetwork.IsMasterClient) {
        // The first queued entry plays at once, and the rest are sent to clients as the queue.
        var firstTrack = songQueue.Dequeue();
        Netcode.Instance.SendYouTubeQueueSync(songQueue.ToArray());
        Master_BroadcastPlay(firstTrack);
      }
    }

    private void QueueNextPlaylistSongs() {
      // Does nothing without stored playlist URLs, so related-video sessions never reach the loop
      // below.
      if (fullPlaylistUrls == null || fullPlaylistUrls.Count == 0) return;

      // Fills up to MaxQueueSize from playlistIndex, e.g. 3 queued and index 10 of 25 adds entries
      // 10 to 16 and leaves the index at 17.
      int amountToAdd = MaxQueueSize - songQueue.Count;
      int added = 0;

      while (added < amountToAdd && playlistIndex < fullPlaylistUrls.Count) {
        var track = CreateTrack(fullPlaylistUrls[playlistIndex]);
        songQueue.Enqueue(track);
        playlistIndex++;
        added++;
      }

      // Loop playlist only if user has enabled playlist loop
      if (YouTubeLoopState == LoopState.All && playlistIndex >= fullPlaylistUrls.Count) {
        // The wrap happens only after the last entry is queued, so the next call starts from the
        // first; without loop All the index stays at the end and nothing more is added.
        playlistIndex = 0;
      }

      Plugin.Log($"[YouTubePlayer] Added {added} playlist songs to queue");

      if (PhotonNetwork.IsMasterClient && added > 0) {
        Netcode.Instance.SendYouTubeQueueSync(songQueue.ToArray());
      }
    }

    private void AddToHistory(ytTrack track) {
      // Consecutive plays of one URL keep a single entry, so loop One and replays from history do
      // not grow the list.
      if (playbackHistory.Count > 0 && currentHistoryIndex >= 0) {
         // Don't add if it's the same as the current one (e.g. looping single track)
         if (playbackHistory[currentHistoryIndex].url == track.url) {
            return;
         }
      }

      // If we are not at the end of the history (we went back), and we play a new song,
      // we truncate the "future" history.
      if (currentHistoryIndex >= 0 && currentHistoryIndex < playbackHistory.Count - 1) {
        // E.g. 5 entries at index 1: the 3 entries after it are removed and the new track is
        // appended at index 2.
        int removeCount = playbackHistory.Count - (currentHistoryIndex + 1);
        playbackHistory.RemoveRange(currentHistoryIndex + 1, removeCount);
      }

      playbackHistory.Add(track);
      currentHistoryIndex = playbackHistory.Count - 1;

      // On the 21st entry the oldest is removed and the index drops from 20 to 19, still pointing
      // at the new track.
      if (playbackHistory.Count > MaxHistorySize) {
        playbackHistory.RemoveAt(0);
        currentHistoryIndex = Mathf.Max(0, currentHistoryIndex - 1);
      }
      Plugin.Log($"[YouTubePlayer] History Updated: {track.title} at index {currentHistoryIndex}");
    }
    
    // Helper to extract ID without making an HTTP request
    // We use URL parsing + SHA1 fallback
    private string GetSafeSongId(string url) {
      try {
        Uri uri = new Uri(url);
        if (uri.Host.Contains("youtu.be")) {
          string pathId = uri.AbsolutePath.Trim('/');
          if (IsVideoIdChars(pathId)) return pathId;
        }
        if (uri.Host.Contains("youtube.com")) {
          string videoId = System.Web.HttpUtility.ParseQueryString(uri.Query)["v"];
          if (IsVideoIdChars(videoId)) return videoId;
        }
      } catch { }

      // Fallback: Stable Hash
      using (SHA1 sha1 = SHA1.Create()) {
        // The first 4 bytes of the SHA-1 of the UTF-8 URL, as 8 uppercase hex digits once
        // BitConverter's dashes are removed; the same URL gives the same name on every peer.
        return BitConverter.ToString(sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(url)), 0, 4).Replace("-", "");
      }
    }

    // Video IDs consist only of ASCII letters, digits, '-' and '_'
    private static bool IsVideoIdChars(string id) {
      // Only these characters reach the file name, so an ID cannot add a path separator or an
      // extension.
      if (string.IsNullOrEmpty(id)) return false;
      foreach (char c in id) {
        bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
        if (!ok) return false;
      }
      return true;
    }

    // === UTILITY METHODS ===

    private bool ShouldShowIndicator() {
      // Sync indicator is disabled
      return false;
    }
    
    public void ResetReadyState() {
      // Called on each broadcast play so confirmations start from zero for the new song.
      readyClientActorNumbers.Clear();
      // Update indicator with cleared state
      if (ShouldShowIndicator()) {
        PlaybackSyncIndicator.Instance.UpdateSyncState(0, PhotonNetwork.PlayerList.Length, false);
      }
    }
    
    private void CleanupOldTempFiles() {
      try {
        // Keeps the 30 most recently accessed cache files and deletes the rest; .ogg, .json and
        // .part files each count as one file.
        var dirInfo = new DirectoryInfo(tempAudioDir);
        var staleFiles = dirInfo.GetFiles("speaker_yt_*")
          .OrderByDescending(f => f.LastAccessTime)
          .Skip(MaxTempFiles)
          .ToArray();

        foreach (var file in staleFiles) {
          // A failed delete is ignored, so one locked file does not stop the others from being
          // removed.
          try { file.Delete(); } catch { }
        }
      }
      catch (Exception ex) {
        Plugin.Log($"[YouTubePlayer] Failed during temp file cleanup: {ex.Message}", "warning");
      }
    }

    private ytTrack CreateTrack(string url) {
      // The requester stored on each track is the local player's nickname, so tracks created by
      // the master carry the master's name.
      return new ytTrack(url, PhotonNetwork.LocalPlayer.NickName);
    }

    private void CleanupOldClientFolders() {
      // Deletes every client_* folder with its contents under sPEAKerYT in the temp path; the
      // shared Cache folder does not match the pattern.
      try {
        string baseTempDir = Path.Combine(Path.GetTempPath(), "sPEAKerYT");
        if (!Directory.Exists(baseTempDir)) return;

        var clientDirs = Directory.GetDirectories(baseTempDir, "client_*");
        foreach (var clientDir in clientDirs) {
          try {
            Directory.Delete(clientDir, true);
            Plugin.Log($"[YouTubePlayer] Cleaned up old client folder: {Path.GetFileName(clientDir)}");
          } catch (Exception ex) {
            Plugin.Log($"[YouTubePlayer] Failed to delete {clientDir}: {ex.Message}", "warning");
          }
        }

        // The count is of folders found, including any whose deletion failed.
        if (clientDirs.Length > 0)
          Plugin.Log($"[YouTubePlayer] Cleaned up {clientDirs.Length} old client folders from previous sessions");
      }
      catch (Exception ex) {
        Plugin.Log($"[YouTubePlayer] Failed to cleanup old client folders: {ex.Message}", "error");
      }
    }
  }
}
