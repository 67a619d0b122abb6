using UnityEngine;

// The AI analysis' pointer to the newest saved swing ("Swing" + stamp, the name of its json and
// textures under Recordings). Kept in PlayerPrefs so it survives a restart.
public static class AIManager
{
    private const string PrefKey = "AI_SwingDate";

    public static string SwingDate
    {
        get { return PlayerPrefs.GetString(PrefKey, ""); }
    }

    public static void SetSwingDate(string swingName)
    {
        if (string.IsNullOrEmpty(swingName)) return;
        PlayerPrefs.SetString(PrefKey, swingName);
        PlayerPrefs.Save();
    }
}
