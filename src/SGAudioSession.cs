/*
 * Runs ApplyPlayback before the first scene loads, but it does nothing and CurrentCategory returns
 * an empty string.
 */
using UnityEngine;

public static class SGAudioSession
{
    public static void ApplyPlayback()
    {
    }

    public static string CurrentCategory => string.Empty;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot() => ApplyPlayback();
}
