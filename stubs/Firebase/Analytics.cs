// Stand-in for Firebase Analytics (Firebase.Analytics). Plain: each event is written to the log and kept in memory
// for this run (FirebaseAnalytics.Logged); nothing is sent.
using System.Collections.Generic;

namespace Firebase.Analytics
{
    public sealed class Parameter
    {
        public Parameter(string name, string value) { Name = name; Value = value; }
        public Parameter(string name, long value) { Name = name; Value = value; }
        public Parameter(string name, double value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public static class FirebaseAnalytics
    {
        static readonly List<string> s_Logged = new List<string>();

        /// <summary>The events logged in this run, as "name" or "name param=value" lines.</summary>
        public static IReadOnlyList<string> Logged { get { lock (s_Logged) return s_Logged.ToArray(); } }

        internal static void ResetAll() { lock (s_Logged) s_Logged.Clear(); }

        static void Log(string line)
        {
            FirebaseApp.HookReset();
            lock (s_Logged) s_Logged.Add(line);
            UnityEngine.Debug.Log("[Firebase Analytics] " + line);
        }

        public static void LogEvent(string name) => Log(name);
        public static void LogEvent(string name, string parameterName, string parameterValue) => Log(name + " " + parameterName + "=" + parameterValue);
        public static void LogEvent(string name, string parameterName, long parameterValue) => Log(name + " " + parameterName + "=" + parameterValue);
        public static void LogEvent(string name, string parameterName, int parameterValue) => Log(name + " " + parameterName + "=" + parameterValue);
        public static void LogEvent(string name, string parameterName, double parameterValue) => Log(name + " " + parameterName + "=" + parameterValue);
        public static void LogEvent(string name, params Parameter[] parameters)
        {
            var parts = new List<string> { name };
            foreach (Parameter p in parameters) parts.Add(p.Name + "=" + p.Value);
            Log(string.Join(" ", parts));
        }
        public static void SetUserId(string id) => Log("(user id) " + id);
        public static void SetUserProperty(string name, string property) => Log("(user property) " + name + "=" + property);
        /// <summary>
        /// Collection cannot be switched off in this stub: later events are still logged and kept,
        /// whereas in Firebase disabling it stops collection.
        /// </summary>
        public static void SetAnalyticsCollectionEnabled(bool enabled) { }
    }
}
