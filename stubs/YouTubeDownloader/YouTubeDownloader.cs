// Stand-in for the YouTube downloader plug-in (GUID "pritara.ytModule") whose API the speaker part
// calls by reflection. YouTube cannot be reached here: every answer is computed from the local
// folder named by its config ([Library] VideoFolder), which holds for each video id "<id>.ogg" and
// "<id>.json" ({"title", "uploader", "related": [ids]}) and for each playlist id
// "playlists/<id>.json" ({"title", "videos": [ids]}). Each request takes a frame at least, as a
// download does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;

namespace ytModule
{
    [BepInPlugin("pritara.ytModule", "ytModule", "1.0.0")]
    public class YouTubeDownloaderPlugin : BaseUnityPlugin
    {
        public YouTubeAPI API { get; private set; }

        private void Awake()
        {
            ConfigEntry<string> folder = Config.Bind("Library", "VideoFolder", Path.Combine(Paths.ConfigPath, "videos"),
                "Folder the videos are served from: <id>.ogg with <id>.json (title, uploader, related ids), and playlists/<id>.json (title, videos).");
            API = new YouTubeAPI(folder.Value);
            Logger.LogInfo($"Serving videos from {folder.Value} (ready: {API.IsReady}).");
        }
    }

    /// <summary>A playlist: the URLs of its videos in order.</summary>
    public class PlaylistInfo
    {
        public List<string> Entries { get; set; } = new List<string>();
    }

    public class YouTubeAPI
    {
        private readonly string folder;

        public YouTubeAPI(string folder) { this.folder = folder; }

        public bool IsReady => Directory.Exists(folder);

        public static string VideoUrl(string id) => "https://www.youtube.com/watch?v=" + id;

        /// <summary>The video id of a watch, youtu.be or music URL; null for anything else.</summary>
        public static string VideoId(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return null;
            if (uri.Host.EndsWith("youtu.be")) return uri.AbsolutePath.Trim('/') is string p && p != "" ? p : null;
            return uri.Host.EndsWith("youtube.com") ? System.Web.HttpUtility.ParseQueryString(uri.Query)["v"] : null;
        }

        private static string PlaylistId(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? System.Web.HttpUtility.ParseQueryString(uri.Query)["list"] : null;

        private JObject Info(string id)
        {
            string path = Path.Combine(folder, id + ".json");
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        /// <summary>Writes the video's audio to basePath.ogg and its title and uploader to metadataPath.</summary>
        public IEnumerator DownloadAudioOnly(string url, string basePath, string metadataPath, int maxSizeMb, Action<string> onError)
        {
            yield return null;
            string id = VideoId(url);
            string audio = id == null ? null : Path.Combine(folder, id + ".ogg");
            if (audio == null || !File.Exists(audio)) { onError?.Invoke($"Video unavailable: {url}"); yield break; }
            if (new FileInfo(audio).Length > maxSizeMb * 1024L * 1024L) { onError?.Invoke($"Video {id} is larger than {maxSizeMb} MB"); yield break; }
            File.Copy(audio, basePath + ".ogg", true);
            JObject info = Info(id);
            File.WriteAllText(metadataPath, new JObject { ["title"] = info["title"] ?? id, ["uploader"] = info["uploader"] ?? "" }.ToString());
        }

        /// <summary>The URLs of the videos the video's info names as related, at most maxResults.</summary>
        public IEnumerator GetRelatedVideos(string url, int maxResults, Action<List<string>> onSuccess, Action<string> onError)
        {
            yield return null;
            string id = VideoId(url);
            if (id == null || !File.Exists(Path.Combine(folder, id + ".json"))) { onError?.Invoke($"No video info for {url}"); yield break; }
            onSuccess?.Invoke((Info(id)["related"] as JArray ?? new JArray()).Select(r => VideoUrl((string)r)).Take(maxResults).ToList());
        }

        /// <summary>The playlist named by the URL's list parameter.</summary>
        public IEnumerator GetPlaylistInfo(string url, Action<object> onSuccess, Action<string> onError)
        {
            yield return null;
            string id = PlaylistId(url);
            string path = id == null ? null : Path.Combine(folder, "playlists", id + ".json");
            if (path == null || !File.Exists(path)) { onError?.Invoke($"Playlist unavailable: {url}"); yield break; }
            JObject list = JObject.Parse(File.ReadAllText(path));
            onSuccess?.Invoke(new PlaylistInfo
            {
                Entries = (list["videos"] as JArray ?? new JArray()).Select(v => VideoUrl((string)v)).ToList(),
            });
        }
    }
}
