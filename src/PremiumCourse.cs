/*
 * Reads the PlayMaker global bool "isGIS", caching the variable once found; returns false while it
 * is missing, and retries on each call.
 */
using HutongGames.PlayMaker;

public static class PremiumCourse
{
    static FsmBool _isGis;
    public static bool IsGIS
    {
        get
        {
            if (_isGis == null)
            {
                var v = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
                if (v != null) _isGis = v.FindFsmBool("isGIS");
            }
            return _isGis != null && _isGis.Value;
        }
    }
}
