/*
 * Polls every frame for the Grace terrain. When the terrain it finds differs from the last one
 * handled, it snaps course props to the surface and builds helper colliders under the terrain.
 * Update skips a terrain that already has a GraceGreens child. Otherwise it calls Apply, which
 * lifts cups and their flags, snaps tees, sets the Ground layer, and builds the floor and the
 * fringe around greens that hold a cup. Ring files hold normalized terrain coordinates. These
 * become world XZ for height sampling and terrain-local positions for mesh vertices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Grace-only runtime integration: lifts hole cups, flags and tees onto the terrain surface, enforces the Ground
/// layer, adds a floor collider below the course and a fringe collider along the greens that hold a cup.
/// Runs once per Grace terrain instance.
/// </summary>
public class GraceAutoFixup : MonoBehaviour
{
    const float GREEN_LIFT = 0.05f;

    /// <summary>
    /// Instance ID of the last terrain handled. Update compares against it, so Apply runs only when
    /// the found terrain changes.
    /// </summary>
    int fixedId;

    void Update()
    {
        Terrain terr = FindGrace();
        if (terr == null) return;                     // Grace scene not active

        int id = terr.GetInstanceID();
        if (id == fixedId) return;                    // this terrain already fixed

        // If a "GraceGreens" child already exists under this terrain, do NOT bake again — just mark done.
        if (terr.transform.Find("GraceGreens") != null)
        {
            // Marked as handled without calling Apply, so children from an earlier bake are left
            // as they are.
            fixedId = id;
            return;
        }

        Apply(terr);
        fixedId = id;
    }

    static Terrain FindGrace()
    {
        // Grace terrain is ~2110 m wide.
        Terrain[] all = FindObjectsOfType<Terrain>();
        // Returns the first terrain whose data is more than 2100 and under 2120 m wide on X; any
        // other terrain in the scene is ignored.
        foreach (Terrain t in all)
            if (t.terrainData != null && Mathf.Abs(t.terrainData.size.x - 2110f) < 10f)
                return t;
        return null;
    }

    // ------------------------------------------------------------------------------------------------------

    void Apply(Terrain terr)
    {
        Vector3 tpos = terr.transform.position;
        Vector3 tsz = terr.terrainData.size;

        // ---- Ground layer ----
        int groundLayer = LayerMask.NameToLayer("Ground");
        if (groundLayer < 0) groundLayer = terr.gameObject.layer;   // fallback: terrain's own layer

        // ---- collect holes / cups ----
        List<Transform> cups = new List<Transform>();
        // Scans every transform in the scene, not only those under the terrain, so any object
        // named HOLECUP counts toward fringe matching.
        foreach (Transform t in FindObjectsOfType<Transform>())
            if (t.name == "HOLECUP") cups.Add(t);

        // ---- load green collar rings ----
        string src = System.IO.Path.Combine(Application.dataPath, "Generated GIS Terrains/2026-06-17 18-31-44/SplatSrc");
        // A missing file gives an empty list, and BuildFringe then builds no fringe.
        List<List<Vector2>> greenRings = ReadRings(Path.Combine(src, "green_collar.txt"));

        if (groundLayer >= 0) terr.gameObject.layer = groundLayer;  // keep terrain on the Ground layer
        foreach (Transform ph in FindObjectsOfType<Transform>())
        {
            // Only parents named HOLE plus one character qualify. HOLECUP is seven characters
            // long, so it is never treated as a hole.
            if (!(ph.name.StartsWith("HOLE") && ph.name.Length == 5)) continue;   // HOLE1..HOLE9

            // cup geometry: lift HOLECUP onto the surface and move the flag parts by the same offset
            Transform cup = FindChild(ph, "HOLECUP");
            float oldActualY = 0f;
            if (cup != null)
            {
                // SampleHeight returns a height relative to the terrain origin, so the terrain's Y
                // is added to get a world height.
                float y = tpos.y + terr.SampleHeight(new Vector3(cup.position.x, 0f, cup.position.z));
                // Upward offset the cup is about to move by: a cup at y 10 over ground at 12.3
                // gives 2.3.
                oldActualY = y - cup.position.y;
                cup.position = new Vector3(cup.position.x, y, cup.position.z);

                string[] cupParts = new string[] { "cup_flag", "flagcl", "polest", "cup_flag (3)" };
                // Flag parts under the hole but outside the cup are shifted by the same offset.
                // Parts that are children of the cup already moved with it, so they are skipped to
                // avoid lifting them twice.
                foreach (string p in cupParts)
                    foreach (Transform flag in FindChildren(ph, p))
                        if (!flag.IsChildOf(cup)) flag.position += new Vector3(0, oldActualY, 0);
            }

            // tees snapped onto the terrain surface
            string[] teeNames = { "TEE1", "TEE2", "TEE3" };
            // Tees are placed straight onto the sampled surface rather than shifted, so each lands
            // at ground height whatever its old Y.
            foreach (string tn in teeNames)
                foreach (Transform td in FindChildren(ph, tn))
                    td.position = new Vector3(td.position.x, tpos.y + terr.SampleHeight(new Vector3(td.position.x, 0f, td.position.z)), td.position.z);
        }

        // 1) collar
        AddCollar(terr);

        // 2) floor at local Y=-150 (name "GraceFloor")
        BuildFloor(terr, tsz);

        // 3) fringe along each green collar ring that contains a cup
        BuildFringe(terr, tpos, tsz, cups, greenRings);

        // 4) shorten tree / detail draw distances
        OptimizeTreeRendering(terr);
    }

    // ------------------------------------------------------------------------------------------------------
    //  OB WALL: parented vertical MeshCollider wall per ring segment, layer Ground
    // ------------------------------------------------------------------------------------------------------
    void BuildOBWall(Terrain terr, Vector3 o, Vector3 s)
    {
        // Removes a wall from an earlier call, so repeated calls replace it. For ring point v, o +
        // v*s is the world XZ to sample. v*s alone is the local vertex position, because the wall
        // is parented keeping local coordinates.
        Transform old = terr.transform.Find("GraceOBWall");
        if (old) UnityEngine.Object.DestroyImmediate(old.gameObject);

        string src = System.IO.Path.Combine(Application.dataPath, "Generated GIS Terrains/2026-06-17 18-31-44/SplatSrc");
        List<List<Vector2>> rings = ReadRings(Path.Combine(src, "ob_wall.txt"));
        if (rings.Count == 0) return;

        List<UnityEngine.Vector3> Vv = new List<UnityEngine.Vector3>();
        List<int> Ti = new List<int>();
        foreach (List<Vector2> ring in rings)
        {
            int n = ring.Count;
            for (int p = 0; p < n; p++)
            {
                // The modulo joins the last point back to the first, so a ring of n points gives n
                // wall segments.
                Vector2 v0 = ring[p], v1 = ring[(p + 1) % n];
                float e0 = terr.SampleHeight(new Vector3(o.x + v0.x * s.x, 0f, o.z + v0.y * s.z));
                float e1 = terr.SampleHeight(new Vector3(o.x + v1.x * s.x, 0f, o.z + v1.y * s.z));
                Vector3 b0 = new Vector3(v0.x * s.x, e0, v0.y * s.z);
                Vector3 b1 = new Vector3(v1.x * s.x, e1, v1.y * s.z);
                // Each segment becomes a quad rising 50 m above the sampled ground at both ends,
                // with vertices b0, b1, t0, t1 starting at index bi.
                const float W = 50.0f;
                Vector3 t0 = b0 + UnityEngine.Vector3.up * W, t1 = b1 + UnityEngine.Vector3.up * W;
                int bi = Vv.Count;
                Vv.Add(b0); Vv.Add(b1); Vv.Add(t0); Vv.Add(t1);
                Ti.Add(bi + 0); Ti.Add(bi + 2); Ti.Add(bi + 1);
                Ti.Add(bi + 1); Ti.Add(bi + 2); Ti.Add(bi + 3);
                // second face: reversed winding
                Ti.Add(bi + 0); Ti.Add(bi + 1); Ti.Add(bi + 2);
                Ti.Add(bi + 1); Ti.Add(bi + 3); Ti.Add(bi + 2);
            }
        }
        // 32-bit indices allow more than 65535 vertices, which four vertices per segment can
        // exceed on long rings.
        Mesh wm = new Mesh() { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        wm.SetVertices(Vv);
        wm.SetTriangles(Ti, 0);
        wm.RecalculateBounds();
        GameObject wb = new GameObject("GraceOBWall");
        wb.transform.SetParent(terr.transform, false);
        int gl = UnityEngine.LayerMask.NameToLayer("Ground");
        if (gl >= 0) wb.layer = gl;
        // Assigning a tag the project does not define throws, so in that case the wall stays
        // untagged but is still built.
        try { wb.tag = "O.B"; } catch (System.Exception) { /* tag not yet defined */ }
        wb.AddComponent<MeshCollider>().sharedMesh = wm;
    }

    // ------------------------------------------------------------------------------------------------------
    //  FLOOR: invisible box collider at local Y=-150, four times the terrain footprint
    // ------------------------------------------------------------------------------------------------------
    void BuildFloor(Terrain terr, UnityEngine.Vector3 sz)
    {
        Transform old = terr.transform.Find("GraceFloor");
        if (old) UnityEngine.Object.DestroyImmediate(old.gameObject);
        GameObject fl = new GameObject("GraceFloor");
        fl.transform.SetParent(terr.transform, false);
        // Centre of the terrain footprint, 150 m below the terrain origin. With the box four times
        // the footprint, a 2110 m terrain gets an 8440 m floor that reaches 3165 m past each edge.
        fl.transform.localPosition = new Vector3(sz.x * 0.5f, -150f, sz.z * 0.5f);
        int gl = UnityEngine.LayerMask.NameToLayer("Ground");
        if (gl >= 0) fl.layer = gl;
        BoxCollider bc = fl.AddComponent<BoxCollider>();
        bc.size = new Vector3(sz.x * 4f, 1f, sz.z * 4f);
    }

    // ------------------------------------------------------------------------------------------------------
    //  GREEN FRINGE: band along each ring that contains a cup, draped onto the terrain
    // ------------------------------------------------------------------------------------------------------
    void BuildFringe(Terrain terr, UnityEngine.Vector3 o, UnityEngine.Vector3 s, List<Transform> cups, List<List<Vector2>> rings)
    {
        Transform old = terr.transform.Find("GraceFringe");
        if (old) UnityEngine.Object.DestroyImmediate(old.gameObject);
        // The old fringe is removed before any check, so every call starts from no fringe.
        if (rings.Count == 0) return;

        // Cup world positions -> normalized UV for ring matching.
        List<Vector2> cupUV = new List<Vector2>();
        foreach (Transform c in cups)
            cupUV.Add(new Vector2((c.position.x - o.x) / s.x, (c.position.z - o.z) / s.z));

        List<UnityEngine.Vector3> Vv = new List<UnityEngine.Vector3>();
        List<int> Ti = new List<int>();
        foreach (List<Vector2> ring in rings)
        {
            // Check if any cup falls inside this ring; skip rings without a cup.
            bool hasCup = false;
            foreach (Vector2 uv in cupUV)
                if (PointInPoly(uv, ring)) { hasCup = true; break; }
            // Only greens that enclose at least one cup get a band. A cup inside two overlapping
            // rings gives both of them one.
            if (!hasCup) continue;

            // Ring centroid for outward-offset projection.
            Vector2 centroid = Vector2.zero;
            // The centroid is the plain average of the ring points and is used only to choose an
            // outward direction for each vertex.
            foreach (Vector2 n in ring) centroid += n;
            centroid /= ring.Count;
            Vector2 centerWorld = new Vector2(o.x + centroid.x * s.x, o.z + centroid.y * s.z);

            int count = ring.Count;
            for (int j = 0; j < count; j++)
            {
                Vector2 v = new Vector2(o.x + ring[j].x * s.x, o.z + ring[j].y * s.z);
                Vector2 w = new Vector2(o.x + ring[(j + 1) % count].x * s.x, o.z + ring[(j + 1) % count].y * s.z);
                // Outward direction runs from the centroid through each vertex. A vertex lying on
                // the centroid gets a zero vector, so the band has zero width there.
                Vector2 ivOut = (v - centerWorld).normalized;
                Vector2 iwOut = (w - centerWorld).normalized;
                // 1.3 m half-width band across the ring edge.
                Vector3 a = DrapeLocal(v - ivOut * 1.3f, terr, o, 0.06f);
                Vector3 b = DrapeLocal(v + ivOut * 1.3f, terr, o, 0.06f);
                Vector3 c = DrapeLocal(w - iwOut * 1.3f, terr, o, 0.06f);
                Vector3 d = DrapeLocal(w + iwOut * 1.3f, terr, o, 0.06f);
                // Vertices a and c lie 1.3 m inward and b and d 1.3 m outward, so the band is 2.6
                // m wide. Triangles (a,b,d) and (a,d,c) cover the quad.
                int bi = Vv.Count;
                Vv.Add(a); Vv.Add(b); Vv.Add(c); Vv.Add(d);
                Ti.Add(bi); Ti.Add(bi + 1); Ti.Add(bi + 3); Ti.Add(bi); Ti.Add(bi + 3); Ti.Add(bi + 2);
                // second face: reversed winding
                Ti.Add(bi); Ti.Add(bi + 3); Ti.Add(bi + 1); Ti.Add(bi); Ti.Add(bi + 2); Ti.Add(bi + 3);
            }
        }
        // When no ring holds a cup, no mesh or object is created.
        if (Vv.Count == 0) return;
        Mesh fm = new Mesh() { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        fm.SetVertices(Vv);
        fm.SetTriangles(Ti, 0);
        fm.RecalculateBounds();
        GameObject fb = new GameObject("GraceFringe");
        fb.transform.SetParent(terr.transform, false);
        int gl = UnityEngine.LayerMask.NameToLayer("Ground");
        if (gl >= 0) fb.layer = gl;
        try { fb.tag = "Green"; } catch (System.Exception) { /* tag not yet defined */ }
        fb.AddComponent<MeshCollider>().sharedMesh = fm;
    }

    // Drape a world XZ position onto the Grace terrain surface + lift.
    static UnityEngine.Vector3 DrapeLocal(Vector2 worldXZ, Terrain terr, Vector3 o, float lift)
    {
        // Height is sampled at the world position and is already relative to the terrain.
        // Subtracting the terrain origin from X and Z gives a vertex in the terrain's local frame,
        // which matches the parented fringe object.
        float y = terr.SampleHeight(new Vector3(worldXZ.x, 0, worldXZ.y)) + lift;
        return new UnityEngine.Vector3(worldXZ.x - o.x, y, worldXZ.y - o.z);
    }

    // ------------------------------------------------------------------------------------------------------
    //  TREE RENDERING: shorter tree and detail draw distances
    // ------------------------------------------------------------------------------------------------------
    void OptimizeTreeRendering(Terrain terr)
    {
        // Fixed values for every Grace terrain: trees are drawn to 500 m, become billboards beyond
        // 60 m with a 20 m cross-fade, and at most 30 are drawn at full detail.
        terr.treeDistance = 500f;
        terr.treeBillboardDistance = 60f;
        terr.treeCrossFadeLength = 20f;
        terr.treeMaximumFullLODCount = 30;

        // Grass detail distance.
        terr.detailObjectDistance = 70f;
    }

    // ------------------------------------------------------------------------------------------------------
    //  GREEN COLLAR
    // ------------------------------------------------------------------------------------------------------
    void AddCollar(Terrain terr)
    {
        // Intentionally empty.
    }

    // ------------------------------------------------------------------------------------------------------
    //  hierarchy / geometry helpers
    // ------------------------------------------------------------------------------------------------------
    static Transform FindChild(Transform root, string name)
    {
        // Searches inactive objects and the root itself, returning the first match in hierarchy
        // order, or null if there is none.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    static List<Transform> FindChildren(Transform root, string name)
    {
        List<Transform> r = new List<Transform>();
        // Same search as FindChild but collects every match; the list is empty when nothing
        // matches.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) r.Add(t);
        return r;
    }

    static bool TagExists(string tag)
    {
        // FindWithTag throws for a tag the project does not define, so this returns true for any
        // defined tag even when no object carries it.
        try { GameObject.FindWithTag(tag); return true; } catch { return false; }
    }

    static List<List<Vector2>> ReadRings(string path)
    {
        List<List<Vector2>> rings = new List<List<Vector2>>();
        // Each line is one ring of space-separated x,y pairs. Tokens without exactly one comma are
        // skipped, and a number that fails to parse throws.
        if (!File.Exists(path)) return rings;
        foreach (string line in File.ReadAllLines(path))
        {
            List<Vector2> ring = new List<Vector2>();
            foreach (string tok in line.Split(' '))
            {
                string[] xy = tok.Split(',');
                if (xy.Length != 2) continue;
                ring.Add(new Vector2(
                    float.Parse(xy[0], CultureInfo.InvariantCulture),
                    float.Parse(xy[1], CultureInfo.InvariantCulture)));
            }
            // Lines with fewer than three points are dropped, so "0.1,0.1 0.2,0.1" yields no ring.
            if (ring.Count >= 3) rings.Add(ring);
        }
        return rings;
    }

    static bool PointInPoly(Vector2 p, List<Vector2> poly)
    {
        bool inside = false;
        int j = poly.Count - 1;
        // Even-odd rule: a ray from p toward +X flips the inside flag at each edge it crosses. The
        // division runs only when an edge straddles p.y, so its denominator is never zero. For the
        // unit square and p (0.5,0.5), only the edge at x=1 is crossed, giving true.
        for (int i = 0; i < poly.Count; j = i++)
            if (((poly[i].y > p.y) != (poly[j].y > p.y)) &&
                (p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x))
                inside = !inside;
        return inside;
    }

    static Mesh BuildDraped(List<Vector2> ring, Terrain terr, Vector3 o, Vector3 s, float lift)
    {
        int n = ring.Count;
        Vector2 c = Vector2.zero;
        foreach (Vector2 v in ring) c += v;
        c /= n;   // centroid used as fan centre

        var V = new List<UnityEngine.Vector3>(n + 1);
        V.Add(LocalV(c, terr, o, s, lift));
        foreach (Vector2 v in ring) V.Add(LocalV(v, terr, o, s, lift));
        // Index 0 is the centroid and ring points sit at 1..n. The first n triangles form the fan
        // and the second n repeat it reversed. For n of 4, the last front triangle is (0,4,1),
        // which closes the fan.
        int[] T = new int[n * 6];
        for (int i = 0; i < n; i++)
        {
            int a = i + 1, b = (i + 1) % n + 1;
            T[i * 3 + 0] = 0; T[i * 3 + 1] = a; T[i * 3 + 2] = b;
            T[n * 3 + i * 3 + 0] = 0; T[n * 3 + i * 3 + 1] = b; T[n * 3 + i * 3 + 2] = a;  // reverse winding on backface
        }
        Mesh m = new Mesh() { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        m.SetVertices(V);
        m.SetTriangles(T, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    static UnityEngine.Vector3 LocalV(Vector2 nrm, Terrain terr, Vector3 o, Vector3 s, float lift)
    {
        // Converts the normalized point to world XZ for sampling. Like DrapeLocal, the vertex
        // keeps X and Z relative to the terrain origin and adds the lift to the sampled height.
        float wx = o.x + nrm.x * s.x, wz = o.z + nrm.y * s.z;
        float y = terr.SampleHeight(new Vector3(wx, 0, wz)) + lift;
        return new UnityEngine.Vector3(nrm.x * s.x, y, nrm.y * s.z);
    }
}
