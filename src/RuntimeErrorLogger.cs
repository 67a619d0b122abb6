/*
 * When Enabled is set before scenes load, Boot creates one persistent logger object. OnEnable
 * truncates runtime_errors.log beside the data folder and subscribes to the threaded log callback.
 * Errors, exceptions and asserts are appended at once with a running number and up to twelve stack
 * lines, while other messages are only counted by a shortened key. Every three seconds of unscaled
 * time, and on disable, the counts are written as a sorted summary and reset. One lock guards the
 * counter, the dictionary and the file writes shared between threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// Minimal instrumentation — rewrites runtime_errors.log on each launch.
public class RuntimeErrorLogger : MonoBehaviour
{
    /// <summary>
    /// Read only by Boot before the first scene loads, so it must already be true by then; left
    /// false, no logger is created.
    /// </summary>
    public static bool Enabled;

    readonly object _lock = new object();
    readonly Dictionary<string, int> _floodCount = new Dictionary<string, int>();
    int _errorCount;
    float _t;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (!Enabled) return;
        // Prevents a second instance if one already exists.
        if (FindObjectOfType<RuntimeErrorLogger>() != null) return;
        var go = new GameObject("RuntimeErrorLogger");
        DontDestroyOnLoad(go);
        go.AddComponent<RuntimeErrorLogger>();
    }

    /// <summary>
    /// The ".." segment puts the file in the parent of Application.dataPath.
    /// </summary>
    static string Path => System.IO.Path.Combine(Application.dataPath, "..", "runtime_errors.log");

    void OnEnable()
    {
        // Overwrites the previous session's contents; file errors are swallowed so logging never
        // throws.
        try { File.WriteAllText(Path, "[RuntimeErrorLogger] session start " + DateTime.Now.ToString("HH:mm:ss") + "\n"); } catch { }
        Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.ScriptOnly);
        Application.SetStackTraceLogType(LogType.Exception, StackTraceLogType.ScriptOnly);
        Application.SetStackTraceLogType(LogType.Assert, StackTraceLogType.ScriptOnly);
        // Threaded callback — do NOT read UnityEngine.Time/Debug from it (unsafe off main thread);
        // throttle + flush happen in Update() instead.
        Application.logMessageReceivedThreaded += OnLog;
    }

    void OnDisable()
    {
        Application.logMessageReceivedThreaded -= OnLog;
        // Writes any counts still pending before the logger stops.
        FlushFloodSummary();
    }

    void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
        {
            lock (_lock)
            {
                _errorCount++;
                var sb = new StringBuilder();
                sb.Append("\n#").Append(_errorCount).Append(" [").Append(type).Append("] ")
                  .Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append('\n');
                sb.Append("  MSG: ").Append(condition).Append('\n');
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    var lines = stackTrace.Split('\n');
                    int n = Math.Min(lines.Length, 12);
                    for (int i = 0; i < n; i++)
                        sb.Append("    ").Append(lines[i].TrimEnd()).Append('\n');
                }
                // Called inside the lock so entries from different threads do not interleave in
                // the file.
                Append(sb.ToString());
            }
            return;
        }

        // Flood summary only needs the message — no Unity API calls off the main thread.
        string key = condition;
        // Keys are cut to 70 characters, so messages differing only after that share a counter;
        // the type prefix keeps the same text at different log levels separate.
        if (key != null && key.Length > 70) key = key.Substring(0, 70);
        key = "[" + type + "] " + key;
        lock (_lock)
        {
            _floodCount.TryGetValue(key, out int fc);
            _floodCount[key] = fc + 1;
        }
    }

    void Update()
    {
        _t += Time.unscaledDeltaTime;
        // Summaries are written roughly every three seconds of unscaled time.
        if (_t < 3f) return;
        _t = 0f;
        FlushFloodSummary();
    }

    void FlushFloodSummary()
    {
        lock (_lock)
        {
            if (_floodCount.Count == 0) return;
            var sb = new StringBuilder();
            sb.Append("\n--- flood summary @ ").Append(DateTime.Now.ToString("HH:mm:ss"))
              .Append(" (errors so far=").Append(_errorCount).Append(") ---\n");
            var pairs = new List<KeyValuePair<string, int>>(_floodCount);
            pairs.Sort((a, b) => b.Value.CompareTo(a.Value));
            int shown = 0;
            foreach (var kv in pairs)
            {
                // Pairs are sorted by descending count, so the first count below 3 ends the loop;
                // at most 15 lines are written, and the header is written even when none qualify,
                // e.g. counts 40, 5, 2 give two lines.
                if (kv.Value < 3) break;
                sb.Append("  x").Append(kv.Value).Append("  ").Append(kv.Key).Append('\n');
                if (++shown >= 15) break;
            }
            Append(sb.ToString());
            // Every key is cleared, including those under 3, so counts restart for each window.
            _floodCount.Clear();
        }
    }

    void Append(string s)
    {
        try { File.AppendAllText(Path, s); } catch { }
    }
}
