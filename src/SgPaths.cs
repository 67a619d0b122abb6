using UnityEngine;

/// <summary>
/// Where the game keeps its own files (recordings, saved motion, maps, capture settings).
/// </summary>
public static class SgPaths
{
    public static string PersistentDataPath => Application.persistentDataPath;
}
