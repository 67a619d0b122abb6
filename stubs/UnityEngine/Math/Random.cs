// Stand-in for Unity's Random (UnityEngine): Xorshift128 generator with Unity's ranges and helpers.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        static uint s0, s1, s2, s3;

        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253U + 1;
            s2 = s1 * 1812433253U + 1;
            s3 = s2 * 1812433253U + 1;
        }

        static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        public static float value { get { return (Next() & 0x007FFFFF) * (1.0f / 8388607.0f); } }

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return (1.0f - t) * minInclusive + t * maxInclusive;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
                return (int)((long)minInclusive + Next() % (uint)((long)maxExclusive - minInclusive));
            if (minInclusive > maxExclusive)
                return (int)((long)minInclusive - Next() % (uint)((long)minInclusive - maxExclusive));
            return minInclusive;
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                float z = Range(-1.0f, 1.0f);
                float a = Range(0.0f, 2.0f * Mathf.PI);
                float r = (float)Math.Sqrt(1.0f - z * z);
                var v = new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
                return v * (float)Math.Pow(value, 1.0 / 3.0);
            }
        }

        public static Color ColorHSV() { return ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f); }

        /// <summary>
        /// This eight-range overload is private here, while Unity makes it public; in this stub
        /// only the parameterless ColorHSV reaches it, with hue, saturation and value each spanning
        /// 0 to 1 and alpha fixed at 1.
        /// </summary>
        static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, value);
            float s = Mathf.Lerp(saturationMin, saturationMax, value);
            float v = Mathf.Lerp(valueMin, valueMax, value);
            Color c = Color.HSVToRGB(h, s, v, true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
