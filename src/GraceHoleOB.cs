using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Which Grace playable hole a world position falls in — direct point-in-polygon per hole.
/// The per-hole rings come from the current premium course's OB hole data (asset pack lines, or the
/// course's disk file as a fallback) and are tested in terrain-UV space (world XZ -> UV via the
/// terrain transform + size).
/// Returns -2 / false when no course terrain or zone data is available.
/// </summary>
public static class GraceHoleOB
{
    /// <summary>
    /// Cached per terrain; EnsureLoaded reloads when the terrain instance changes.
    /// </summary>
    static List<Vector2[]> rings;   // polygons in terrain-UV space
    static int loadedFor;           // terrain instance id the rings were loaded against

    public static bool Loaded { get { EnsureLoaded(); return rings != null && rings.Count > 0; } }

    // ---- load the OB hole rings (one ring of "x,y" pairs per line) ----
    static void EnsureLoaded()
    {
        Terrain terr = GraceTerrain();
        // No terrain clears the cache, so queries report -2 or null.
        if (terr == null) { rings = null; return; }
        if (rings != null && loadedFor == terr.GetInstanceID()) return;

        var list = new List<Vector2[]>();
        PremiumCourseDef course = PremiumCourseRegistry.Current;
        if (course != null)
        {
            string[] raw = null;
            var pack = PremiumCourseAssets.Find();
            // Asset pack lines come first; the disk file is read only when the pack gives nothing.
            if (pack != null) raw = PremiumCourseAssets.Lines(pack.obHoles);
            if (raw == null) { string f = course.ObHolesDiskPath; if (File.Exists(f)) raw = File.ReadAllLines(f); }
            if (raw != null)
            {
                foreach (string line in raw)
                {
                    var goodPairs = new List<Vector2>();
                    string[] toks = line.Split(' ');
                    foreach (string tok in toks)
                    {
                        string[] xy = tok.Split(',');
                        if (xy.Length != 2) continue;
                        goodPairs.Add(new Vector2(
                            float.Parse(xy[0], CultureInfo.InvariantCulture),
                            float.Parse(xy[1], CultureInfo.InvariantCulture)));
                    }
                    // Needs at least four points, unlike the three the fixup reader requires.
                    if (goodPairs.Count >= 4) list.Add(goodPairs.ToArray());
                }
            }
        }
        rings = list;
        loadedFor = terr.GetInstanceID();
    }

    static Terrain GraceTerrain()
    {
        return PremiumCourseRegistry.CurrentTerrain();
    }

    // ---- queries ----
    /// <summary>Playable hole index containing the world point; -1 if in none of the playable
    /// polygons; -2 if there is no course terrain or no zone data (caller should fall back).</summary>
    public static int HoleOf(Vector3 world)
    {
        EnsureLoaded();
        Terrain terr = GraceTerrain();
        if (terr == null || rings == null || rings.Count == 0) return -2;
        Vector3 tp = terr.transform.position;
        Vector3 ts = terr.terrainData.size;                     // terrain metres (x,y,z)
        // World XZ divided by terrain size gives 0..1 UV; e.g. x 1055 m on a 2110 m terrain at
        // origin gives 0.5.
        Vector2 uv = new Vector2((world.x - tp.x) / ts.x, (world.z - tp.z) / ts.z);
        for (int i = 0; i < rings.Count; i++)
            if (InPoly(uv, rings[i])) return i;
        return -1;
    }

    /// <summary>World-space polygon for the hole containing a point, or null when there is no
    /// course terrain, no zone data or no match.</summary>
    public static List<Vector2> RingWorldContaining(Vector3 world)
    {
        EnsureLoaded();
        Terrain terr = GraceTerrain();
        if (terr == null || rings == null || rings.Count == 0) return null;
        Vector3 tp = terr.transform.position;
        Vector3 ts = terr.terrainData.size;
        Vector2 uv = new Vector2((world.x - tp.x) / ts.x, (world.z - tp.z) / ts.z);
        for (int i = 0; i < rings.Count; i++)
            if (InPoly(uv, rings[i]))
            {
                Vector2[] nrm = rings[i];
                var world2 = new List<Vector2>(nrm.Length);
                foreach (Vector2 p in nrm)
                    world2.Add(new Vector2(tp.x + p.x * ts.x, tp.z + p.y * ts.z));
                return world2;
            }
        return null;
    }

    /// <summary>True only when the check point lies in a playable hole and the ball is not in
    /// that same hole.</summary>
    public static bool IsCrossHole(Vector3 checkPoint, Vector3 ball)
    {
        if (!Loaded || GraceTerrain() == null) return false;
        int hc = HoleOf(checkPoint);
        // A negative index, outside every hole or no data, means no verdict.
        if (hc < 0) return false;                 // check point not in a hole polygon → no verdict
        int hb = HoleOf(ball);
        // A ball outside every hole (-1) also counts as a different hole.
        return hb != hc;
    }

    static bool InPoly(Vector2 p, Vector2[] poly)
    {
        bool inside = false;
        int j = poly.Length - 1;
        for (int i = 0; i < poly.Length; j = i++)
            if (((poly[i].y > p.y) != (poly[j].y > p.y)) &&
                (p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x))
                inside = !inside;
        return inside;
    }
}
