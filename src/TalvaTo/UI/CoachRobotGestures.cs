/*
 * Turns coaching results into short robot gestures and samples them as poses over time. Plan picks
 * three beats for an item and direction: a flight trace or the problem gesture, then a quick
 * replay of the problem, then the fix. Problem, Fix, FlightMatches and TraceFor supply those
 * specs. Duration and Evaluate treat TimeScale the same way, so stepping t from 0 to Duration
 * through Evaluate plays one whole gesture. Evaluate builds raw channels for each move, then one
 * shared tail applies amplitude, mirroring and the output clamps.
 */
using System;
using UnityEngine;
using TalvaTo.Coaching;

namespace TalvaTo.UI
{
    public static class CoachRobotGestures
    {
        /// <summary>
        /// Natural length in seconds of each move at TimeScale 1, which the Evaluate branches are
        /// timed to match. Moves not listed, None among them, get 0.
        /// </summary>
        static float BaseDuration(RobotMove m)
        {
            switch (m)
            {
                case RobotMove.Trace:     return 1.4f;
                case RobotMove.TiltProblem: case RobotMove.TiltFix: return 1.3f;
                case RobotMove.SweepProblem: case RobotMove.SweepFix: return 1.0f;
                case RobotMove.RhythmFast: return 1.0f;
                case RobotMove.RhythmSlow: return 1.6f;
                case RobotMove.Metro:     return 2.5f;
                case RobotMove.PunchProblem: case RobotMove.PunchFix: return 1.1f;
                case RobotMove.NodProblem:   case RobotMove.NodFix:   return 1.3f;
                case RobotMove.SpinLow: case RobotMove.SpinEven: return 1.4f;
                case RobotMove.JumpLow: case RobotMove.JumpHigh: return 1.0f;
                case RobotMove.LookProblem: case RobotMove.LookFix: return 1.2f;
                case RobotMove.Good:      return 1.4f;
                case RobotMove.Nice:      return 1.8f;
                default: return 0f;
            }
        }

        public static float Duration(in RobotGestureSpec s)
        {
            // TimeScale at or below 0.01 falls back to 1, the same rule Evaluate uses. For
            // example, Nice at TimeScale 2 lasts 1.8 / 2 = 0.9 s.
            float ts = s.TimeScale > 0.01f ? s.TimeScale : 1f;
            return BaseDuration(s.Move) / ts;
        }

        /// <summary>
        /// Smoothstep: u is clamped to 0..1 and mapped to 3u² − 2u³, so motion starts and stops
        /// with zero slope. E(0.25) = 0.15625 and E(0.5) = 0.5.
        /// </summary>
        static float E(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }
        /// <summary>
        /// u is not clamped here; every call in this class passes a value already in 0..1.
        /// </summary>
        static float L(float a, float b, float u) { return a + (b - a) * u; }

        public static RobotPose Evaluate(in RobotGestureSpec s, float t)
        {
            float ts = s.TimeScale > 0.01f ? s.TimeScale : 1f;
            // Negative times count as 0, and t is multiplied by the time scale, so each branch
            // below works in seconds matching BaseDuration.
            t = Mathf.Max(0f, t) * ts;

            RobotPose p = RobotPose.Identity;
            // Raw channels before amplitude and mirroring; roll, yaw and pitch are in degrees.
            // spins360 marks a yaw that must keep its full turn.
            float x = 0f, y = 0f, roll = 0f, scale = 1f, yaw = 0f, pitch = 0f;
            float glow = 1f;
            bool spins360 = false;

            switch (s.Move)
            {
                case RobotMove.Trace: {
                    // A is the start angle in degrees and B the curve, as TraceFor produces them.
                    // The roll lean is 60° per unit of curve, capped at ±32°, so Slice (0.6) gives
                    // 36°, clipped to 32°.
                    float tanA  = Mathf.Tan(s.A * Mathf.Deg2Rad);
                    float inFwd = s.B;
                    float inRollDeg = Mathf.Clamp(inFwd * 60f, -32f, 32f);

                    // In the first second x combines a straight lean tan(A)·0.8 with a curve term
                    // B·u², while y climbs to 0.9. Push (A 25°, B 0) ends at x ≈ 0.37.
                    if (t < 1f) {
                        float u = E(t);
                        x = tanA * 0.8f * u + inFwd * u * u;
                        y = 0.9f * u;
                        roll = inRollDeg * u;
                    } else {
                        // The last 0.4 s (1.4 s in total) eases every channel back to zero from
                        // where the path ended. With no angle and no curve there is no lean, so a
                        // 25° pitch bob plays instead.
                        float u = E((t - 1f) / 0.4f);
                        x = L(tanA * 0.8f + inFwd, 0f, u);
                        y = L(0.9f, 0f, u);
                        roll = L(inRollDeg, 0f, u);
                        if (Mathf.Abs(s.A) < 0.001f && Mathf.Abs(inFwd) < 0.001f) pitch = 25f * Mathf.Sin(u * Mathf.PI);
                    }
                    break;
                }

                // 면. Problem = 거울 처럼 기울였다 말았다. Fix = 직각이 잡힐 때까지 내리고 고갯짓.
                case RobotMove.TiltProblem: {
                    float A = s.A;
                    // Roll eases to A within 0.25 s, wobbles ±2° around it until 0.95 s, then
                    // eases to 0 over 0.35 s, ending at 1.3 s.
                    roll = t < 0.25f ? A * E(t / 0.25f)
                        : t < 0.95f  ? A + 2f * Mathf.Sin(t * 30f)
                                     : L(A, 0f, E((t - 0.95f) / 0.35f));
                    break;
                }
                case RobotMove.TiltFix: {
                    float A = s.A;
                    // Roll holds A until 0.3 s, overshoots to −0.12·A (−3° for A = 25) by 0.55 s
                    // and settles at 0 by 0.7 s. A 20° nod follows over 0.5 s.
                    roll = t < 0.3f ? A
                        : t < 0.55f ? L(A, -A * 0.12f, E((t - 0.3f) / 0.25f))
                        : t < 0.7f  ? L(-A * 0.12f, 0f, E((t - 0.55f) / 0.15f))
                                    : 0f;
                    if (t > 0.7f) pitch = 20f * Mathf.Sin(E((t - 0.7f) / 0.5f) * Mathf.PI);
                    break;
                }

                // 궤도. Problem = 크게 틀었다 제자리. Fix = 몸은 가만 두고 팔만 돌린다.
                case RobotMove.SweepProblem:
                case RobotMove.SweepFix: {
                    // A is the path sign: −1 for out-to-in, +1 for in-to-out. The phases end at
                    // 0.15, 0.5 and 1.0 s. In the problem version x goes to −0.55·A, then to
                    // +0.65·A, then home, with an 18° roll peak. In the fix version x and roll
                    // stay at 0.
                    bool isFix = s.Move == RobotMove.SweepFix;
                    float A = s.A;                                  // -1 인 / +1 아웃
                    float bodyTo  = isFix ? 0f : -0.55f * A;
                    float bodyRoll = 0.1f;
                    float armTo   = isFix ? 0f : 0.65f * A;         // 스윙 앞쪽으로 벌어졌다
                    float armEnd  = isFix ? -0.7f : -0.55f;
                    float armAmt;

                    if (t < 0.15f) {
                        float u = E(t / 0.15f);
                        x = L(0f, bodyTo, u);
                        armAmt = L(0f, bodyRoll, u);
                    } else if (t < 0.5f) {
                        float u = E((t - 0.15f) / 0.35f);
                        x = L(bodyTo, armTo, u);
                        armAmt = L(bodyRoll, armEnd, u) - 0.15f * Mathf.Sin(u * Mathf.PI);
                        roll = (isFix ? 0f : A * 18f) * Mathf.Sin(u * Mathf.PI);
                    } else {
                        float u = E((t - 0.5f) / 0.5f);
                        x = L(armTo, 0f, u);
                        armAmt = L(armEnd, 0f, u);
                    }
                    // Height is the inverted arm amount: the early 0.1 gives y −0.1, and the final
                    // −0.55 or −0.7 lifts y to 0.55 or 0.7 before it eases home.
                    y = -armAmt;
                    break;
                }

                // 템포. Fast = 빠른 동상. Slow = 느린 동상.
                case RobotMove.RhythmFast:
                    // |sin(4πt)| repeats every 0.25 s, giving four bounces of 0.25 within the 1.0
                    // s duration.
                    y = Mathf.Abs(Mathf.Sin(t * Mathf.PI * 4f)) * 0.25f;
                    break;
                case RobotMove.RhythmSlow:
                    // A single arc that peaks at 0.55 at 0.7 s, then stays flat until the 1.6 s
                    // end.
                    y = Mathf.Sin(Mathf.Min(1f, t / 1.4f) * Mathf.PI) * 0.55f;
                    break;
                case RobotMove.Metro: {
                    // Two 1.2 s beats. In each, y rises on a quarter sine to 0.6 over 0.9 s, then
                    // drops back over 0.3 s, slowly at first. After 2.4 s, y stays 0. At t = 0.45,
                    // sin(π/4) gives y ≈ 0.42.
                    float ph = t % 1.2f;
                    float ld = (ph - 0.9f) / 0.3f;
                    y = -(t > 2.4f ? 0f : ph < 0.9f
                        ? -0.6f * Mathf.Sin(ph / 0.9f * Mathf.PI / 2f)
                        : L(-0.6f, 0f, ld * ld));
                    break;
                }

                // 스매시. Problem = 풀스윙으로 휘두르듯 한다. Fix = 작고 타이트하게.
                case RobotMove.PunchProblem:
                case RobotMove.PunchFix: {
                    bool isFix = s.Move == RobotMove.PunchFix;
                    // Scale squashes to 0.85 by 0.2 s, bursts to 1.25 by 0.32 s, then settles to 1
                    // over 0.6 s. The problem version lunges x to 0.30 and adds a fading 14° roll
                    // shake. The fix version stays in place and instead fades glow from 2.5 down
                    // to 1.
                    if (t < 0.2f) {
                        scale = L(1f, 0.85f, E(t / 0.2f));
                    } else if (t < 0.32f) {
                        scale = L(0.85f, 1.25f, E((t - 0.2f) / 0.12f));
                        if (!isFix) x = 0.30f * E((t - 0.2f) / 0.12f);
                    } else {
                        float u = E((t - 0.32f) / 0.6f);
                        scale = L(1.25f, 1f, u);
                        if (!isFix) {
                            x = L(0.30f, 0f, u);
                            roll = 14f * Mathf.Sin(t * 28f) * (1f - u);
                        } else {
                            glow = 1f + 1.5f * (1f - u);
                        }
                    }
                    break;
                }

                // 각±. 꾸벅.
                case RobotMove.NodProblem:
                case RobotMove.NodFix: {
                    bool isFix = s.Move == RobotMove.NodFix;
                    // Pitch dips to 28° by 0.4 s. The fix returns to 0 by 0.9 s; the problem stops
                    // at 12° and reaches 0 only at 1.3 s. The ±25° output clamp cuts the 28° peak
                    // to 25°.
                    pitch = t < 0.4f ? 28f * E(t / 0.4f)
                        : t < 0.9f ? L(28f, isFix ? 0f : 12f, E((t - 0.4f) / 0.5f))
                        : (isFix ? 0f : L(12f, 0f, E((t - 0.9f) / 0.4f)));
                    break;
                }

                // 헤드. 느린 회전.
                case RobotMove.SpinLow: {
                    // Yaw makes a half turn to 180° in 1 s, then returns in 0.4 s.
                    yaw = t < 1f ? 180f * E(t / 1f) : 180f * (1f - E((t - 1f) / 0.4f));
                    spins360 = true;
                    break;
                }
                // 헤드. Fix = 제자리에서 360.
                case RobotMove.SpinEven: {
                    float u = Mathf.Min(1f, t / 1.2f);
                    yaw = 360f * E(u);
                    spins360 = true;
                    break;
                }

                // 거리. 점프.
                case RobotMove.JumpLow:
                case RobotMove.JumpHigh: {
                    // The parabola 4k·u(1−u) over 0.9 s peaks at k at mid-jump: 0.3 for JumpLow, 1
                    // for JumpHigh. It comes with a 0.25 sideways sway.
                    float k = s.Move == RobotMove.JumpLow ? 0.3f : 1f;
                    float u = Mathf.Min(1f, t / 0.9f);
                    y = 4f * k * u * (1f - u);
                    x = 0.25f * Mathf.Sin(u * Mathf.PI);
                    break;
                }

                // 방향.
                case RobotMove.LookProblem: {
                    // The robot turns toward side A (±1) within 0.3 s, holds until 0.8 s and is
                    // back by 1.2 s. At the hold, yaw is 35° and x is 0.30.
                    float u = t < 0.3f ? E(t / 0.3f)
                        : t < 0.8f ? 1f
                                   : 1f - E((t - 0.8f) / 0.4f);
                    yaw = 35f * s.A * u;
                    x   = 0.30f * s.A * u;
                    break;
                }
                case RobotMove.LookFix: {
                    float u = Mathf.Min(1f, t / 1.1f);
                    y = 0.5f * Mathf.Sin(u * Mathf.PI);
                    break;
                }

                // 보너스.
                case RobotMove.Good: {
                    // Two 0.55 s hops, each peaking at 0.45, end at 1.1 s, and an 18° nod follows.
                    // Glow blinks between 1.4 and 0.3 on a 0.6 s cycle until 1.2 s, then drops to
                    // 0.
                    float ph = t % 0.55f;
                    y = t < 1.1f ? 1.8f * (ph / 0.55f) * (1f - ph / 0.55f) : 0f;
                    pitch = t > 1.1f ? 18f * Mathf.Sin(E((t - 1.1f) / 0.25f) * Mathf.PI) : 0f;
                    glow = t < 1.2f ? (Mathf.Sin(t * Mathf.PI * 2f / 0.6f) > 0f ? 1.4f : 0.3f) : 0f;
                    break;
                }

                case RobotMove.Nice: {
                    // A 360° spin over 1.2 s with a hop peaking at 0.6 and a scale swell to 1.2.
                    // Glow blinks between 1.6 and 0.4 on a 0.5 s cycle until 1.5 s.
                    float u = Mathf.Min(1f, t / 1.2f);
                    yaw = 360f * E(u);
                    spins360 = true;
                    y = 2.4f * u * (1f - u);
                    scale = 1f + 0.2f * Mathf.Sin(u * Mathf.PI);
                    glow = t < 1.5f ? (Mathf.Sin(t * Mathf.PI * 2f / 0.5f) > 0f ? 1.6f : 0.4f) : 0f;
                    break;
                }

                default:
                    // Unlisted moves, None among them, return the identity pose and skip the
                    // amplitude tail.
                    return p;
            }

            // Amp at or below 0.001 counts as 1. Mirroring flips x, roll and yaw only.
            float amp = s.Amp > 0.001f ? s.Amp : 1f;
            float mir = s.Mirror ? -1f : 1f;

            // X is clipped to ±0.8, and Y may dip at most 0.1 below rest. Scale is amplified
            // around 1, so 1.25 at amp 1.3 becomes 1.325. Spins ignore amp so that 180° and 360°
            // stay exact. Glow is neither scaled nor mirrored.
            p.X     = Mathf.Clamp(x * amp * mir, -0.8f, 0.8f);
            p.Y     = Mathf.Max(-0.1f, y * amp);
            p.Roll  = roll * amp * mir;
            p.Scale = 1f + (scale - 1f) * amp;
            p.Yaw   = yaw * (spins360 ? 1f : amp) * mir;
            p.Pitch = Mathf.Clamp(pitch * amp, -25f, 25f);
            p.Glow  = glow;
            return p;
        }

        // ---------------------------------------------------------------
        // 궤도. 보기와 고치기가 같은 동작을 나눠 쓰도록 빌드와 분리
        // ---------------------------------------------------------------

        static bool Is(string f, string name) => string.Equals(f, name, StringComparison.OrdinalIgnoreCase);

        /// <summary>와인드업(Trace)으로 둘 값인지.</summary>
        public static bool FlightMatches(CoachItem item, CoachDir dir, string flight)
        {
            // A null or empty flight never matches. The name is trimmed and compared
            // case-insensitively.
            if (string.IsNullOrEmpty(flight)) return false;
            string f = flight.Trim();

            // An open face and a right zone share the push, slice and fade family; a closed face
            // and a left zone share the pull, hook and draw family. Straight is in no list, and
            // items other than these fall through to false.
            bool wantOpen   = (item == CoachItem.Face && dir == CoachDir.Open)
                           || (item == CoachItem.Zone && dir == CoachDir.Right);
            bool wantClosed = (item == CoachItem.Face && dir == CoachDir.Closed)
                           || (item == CoachItem.Zone && dir == CoachDir.Left);

            if (wantOpen)   return Is(f, "Push") || Is(f, "Slice") || Is(f, "Fade")
                                    || Is(f, "Push Slice") || Is(f, "Pull Slice");
            if (wantClosed) return Is(f, "Pull") || Is(f, "Hook") || Is(f, "Draw")
                                    || Is(f, "Pull Hook") || Is(f, "Push Hook");

            if (item == CoachItem.Path && dir == CoachDir.In2Out)
                return Is(f, "Push") || Is(f, "Hook") || Is(f, "Draw") || Is(f, "Push Hook");
            if (item == CoachItem.Path && dir == CoachDir.Out2In)
                return Is(f, "Pull") || Is(f, "Slice") || Is(f, "Fade") || Is(f, "Pull Slice");

            return false;
        }

        /// <summary>flight 가 주어졌을 때 와인드업이 어떤 굴절이어야 하는지.</summary>
        public static bool TraceFor(string flight, out float startDeg, out float curve)
        {
            // Both outputs start at 0, so the false path and Straight leave them zeroed. Push and
            // Pull set only the ±25° angle. Fade, Draw, Slice and Hook set only the curve. The
            // compound names set both.
            startDeg = curve = 0f;
            if (string.IsNullOrEmpty(flight)) return false;
            string f = flight.Trim();

            if (Is(f, "Straight"))   return true;
            if (Is(f, "Push"))       { startDeg =  25f; return true; }
            if (Is(f, "Pull"))       { startDeg = -25f; return true; }
            if (Is(f, "Fade"))       { curve =  0.2f; return true; }
            if (Is(f, "Draw"))       { curve = -0.2f; return true; }
            if (Is(f, "Slice"))      { curve =  0.6f; return true; }
            if (Is(f, "Hook"))       { curve = -0.6f; return true; }
            if (Is(f, "Push Slice")) { startDeg =  25f; curve =  0.4f; return true; }
            if (Is(f, "Push Hook"))  { startDeg =  25f; curve = -0.45f; return true; }
            if (Is(f, "Pull Slice")) { startDeg = -25f; curve =  0.45f; return true; }
            if (Is(f, "Pull Hook"))  { startDeg = -25f; curve = -0.4f; return true; }
            return false;
        }

        /// <summary>
        /// Builds a spec with amp 1, TimeScale 1 and no mirroring; Plan adjusts these afterward.
        /// </summary>
        static RobotGestureSpec Mk(RobotMove m, float a = 0f, float b = 0f)
        {
            return new RobotGestureSpec { Move = m, A = a, B = b, Amp = 1f, TimeScale = 1f, Mirror = false };
        }

        /// <summary>
        /// The sign of A carries the side: ±25° for tilt, ±1 for sweep or look. A direction that
        /// does not fit the item falls back to None, which has zero duration and evaluates to the
        /// identity pose.
        /// </summary>
        public static RobotGestureSpec Problem(CoachItem item, CoachDir dir)
        {
            switch (item)
            {
                case CoachItem.Face:
                    if (dir == CoachDir.Closed) return Mk(RobotMove.TiltProblem, -25f, 0f);
                    if (dir == CoachDir.Open)   return Mk(RobotMove.TiltProblem,  25f, 0f);
                    break;
                case CoachItem.Path:
                    if (dir == CoachDir.Out2In) return Mk(RobotMove.SweepProblem, -1f, 0f);
                    if (dir == CoachDir.In2Out) return Mk(RobotMove.SweepProblem,  1f, 0f);
                    break;
                case CoachItem.Tempo:
                    if (dir == CoachDir.Slow)   return Mk(RobotMove.RhythmSlow);
                    if (dir == CoachDir.Fast)   return Mk(RobotMove.RhythmFast);
                    break;
                case CoachItem.Smash:    return Mk(RobotMove.PunchProblem);
                case CoachItem.AngleGap: return Mk(RobotMove.NodProblem);
                case CoachItem.HeadSpeed: return Mk(RobotMove.SpinLow);
                case CoachItem.Distance:  return Mk(RobotMove.JumpLow);
                case CoachItem.Zone:
                    if (dir == CoachDir.Right) return Mk(RobotMove.LookProblem,  1f);
                    if (dir == CoachDir.Left)  return Mk(RobotMove.LookProblem, -1f);
                    break;
            }
            return Mk(RobotMove.None);
        }

        /// <summary>
        /// Uses the same signs as Problem. Tempo and Zone map to one fix whatever the direction.
        /// </summary>
        public static RobotGestureSpec Fix(CoachItem item, CoachDir dir)
        {
            switch (item)
            {
                case CoachItem.Face:
                    if (dir == CoachDir.Closed) return Mk(RobotMove.TiltFix, -25f, 0f);
                    if (dir == CoachDir.Open)   return Mk(RobotMove.TiltFix,  25f, 0f);
                    break;
                case CoachItem.Path:
                    if (dir == CoachDir.Out2In) return Mk(RobotMove.SweepFix, -1f, 0f);
                    if (dir == CoachDir.In2Out) return Mk(RobotMove.SweepFix,  1f, 0f);
                    break;
                case CoachItem.Tempo:    return Mk(RobotMove.Metro);
                case CoachItem.Smash:    return Mk(RobotMove.PunchFix);
                case CoachItem.AngleGap: return Mk(RobotMove.NodFix);
                case CoachItem.HeadSpeed: return Mk(RobotMove.SpinEven);
                case CoachItem.Distance:  return Mk(RobotMove.JumpHigh);
                case CoachItem.Zone:      return Mk(RobotMove.LookFix);
            }
            return Mk(RobotMove.None);
        }

        public static void Plan(CoachItem item, CoachDir dir, CoachGrade grade, string flight, bool rightHanded,
            out RobotGestureSpec b1, out RobotGestureSpec b2, out RobotGestureSpec b3)
        {
            // Alarm grade raises beats 1 and 3 to 1.3 and the replay to 1.3 × 0.6 = 0.78. For
            // left-handed play, every beat is mirrored except Zone, whose Right and Left are
            // swapped instead. The swapped direction feeds everything below.
            float amp  = grade == CoachGrade.Alarm ? 1.30f : 1.0f;
            bool  mirr = !rightHanded && item != CoachItem.Zone;
            if (item == CoachItem.Zone && !rightHanded)
            {
                if (dir == CoachDir.Right) dir = CoachDir.Left;
                else if (dir == CoachDir.Left) dir = CoachDir.Right;
            }

            // Beat 1 traces the real flight only for Face, Path and Zone, when the flight fits
            // that direction and TraceFor knows its shape.
            if ((item == CoachItem.Face || item == CoachItem.Path || item == CoachItem.Zone) &&
                FlightMatches(item, dir, flight) && TraceFor(flight, out float sa, out float sc))
                b1 = Mk(RobotMove.Trace, sa, sc);
            else
                b1 = Problem(item, dir);
            b1.Amp = amp; b1.Mirror = mirr;

            // Beat 2 replays the problem at 60% size, squeezed to 0.55 s. TiltProblem's 1.3 s
            // gives TimeScale ≈ 2.36. None has 0 duration and keeps TimeScale 1.
            b2 = Problem(item, dir);
            float nat = Duration(b2);
            b2.Amp = amp * 0.6f; b2.Mirror = mirr;
            if (nat > 0.01f) b2.TimeScale = nat / 0.55f;

            b3 = Fix(item, dir);
            b3.Amp = amp; b3.Mirror = mirr;
        }
    }
}
