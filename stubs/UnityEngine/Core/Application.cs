// Stand-in for Unity's Application. Settings (environment variables): UNITY_DATA_PATH, UNITY_PERSISTENT_DATA_PATH,
// UNITY_TEMPORARY_CACHE_PATH (folders; default under ./unity-data in the working folder), UNITY_PLATFORM
// (a RuntimePlatform name; default WindowsPlayer), UNITY_SYSTEM_LANGUAGE (a SystemLanguage name; default English).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
    }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese,
        Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian,
        Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
        Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }

    public static class Application
    {
        static string Folder(string setting, string fallback)
        {
            string p = Environment.GetEnvironmentVariable(setting);
            if (string.IsNullOrEmpty(p)) p = Path.Combine(Directory.GetCurrentDirectory(), "unity-data", fallback);
            Directory.CreateDirectory(p);
            return p.Replace('\\', '/');
        }
        public static string dataPath => Folder("UNITY_DATA_PATH", "Data");
        public static string persistentDataPath => Folder("UNITY_PERSISTENT_DATA_PATH", "Persistent");
        public static string temporaryCachePath => Folder("UNITY_TEMPORARY_CACHE_PATH", "Cache");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets").Replace('\\', '/');

        public static RuntimePlatform platform =>
            Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_PLATFORM"), out RuntimePlatform p) ? p : RuntimePlatform.WindowsPlayer;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        /// <summary>
        /// These are fixed values here. Unity reports whether the editor is running, play mode and
        /// the real window focus. Unity also raises focusChanged when focus changes, which this
        /// class never does.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0.0";
        public static string productName => "Golf";
        public static string identifier => "com.example.golf";
        public static SystemLanguage systemLanguage =>
            Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_SYSTEM_LANGUAGE"), out SystemLanguage l) ? l : SystemLanguage.English;
        /// <summary>
        /// This is settable here, unlike Unity, where it is read-only.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>True once the game asked to quit; the player stops its frames then.</summary>
        public static bool QuitRequested { get; private set; }
        public static void Quit() => Quit(0);
        /// <summary>
        /// Unlike Unity, which closes the player and raises quitting, this only sets the flag and
        /// logs. Here quitting fires only through RaiseQuitting.
        /// </summary>
        public static void Quit(int exitCode) { QuitRequested = true; Debug.Log("Application.Quit"); }
        /// <summary>The last address the game asked the system to open (there is no browser here).</summary>
        public static string LastOpenedURL { get; private set; }
        public static void OpenURL(string url) { LastOpenedURL = url; Debug.Log("Application.OpenURL " + url); }
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        internal static void RaiseLog(string text, LogType type)
        {
            string trace = type == LogType.Log ? "" : Environment.StackTrace;
            logMessageReceived?.Invoke(text, trace, type);
            logMessageReceivedThreaded?.Invoke(text, trace, type);
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}
