// Stand-in for the geometry inside Unity's physics engine (PhysX): closest points, ray/box tests and the sphere sweep by conservative advancement.
using System;

namespace UnityEngine
{
    internal delegate float DistFn(Vector3 p, out Vector3 closest, out Vector3 normal);

    internal static class PhysicsGeometry
    {
        internal const float Eps = 1e-4f;

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        internal static Bounds FromMinMax(Vector3 min, Vector3 max) => new Bounds((min + max) * 0.5f, max - min);
        internal static bool Overlaps(Bounds a, Vector3 min, Vector3 max) =>
            a.min.x <= max.x && a.max.x >= min.x && a.min.y <= max.y && a.max.y >= min.y && a.min.z <= max.z && a.max.z >= min.z;

        // A capsule as its core segment a-b and radius r: world bounds, and signed distance from p with the closest surface point.
        internal static Bounds CapsuleBounds(Vector3 a, Vector3 b, float r) => FromMinMax(Min(a, b) - Vector3.one * r, Max(a, b) + Vector3.one * r);
        internal static float CapsuleDistance(Vector3 p, Vector3 a, Vector3 b, float r, out Vector3 closest, out Vector3 normal)
        {
            Vector3 s = ClosestOnSegment(p, a, b), d = p - s; float m = d.magnitude;
            normal = m > 1e-7f ? d / m : Vector3.up;
            closest = s + normal * r;
            return m - r;
        }
        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = Vector3.Dot(ab, ab);
            if (l2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        // Ericson, Real-Time Collision Detection 5.1.5.
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        internal static float TriangleDistance(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 closest, out Vector3 normal)
        {
            closest = ClosestOnTriangle(p, a, b, c);
            Vector3 d = p - closest;
            float m = d.magnitude;
            if (m > 1e-7f) { normal = d / m; return m; }
            normal = Vector3.Cross(b - a, c - a).normalized;
            return 0f;
        }

        // Möller–Trumbore; front faces only unless both sides are asked for (Unity's face normal is Cross(b - a, c - a)).
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool backfaces, out float t, out float u, out float v)
        {
            t = u = v = 0f;
            Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) < 1e-12f) return false;
            if (!backfaces && det < 0f) return false;   // det > 0: the ray meets the front face
            float inv = 1f / det;
            Vector3 tv = o - a;
            u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(tv, e1);
            v = Vector3.Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0f;
        }

        // Slab test against an axis-aligned box; tmin/tmax along the ray, axis/sign of the entry face.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tmin, out float tmax, out int axis, out float sign)
        {
            tmin = float.NegativeInfinity; tmax = float.PositiveInfinity; axis = -1; sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            return true;
        }

        // Sphere of radius r moving from p0 along dir (unit) for len against a convex shape given by its
        // distance: steps to the separating plane at the closest point, which never passes into the shape.
        internal static bool SweepConvex(DistFn f, Vector3 p0, Vector3 dir, float len, float r, out float s, out Vector3 normal, out bool startOverlap)
        {
            s = 0f; startOverlap = false;
            for (int i = 0; i < 64; i++)
            {
                float d = f(p0 + dir * s, out _, out normal) - r;
                float approach = -Vector3.Dot(dir, normal);
                if (d <= Eps)
                {
                    startOverlap = i == 0 && d < -Eps;
                    return approach > 1e-6f || startOverlap;
                }
                if (approach <= 1e-6f) return false;
                s += d / approach;
                if (s > len) return false;
            }
            f(p0 + dir * s, out _, out normal);
            return true;
        }
    }
}
