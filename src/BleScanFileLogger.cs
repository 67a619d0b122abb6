using System.IO;

/// <summary>
/// Appends BLE scan and recording trace lines to a text file; the scan threads and the main thread share it.
/// </summary>
public static class BleScanFileLogger
{
    static readonly object _lock = new object();

    public static void Append(string path, string text)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, text);
        }
    }
}
