// Stand-in for Unity's Collider and its shapes (BoxCollider, SphereCollider, CapsuleCollider, MeshCollider): world-space geometry
// that Physics queries, rigidbodies and character controllers test against.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();
        PhysicsMaterial m_Material;
        [EngineState] bool m_OwnMaterial;

        public Collider() { s_All.Add(this); Physics.Hook(); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial sharedMaterial { get => m_Material; set { m_Material = value; m_OwnMaterial = false; } }
        public PhysicsMaterial material
        {
            get
            {
                if (m_Material == null || !m_OwnMaterial)
                {
                    PhysicsMaterial src = m_Material ?? PhysicsMaterial.s_Default;
                    m_Material = new PhysicsMaterial(src.name + " (Instance)")
                    { bounciness = src.bounciness, dynamicFriction = src.dynamicFriction, staticFriction = src.staticFriction, frictionCombine = src.frictionCombine, bounceCombine = src.bounceCombine };
                    m_OwnMaterial = true;
                }
                return m_Material;
            }
            set { m_Material = value; m_OwnMaterial = true; }
        }
        internal PhysicsMaterial EffectiveMaterial => m_Material ?? PhysicsMaterial.s_Default;

        public Rigidbody attachedRigidbody
        {
            get
            {
                if (gameObject == null) return null;
                for (Transform t = transform; t != null; t = t.parent)
                    foreach (Component c in t.gameObject.m_Components)
                        if (c is Rigidbody rb && IsAlive(rb)) return rb;
                return null;
            }
        }
        public Bounds bounds => IsLive ? WorldBounds() : new Bounds(Vector3.zero, Vector3.zero);

        internal bool IsLive => IsAlive(this) && gameObject != null && !gameObject.m_Destroyed && enabled && gameObject.activeInHierarchy;

        public Vector3 ClosestPoint(Vector3 position)
        {
            ClearRegion();
            float d = Distance(position, out Vector3 cp, out _);
            return d <= 0f && !(this is MeshCollider) && !(this is TerrainCollider) ? position : cp;
        }
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds;
            return PhysicsGeometry.Max(b.min, PhysicsGeometry.Min(b.max, position));
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IsLive || ray.direction.sqrMagnitude < 1e-12f) return false;
            ClearRegion();
            if (!RaycastShape(ray.origin, ray.direction, maxDistance, ref hitInfo)) return false;
            hitInfo.m_Collider = this;
            return true;
        }

        // ---- shape interface (world space) ----
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        // Signed distance from p to the surface (negative inside), the closest surface point and the outward normal there.
        internal virtual float Distance(Vector3 p, out Vector3 closest, out Vector3 normal) { closest = transform.position; normal = Vector3.up; return float.PositiveInfinity; }
        internal virtual bool RaycastShape(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            if (!PhysicsGeometry.SweepConvex(Distance, o, d, max, 0f, out float s, out Vector3 n, out bool inside) || inside) return false;
            hit.m_Point = o + d * s; hit.m_Normal = n; hit.m_Distance = s; hit.m_Face = -1;
            return true;
        }
        internal virtual bool SweepSphere(Vector3 p0, Vector3 dir, float len, float r, out float s, out Vector3 normal, out bool startOverlap) =>
            PhysicsGeometry.SweepConvex(Distance, p0, dir, len, r, out s, out normal, out startOverlap);
        // Meshes and terrains limit their triangle work to a region before a run of Distance/Sweep calls.
        internal virtual void PrepareRegion(Vector3 min, Vector3 max) { }
        internal virtual void ClearRegion() { }

        internal static float ScaleRadius(Vector3 s, int axis)
        {
            s = PhysicsGeometry.Abs(s);
            return axis == 0 ? Math.Max(s.y, s.z) : axis == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        void Frame(out Vector3 c, out Quaternion q, out Vector3 he)
        {
            c = transform.TransformPoint(center); q = transform.rotation;
            he = PhysicsGeometry.Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f;
        }
        internal override Bounds WorldBounds()
        {
            Frame(out Vector3 c, out Quaternion q, out Vector3 he);
            Vector3 ext = PhysicsGeometry.Abs(q * new Vector3(he.x, 0, 0)) + PhysicsGeometry.Abs(q * new Vector3(0, he.y, 0)) + PhysicsGeometry.Abs(q * new Vector3(0, 0, he.z));
            return new Bounds(c, ext * 2f);
        }
        internal override float Distance(Vector3 p, out Vector3 closest, out Vector3 normal)
        {
            Frame(out Vector3 c, out Quaternion q, out Vector3 he);
            Vector3 l = Quaternion.Inverse(q) * (p - c);
            Vector3 cl = PhysicsGeometry.Max(-he, PhysicsGeometry.Min(he, l));
            Vector3 diff = l - cl;
            float m = diff.magnitude;
            if (m > 1e-7f) { closest = c + q * cl; normal = q * (diff / m); return m; }
            int axis = 0; float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++) { float gap = he[i] - Math.Abs(l[i]); if (gap < best) { best = gap; axis = i; } }
            Vector3 nl = Vector3.zero; nl[axis] = l[axis] >= 0f ? 1f : -1f;
            Vector3 onFace = l; onFace[axis] = he[axis] * nl[axis];
            closest = c + q * onFace; normal = q * nl;
            return -best;
        }
        internal override bool RaycastShape(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            Frame(out Vector3 c, out Quaternion q, out Vector3 he);
            Quaternion iq = Quaternion.Inverse(q);
            if (!PhysicsGeometry.RayBox(iq * (o - c), iq * d, -he, he, out float t0, out _, out int axis, out float sign)) return false;
            if (axis < 0 || t0 < 0f || t0 > max) return false;
            Vector3 nl = Vector3.zero; nl[axis] = sign;
            hit.m_Point = o + d * t0; hit.m_Normal = q * nl; hit.m_Distance = t0; hit.m_Face = -1;
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius => Math.Abs(radius) * PhysicsGeometry.MaxAbs(transform.lossyScale);
        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override float Distance(Vector3 p, out Vector3 closest, out Vector3 normal)
        {
            Vector3 c = WorldCenter, d = p - c; float r = WorldRadius, m = d.magnitude;
            normal = m > 1e-7f ? d / m : Vector3.up;
            closest = c + normal * r;
            return m - r;
        }
        internal override bool RaycastShape(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            Vector3 c = WorldCenter, oc = o - c; float r = WorldRadius;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc < 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > max) return false;
            hit.m_Point = o + d * t; hit.m_Normal = (hit.m_Point - c).normalized; hit.m_Distance = t; hit.m_Face = -1;
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = Math.Abs(radius) * ScaleRadius(s, direction);
            float half = Math.Max(0f, Math.Abs(height * s[direction]) * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis;
            a = c - w * half; b = c + w * half;
        }
        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return PhysicsGeometry.CapsuleBounds(a, b, r);
        }
        internal override float Distance(Vector3 p, out Vector3 closest, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return PhysicsGeometry.CapsuleDistance(p, a, b, r, out closest, out normal);
        }
    }

    public partial class MeshCollider : Collider
    {
        Mesh m_Mesh;
        [EngineState] Vector3[] m_SrcVerts, m_World;
        [EngineState] int[] m_Tris;
        [EngineState] Matrix4x4 m_Matrix;
        [EngineState] Bounds m_Bounds;
        [EngineState] int m_Stamp = -1;
        [EngineState] Mesh m_CachedMesh;
        [EngineState] List<int> m_Region;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Stamp = -1; } }
        /// <summary>
        /// The convex flag is only stored: Distance, RaycastShape and SweepSphere below always work
        /// on the mesh's own triangles, whereas Unity tests a convex MeshCollider against the
        /// convex hull of its mesh.
        /// </summary>
        public bool convex { get; set; }

        // The world triangles are rebuilt when the mesh, its vertices or the transform change (checked once per physics stamp).
        internal bool Ensure()
        {
            if (m_Mesh == null) { m_World = null; return false; }
            Matrix4x4 m = transform.localToWorldMatrix;
            if (m_Stamp == Physics.s_Stamp && ReferenceEquals(m_CachedMesh, m_Mesh) && m == m_Matrix && m_World != null) return true;
            Vector3[] v = m_Mesh.vertices; int[] t = m_Mesh.triangles;
            bool same = ReferenceEquals(m_CachedMesh, m_Mesh) && m == m_Matrix && m_World != null && Same(v, m_SrcVerts) && Same(t, m_Tris);
            m_Stamp = Physics.s_Stamp;
            if (same) return true;
            m_CachedMesh = m_Mesh; m_Matrix = m; m_SrcVerts = v; m_Tris = t ?? new int[0];
            m_World = new Vector3[v?.Length ?? 0];
            Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
            for (int i = 0; i < m_World.Length; i++)
            {
                m_World[i] = m.MultiplyPoint3x4(v[i]);
                min = PhysicsGeometry.Min(min, m_World[i]); max = PhysicsGeometry.Max(max, m_World[i]);
            }
            m_Bounds = m_World.Length > 0 ? PhysicsGeometry.FromMinMax(min, max) : new Bounds(transform.position, Vector3.zero);
            return true;
        }
        static bool Same<T>(T[] a, T[] b) where T : IEquatable<T>
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!a[i].Equals(b[i])) return false;
            return true;
        }
        internal int TriangleCount => m_Tris == null ? 0 : m_Tris.Length / 3;
        internal void Triangle(int i, out Vector3 a, out Vector3 b, out Vector3 c) { a = m_World[m_Tris[3 * i]]; b = m_World[m_Tris[3 * i + 1]]; c = m_World[m_Tris[3 * i + 2]]; }

        internal override Bounds WorldBounds() => Ensure() ? m_Bounds : new Bounds(transform.position, Vector3.zero);
        internal override void PrepareRegion(Vector3 min, Vector3 max)
        {
            if (m_Region == null) m_Region = new List<int>(); else m_Region.Clear();
            if (!Ensure()) return;
            for (int i = 0; i < TriangleCount; i++)
            {
                Triangle(i, out Vector3 a, out Vector3 b, out Vector3 c);
                Vector3 tmin = PhysicsGeometry.Min(a, PhysicsGeometry.Min(b, c)), tmax = PhysicsGeometry.Max(a, PhysicsGeometry.Max(b, c));
                if (tmin.x <= max.x && tmax.x >= min.x && tmin.y <= max.y && tmax.y >= min.y && tmin.z <= max.z && tmax.z >= min.z) m_Region.Add(i);
            }
        }
        internal override void ClearRegion() { m_Region = null; }
        IEnumerable<int> RegionTriangles()
        {
            if (m_Region != null) { foreach (int i in m_Region) yield return i; yield break; }
            for (int i = 0; i < TriangleCount; i++) yield return i;
        }
        internal override float Distance(Vector3 p, out Vector3 closest, out Vector3 normal)
        {
            closest = p; normal = Vector3.up;
            if (!Ensure()) return float.PositiveInfinity;
            float best = float.PositiveInfinity;
            foreach (int i in RegionTriangles())
            {
                Triangle(i, out Vector3 a, out Vector3 b, out Vector3 c);
                float d = PhysicsGeometry.TriangleDistance(p, a, b, c, out Vector3 cp, out Vector3 n);
                if (d < best) { best = d; closest = cp; normal = n; }
            }
            return best;
        }
        internal override bool RaycastShape(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            if (!Ensure()) return false;
            if (!PhysicsGeometry.RayBox(o, d, m_Bounds.min - Vector3.one * 1e-3f, m_Bounds.max + Vector3.one * 1e-3f, out float b0, out float b1, out _, out _) || b1 < 0f || b0 > max) return false;
            bool any = false; float bestT = max;
            for (int i = 0; i < TriangleCount; i++)
            {
                Triangle(i, out Vector3 a, out Vector3 b, out Vector3 c);
                if (PhysicsGeometry.RayTriangle(o, d, a, b, c, Physics.queriesHitBackfaces, out float t, out float u, out float v) && t <= bestT)
                {
                    bestT = t; any = true;
                    Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                    hit.m_Point = o + d * t; hit.m_Normal = Vector3.Dot(n, d) > 0f ? -n : n; hit.m_Distance = t; hit.m_Face = i;
                    hit.m_Bary = new Vector3(1f - u - v, u, v);
                }
            }
            return any;
        }
        internal override bool SweepSphere(Vector3 p0, Vector3 dir, float len, float r, out float s, out Vector3 normal, out bool startOverlap)
        {
            s = float.PositiveInfinity; normal = Vector3.up; startOverlap = false;
            if (!Ensure()) return false;
            bool any = false;
            foreach (int i in RegionTriangles())
            {
                Triangle(i, out Vector3 a, out Vector3 b, out Vector3 c);
                float Dist(Vector3 p, out Vector3 cp, out Vector3 n) => PhysicsGeometry.TriangleDistance(p, a, b, c, out cp, out n);
                if (PhysicsGeometry.SweepConvex(Dist, p0, dir, len, r, out float ts, out Vector3 tn, out bool so) && ts < s)
                { s = ts; normal = tn; startOverlap = so; any = true; }
            }
            return any;
        }
    }
}
