// Stand-in for Unity's Quaternion (UnityEngine): rotations with Unity's conventions (left-handed, Euler order Z, X, Y).
using System;
using System.Globalization;

namespace UnityEngine
{
    public partial struct Quaternion : IEquatable<Quaternion>
    {
        public const float kEpsilon = 0.000001F;

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0F, 0F, 0F, 1F); } }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float x = rotation.x * 2F, y = rotation.y * 2F, z = rotation.z * 2F;
            float xx = rotation.x * x, yy = rotation.y * y, zz = rotation.z * z;
            float xy = rotation.x * y, xz = rotation.x * z, yz = rotation.y * z;
            float wx = rotation.w * x, wy = rotation.w * y, wz = rotation.w * z;
            Vector3 res;
            res.x = (1F - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z;
            res.y = (xy + wz) * point.x + (1F - (xx + zz)) * point.y + (yz - wx) * point.z;
            res.z = (xz - wy) * point.x + (yz + wx) * point.y + (1F - (xx + yy)) * point.z;
            return res;
        }

        static bool IsEqualUsingDot(float dot) { return dot > 1.0f - kEpsilon; }

        public static bool operator ==(Quaternion lhs, Quaternion rhs) { return IsEqualUsingDot(Dot(lhs, rhs)); }
        public static bool operator !=(Quaternion lhs, Quaternion rhs) { return !(lhs == rhs); }

        public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1.0F);
            return IsEqualUsingDot(dot) ? 0.0f : (float)Math.Acos(dot) * 2.0F * Mathf.Rad2Deg;
        }

        public static Quaternion Inverse(Quaternion rotation) { return new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w); }

        static Quaternion Normalize(Quaternion q)
        {
            float mag = (float)Math.Sqrt(Dot(q, q));
            if (mag < Mathf.Epsilon) return identity;
            return new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
        }

        public Quaternion normalized { get { return Normalize(this); } }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float mag = axis.magnitude;
            if (mag < 0.000001F) return identity;
            float half = angle * Mathf.Deg2Rad * 0.5F;
            float s = (float)Math.Sin(half) / mag;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion Euler(float x, float y, float z) { return Euler(new Vector3(x, y, z)); }

        public static Quaternion Euler(Vector3 euler)
        {
            float hx = euler.x * Mathf.Deg2Rad * 0.5F, hy = euler.y * Mathf.Deg2Rad * 0.5F, hz = euler.z * Mathf.Deg2Rad * 0.5F;
            var qx = new Quaternion((float)Math.Sin(hx), 0F, 0F, (float)Math.Cos(hx));
            var qy = new Quaternion(0F, (float)Math.Sin(hy), 0F, (float)Math.Cos(hy));
            var qz = new Quaternion(0F, 0F, (float)Math.Sin(hz), (float)Math.Cos(hz));
            return qy * qx * qz;
        }

        public Vector3 eulerAngles
        {
            get
            {
                float m01, m02, m10, m11, m12, m00, m22;
                ToMatrix(this, out m00, out m01, out m02, out m10, out m11, out m12, out _, out _, out m22);
                float ex, ey, ez;
                if (m12 < 0.999F)
                {
                    if (m12 > -0.999F)
                    {
                        ex = (float)Math.Asin(-m12);
                        ey = (float)Math.Atan2(m02, m22);
                        ez = (float)Math.Atan2(m10, m11);
                    }
                    else
                    {
                        ex = Mathf.PI * 0.5F;
                        ey = (float)Math.Atan2(m01, m00);
                        ez = 0F;
                    }
                }
                else
                {
                    ex = -Mathf.PI * 0.5F;
                    ey = (float)Math.Atan2(-m01, m00);
                    ez = 0F;
                }
                return new Vector3(MakePositive(ex) * Mathf.Rad2Deg, MakePositive(ey) * Mathf.Rad2Deg, MakePositive(ez) * Mathf.Rad2Deg);
            }
        }

        static float MakePositive(float a)
        {
            const float negativeFlip = -0.0001F;
            const float positiveFlip = Mathf.PI * 2.0F - 0.0001F;
            if (a < negativeFlip) a += 2.0F * Mathf.PI;
            else if (a > positiveFlip) a -= 2.0F * Mathf.PI;
            return a;
        }

        static void ToMatrix(Quaternion q, out float m00, out float m01, out float m02, out float m10, out float m11, out float m12, out float m20, out float m21, out float m22)
        {
            float x = q.x * 2F, y = q.y * 2F, z = q.z * 2F;
            float xx = q.x * x, yy = q.y * y, zz = q.z * z;
            float xy = q.x * y, xz = q.x * z, yz = q.y * z;
            float wx = q.w * x, wy = q.w * y, wz = q.w * z;
            m00 = 1F - (yy + zz); m01 = xy - wz; m02 = xz + wy;
            m10 = xy + wz; m11 = 1F - (xx + zz); m12 = yz - wx;
            m20 = xz - wy; m21 = yz + wx; m22 = 1F - (xx + yy);
        }

        static Quaternion FromMatrix(float[,] m)
        {
            float trace = m[0, 0] + m[1, 1] + m[2, 2];
            var q = new float[4];
            if (trace > 0.0f)
            {
                float root = (float)Math.Sqrt(trace + 1.0f);
                q[3] = 0.5f * root;
                root = 0.5f / root;
                q[0] = (m[2, 1] - m[1, 2]) * root;
                q[1] = (m[0, 2] - m[2, 0]) * root;
                q[2] = (m[1, 0] - m[0, 1]) * root;
            }
            else
            {
                int[] next = { 1, 2, 0 };
                int i = 0;
                if (m[1, 1] > m[0, 0]) i = 1;
                if (m[2, 2] > m[i, i]) i = 2;
                int j = next[i], k = next[j];
                float root = (float)Math.Sqrt(m[i, i] - m[j, j] - m[k, k] + 1.0f);
                q[i] = 0.5f * root;
                root = 0.5f / root;
                q[3] = (m[k, j] - m[j, k]) * root;
                q[j] = (m[j, i] + m[i, j]) * root;
                q[k] = (m[k, i] + m[i, k]) * root;
            }
            return Normalize(new Quaternion(q[0], q[1], q[2], q[3]));
        }

        static float[,] FromToMatrix(Vector3 from, Vector3 to)
        {
            var mtx = new float[3, 3];
            Vector3 v = Vector3.Cross(from, to);
            float e = Vector3.Dot(from, to);
            float f = e < 0 ? -e : e;
            if (f > 1.0f - 0.000001f)
            {
                var fr = new[] { from.x, from.y, from.z };
                var t = new[] { to.x, to.y, to.z };
                var x = new[] { Math.Abs(from.x), Math.Abs(from.y), Math.Abs(from.z) };
                if (x[0] < x[1])
                {
                    if (x[0] < x[2]) { x[0] = 1; x[1] = x[2] = 0; }
                    else { x[2] = 1; x[0] = x[1] = 0; }
                }
                else
                {
                    if (x[1] < x[2]) { x[1] = 1; x[0] = x[2] = 0; }
                    else { x[2] = 1; x[0] = x[1] = 0; }
                }
                var u = new float[3];
                var w = new float[3];
                for (int i = 0; i < 3; i++) { u[i] = x[i] - fr[i]; w[i] = x[i] - t[i]; }
                float c1 = 2.0f / (u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
                float c2 = 2.0f / (w[0] * w[0] + w[1] * w[1] + w[2] * w[2]);
                float c3 = c1 * c2 * (u[0] * w[0] + u[1] * w[1] + u[2] * w[2]);
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                        mtx[i, j] = -c1 * u[i] * u[j] - c2 * w[i] * w[j] + c3 * w[i] * u[j];
                    mtx[i, i] += 1.0f;
                }
            }
            else
            {
                float h = 1.0f / (1.0f + e);
                float hvx = h * v.x, hvz = h * v.z;
                float hvxy = hvx * v.y, hvxz = hvx * v.z, hvyz = hvz * v.y;
                mtx[0, 0] = e + hvx * v.x; mtx[0, 1] = hvxy - v.z; mtx[0, 2] = hvxz + v.y;
                mtx[1, 0] = hvxy + v.z; mtx[1, 1] = e + h * v.y * v.y; mtx[1, 2] = hvyz - v.x;
                mtx[2, 0] = hvxz - v.y; mtx[2, 1] = hvyz + v.x; mtx[2, 2] = e + hvz * v.z;
            }
            return mtx;
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            float fromMag = fromDirection.magnitude, toMag = toDirection.magnitude;
            if (fromMag < Vector3.kEpsilon || toMag < Vector3.kEpsilon) return identity;
            return FromMatrix(FromToMatrix(fromDirection / fromMag, toDirection / toMag));
        }

        public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            float mag = forward.magnitude;
            // A zero-length forward returns identity silently here; Unity also returns identity
            // but logs "Look rotation viewing vector is zero".
            if (mag < Vector3.kEpsilon) return identity;
            Vector3 z = forward / mag;
            Vector3 x = Vector3.Cross(upwards, z);
            float xMag = x.magnitude;
            if (xMag >= Vector3.kEpsilon)
            {
                x /= xMag;
                Vector3 y = Vector3.Cross(z, x);
                float ySqr = y.sqrMagnitude;
                if (Math.Abs(ySqr - 1.0F) <= 0.000001F)
                {
                    var m = new float[3, 3]
                    {
                        { x.x, y.x, z.x },
                        { x.y, y.y, z.y },
                        { x.z, y.z, z.z }
                    };
                    return FromMatrix(m);
                }
            }
            return FromMatrix(FromToMatrix(Vector3.forward, z));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) { return SlerpUnclamped(a, b, Mathf.Clamp01(t)); }

        static Quaternion SlerpUnclamped(Quaternion q1, Quaternion q2, float t)
        {
            float dot = Dot(q1, q2);
            if (dot < 0.0f)
            {
                dot = -dot;
                q2 = new Quaternion(-q2.x, -q2.y, -q2.z, -q2.w);
            }
            if (dot < 0.95f)
            {
                float angle = (float)Math.Acos(dot);
                float sinadiv = 1.0f / (float)Math.Sin(angle);
                float sinat = (float)Math.Sin(angle * t);
                float sinaomt = (float)Math.Sin(angle * (1.0f - t));
                return new Quaternion(
                    (q1.x * sinaomt + q2.x * sinat) * sinadiv,
                    (q1.y * sinaomt + q2.y * sinat) * sinadiv,
                    (q1.z * sinaomt + q2.z * sinat) * sinadiv,
                    (q1.w * sinaomt + q2.w * sinat) * sinadiv);
            }
            return Normalize(new Quaternion(
                q1.x + (q2.x - q1.x) * t,
                q1.y + (q2.y - q1.y) * t,
                q1.z + (q2.z - q1.z) * t,
                q1.w + (q2.w - q1.w) * t));
        }

        public override bool Equals(object other) { return other is Quaternion q && Equals(q); }
        /// <summary>
        /// Components are compared with == here, so a NaN component makes a quaternion unequal to
        /// itself; Unity's Equals uses float.Equals, which treats NaN as equal to NaN.
        /// </summary>
        public bool Equals(Quaternion other) { return x == other.x && y == other.y && z == other.z && w == other.w; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }

        public override string ToString() { return ToString(null); }
        public string ToString(string format)
        {
            if (string.IsNullOrEmpty(format)) format = "F5";
            IFormatProvider p = CultureInfo.InvariantCulture.NumberFormat;
            return string.Format("({0}, {1}, {2}, {3})", x.ToString(format, p), y.ToString(format, p), z.ToString(format, p), w.ToString(format, p));
        }
    }
}
