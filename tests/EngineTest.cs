// Test base: a fresh engine (no objects, clock at zero) and fresh data folders for each test.
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test class gets its own engine state and data folders: state is reset on construction and
/// on dispose, and the folder tree is removed afterwards.
/// </summary>
public abstract class EngineTest : IDisposable
{
    /// <summary>
    /// The GUID makes a fresh folder name for every test instance, so files one test writes are
    /// never seen by the next.
    /// </summary>
    protected readonly string DataRoot = Path.Combine(Path.GetTempPath(), "golf-tests", Guid.NewGuid().ToString("N"));

    protected EngineTest()
    {
        // All three engine data paths are pointed under DataRoot before the reset and the prefs
        // reload.
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(DataRoot, "Data"));
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(DataRoot, "Persistent"));
        Environment.SetEnvironmentVariable("UNITY_TEMPORARY_CACHE_PATH", Path.Combine(DataRoot, "Cache"));
        Engine.Reset();
        PlayerPrefs.Reload();
    }

    public virtual void Dispose()
    {
        Engine.Reset();
        // A test that wrote nothing has no folder; the resulting DirectoryNotFoundException is an
        // IOException and is swallowed.
        try { Directory.Delete(DataRoot, true); } catch (IOException) { }
    }
}
