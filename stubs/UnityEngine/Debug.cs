// Stand-in for the Unity engine's Debug and Application: log messages go to
// Application.logMessageReceived (the host prints them, as the loader's console does).
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static partial class Debug
    {
        public static void Log(object message) => Application.Emit(message?.ToString() ?? "Null", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.Emit(message?.ToString() ?? "Null", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.Emit(message?.ToString() ?? "Null", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Application.Emit(exception?.ToString() ?? "Null", LogType.Exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
        public static bool isDebugBuild => false;
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool isQuitting { get; private set; }
        public static string version => "1.0";
        public static string productName => "PEAK";
        public static string dataPath { get; set; } = "";
        public static string persistentDataPath { get; set; } = "";
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static void Quit() => Engine.Quit();
        public static void OpenURL(string url) => Debug.Log($"OpenURL: {url}");
        internal static void Emit(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
        internal static void RaiseQuitting() { isQuitting = true; quitting?.Invoke(); }
        internal static void ResetQuitting() { isQuitting = false; quitting = null; }
    }
}
