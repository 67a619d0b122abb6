// Stand-in for Unity's Terrain, TerrainData (heightmap, alphamaps, layers, prototypes), TerrainLayer, TreePrototype,
// DetailPrototype and TerrainCollider: heights are bilinear over the heightmap, raycasts and sweeps hit that surface.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Terrain : Behaviour
    {
        internal static readonly List<Terrain> s_All = new List<Terrain>();
        public Terrain() { s_All.Add(this); }

        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        /// <summary>
        /// These drawing distances and densities are only stored in this stub, unlike Unity's
        /// Terrain, which uses them to render trees, details and the heightmap.
        /// </summary>
        public float treeDistance { get; set; } = 5000f;
        public float treeBillboardDistance { get; set; } = 50f;
        public float treeCrossFadeLength { get; set; } = 5f;
        public int treeMaximumFullLODCount { get; set; } = 50;
        public float detailObjectDistance { get; set; } = 80f;
        public float detailObjectDensity { get; set; } = 1f;
        public float heightmapPixelError { get; set; } = 5f;
        public float basemapDistance { get; set; } = 1000f;
        public bool drawHeightmap { get; set; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;

        static IEnumerable<Terrain> Live()
        {
            s_All.RemoveAll(t => !IsAlive(t) || t.gameObject == null || t.gameObject.m_Destroyed);
            return s_All.Where(t => t.isActiveAndEnabled);
        }
        public static Terrain activeTerrain => Live().FirstOrDefault();
        public static Terrain[] activeTerrains => Live().ToArray();

        public Vector3 GetPosition() => transform.position;
        // Height of the surface under worldPosition relative to the terrain's own y (positions off the terrain clamp to its edge).
        public float SampleHeight(Vector3 worldPosition)
        {
            TerrainData td = terrainData;
            if (td == null) return 0f;
            Vector3 local = worldPosition - GetPosition(), size = td.size;
            return td.GetInterpolatedHeight(size.x != 0f ? local.x / size.x : 0f, size.z != 0f ? local.z / size.z : 0f);
        }
        /// <summary>
        /// Empty in this stub, unlike Unity, where Flush makes pending terrain changes take effect.
        /// </summary>
        public void Flush() { }
    }

    public partial class TerrainData : Object
    {
        int m_Res = 33;
        Vector3 m_Scale = new Vector3(1f, 600f, 1f);
        float[,] m_Heights = new float[33, 33];
        int m_AlphaRes = 16;
        float[,,] m_Alpha = new float[16, 16, 0];
        TerrainLayer[] m_Layers = new TerrainLayer[0];

        // Unity keeps heightmapScale when the resolution changes, so size follows (res - 1) * scale.
        public int heightmapResolution
        {
            get => m_Res;
            set
            {
                int res = 33;
                while (res < 4097 && res < value) res = (res - 1) * 2 + 1;
                if (res == m_Res) return;
                float[,] old = m_Heights; int oldRes = m_Res;
                m_Res = res; m_Heights = new float[res, res]; m_Lo = float.NaN;
                for (int y = 0; y < res; y++)
                    for (int x = 0; x < res; x++)
                        m_Heights[y, x] = old[Math.Min(oldRes - 1, y * (oldRes - 1) / (res - 1)), Math.Min(oldRes - 1, x * (oldRes - 1) / (res - 1))];
            }
        }
        public Vector3 size
        {
            get => new Vector3(m_Scale.x * (m_Res - 1), m_Scale.y, m_Scale.z * (m_Res - 1));
            set => m_Scale = new Vector3(value.x / (m_Res - 1), value.y, value.z / (m_Res - 1));
        }
        public Vector3 heightmapScale => m_Scale;
        float m_Lo = float.NaN, m_Hi;
        public Bounds bounds
        {
            get
            {
                if (float.IsNaN(m_Lo)) { m_Lo = float.PositiveInfinity; m_Hi = float.NegativeInfinity; foreach (float h in m_Heights) { m_Lo = Math.Min(m_Lo, h); m_Hi = Math.Max(m_Hi, h); } }
                float lo = m_Lo, hi = m_Hi;
                Vector3 s = size;
                return PhysicsGeometry.FromMinMax(new Vector3(0f, lo * s.y, 0f), new Vector3(s.x, hi * s.y, s.z));
            }
        }

        // ---- heights (normalised 0..1, indexed [y, x]) ----
        public float GetHeight(int x, int y) => m_Heights[Mathf.Clamp(y, 0, m_Res - 1), Mathf.Clamp(x, 0, m_Res - 1)] * m_Scale.y;
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > m_Res || yBase + height > m_Res)
                throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
            var r = new float[height, width];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = m_Heights[yBase + y, xBase + x];
            return r;
        }
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            if (heights == null) throw new NullReferenceException();
            int h = heights.GetLength(0), w = heights.GetLength(1);
            if (xBase < 0 || yBase < 0 || xBase + w > m_Res || yBase + h > m_Res) throw new ArgumentException("X or Y base out of bounds. Setting up to " + (xBase + w) + "x" + (yBase + h) + " while map size is " + m_Res + "x" + m_Res);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) m_Heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
            m_Lo = float.NaN;
        }
        // Bilinear height in world units at normalised coordinates (clamped to the terrain).
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (m_Res - 1), fy = Mathf.Clamp01(y) * (m_Res - 1);
            int x0 = Math.Min((int)fx, m_Res - 2), y0 = Math.Min((int)fy, m_Res - 2);
            float tx = fx - x0, ty = fy - y0;
            float a = m_Heights[y0, x0] + (m_Heights[y0, x0 + 1] - m_Heights[y0, x0]) * tx;
            float b = m_Heights[y0 + 1, x0] + (m_Heights[y0 + 1, x0 + 1] - m_Heights[y0 + 1, x0]) * tx;
            return (a + (b - a) * ty) * m_Scale.y;
        }
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float dx = 1f / (m_Res - 1), dy = dx;
            Vector3 s = size;
            float hl = GetInterpolatedHeight(x - dx, y), hr = GetInterpolatedHeight(x + dx, y);
            float hd = GetInterpolatedHeight(x, y - dy), hu = GetInterpolatedHeight(x, y + dy);
            float wx = (Mathf.Clamp01(x + dx) - Mathf.Clamp01(x - dx)) * s.x, wz = (Mathf.Clamp01(y + dy) - Mathf.Clamp01(y - dy)) * s.z;
            float gx = wx > 0f ? (hr - hl) / wx : 0f, gz = wz > 0f ? (hu - hd) / wz : 0f;
            return new Vector3(-gx, 1f, -gz).normalized;
        }
        public float GetSteepness(float x, float y) => Vector3.Angle(GetInterpolatedNormal(x, y), Vector3.up);

        // ---- alphamaps ([y, x, layer]) ----
        public int alphamapResolution
        {
            get => m_AlphaRes;
            set
            {
                int res = 16;
                while (res < 4096 && res * 3 / 2 < value) res *= 2;
                if (res == m_AlphaRes) return;
                m_AlphaRes = res;
                m_Alpha = NewAlpha(res, alphamapLayers);
            }
        }
        public int alphamapWidth => m_AlphaRes;
        public int alphamapHeight => m_AlphaRes;
        public int alphamapLayers => m_Alpha.GetLength(2);
        static float[,,] NewAlpha(int res, int layers)
        {
            var a = new float[res, res, layers];
            if (layers > 0) for (int y = 0; y < res; y++) for (int x = 0; x < res; x++) a[y, x, 0] = 1f;
            return a;
        }
        void ResizeLayers(int layers)
        {
            int old = alphamapLayers;
            if (layers == old) return;
            if (old == 0) { m_Alpha = NewAlpha(m_AlphaRes, layers); return; }
            var a = new float[m_AlphaRes, m_AlphaRes, layers];
            for (int y = 0; y < m_AlphaRes; y++) for (int x = 0; x < m_AlphaRes; x++) for (int l = 0; l < Math.Min(old, layers); l++) a[y, x, l] = m_Alpha[y, x, l];
            m_Alpha = a;
        }
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > m_AlphaRes || y + height > m_AlphaRes)
                throw new ArgumentException("Invalid argument for GetAlphaMaps");
            int layers = alphamapLayers;
            var r = new float[height, width, layers];
            for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) for (int l = 0; l < layers; l++) r[j, i, l] = m_Alpha[y + j, x + i, l];
            return r;
        }
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int h = map.GetLength(0), w = map.GetLength(1), layers = map.GetLength(2);
            if (x < 0 || y < 0 || x + w > m_AlphaRes || y + h > m_AlphaRes) throw new ArgumentException("X or Y base out of bounds.");
            if (layers > alphamapLayers) ResizeLayers(layers);
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) for (int l = 0; l < layers; l++) m_Alpha[y + j, x + i, l] = map[j, i, l];
        }
        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])m_Layers.Clone();
            set { m_Layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0]; ResizeLayers(m_Layers.Length); }
        }

        // ---- trees and details ----
        public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
        public DetailPrototype[] detailPrototypes { get; set; } = new DetailPrototype[0];
        /// <summary>
        /// Empty here, unlike Unity, which reloads the values of the prototypes held in the
        /// TerrainData.
        /// </summary>
        public void RefreshPrototypes() { }
    }

    public partial class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Texture2D normalMapTexture { get; set; }
        public Texture2D maskMapTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public Vector2 tileOffset { get; set; }
        public Color specular { get; set; } = Color.black;
        public float metallic { get; set; }
        public float smoothness { get; set; }
        public float normalScale { get; set; } = 1f;
    }

    public sealed partial class TreePrototype
    {
        public GameObject prefab { get; set; }
        public float bendFactor { get; set; }
    }

    public sealed partial class DetailPrototype
    {
        public GameObject prototype { get; set; }
        public Texture2D prototypeTexture { get; set; }
        public bool usePrototypeMesh { get; set; }
    }

    public partial class TerrainCollider : Collider
    {
        const float Thickness = 1f;   // how far below the surface something still counts as touching it
        public TerrainData terrainData { get; set; }

        internal override Bounds WorldBounds()
        {
            if (terrainData == null) return new Bounds(transform.position, Vector3.zero);
            Bounds b = terrainData.bounds;
            b.center += transform.position;
            return b;
        }
        internal override float Distance(Vector3 p, out Vector3 closest, out Vector3 normal)
        {
            closest = p; normal = Vector3.up;
            TerrainData td = terrainData;
            if (td == null) return float.PositiveInfinity;
            Vector3 o = transform.position, size = td.size, l = p - o;
            float cx = Mathf.Clamp(l.x, 0f, size.x), cz = Mathf.Clamp(l.z, 0f, size.z);
            float u = size.x > 0f ? cx / size.x : 0f, v = size.z > 0f ? cz / size.z : 0f;
            if (cx != l.x || cz != l.z)
            {
                // Off the terrain: the horizontal gap to its edge never overestimates the distance.
                Vector3 gap = new Vector3(l.x - cx, 0f, l.z - cz);
                closest = o + new Vector3(cx, td.GetInterpolatedHeight(u, v), cz);
                normal = gap.normalized;
                return gap.magnitude;
            }
            Vector3 n = td.GetInterpolatedNormal(u, v);
            float d = (l.y - td.GetInterpolatedHeight(u, v)) * n.y;
            if (d < -Thickness) return float.PositiveInfinity;
            closest = p - n * d; normal = n;
            return d;
        }
        internal override bool RaycastShape(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            if (!SweepSphere(o, d, max, 0f, out float s, out Vector3 n, out bool inside) || inside) return false;
            hit.m_Point = o + d * s; hit.m_Normal = n; hit.m_Distance = s; hit.m_Face = -1;
            return true;
        }
        // The heightfield is not convex: march in steps of half a heightmap cell (or to the tangent plane), then bisect the crossing.
        internal override bool SweepSphere(Vector3 p0, Vector3 dir, float len, float r, out float s, out Vector3 normal, out bool startOverlap)
        {
            s = 0f; normal = Vector3.up; startOverlap = false;
            TerrainData td = terrainData;
            if (td == null) return false;
            Bounds b = WorldBounds();
            Vector3 pad = Vector3.one * (r + Thickness);
            if (!PhysicsGeometry.RayBox(p0, dir, b.min - pad, b.max + pad, out float t0, out float t1, out _, out _) || t1 < 0f || t0 > len) return false;
            float end = Math.Min(len, t1), lastStep = 0f;
            s = Math.Max(0f, t0);
            bool atStart = s == 0f;
            Vector3 size = td.size;
            float cell = Math.Min(size.x, size.z) / (td.heightmapResolution - 1);
            float horiz = (float)Math.Sqrt(dir.x * dir.x + dir.z * dir.z);
            float cap = horiz > 1e-4f ? cell * 0.5f / horiz : float.PositiveInfinity;
            for (int i = 0; i < 100000; i++)
            {
                float dist = Distance(p0 + dir * s, out _, out normal) - r;
                float approach = -Vector3.Dot(dir, normal);
                if (!float.IsInfinity(dist) && dist < -PhysicsGeometry.Eps && i > 0)
                {
                    float lo = Math.Max(0f, s - lastStep), hi = s;
                    for (int k = 0; k < 30; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        float dm = Distance(p0 + dir * mid, out _, out _) - r;
                        if (dm > 0f && !float.IsInfinity(dm)) lo = mid; else hi = mid;
                    }
                    s = lo;
                    Distance(p0 + dir * s, out _, out normal);
                    return true;
                }
                if (dist <= PhysicsGeometry.Eps)
                {
                    startOverlap = i == 0 && atStart && dist < -PhysicsGeometry.Eps;
                    if (approach > 1e-6f || startOverlap) return true;
                }
                if (s >= end) return false;
                float step = approach > 1e-6f && dist > PhysicsGeometry.Eps ? dist / approach : float.PositiveInfinity;
                step = Math.Max(Math.Min(step, Math.Max(dist, cap)), 1e-4f);
                lastStep = Math.Min(step, end - s);
                s += lastStep;
            }
            return false;
        }
    }
}
