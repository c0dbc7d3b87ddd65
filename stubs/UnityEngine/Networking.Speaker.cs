// Stand-in for the Unity engine's UnityEngine.Networking requests, for file:// URLs (nothing else
// is reachable here): UnityWebRequest.Get reads the file's bytes; UnityWebRequestMultimedia
// .GetAudioClip decodes a .wav (PCM), .ogg (NVorbis) or .mp3 (NLayer) into an AudioClip with its
// true length. A request finishes on the next frame, as a real one never finishes at once.
using System;
using System.IO;
using System.Threading;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public partial class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        internal virtual void Receive(string path, byte[] bytes) { data = bytes; }
        /// <summary>
        /// Disposing does nothing here, whereas Unity's handler frees its native buffers.
        /// </summary>
        public void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler { }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;
        /// <summary>
        /// This is ignored here, and DownloadHandlerAudioClip.Receive always decodes the whole file
        /// into samples at once, as if streaming were off.
        /// </summary>
        public bool streamAudio { get; set; }
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string uri, AudioType audioType) { this.audioType = audioType; }

        internal override void Receive(string path, byte[] bytes)
        {
            base.Receive(path, bytes);
            audioClip = AudioDecoder.Decode(bytes, audioType);
            audioClip.name = Path.GetFileNameWithoutExtension(path);
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { isDone = false };
            // With no SynchronizationContext the request finishes before SendWebRequest returns,
            // unlike Unity, where isDone stays false at least until a later frame.
            if (SynchronizationContext.Current != null) SynchronizationContext.Current.Post(_ => Finish(op), null);
            else Finish(op);
            return op;
        }

        private void Finish(UnityWebRequestAsyncOperation op)
        {
            string path = null;
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile) path = Uri.UnescapeDataString(uri.AbsolutePath);
            // Any URL that is not a file URL fails here as a connection error with code 0, where
            // Unity would send the request over the network.
            if (path == null)
            {
                Fail(Result.ConnectionError, 0, "Cannot connect to destination host");
            }
            else if (!File.Exists(path))
            {
                Fail(Result.ConnectionError, 0, "Cannot connect to destination host");
            }
            else
            {
                try
                {
                    downloadHandler?.Receive(path, File.ReadAllBytes(path));
                    responseCode = 200;
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    responseCode = 200;
                    Fail(Result.DataProcessingError, 200, e.Message);
                }
            }
            op.Complete();
        }

        private void Fail(Result r, long code, string message)
        {
            result = r;
            responseCode = code;
            error = message;
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    /// <summary>Not a Unity API: turns an audio file's bytes into samples.</summary>
    public static class AudioDecoder
    {
        public static AudioClip Decode(byte[] bytes, AudioType type)
        {
            var clip = new AudioClip();
            switch (type)
            {
                case AudioType.WAV: DecodeWav(bytes, clip); break;
                case AudioType.OGGVORBIS:
                    using (var reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
                        clip.Set(ReadAll(reader.TotalSamples * reader.Channels, buf => reader.ReadSamples(buf, 0, buf.Length)), reader.Channels, reader.SampleRate);
                    break;
                case AudioType.MPEG:
                    var mp3 = new NLayer.MpegFile(new MemoryStream(bytes));
                    clip.Set(ReadAll(-1, buf => mp3.ReadSamples(buf, 0, buf.Length)), mp3.Channels, mp3.SampleRate);
                    break;
                default: throw new NotSupportedException($"Audio type {type} cannot be decoded");
            }
            return clip;
        }

        private static float[] ReadAll(long expected, Func<float[], int> read)
        {
            var all = new System.Collections.Generic.List<float>(expected > 0 ? (int)expected : 1 << 16);
            var buffer = new float[8192];
            int n;
            while ((n = read(buffer)) > 0)
                for (int i = 0; i < n; i++) all.Add(buffer[i]);
            return all.ToArray();
        }

        /// <summary>RIFF/WAVE with 8, 16, 24 or 32-bit integer PCM or 32-bit float samples.</summary>
        private static void DecodeWav(byte[] bytes, AudioClip clip)
        {
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file");
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file");
                int format = 0, channels = 0, rate = 0, bits = 0;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32();
                        r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16();
                    }
                    else if (id == "data")
                    {
                        if (channels == 0) throw new InvalidDataException("WAVE data before its format");
                        int bytesPer = bits / 8;
                        int count = Math.Min(size, (int)(r.BaseStream.Length - r.BaseStream.Position)) / bytesPer;
                        var samples = new float[count];
                        for (int i = 0; i < count; i++)
                        {
                            if (format == 3 && bits == 32) samples[i] = r.ReadSingle();
                            else if (bits == 8) samples[i] = (r.ReadByte() - 128) / 128f;
                            else if (bits == 16) samples[i] = r.ReadInt16() / 32768f;
                            else if (bits == 24) { byte[] b = r.ReadBytes(3); samples[i] = ((b[2] << 24 | b[1] << 16 | b[0] << 8) >> 8) / 8388608f; }
                            else if (bits == 32) samples[i] = r.ReadInt32() / 2147483648f;
                            else throw new InvalidDataException($"{bits}-bit WAVE samples are not supported");
                        }
                        clip.Set(samples, channels, rate);
                        return;
                    }
                    r.BaseStream.Position = next;
                }
                throw new InvalidDataException("WAVE file without data");
            }
        }
    }
}
