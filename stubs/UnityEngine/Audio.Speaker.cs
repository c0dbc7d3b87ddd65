// Stand-in for the Unity engine's audio: AudioClip (decoded samples with their true length),
// AudioSource (plays a clip: its time advances with the frames and it stops at the clip's end; no
// sound device), the spectrum a source reports, and the audio enums. Files are decoded by
// AudioDecoder (Networking.Speaker.cs), which UnityWebRequestMultimedia uses.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public partial class AudioClip : Object
    {
        /// <summary>Interleaved samples, channels after each other.</summary>
        internal float[] data = new float[0];

        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        /// <summary>Samples per channel.</summary>
        public int samples { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { name = name };
            clip.Set(new float[lengthSamples * channels], channels, frequency);
            return clip;
        }

        internal void Set(float[] interleaved, int channelCount, int sampleRate)
        {
            data = interleaved;
            channels = Math.Max(1, channelCount);
            frequency = sampleRate;
            samples = data.Length / channels;
            loadState = AudioDataLoadState.Loaded;
        }

        /// <summary>The samples are decoded when the clip is made, so loading only reports them ready.</summary>
        public bool LoadAudioData() { if (loadState == AudioDataLoadState.Unloaded) loadState = AudioDataLoadState.Loaded; return loadState == AudioDataLoadState.Loaded; }
    }

    public partial class AnimationCurve
    {
        private readonly System.Collections.Generic.List<(float time, float value)> keys = new System.Collections.Generic.List<(float, float)>();
        public int length => keys.Count;
        public int AddKey(float time, float value)
        {
            int i = keys.FindIndex(k => k.time > time);
            if (i < 0) i = keys.Count;
            keys.Insert(i, (time, value));
            return i;
        }
        /// <summary>Tangents are not kept: the curve is evaluated linearly between keys.</summary>
        public void SmoothTangents(int index, float weight) { if (index < 0 || index >= keys.Count) throw new ArgumentOutOfRangeException(nameof(index)); }
    }

    public partial class AudioSource : Behaviour
    {
        private AudioClip clip_;
        private float time_;
        private bool paused;
        private readonly System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve> curves = new System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve>();

        /// <summary>Setting a clip stops the source and puts it at the clip's start.</summary>
        public AudioClip clip { get => clip_; set { clip_ = value; time_ = 0f; isPlaying = false; paused = false; } }
        public bool isPlaying { get; private set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool spatialize { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>The playing position in seconds, within the clip.</summary>
        public float time
        {
            get => time_;
            set => time_ = clip_ == null ? 0f : Mathf.Clamp(value, 0f, clip_.length);
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;

        /// <summary>Plays from the current position; a source already playing starts its clip again.</summary>
        public void Play()
        {
            if (clip_ == null) return;
            if (isPlaying) time_ = 0f;
            isPlaying = true;
            paused = false;
        }
        public void Stop() { isPlaying = false; paused = false; time_ = 0f; }
        public void Pause() { if (isPlaying) { isPlaying = false; paused = true; } }
        public void UnPause() { if (paused) { isPlaying = true; paused = false; } }

        private void Start() { if (playOnAwake && clip_ != null) Play(); }

        /// <summary>The position moves on by the frame's time; at the clip's end it loops or stops at 0.</summary>
        private void Update()
        {
            if (!isPlaying || clip_ == null) return;
            time_ += Time.deltaTime * Math.Abs(pitch);
            float length = clip_.length;
            if (time_ < length) return;
            if (loop && length > 0f) time_ %= length;
            else { isPlaying = false; time_ = 0f; }
        }

        /// <summary>
        /// The magnitude spectrum of the clip's samples just before the playing position (the given
        /// channel, or the mix for -1), numSamples bins over half the clip's rate, windowed as asked;
        /// silence when nothing plays.
        /// </summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            Array.Clear(samples, 0, samples.Length);
            if (!isPlaying || clip_ == null || clip_.data.Length == 0) return;
            int n = samples.Length * 2;
            int end = Math.Min((int)(time_ * clip_.frequency), clip_.samples);
            int start = end - n;
            var frame = new float[n];
            for (int i = 0; i < n; i++)
            {
                int s = start + i;
                if (s < 0 || s >= clip_.samples) continue;
                float v = 0f;
                if (channel >= 0 && channel < clip_.channels) v = clip_.data[s * clip_.channels + channel];
                else { for (int c = 0; c < clip_.channels; c++) v += clip_.data[s * clip_.channels + c]; v /= clip_.channels; }
                frame[i] = v * Window(window, i, n);
            }
            for (int k = 0; k < samples.Length; k++)
            {
                double re = 0, im = 0;
                for (int i = 0; i < n; i++)
                {
                    double a = -2.0 * Math.PI * k * i / n;
                    re += frame[i] * Math.Cos(a);
                    im += frame[i] * Math.Sin(a);
                }
                samples[k] = (float)(Math.Sqrt(re * re + im * im) / n) * volume;
            }
        }

        private static float Window(FFTWindow window, int i, int n)
        {
            double x = 2.0 * Math.PI * i / (n - 1);
            switch (window)
            {
                case FFTWindow.Triangle: return 1f - Math.Abs((i - (n - 1) / 2f) / ((n - 1) / 2f));
                case FFTWindow.Hamming: return (float)(0.54 - 0.46 * Math.Cos(x));
                case FFTWindow.Hanning: return (float)(0.5 - 0.5 * Math.Cos(x));
                case FFTWindow.Blackman: return (float)(0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x));
                case FFTWindow.BlackmanHarris: return (float)(0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x));
                default: return 1f;
            }
        }
    }
}
