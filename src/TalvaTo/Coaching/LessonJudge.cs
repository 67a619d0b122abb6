/*
 * Turns one coached shot into a lesson outcome. The short Evaluate grades a lesson kind from
 * CoachResult grades, where Great or Good counts as passing, or, for the impact-speed lesson, from
 * a ratio that ImpactSpeedRatio derives from sampled speeds. The longer overload first handles the
 * kinds that need raw shot input (distance and face-minus-path) and otherwise falls through to the
 * short one. Missing data gives Skip rather than Fail, and unjudged kinds give NoJudge, so callers
 * can tell an unusable shot from a failed one.
 */
using System;

namespace TalvaTo.Coaching
{
    /// <summary>레슨 미션의 샷 판정</summary>
    public static class LessonJudge
    {
        /// <summary>세트당 시도 횟수</summary>
        public const int AttemptsPerSet = 3;
        /// <summary>세트 통과에 필요한 성공 횟수</summary>
        public const int SuccessToPass = 1;
        /// <summary>임팩트 시 헤드스피드가 최대값 대비 이 비율 이상이면 성공</summary>
        public const float ImpactSpeedRatioGood = 0.98f;
        /// <summary>미터당 야드</summary>
        public const float YardsPerMeter = 1.093613f;
        /// <summary>FSM 화면 표시용 야드 환산 계수</summary>
        public const float FsmYardDivisor = 1.093f;

        /// <summary>판정이 있는 레슨인지</summary>
        public static bool Judged(LessonKind kind)
        {
            // This set matches the kinds Evaluate answers with NoJudge; DistanceTarget and
            // PathFaceWithin reach the default and count as judged.
            switch (kind)
            {
                case LessonKind.WatchOnly:
                case LessonKind.PathFaceValues:
                case LessonKind.FollowCount:
                    return false;
                default:
                    return true;
            }
        }

        private static bool Pass(CoachGrade g)
        {
            return g == CoachGrade.Great || g == CoachGrade.Good;
        }

        /// <param name="impactSpeedRatio">임팩트 속도 / 최대 속도 = [0,1]. 없으면 NaN</param>
        public static LessonOutcome Evaluate(LessonKind kind, CoachResult r, float impactSpeedRatio)
        {
            if (r == null) return LessonOutcome.Skip;
            switch (kind)
            {
                case LessonKind.WatchOnly:
                case LessonKind.PathFaceValues:
                case LessonKind.FollowCount:
                    return LessonOutcome.NoJudge;
                case LessonKind.HeadSpeed:
                    var hs = r.Get(CoachItem.HeadSpeed).Grade;
                    if (hs == CoachGrade.NoData) return LessonOutcome.Skip;
                    return Pass(hs) ? LessonOutcome.Success : LessonOutcome.Fail;
                case LessonKind.Face:
                    var fa = r.Get(CoachItem.Face).Grade;
                    if (fa == CoachGrade.NoData) return LessonOutcome.Skip;
                    return Pass(fa) ? LessonOutcome.Success : LessonOutcome.Fail;
                case LessonKind.SmashAndGap:
                    var sm = r.Get(CoachItem.Smash).Grade;
                    var ag = r.Get(CoachItem.AngleGap).Grade;
                    // Both grades must be present: one NoData skips the shot, and both must pass
                    // for Success.
                    if (sm == CoachGrade.NoData || ag == CoachGrade.NoData) return LessonOutcome.Skip;
                    return (Pass(sm) && Pass(ag)) ? LessonOutcome.Success : LessonOutcome.Fail;
                case LessonKind.MaxSpeedAtImpact:
                    // A zero or negative ratio is treated like missing data, so a bad speed trace
                    // skips instead of failing.
                    if (float.IsNaN(impactSpeedRatio) || impactSpeedRatio <= 0f)
                        return LessonOutcome.Skip;
                    // A ratio of exactly 0.98 passes; 0.975 fails.
                    return impactSpeedRatio >= ImpactSpeedRatioGood ? LessonOutcome.Success : LessonOutcome.Fail;
                case LessonKind.Overall:
                    var oh = r.Get(CoachItem.HeadSpeed).Grade;
                    var of = r.Get(CoachItem.Face).Grade;
                    var op = r.Get(CoachItem.Path).Grade;
                    if (oh == CoachGrade.NoData || of == CoachGrade.NoData || op == CoachGrade.NoData)
                        return LessonOutcome.Skip;
                    return (Pass(oh) && Pass(of) && Pass(op)) ? LessonOutcome.Success : LessonOutcome.Fail;
                default:
                    // Kinds not listed here, including DistanceTarget and PathFaceWithin when they
                    // arrive through this overload, are skipped.
                    return LessonOutcome.Skip;
            }
        }

        /// <summary>샷 입력(거리/패스/페이스)까지 사용하는 판정</summary>
        public static LessonOutcome Evaluate(LessonKind kind, CoachResult r, float impactSpeedRatio,
            ShotInput s, float target, bool userYards)
        {
            if (r == null) return LessonOutcome.Skip;
            if (kind == LessonKind.FollowCount)
                return s.IsPutter ? LessonOutcome.Skip : LessonOutcome.NoJudge;
            if (kind == LessonKind.DistanceTarget) return Distance(s, target, userYards);
            if (kind == LessonKind.PathFaceWithin) return PathFace(s, target);
            return Evaluate(kind, r, impactSpeedRatio);
        }

        /// <param name="targetYd">목표 거리, yd</param>
        public static LessonOutcome Distance(ShotInput s, float targetYd, bool userYards)
        {
            if (s.IsPutter || float.IsNaN(s.DistanceYd) || s.DistanceYd <= 0f || targetYd <= 0f)
                return LessonOutcome.Skip;
            // Both sides are converted to the user's unit and rounded to one decimal before
            // comparing. In meters, 109.3 yd becomes 99.94 and rounds to 99.9, while a 109.4 yd
            // target becomes 100.04 and rounds to 100.0, so the shot fails.
            return Round1(ToUserDistance(s.DistanceYd, userYards)) >= Round1(ToUserDistance(targetYd, userYards))
                ? LessonOutcome.Success : LessonOutcome.Fail;
        }

        /// <param name="tolDeg">허용 각도(도)</param>
        public static LessonOutcome PathFace(ShotInput s, float tolDeg)
        {
            if (s.IsPutter || float.IsNaN(s.PathDeg) || float.IsNaN(s.FaceDeg))
                return LessonOutcome.Skip;
            // Face 3° and path -1° give a difference of 4°, which passes with a tolerance of 4 and
            // fails with 3.
            return Math.Abs(FaceMinusPath(s)) <= tolDeg ? LessonOutcome.Success : LessonOutcome.Fail;
        }

        /// <summary>페이스 - 패스 (도)</summary>
        public static float FaceMinusPath(ShotInput s)
        {
            return s.FaceDeg - s.PathDeg;
        }

        /// <summary>FSM 화면 표시 거리. distanceYd: 실제 yd.</summary>
        public static float ScreenYards(float distanceYd, bool userYards)
        {
            // For yard users the value is scaled by 1.093/1.093613, about 0.99944, so 200 yd shows
            // as about 199.89; otherwise the input is returned unchanged.
            return userYards ? distanceYd * FsmYardDivisor / YardsPerMeter : distanceYd;
        }

        /// <summary>yd 거리를 사용자 단위로 변환</summary>
        public static float ToUserDistance(float yd, bool userYards)
        {
            return userYards ? yd : yd / YardsPerMeter;
        }

        private static double Round1(float v)
        {
            // Midpoints round away from zero rather than to even.
            return Math.Round(v, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>최대 속도 대비 임팩트 시점 속도 비율.</summary>
        public static float ImpactSpeedRatio(float[] times, float[] speeds, float impactTime)
        {
            // At least two samples and equal array lengths are required; otherwise the result is
            // NaN, which Evaluate treats as Skip.
            if (times == null || speeds == null || times.Length < 2 || times.Length != speeds.Length)
                return float.NaN;
            float maxSpeed = 0f;
            for (int i = 0; i < speeds.Length; i++) if (speeds[i] > maxSpeed) maxSpeed = speeds[i];
            if (maxSpeed <= 0f) return float.NaN;
            // If impactTime lies after every sample, the last speed is used.
            float at = speeds[speeds.Length - 1];
            for (int i = 1; i < times.Length; i++)
            {
                if (times[i] >= impactTime)
                {
                    float t0 = times[i - 1], t1 = times[i];
                    float f = 0f;
                    // Interpolates linearly inside the first interval whose end reaches
                    // impactTime. Equal timestamps leave f at 0, and an impact before the first
                    // sample clamps f to 0. For example, times 0.1 and 0.2 with speeds 30 and 40
                    // and an impact at 0.15 give f 0.5 and a speed of 35.
                    if (t1 > t0) f = (impactTime - t0) / (t1 - t0);
                    if (f < 0f) f = 0f;
                    at = speeds[i - 1] + (speeds[i] - speeds[i - 1]) * f;
                    break;
                }
            }
            // With a maximum of 40 and an impact speed of 35, the ratio is 0.875.
            return at / maxSpeed;
        }
    }
}
