using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// The bridge to the optional YouTube downloader plug-in (the soft dependency). Nothing here
    /// references that plug-in at compile time: its API object is found through the loader and
    /// called by reflection. The API answers DownloadAudioOnly, GetRelatedVideos and
    /// GetPlaylistInfo with coroutines that report through callbacks, and IsReady; a playlist
    /// info carries its video URLs in Entries. The rest forwards to YouTubePlayer, YouTubeUI and
    /// Netcode.
    /// </summary>
    public static class ytModuleCompatibility
    {
        private const string ModuleGUID = "pritara.ytModule";

        public static bool enabled => Chainloader.PluginInfos.ContainsKey(ModuleGUID);

        public static object GetAPI()
        {
            if (!Chainloader.PluginInfos.TryGetValue(ModuleGUID, out PluginInfo info) || info.Instance == null)
            {
                return null;
            }
            return info.Instance.GetType().GetProperty("API")?.GetValue(info.Instance);
        }

        public static bool IsModuleReady()
        {
            object api = GetAPI();
            return api != null && api.GetType().GetProperty("IsReady")?.GetValue(api) is bool ready && ready;
        }

        public static IEnumerator DownloadAudioOnlyWrapper(object api, string url, string basePath, string metadataPath, int maxSizeMb, Action<string> onError)
        {
            return CallAPI(api, "DownloadAudioOnly", onError, url, basePath, metadataPath, maxSizeMb, onError);
        }

        public static IEnumerator GetRelatedVideosWrapper(object api, string videoUrl, int maxResults, Action<List<string>> onSuccess, Action<string> onError)
        {
            return CallAPI(api, "GetRelatedVideos", onError, videoUrl, maxResults, onSuccess, onError);
        }

        public static IEnumerator GetPlaylistInfoWrapper(object api, string playlistUrl, Action<object> onSuccess, Action<string> onError)
        {
            return CallAPI(api, "GetPlaylistInfo", onError, playlistUrl, onSuccess, onError);
        }

        public static string[] GetPlaylistEntries(object playlistInfo)
        {
            object entries = playlistInfo?.GetType().GetProperty("Entries")?.GetValue(playlistInfo);
            return (entries as IEnumerable<string>)?.ToArray() ?? new string[0];
        }

        /// <summary>
        /// Runs the API method's coroutine inside the caller's. A missing API or method, or a throw
        /// on the call, is reported through onError and the coroutine ends.
        /// </summary>
        private static IEnumerator CallAPI(object api, string methodName, Action<string> onError, params object[] args)
        {
            MethodInfo method = api?.GetType().GetMethod(methodName);
            if (method == null)
            {
                Plugin.Log($"[ytModuleCompatibility] ytModule API has no {methodName}", "error");
                onError?.Invoke($"ytModule API has no {methodName}");
                yield break;
            }

            IEnumerator routine;
            try
            {
                routine = method.Invoke(api, args) as IEnumerator;
            }
            catch (TargetInvocationException ex)
            {
                Plugin.Log($"[ytModuleCompatibility] {methodName} failed: {ex.InnerException?.Message}", "error");
                onError?.Invoke(ex.InnerException?.Message);
                yield break;
            }

            if (routine != null) yield return routine;
        }

        public static void EnsureYouTubePlayerInitialized() => YouTubePlayer.EnsureInitialized();

        public static LoadingState GetCurrentLoadingState() => YouTubePlayer.Instance.CurrentLoadingState;

        public static int GetYouTubeLoopState() => (int)YouTubePlayer.YouTubeLoopState;

        /// <summary>
        /// Y enters YouTube mode for everyone; with Ctrl held it leaves it for everyone.
        /// </summary>
        public static void HandleYouTubeKeyPress()
        {
            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (ctrlHeld)
            {
                if (AudioMaster.IsYouTubeMode) Netcode.Instance.SendExitYouTubeMode();
            }
            else if (!AudioMaster.IsYouTubeMode)
            {
                Netcode.Instance.SendEnterYouTubeMode();
            }
        }

        public static void HandleYouTubeSpaceKey() => YouTubeUI.Instance.Hide();

        public static void ReloadYouTubeUIFont() => YouTubeUI.Instance.AttemptFontReload();

        public static void SendYouTubePlayRequest(string url) => Netcode.Instance.SendYouTubePlayRequest(url);

        public static void RequestYouTubeSyncTime() => Netcode.Instance.RequestYouTubeSyncTime();

        public static void ApplySyncTime(float hostTime, bool isPlaying) => YouTubePlayer.Instance.ApplySyncTime(hostTime, isPlaying);

        public static void HandleClientReady(int clientActorNumber) => YouTubePlayer.Instance.HandleClientReady(clientActorNumber);

        public static void HandleNetworkEnterYouTubeMode() => YouTubePlayer.Instance.HandleNetworkEnterYouTubeMode();

        public static void HandleNetworkExitYouTubeMode()
        {
            YouTubePlayer.Instance.HandleNetworkExitYouTubeMode();
            // The speaker's prompt shows the music's state again, not the radio's last one, and the
            // airport screens follow the music's source again even when no song was paused for the radio.
            Controller controller = TheObserver.Instance.GetControllerInstance();
            if (controller != null) controller.UpdateMainPrompt(AudioMaster.CurrentPlaybackState);
            AirportEditor.PlayAllVisualizers(AudioMaster.ActiveSource);
        }

        public static void HandleNetworkPlay(ytTrack track) => YouTubePlayer.Instance.HandleNetworkPlay(track);

        public static void HandleNetworkPause(float pauseTime) => YouTubePlayer.Instance.HandleNetworkPause(pauseTime);

        public static void HandleNetworkResume() => YouTubePlayer.Instance.HandleNetworkResume();

        public static void HandleNetworkStop() => YouTubePlayer.Instance.HandleNetworkStop();

        public static void HandleNetworkYouTubeSync(string songHash, bool isPlaying, float currentTime) => YouTubePlayer.Instance.HandleNetworkYouTubeSync(songHash, isPlaying, currentTime);

        public static void HandleNetworkYouTubeLoopStateChange(int loopState) => YouTubePlayer.Instance.HandleNetworkYouTubeLoopStateChange(loopState);

        public static void HandleNetworkYouTubeQueueSync(ytTrack[] queue) => YouTubePlayer.Instance.HandleNetworkYouTubeQueueSync(queue);

        public static void Master_StartSession(string url) => YouTubePlayer.Instance.Master_StartSession(url);

        public static void Master_TogglePause() => YouTubePlayer.Instance.Master_TogglePause();

        public static void Master_SkipToNext() => YouTubePlayer.Instance.Master_SkipToNext();

        public static void Master_PlayPrevious() => YouTubePlayer.Instance.Master_PlayPrevious();
    }
}
