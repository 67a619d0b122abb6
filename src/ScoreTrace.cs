/*
 * When Enabled is set, appends lines tagged with time and frame number to score_trace.log, one
 * level above the data folder, adding a session header before the first line of each run.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Dev-only score trace written to score_trace.log; does nothing unless Enabled is set.
/// </summary>
public static class ScoreTrace
{
    public static bool Enabled = false;

    static readonly object _lock = new object();
    static string _path;
    static bool _headerWritten;

    public static void Log(string msg)
    {
        if (!Enabled) return;
        try
        {
            if (_path == null)
                _path = Path.Combine(Application.dataPath, "../score_trace.log");
            lock (_lock)
            {
                if (!_headerWritten)
                {
                    // The flag is set before writing, so a failed header write is not retried.
                    _headerWritten = true;
                    File.AppendAllText(_path, "\n===== score trace session start "
                        + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====\n");
                }
                File.AppendAllText(_path, System.DateTime.Now.ToString("HH:mm:ss.fff")
                    + " [f" + Time.frameCount + "] " + msg + "\n");
            }
        }
        catch { }
    }
}
