using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The premium courses the game knows, read once from Resources/PremiumCourses (json: {"courses":[PremiumCourseDef…]}),
/// and which of them is loaded now. LoadCourseData names the course (SetLoadedCourse) and then shows the loaded
/// map (ConfirmLoadedMap): the course stays current only when the map's terrain has the definition's width
/// (terrainSizeX ± sizeTol); a map whose code is unknown is matched by its terrain width.
/// </summary>
public static class PremiumCourseRegistry
{
    [Serializable]
    private class CourseList
    {
        public List<PremiumCourseDef> courses = new List<PremiumCourseDef>();
    }

    private static List<PremiumCourseDef> _courses;
    private static PremiumCourseDef _current;
    private static GameObject _map;

    public static PremiumCourseDef Current { get { return _current; } }

    private static List<PremiumCourseDef> Courses
    {
        get
        {
            if (_courses != null) return _courses;
            _courses = new List<PremiumCourseDef>();
            TextAsset ta = Resources.Load<TextAsset>("PremiumCourses");
            if (ta != null && !string.IsNullOrEmpty(ta.text))
            {
                try
                {
                    CourseList list = JsonUtility.FromJson<CourseList>(ta.text);
                    if (list != null && list.courses != null) _courses = list.courses;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[PremiumCourseRegistry] PremiumCourses 읽기 실패: " + e.Message);
                }
            }
            return _courses;
        }
    }

    public static PremiumCourseDef Find(string mapCode)
    {
        if (string.IsNullOrEmpty(mapCode)) return null;
        foreach (PremiumCourseDef d in Courses)
            if (d != null && string.Equals(d.mapCode, mapCode.Trim(), StringComparison.OrdinalIgnoreCase)) return d;
        return null;
    }

    public static bool HasPremiumMap(string mapCode)
    {
        return Find(mapCode) != null;
    }

    public static void SetLoadedCourse(string mapCode)
    {
        _current = Find(mapCode);
        _map = null;
    }

    public static void ConfirmLoadedMap(GameObject map)
    {
        _map = map;
        Terrain terrain = TerrainOf(map);
        if (terrain == null)
        {
            _current = null;
            return;
        }
        float width = terrain.terrainData.size.x;
        if (_current != null && Mathf.Abs(width - _current.terrainSizeX) <= _current.sizeTol) return;
        _current = null;
        foreach (PremiumCourseDef d in Courses)
        {
            if (d != null && Mathf.Abs(width - d.terrainSizeX) <= d.sizeTol)
            {
                _current = d;
                return;
            }
        }
    }

    /// <summary>The terrain of the premium course in play: the placed copy of the loaded map when there is one, else the loaded map's own.</summary>
    public static Terrain CurrentTerrain()
    {
        if (_current == null) return null;
        foreach (Terrain t in UnityEngine.Object.FindObjectsOfType<Terrain>())
        {
            if (t != null && t.terrainData != null && Mathf.Abs(t.terrainData.size.x - _current.terrainSizeX) <= _current.sizeTol) return t;
        }
        return TerrainOf(_map);
    }

    private static Terrain TerrainOf(GameObject map)
    {
        if (map == null) return null;
        foreach (Terrain t in map.GetComponentsInChildren<Terrain>(true))
            if (t != null && t.terrainData != null) return t;
        return null;
    }
}
