/*
 * Reference swing angles for each release case. Back, Down and Follow map a 0–1 progress to arm
 * and hinge angles by monotone cubic interpolation over keyframe tables, and Points turns a pair
 * of angles into hand and club-head positions around the pivot. For each case, every table's last
 * value equals the next phase's first value, so chaining Back, Down and Follow never jumps.
 */
using System;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 릴리스 타이밍(손목 코킹) 교정용 기준 자세.
    /// 구간마다 팔각과 코킹각을 키프레임으로 두고 단조 3차(PCHIP) 보간으로 잇는다.
    /// 클럽 각 = 팔각 − 코킹각.
    /// </summary>
    public static class ReleasePoses
    {
        // 회전축에서 손까지(손이 어깨 주위로 도는 팔 궤적의 크기)
        public const float ArmLen  = 58;
        // 손에서 클럽 헤드까지(샤프트 길이)
        public const float ClubLen = 82;
        /// <summary>
        /// Fully extended distance from pivot to club head, 58 + 82 = 140.
        /// </summary>
        public const float Reach   = ArmLen + ClubLen;

        /// <summary>다운스윙 중 정점 흔적을 남길 진행도.</summary>
        public static float StampD(ReleaseCase c)
        {
            // Early stamps at its second downswing keyframe, 0.45 of the way down, where its hinge
            // has already dropped to 39.1°; the other cases stamp at impact.
            return c == ReleaseCase.Early ? DownK[1] : 1f;
        }

        public static void Back(float b, out float arm, out float hinge)
        {
            arm = Pchip(BackK, BackArm, b);
            hinge = Pchip(BackK, BackHinge, b);
        }

        public static void Down(ReleaseCase c, float d, out float arm, out float hinge)
        {
            // Only Late swaps the arm table, ending at 18° instead of 2.4°; Early differs from
            // Normal in hinge alone.
            arm = Pchip(DownK, c == ReleaseCase.Late ? DownArmLate : DownArm, d);
            float[] hinges = c == ReleaseCase.Late  ? HingeLate
                           : c == ReleaseCase.Early ? HingeEarly
                           :                          HingeNormal;
            hinge = Pchip(DownK, hinges, d);
        }

        public static void Follow(ReleaseCase c, float f, out float arm, out float hinge)
        {
            bool late = c == ReleaseCase.Late;
            arm = Pchip(FollowK, late ? FollowArmLate : FollowArm, f);
            // Late's follow-through starts at 18° arm and 29° hinge, the end of its downswing, so
            // the two phases join without a jump.
            hinge = Pchip(FollowK, late ? FollowHingeLate : FollowHinge, f);
        }

        /// <summary>코킹이 풀리는 구간인지 본다.</summary>
        public static bool InRelease(ReleaseCase c, int phase, float p)
        {
            switch (c)
            {
                case ReleaseCase.Early:
                    // Phase and p follow PoseAt: phase 0 is the downswing, phase 1 the
                    // follow-through, and p the progress within it; Late's window straddles
                    // impact.
                    return phase == 0 && p >= .08f && p <= .62f;
                case ReleaseCase.Late:
                    return (phase == 0 && p >= .93f) || (phase == 1 && p <= .32f);
                default:
                    return (phase == 0 && p >= .82f) || (phase == 1 && p <= .06f);
            }
        }

        /// <summary>팔각·코킹각에서 손과 클럽 헤드 위치를 구한다(회전축 기준, 아래쪽이 0°).</summary>
        public static void Points(float arm, float hinge,
            out float hx, out float hy, out float cx, out float cy)
        {
            // Angles are degrees with 0 pointing straight down and y up, so arm = -90 puts the
            // hands at (-58, 0).
            float club = arm - hinge;
            double armRad = arm * Math.PI / 180d;
            double clubRad = club * Math.PI / 180d;
            hx = (float)(ArmLen * Math.Sin(armRad));
            hy = (float)(-ArmLen * Math.Cos(armRad));
            cx = hx + (float)(ClubLen * Math.Sin(clubRad));
            cy = hy + (float)(-ClubLen * Math.Cos(clubRad));
        }

        static float Pchip(float[] x, float[] y, float t)
        {
            int n = x.Length;
            if (t <= x[0]) return y[0];
            if (t >= x[n - 1]) return y[n - 1];

            // Linear search for the segment; k stops at n - 2, so k + 1 is always a valid knot.
            int k = 0;
            while (k < n - 2 && t > x[k + 1]) k++;

            float h = x[k + 1] - x[k];
            float m0 = Slope(x, y, k);
            float m1 = Slope(x, y, k + 1);
            float s = (t - x[k]) / h;
            float s2 = s * s;
            float s3 = s2 * s;
            // Cubic Hermite basis on the unit parameter s, with both slopes scaled by the segment
            // width h.
            return (2f * s3 - 3f * s2 + 1f) * y[k]
                 + (s3 - 2f * s2 + s) * h * m0
                 + (-2f * s3 + 3f * s2) * y[k + 1]
                 + (s3 - s2) * h * m1;
        }

        static float Slope(float[] x, float[] y, int i)
        {
            int n = x.Length;
            if (i == 0) return End(x, y, 0);
            // End knots take the secant of their only adjacent segment.
            if (i == n - 1) return End(x, y, n - 2);

            float left = (y[i] - y[i - 1]) / (x[i] - x[i - 1]);
            float right = (y[i + 1] - y[i]) / (x[i + 1] - x[i]);
            // 방향이 바뀌는 점에서는 넘치지 않게 평평하게 둔다
            if (left * right <= 0f) return 0f;

            float w1 = 2f * (x[i + 1] - x[i]) + (x[i] - x[i - 1]);
            float w2 = x[i + 1] - x[i] + 2f * (x[i] - x[i - 1]);
            // Weighted harmonic mean of the neighbouring secants. For DownArm at 0.45, secants
            // 129.8 and 199.3 with weights 1.25 and 1.3 give about 157.8, a slope between them.
            return (w1 + w2) / (w1 / left + w2 / right);
        }

        static float End(float[] x, float[] y, int seg)
        {
            return (y[seg + 1] - y[seg]) / (x[seg + 1] - x[seg]);
        }

        /// <summary>
        /// Each knot array must be strictly increasing and as long as every value array
        /// interpolated over it.
        /// </summary>
        static readonly float[] BackK = { 0f, .33f, .67f, 1f },
            BackArm   = { 2.4f, -52.6f, -119.4f, -153.9f },
            BackHinge = { 1.2f,  34.6f,   59.9f,   93.4f };

        static readonly float[] DownK = { 0f, .45f, .85f, 1f },
            DownArm     = { -153.9f, -95.5f, -15.8f, +2.4f },
            DownArmLate = { -153.9f, -95.5f, -15.8f, 18f };

        static readonly float[] HingeNormal = { 93.4f, 91.6f, 73.2f, 1.2f },
                         HingeEarly  = { 93.4f, 39.1f,  8.3f, 1.2f },
                         HingeLate   = { 93.4f, 91.6f, 73.2f, 29.0f };

        static readonly float[] FollowK = { 0f, .4f, 1f },
            FollowArm   = { 2.4f,  +51.9f, 141.4f },
            FollowArmLate = { 18f, +51.9f, 141.4f },
            FollowHinge = { 1.2f, -21.6f, -69.9f },
        FollowHingeLate = { 29f, -21.6f, -69.9f };
    }
}
