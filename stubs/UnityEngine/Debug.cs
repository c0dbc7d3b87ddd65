// Stand-in for the Unity engine's Debug and Application: log messages go to
// Application.logMessageReceived (the host prints them, as the loader's console does).
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        public static void Log(object message) => Application.Emit(message?.ToString() ?? "Null", LogType.Log);
        public static void LogWarning(object message) => Application.Emit(message?.ToString() ?? "Null", LogType.Warning);
        public static void LogError(object message) => Application.Emit(message?.ToString() ?? "Null", LogType.Error);
        public static void LogException(Exception exception) => Application.Emit(exception?.ToString() ?? "Null", LogType.Exception);
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static string dataPath { get; set; } = "";
        public static string persistentDataPath { get; set; } = "";
        /// <summary>
        /// Every message reaches logMessageReceived with an empty stack trace, whereas Unity passes
        /// the caller's trace.
        /// </summary>
        internal static void Emit(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }
}
