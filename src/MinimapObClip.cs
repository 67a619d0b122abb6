using UnityEngine;

/// <summary>
/// On a premium course the OB markers (objects named "OB…") of the placed map are shown only inside the
/// current hole's playable area (GraceHoleOB's ring), so that the minimap does not draw the neighbouring
/// holes' OB lines over the hole in play. One instance, made by EnsureExists; it does nothing on other courses.
/// </summary>
public class MinimapObClip : MonoBehaviour
{
    private static MinimapObClip _instance;
    private int _lastHole = int.MinValue;
    private GameObject _lastMap;

    public static void EnsureExists()
    {
        if (_instance != null) return;
        GameObject go = new GameObject("MinimapObClip");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<MinimapObClip>();
    }

    private void LateUpdate()
    {
        if (PremiumCourseRegistry.Current == null || !GraceHoleOB.Loaded) return;
        GameObject map = GameObject.Find("Environment/MapPrefab(Clone)");
        if (map == null) map = GameObject.Find("MapPrefab(Clone)");
        GameObject fieldPlay = GameObject.Find("Environment/FieldPlay");
        if (map == null || fieldPlay == null) return;
        int hole = GraceHoleOB.HoleOf(fieldPlay.transform.position);
        if (hole == _lastHole && map == _lastMap) return;
        _lastHole = hole;
        _lastMap = map;
        foreach (Renderer r in map.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || !r.name.StartsWith("OB")) continue;
            r.enabled = hole < 0 || GraceHoleOB.HoleOf(r.bounds.center) == hole;
        }
    }
}
