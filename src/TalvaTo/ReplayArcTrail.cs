/*
 * Turns a stream of ball positions into a smoothed arc drawn by a LineRenderer, with one instance
 * for the outgoing (green) part and one for the returning (red) part. Add filters each point,
 * refits a circle while green's frame is still free, and calls Rebuild, which unwraps points into
 * angle, radius and height, blends a template shape with smoothed observations, and draws it. Once
 * red exists, Converge is called each frame: it links red to green, locks green's own fit, eases
 * the shared frame toward a joint circle fit, then rebuilds green before red. Static scratch lists
 * and tuning values are shared by every instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// Live ball arc (green→red line): raw positions → circle fit → resample → LineRenderer.
    /// Green and red share one frame: red inherits green's via _prev and uses offset angles (no 360 wrap).
    /// </summary>
    public sealed class ReplayArcTrail
    {
        /// <summary>
        /// Fewest accepted raw points before Add attempts its own circle fit.
        /// </summary>
        public const int MinFit = 8;
        /// <summary>
        /// Minimum spacing in metres between stored raw points; closer positions are dropped in Add
        /// so a resting ball does not pile up near-duplicates.
        /// </summary>
        public const float Step = 0.004f;

        /// <summary>
        /// Line this instance draws; when null, Push and SmoothPush draw nothing for it.
        /// </summary>
        private readonly LineRenderer _lr;
        /// <summary>
        /// Count of consecutive positions dropped as jumps; reset whenever a point is accepted.
        /// </summary>
        private int _skipped;

        // Shared frame (green fit; red inherits via _prev)
        private bool _frameOk;
        /// <summary>
        /// Set by Converge once a red trail links to this one; after that Add no longer refits and
        /// only Converge moves the frame.
        /// </summary>
        private bool _frameLocked;
        /// <summary>
        /// Circle centre, plane normal and in-plane axes; angle zero lies along _e1, which points
        /// from the centre toward the first raw point, and _e2 = _n × _e1 gives the positive angle
        /// direction.
        /// </summary>
        private Vector3 _c, _n, _e1, _e2;

        /// <summary>
        /// _reachedEnd is set when red's angle is clamped at its maximum; _done then makes Add and
        /// Converge ignore further input when FreezeWhenDone holds.
        /// </summary>
        private bool _reachedEnd, _done;

        // Rest-state parameter arc (per piece) — see Template.
        private float _th0, _thTop, _R, _dir;
        /// <summary>
        /// _hTop and _rTop are the guide height and radius at green's final sample; _h0 is green's
        /// first observed height, used as the template height.
        /// </summary>
        private float _hTop, _h0, _rTop;
        /// <summary>
        /// Non-null marks this instance as red; the linked green supplies frame, template values
        /// and the seam point.
        /// </summary>
        private ReplayArcTrail _prev;

        private readonly List<Vector3> _raw = new List<Vector3>(256);
        /// <summary>
        /// Points sent to the line; _shownTh holds the angle of each guide sample and matches
        /// _shown index for index until ActualGreen or ActualRed replaces _shown.
        /// </summary>
        private readonly List<Vector3> _shown = new List<Vector3>(256);
        private readonly List<float> _shownTh = new List<float>(256);

        /// <summary>
        /// Smoothing width in degrees when Template is off, and for the observed reference when
        /// RefSmoothDeg is not positive.
        /// </summary>
        public static float SmoothDeg = 12f;
        /// <summary>
        /// Guide sample spacing in degrees; a 120° span gives 60 steps (61 points), capped at 400
        /// steps.
        /// </summary>
        public static float ResampleDeg = 2f;
        /// <summary>
        /// Jump threshold in metres; Add uses the larger of this and TeleportSpeed times dt.
        /// </summary>
        public static float TeleportM = 1.5f;

        /// <summary>
        /// Off sends every Rebuild to RawSmooth.
        /// </summary>
        public static bool Normalize = true;
        /// <summary>
        /// On, radius and height come from template shapes; off, both come directly from local
        /// regression of the observed samples.
        /// </summary>
        public static bool Template = true;
        /// <summary>
        /// Green template bulge: radius grows toward R·(1+GreenOut) mid-span and tapers back to R
        /// within EndTaper (a fraction of the span) of each end.
        /// </summary>
        public static float GreenOut = 0.08f;
        /// <summary>
        /// Red's inward dip as a fraction of radius, deepest halfway through its window.
        /// </summary>
        public static float RedIn = 0.15f;
        public static float LoopDeg = 35f;
        public static float ImpactDeg = 40f;
        /// <summary>
        /// Red's eventual outward offset past its window, as a fraction of radius.
        /// </summary>
        public static float FollowOut = 0.05f;
        public static float EndTaper = 0.2f;
        /// <summary>
        /// How far past green's start angle red may run before it is clamped and marked finished.
        /// </summary>
        public static float FollowMaxDeg = 20f;
        /// <summary>
        /// Rate of Converge's exponential easing; k = 1 − exp(−FrameRate·dt), so dt of 1/60 s gives
        /// k ≈ 0.065.
        /// </summary>
        public static float FrameRate = 4f;
        public static float RefSmoothDeg = 30f;
        /// <summary>
        /// Used only when RedPlaneTilt is not positive: a height dip rising to full at InsidePeak
        /// of red's window and back to zero at its end.
        /// </summary>
        public static float RedInside = 0.14f;
        public static float InsidePeak = 0.35f;

        // The guide may deviate from the smoothed observed trace by at most
        // MaxDevM (soft-limited).
        public static float MaxDevM = 0.07f;
        // The observed trace takes over from the guide over RampDeg from the start.
        // ImpactGapM: soft limit on the guide-vs-observed gap before that;
        // negative uses the limited guide alone.
        public static float RampDeg = 30f;
        public static float ImpactGapM = 0.02f;
        // Red: height dip near the top, scaled by the green's swept angle.
        public static float RedPlaneTilt = 0.09f;
        // Red's radius/height smoothing window.
        public static float RedRefSmoothDeg = 90f;
        // Angle steps against the direction of travel larger than this are unwrapped by 360°.
        public static float BackJumpDeg = 100f;
        // Green sweep at which red's tilt reaches full strength.
        public static float RedTiltFullDeg = 150f;
        // Past the tilt window red keeps the template height.
        public static bool RedFollowOnTemplate = true;
        // Speed cap for the step check: gaps within TeleportM still count, and
        // larger ones while the ball moves slower than TeleportSpeed.
        public static float TeleportSpeed = 40f;
        public static bool GreenFollowHead = true;            // green part: follow the smoothed trace
        public static float GreenFollowSigma = 20f;           // radius smoothing window for the green trace
        public static float GreenFollowHSigma = 60f;          // height smoothing window for the green trace
        public static float GreenTopRampDeg = 15f;            // blend to GreenTopSigma over the last degrees before the top
        public static float GreenTopSigma = 10f;
        // Red's radius starts at green's top radius and blends toward its own over LoopDeg.
        public static bool RedSeamRadius = true;

        // Actual top: near the top the displayed line is the real observed path,
        // faded in over GreenTopActualDeg + GreenActualBlendDeg.
        public static bool ActualTop = true;
        /// <summary>
        /// With the defaults green uses the observed path fully within 25° of the top, and the
        /// guide alone from 40° outward.
        /// </summary>
        public static float GreenTopActualDeg = 25f;
        public static float GreenActualBlendDeg = 15f;
        public static float GreenActualSmoothM = 0.015f;
        /// <summary>
        /// Red keeps smoothed observations until they pass RedActualDeg from the top or a raw step
        /// exceeds RedActualStepM, then bridges to the guide RedBridgeDeg further on;
        /// RedBridgeTangent scales the start tangent by the chord length.
        /// </summary>
        public static float RedActualDeg = 20f;
        public static float RedActualStepM = 0.045f;
        public static float RedBridgeDeg = 50f;
        public static float RedActualSmoothM = 0.015f;
        public static float RedBridgeTangent = 0.20f;
        public static float JoinSmoothM = 0.06f;              // smoothing width for the pushed line
        public static float JoinStepM = 0.01f;                // resample step for the pushed line
        // Once red has reached its end, stop taking new points.
        public static bool FreezeWhenDone = true;
        public static float RedBridgeMinDeg = 5f;

        // Scratch lists reused across calls.
        private static readonly List<float> sT = new List<float>(256), sR = new List<float>(256), sH = new List<float>(256);
        private static readonly List<Vector3> sA = new List<Vector3>(256), sOut = new List<Vector3>(512), sTmp = new List<Vector3>(256);
        private static readonly List<float> sTA = new List<float>(256);
        private static readonly List<float> sArc = new List<float>(256);   // SmoothArc's own prefix distances
        private static readonly List<Vector3> sJ = new List<Vector3>(1024), sJ2 = new List<Vector3>(1024);
        // SmoothUniform's cached Gaussian kernel.
        private static float[] sK = new float[0];
        /// <summary>
        /// Sigma and step the cached kernel was built for; -1 forces a build on first use.
        /// </summary>
        private static float sKSig = -1f, sKH = -1f;
        public int Count => _shown.Count;
        /// <summary>
        /// Falls back to the latest raw point before anything is shown, and to zero when both are
        /// empty.
        /// </summary>
        public Vector3 Last => _shown.Count > 0 ? _shown[_shown.Count - 1] : (_raw.Count > 0 ? _raw[_raw.Count - 1] : Vector3.zero);
        /// <summary>
        /// LastR is the radius of green's latest successful own fit; MidR is the mean guide radius
        /// over the middle half of the span (25%–75%), set by each Rebuild that gets past its
        /// fallbacks.
        /// </summary>
        public float LastR { get; private set; }
        public float MidR { get; private set; }
        /// <summary>
        /// Red reports green's radius, since red has no template radius of its own.
        /// </summary>
        public float BallR => _prev != null ? _prev._R : _R;

        public ReplayArcTrail(LineRenderer lr) { _lr = lr; }

        /// <summary>
        /// Returns this instance to an unlinked, unfitted state and empties its line; a linked
        /// green keeps its own lock.
        /// </summary>
        public void Reset()
        {
            _raw.Clear();
            _shown.Clear();
            _skipped = 0;
            _frameOk = false;
            _frameLocked = false;
            _prev = null;
            _reachedEnd = _done = false;
            _th0 = _thTop = _R = _dir = _hTop = _h0 = _rTop = 0f;
            LastR = 0f;
            MidR = 0f;
            if (_lr != null) _lr.positionCount = 0;
        }

        /// <summary>
        /// Adds a point without the step, jump or _done checks and without fitting, then redraws.
        /// </summary>
        public void Seed(Vector3 p)
        {
            _raw.Add(p);
            Rebuild();
        }

        public void Add(Vector3 p) { Add(p, 0f); }

        public void Add(Vector3 p, float dt)
        {
            if (_done) return;
            if (_raw.Count > 0)
            {
                // Squared distances avoid square roots in both checks.
                float dSq = (_raw[_raw.Count - 1] - p).sqrMagnitude;
                if (dSq < Step * Step) return;
                // Example: dt 0.02 s gives 0.8 m, so 1.5 m applies; dt 0.05 s raises the threshold
                // to 2.0 m.
                float tel = Mathf.Max(TeleportM, TeleportSpeed * Mathf.Max(0f, dt));
                if (dSq > tel * tel && _skipped < 3)
                {
                    _skipped++;          // jump: drop this frame; after 3 dropped in a row
                    return;              // the jump is taken as a real one
                }
            }
            _skipped = 0;
            _raw.Add(p);

            // Fit is green's; red inherits.
            Vector3 c, nrm;
            float R;
            // Only an unlinked, unlocked trail fits itself, with a 0.30 m mean error limit; a
            // failed fit keeps the previous frame.
            if (_prev == null && !_frameLocked && _raw.Count >= MinFit
                && Fit(_raw, null, out c, out nrm, out R, 0.30f))
            {
                _c = c; _n = nrm; LastR = R;
                SetAxes();
                // A zero axis (first raw point on the normal through the centre) leaves the frame
                // unusable, so Rebuild falls back to RawSmooth.
                _frameOk = _e1 != Vector3.zero;
            }
            Rebuild();
        }

        /// <summary>
        /// Recomputes the in-plane axes from the current centre and normal.
        /// </summary>
        private void SetAxes()
        {
            Vector3 e1 = Vector3.ProjectOnPlane(_raw[0] - _c, _n);
            if (e1.sqrMagnitude < 1e-8f) { _e1 = Vector3.zero; return; }
            _e1 = e1.normalized;
            _e2 = Vector3.Cross(_n, _e1);
        }

        // Links red (dn) to green (up), locks green's own fit, and moves the
        // shared frame toward the circle fitted to both halves.
        public static void Converge(ReplayArcTrail up, ReplayArcTrail dn, float dt)
        {
            if (up == null || dn == null || !up._frameOk || dn._done) return;
            // Linking happens once; later calls keep the pair as is.
            if (dn._prev != up)
            {
                dn._prev = up;
                up._frameLocked = true;
            }
            Vector3 c, nrm;
            float R;
            // The joint fit waits for 16 red points and allows 0.45 m mean error; on failure the
            // frame stays put and both trails still rebuild.
            if (dn._raw.Count >= 16 && Fit(up._raw, dn._raw, out c, out nrm, out R, 0.45f))
            {
                // The joint normal's sign is arbitrary; flipping it to match keeps angles and
                // heights from reversing.
                if (Vector3.Dot(nrm, up._n) < 0f) nrm = -nrm;
                float k = 1f - Mathf.Exp(-FrameRate * Mathf.Max(0f, dt));
                up._c = Vector3.Lerp(up._c, c, k);
                up._n = Vector3.Slerp(up._n, nrm, k).normalized;
                up.SetAxes();
                // A degenerate axis after easing skips both rebuilds for this call.
                if (up._e1 == Vector3.zero) return;
            }
            // Green first: red's Rebuild reads green's _thTop, _th0, _dir, _R, _hTop, _rTop and
            // last shown point.
            up.Rebuild();
            dn.Rebuild();
            // Once set, Converge returns at its first check and Add ignores new points, so both
            // lines stay as last drawn.
            if (FreezeWhenDone && dn._reachedEnd) dn._done = true;
        }

        // ---------- helpers ----------

        private bool Polar(Vector3 c, Vector3 n, Vector3 e1, Vector3 e2, float refAngle,
                           bool useRef, ref float dir)
        {
            // Fills sT, sR and sH with unwrapped angle, in-plane radius and height of each kept
            // raw point; dir enters as 0 for green, set here once the trace moves 4° from its
            // first sample, or fixed for red.
            sT.Clear(); sR.Clear(); sH.Clear();
            float last = 0f, angAcc = 0f, firstAng = 0f;
            bool have = false;
            for (int i = 0; i < _raw.Count; i++)
            {
                Vector3 v = _raw[i] - c;
                float h = Vector3.Dot(v, n);
                Vector3 rp = v - n * h;
                float r = rp.magnitude;
                // Points within 5 cm of the axis give unreliable angles and are skipped.
                if (r < 0.05f) continue;
                float a = Mathf.Atan2(Vector3.Dot(rp, e2), Vector3.Dot(rp, e1)) * Mathf.Rad2Deg;
                if (have)
                {
                    float d = Mathf.DeltaAngle(last, a);
                    // DeltaAngle returns the shortest step in [-180, 180]; with dir +1 a step of
                    // -150 is read as +210, so a fast move over half a turn is not taken as
                    // reversal.
                    if (dir != 0f && BackJumpDeg > 0f && d * dir < -BackJumpDeg) d += 360f * dir;
                    angAcc += d;
                }
                else
                    angAcc = useRef ? refAngle + Mathf.DeltaAngle(refAngle, a) : a;
                last = a; have = true;
                if (sT.Count == 0) { sT.Add(angAcc); sR.Add(r); sH.Add(h); firstAng = angAcc; }
                else
                {
                    if (dir == 0f)
                    {
                        if (Mathf.Abs(angAcc - sT[0]) < 4f) continue;
                        dir = Mathf.Sign(angAcc - sT[0]);
                    }
                    // Only samples advancing more than 0.2° past the last kept one are stored, so
                    // sT is strictly monotonic along dir for the guide range and the regressions.
                    if ((angAcc - firstAng) * dir <= 0.2f) continue;   // per-piece backward jitter
                    firstAng = angAcc;
                    sT.Add(angAcc); sR.Add(r); sH.Add(h);
                }
            }
            return sT.Count >= 3 && dir != 0f;
        }

        // Project the raw points into the shared frame as (θ, r, h), build the
        // guide arc (template radius/height blended with the smoothed trace)
        // and push it to the line.
        private void Rebuild()
        {
            // Every fallback below rebuilds _shown with RawSmooth and draws it directly.
            _shown.Clear();
            _shownTh.Clear();
            bool isRed = _prev != null;
            ReplayArcTrail fr = isRed ? _prev : this;
            // fr owns the frame: green itself, or the linked green for red.
            if (!Normalize || !fr._frameOk || _raw.Count < 3)
            {
                RawSmooth(); Push(); return;
            }
            // Red travels back against green's direction.
            float dir = isRed ? -_prev._dir : 0f;
            if (isRed && dir == 0f)
            {
                RawSmooth(); Push(); return;
            }
            if (!Polar(fr._c, fr._n, fr._e1, fr._e2, isRed ? _prev._thTop : 0f, isRed, ref dir))
            {
                RawSmooth(); Push(); return;
            }
            float thStart = sT[0];
            float thEnd = sT[sT.Count - 1];
            if (!isRed) _h0 = sH[0];
            if (isRed)
            {
                // Example: green from 0° to 120° with dir +1; red's dir -1 gives thMax = 120 −
                // (120 + 20) = −20°.
                float thMax = _prev._thTop + dir * (Mathf.Abs(_prev._th0 - _prev._thTop) + FollowMaxDeg);
                if ((thEnd - thMax) * dir > 0f)
                {
                    thEnd = thMax;
                    _reachedEnd = true;
                }
                if ((thEnd - thStart) * dir <= 0f)
                {
                    RawSmooth(); Push(); return;
                }
            }
            if (!isRed)
            {
                _dir = dir;
                _th0 = thStart;
                _thTop = thEnd;
                // Template size comes from the first samples only, fixing it at the start of the
                // swing.
                int nr = Mathf.Min(3, sR.Count);
                float sum = 0f;
                for (int i = 0; i < nr; i++) sum += sR[i];
                _R = sum / nr;
            }
            float baseR = fr._R;
            float span = Mathf.Abs(thEnd - thStart);
            int steps = Mathf.Clamp(Mathf.CeilToInt(span / ResampleDeg), 1, 400);
            // Captured before the loop: green's current last shown point, to which red's first
            // point is pinned afterwards; zero means none.
            Vector3 seam = isRed && _prev._shown.Count > 0 ? _prev._shown[_prev._shown.Count - 1] : Vector3.zero;
            float greenSpan = isRed ? Mathf.Abs(_prev._th0 - _prev._thTop) : 0f;
            float upSign = fr._n.y >= 0f ? 1f : -1f;
            // Squared ramp of green's sweep: 120° against 150° gives 0.64, so short swings get
            // weaker red height shaping.
            float tiltF = RedTiltFullDeg > 0f ? Mathf.Pow(Mathf.Min(1f, greenSpan / RedTiltFullDeg), 2f) : 1f;
            float refSigma = RefSmoothDeg > 0f ? RefSmoothDeg : SmoothDeg;
            if (isRed && RedRefSmoothDeg > 0f) refSigma = RedRefSmoothDeg;
            float midSum = 0f;
            int midN = 0;
            for (int u = 0; u <= steps; u++)
            {
                float th = Mathf.Lerp(thStart, thEnd, (float)u / steps);
                float hgt = Template ? fr._h0 : LocalLinear(sT, sH, th, SmoothDeg);
                float rad;
                if (!Template)
                {
                    rad = LocalLinear(sT, sR, th, SmoothDeg);
                }
                else if (!isRed)
                {
                    float t = span > 0.001f ? Mathf.Abs(th - thStart) / span : 0f;
                    // With EndTaper 0.2, at t = 0.1 the factors are Smooth01(0.5) = 0.5 and 1, so
                    // the bulge is half of GreenOut.
                    rad = baseR * (1f + GreenOut * Smooth01(t / EndTaper) * Smooth01((1f - t) / EndTaper));
                }
                else
                {
                    // off is red's distance in degrees from green's top; the window win is at
                    // least 30°.
                    float off = Mathf.Abs(th - _prev._thTop);
                    float win = Mathf.Max(30f, greenSpan);
                    float dip = baseR * RedIn;
                    if (off <= win)
                    {
                        // Dip is zero at the top, deepest (RedIn·R) at off = win/2, and zero again
                        // at win.
                        rad = baseR - dip * Mathf.Sin(Mathf.PI * off / win);
                    }
                    else
                    {
                        float past = (off - win) * Mathf.PI / win;
                        float outMag = baseR * FollowOut;
                        // Past the window the radius rises toward R·(1+FollowOut); the exponent's
                        // rate makes its slope at off = win equal the sine dip's, so the curve
                        // joins without a kink.
                        rad = baseR + outMag * (1f - Mathf.Exp(-dip * past / Mathf.Max(0.0001f, outMag)));
                    }
                    if (RedPlaneTilt > 0f && off <= win)
                    {
                        // Drop is largest at the top and zero at win, along the normal toward
                        // world down; win 120°, R 1 m and tiltF 0.64 give 0.09·0.64·1.5 ≈ 0.086 m
                        // at the top.
                        hgt -= upSign * RedPlaneTilt * tiltF * baseR * (1f - Mathf.Cos((win - off) * Mathf.Deg2Rad));
                    }
                    else if (RedInside > 0f && off <= win)
                    {
                        float q = off / win;
                        float peak = Mathf.Clamp(InsidePeak, 0.05f, 0.95f);
                        float s = q <= peak
                            ? Mathf.Sin(0.5f * Mathf.PI * q / peak)
                            : Mathf.Cos(0.5f * Mathf.PI * (q - peak) / (1f - peak));
                        hgt -= upSign * RedInside * tiltF * baseR * s * s;
                    }
                }
                if (Template && MaxDevM > 0f)
                {
                    // ramp runs 0→1 over RampDeg from green's start angle, for red too, so red
                    // stays at 1 unless it comes within RampDeg of that angle.
                    float ramp = Smooth01(Mathf.Abs(th - (isRed ? _prev._th0 : thStart)) / Mathf.Max(1f, RampDeg));
                    bool follow = !isRed && GreenFollowHead;
                    // Observed fits are skipped only for green following the trace with
                    // non-negative ImpactGapM once ramp reaches 1, where nothing reads them.
                    bool needObs = !follow || !(ImpactGapM >= 0f) || !(ramp >= 1f);
                    float obsR = 0f, obsH = 0f;
                    if (needObs)
                    {
                        obsR = LocalLinear(sT, sR, th, refSigma);
                        obsH = LocalLinear(sT, sH, th, refSigma);
                    }
                    float tgtR, tgtH;
                    if (follow)
                    {
                        tgtR = LocalLinear(sT, sR, th, GreenFollowSigma);
                        tgtH = LocalLinear(sT, sH, th, GreenFollowHSigma);
                        if (GreenTopRampDeg > 0f)
                        {
                            // Example: 7.5° before the top topW is Smooth01(0.5) = 0.5, halfway to
                            // the narrower GreenTopSigma fit.
                            float topW = Smooth01(1f - Mathf.Abs(thEnd - th) / GreenTopRampDeg);
                            if (topW > 0f)
                            {
                                tgtR += (LocalLinear(sT, sR, th, GreenTopSigma) - tgtR) * topW;
                                tgtH += (LocalLinear(sT, sH, th, GreenTopSigma) - tgtH) * topW;
                            }
                        }
                    }
                    else
                    {
                        // Pulls the template to within about MaxDevM of the observed fit;
                        // SoftLimit bends smoothly instead of clipping.
                        tgtR = obsR + SoftLimit(rad - obsR, MaxDevM);
                        tgtH = obsH + SoftLimit(hgt - obsH, MaxDevM);
                    }
                    if (ImpactGapM < 0f)
                    {
                        rad = tgtR;
                        hgt = tgtH;
                    }
                    else
                    {
                        float gap = ImpactGapM;
                        // Before the ramp completes, the template is eased toward observation by
                        // at most about ImpactGapM.
                        float nearR = gap > 0f && needObs ? rad + SoftLimit(obsR - rad, gap) : rad;
                        float nearH = gap > 0f && needObs ? hgt + SoftLimit(obsH - hgt, gap) : hgt;
                        bool keepTilt = isRed && (RedInside > 0f || RedPlaneTilt > 0f)
                            && Mathf.Abs(th - _prev._thTop) <= Mathf.Max(30f, greenSpan);
                        rad = Mathf.Lerp(nearR, tgtR, ramp);
                        bool keepGuide = isRed && RedFollowOnTemplate
                            && Mathf.Abs(th - _prev._thTop) > Mathf.Max(30f, greenSpan);
                        // Red keeps its shaped template height inside its window, and past it with
                        // RedFollowOnTemplate, instead of the observation-based target.
                        hgt = Mathf.Lerp(nearH, keepTilt || keepGuide ? hgt : tgtH, ramp);
                    }
                }
                if (isRed)
                {
                    // Red starts at green's top height and radius and reaches its own by LoopDeg
                    // from its start; at half LoopDeg the blend is 0.5.
                    float blend = Smooth01(Mathf.Abs(th - thStart) / LoopDeg);
                    hgt = Mathf.Lerp(_prev._hTop, hgt, blend);
                    if (RedSeamRadius && _prev._rTop > 0f) rad = Mathf.Lerp(_prev._rTop, rad, blend);
                }
                else if (u == steps)
                {
                    // Green's last sample fixes the seam values red blends from.
                    _hTop = hgt;
                    _rTop = rad;
                }
                float frac = span > 0.001f ? Mathf.Abs(th - thStart) / span : 0f;
                if (frac > 0.25f && frac < 0.75f)
                {
                    midSum += rad;
                    midN++;
                }
                float ang = th * Mathf.Deg2Rad;
                // Converts (θ, r, h) back to world space in the shared frame.
                _shown.Add(fr._c + (fr._e1 * Mathf.Cos(ang) + fr._e2 * Mathf.Sin(ang)) * rad + fr._n * hgt);
                _shownTh.Add(th);
            }
            // Pins red's first point exactly to green's end so SmoothPush can treat both as one
            // curve.
            if (isRed && seam != Vector3.zero) _shown[0] = seam;
            MidR = midN > 0 ? midSum / midN : 0f;
            if (ActualTop && Template)
            {
                if (!isRed)
                {
                    ActualGreen(fr);
                    // SmoothPush redraws through its own resample-and-smooth path; Push runs only
                    // when it declines.
                    if (SmoothPush(this, null)) return;
                }
                else
                {
                    ActualRed(fr, dir);
                    // Red's pass also redraws green's line, smoothing across the seam.
                    if (SmoothPush(_prev, this)) return;
                }
            }
            Push();
        }

        // Green: keep the guide far from the top, then fade over to the smoothed
        // observed path as the top is approached.
        private void ActualGreen(ReplayArcTrail fr)
        {
            if (_shown.Count < 3 || _raw.Count < 3 || _dir == 0f) return;
            SmoothArc(_raw, GreenActualSmoothM, sA);
            // sTA holds one angle per smoothed point, aligned with sA.
            Angles(sA, fr, false, 0f, _dir, sTA);
            sOut.Clear();
            float thBase = GreenTopActualDeg;
            float fade = Mathf.Max(1f, GreenActualBlendDeg);
            for (int i = 0; i < _shown.Count; i++)
                if ((_thTop - _shownTh[i]) * _dir >= thBase + fade) sOut.Add(_shown[i]);

            bool have = false;
            float ow = 0f;
            for (int i = 0; i < sA.Count; i++)
            {
                float dct = (_thTop - sTA[i]) * _dir;
                // From the first observed point inside that range onward every point is used, even
                // if a later one jitters back out.
                if (have || !(dct >= thBase + fade))
                {
                    have = true;
                    // Weight is 0 at 40° and 1 at 25° from the top with the defaults, 0.5 at
                    // 32.5°; the running max keeps it from falling again.
                    ow = Mathf.Max(ow, Smooth01((thBase + fade - dct) / fade));
                    sOut.Add(ow >= 1f ? sA[i]
                        : Vector3.Lerp(CurveAt(_shown, _shownTh, sTA[i], _dir), sA[i], ow));
                }
            }
            if (!have || sOut.Count < 2) return;
            _shown.Clear(); _shown.AddRange(sOut);
        }

        // Red: start with the smoothed observed path, then bridge with a Hermite
        // curve onto the guide.
        private void ActualRed(ReplayArcTrail fr, float dir)
        {
            if (_prev == null || _raw.Count < 2 || _shown.Count < 2 || dir == 0f) return;
            float thSeed = _prev._thTop;
            // Green's last shown point replaces red's first raw point so the observed start meets
            // green exactly; SmoothArc keeps endpoints, so sA[0] equals it too.
            sTmp.Clear(); sTmp.Add(_prev.Last);
            for (int i = 1; i < _raw.Count; i++) sTmp.Add(_raw[i]);
            SmoothArc(sTmp, RedActualSmoothM, sA);
            Angles(sA, fr, true, thSeed, dir, sTA);
            int keep = 0;
            for (int i = 1; i < sA.Count; i++)
            {
                // The step test uses raw points, the angle test smoothed angles.
                if ((sTmp[i] - sTmp[i - 1]).magnitude > RedActualStepM
                    || (sTA[i] - thSeed) * dir > RedActualDeg) break;
                keep = i;
            }
            sOut.Clear();
            for (int i = 0; i <= keep; i++) sOut.Add(sA[i]);

            // Bridge ends RedBridgeDeg past the kept part: kept up to 18° gives 68°, and the first
            // guide sample at or beyond 68° from the top becomes the target.
            float thBreak = Mathf.Max(0f, (sTA[keep] - thSeed) * dir) + RedBridgeDeg;
            int g = -1;
            for (int i = 0; i < _shownTh.Count; i++)
                if ((_shownTh[i] - thSeed) * dir >= thBreak) { g = i; break; }
            // If no guide point reaches the bridge end, finish at red's own end
            // once it lies at least RedBridgeMinDeg past the kept observed path.
            if (g < 0 && RedBridgeMinDeg >= 0f && _shownTh.Count >= 2 && _shown.Count == _shownTh.Count
                && (_shownTh[_shownTh.Count - 1] - thSeed) * dir
                   >= thBreak - RedBridgeDeg + RedBridgeMinDeg)
                g = _shownTh.Count - 1;
            // g must be at least 1 because the end tangent needs the guide point before it.
            if (g >= 1)
            {
                Vector3 a = sA[keep];
                Vector3 b = _shown[g];
                Vector3 ta = keep >= 1 ? sA[keep] - sA[keep - 1] : (b - a);
                Vector3 tb = _shown[Mathf.Min(g + 1, _shown.Count - 1)] - _shown[g - 1];
                float scale = (b - a).magnitude;
                // The start tangent is short (RedBridgeTangent of the chord) so the bridge leaves
                // the observed direction gently; the end tangent spans the full chord along the
                // guide.
                ta = ta.sqrMagnitude > 1e-12f ? ta.normalized * (scale * RedBridgeTangent) : (b - a);
                tb = tb.sqrMagnitude > 1e-12f ? tb.normalized * scale : (b - a);
                // Cubic Hermite samples for u = 1/12 … 1; u = 0 is omitted since a is already in
                // sOut, and u = 1 lands on b.
                for (int k = 1; k <= 12; k++)
                {
                    float u = k / 12f;
                    float u2 = u * u, u3 = u2 * u;
                    sOut.Add((2f * u3 - 3f * u2 + 1f) * a + (u3 - 2f * u2 + u) * ta
                           + (-2f * u3 + 3f * u2) * b + (u3 - u2) * tb);
                }
                for (int i = g + 1; i < _shown.Count; i++) sOut.Add(_shown[i]);
            }
            // Without a bridge target only the kept observed start is drawn, provided it has two
            // or more points.
            if (sOut.Count < 2) return;
            _shown.Clear(); _shown.AddRange(sOut);
        }

        // Resample green (and red, when it joins green's end exactly) at a uniform
        // step, smooth them together and push the result to the line renderers.
        private static bool SmoothPush(ReplayArcTrail g, ReplayArcTrail red)
        {
            if (JoinSmoothM <= 0f || JoinStepM <= 0f || g == null || g._lr == null || g._shown.Count < 2)
                return false;
            // Red must begin within 1 mm of green's end (squared distance 1e-6).
            if (red != null)
            {
                // Only smooth across the seam when both halves share it.
                if (red._lr == null || red._shown.Count < 2
                    || (g._shown[g._shown.Count - 1] - red._shown[0]).sqrMagnitude > 1e-6f)
                    return false;
            }
            // Green is resampled with its first point and red without its first, the shared seam,
            // so the joint list has no duplicate.
            sJ.Clear(); Resample(g._shown, JoinStepM, sJ, false);
            // split is green's point count; red's line starts at split - 1, so both lines share
            // the smoothed seam point.
            int split = sJ.Count;
            if (red != null) Resample(red._shown, JoinStepM, sJ, true);
            SmoothUniform(sJ, JoinStepM, JoinSmoothM, sJ2);
            SetLine(g._lr, sJ2, 0, split);
            if (red != null) SetLine(red._lr, sJ2, split - 1, sJ2.Count - (split - 1));
            return true;
        }

        // ---------- helpers ----------

        // Uniform arc-length resampling with step h.
        private static void Resample(List<Vector3> src, float h, List<Vector3> dst, bool skipFirst)
        {
            int n = src.Count;
            if (n == 0) return;
            if (!skipFirst) dst.Add(src[0]);
            float carry = 0f;                                      // distance from the last output point to the previous segment's end
            // Example: h 0.01, carry 0, segment 0.025 adds points at 0.01 and 0.02 and leaves
            // carry 0.005, so the next segment starts 0.005 in; zero-length segments pass carry
            // through.
            for (int i = 1; i < n; i++)
            {
                Vector3 a = src[i - 1], b = src[i];
                float len = (b - a).magnitude;
                if (len < 1e-6f) continue;
                float g = h - carry;                               // distance WITHIN this segment
                for (; g < len; g += h) dst.Add(a + (b - a) * (g / len));
                carry = len - (g - h);                             // leftover carried to the next segment
            }
            // guarantee exact endpoint at the original end
            if (dst.Count == 0 || (dst[dst.Count - 1] - src[n - 1]).sqrMagnitude > 1e-10f)
                dst.Add(src[n - 1]);
        }

        // Gaussian smoothing on a uniform grid; endpoints are kept and the
        // window shrinks near the ends.
        private static void SmoothUniform(List<Vector3> src, float h, float sigma, List<Vector3> dst)
        {
            dst.Clear();
            int n = src.Count;
            if (n < 3)
            {
                dst.AddRange(src);
                return;
            }
            // The kernel reaches 3σ; JoinSmoothM 0.06 with JoinStepM 0.01 gives half = 18.
            int half = Mathf.Max(1, Mathf.CeilToInt(3f * sigma / h));
            // The kernel is rebuilt only when sigma, step or size change.
            if (sKSig != sigma || sKH != h || sK.Length != half + 1)
            {
                sK = new float[half + 1];
                for (int k = 0; k <= half; k++)
                {
                    float s = k * h / sigma;
                    sK[k] = Mathf.Exp(-0.5f * s * s);
                }
                sKSig = sigma;
                sKH = h;
            }
            for (int i = 0; i < n; i++)
            {
                // room counts neighbours available on both sides; equal counts keep the window
                // symmetric, so endpoints (room 0) stay fixed.
                int room = Mathf.Min(i, n - 1 - i);
                if (room == 0)
                {
                    dst.Add(src[i]);
                    continue;
                }
                Vector3 acc = src[i];
                float wsum = 1f;
                if (room >= half)
                {
                    for (int k = 1; k <= half; k++)
                    {
                        float w = sK[k];
                        acc += (src[i - k] + src[i + k]) * w;
                        wsum += 2f * w;
                    }
                }
                else
                {
                    // Near the ends the window shrinks to room points and the kernel rescales so
                    // its last tap sits at 3 units; room 2 uses weights exp(-1.125) and exp(-4.5),
                    // centre weight 1.
                    for (int k = 1; k <= room; k++)
                    {
                        float s = 3f * k / room;
                        float w = Mathf.Exp(-0.5f * s * s);
                        acc += (src[i - k] + src[i + k]) * w;
                        wsum += 2f * w;
                    }
                }
                dst.Add(acc / wsum);
            }
        }

        /// <summary>
        /// Copies count points from start into lr, resizing only when the count changes.
        /// </summary>
        private static void SetLine(LineRenderer lr, List<Vector3> pts, int start, int count)
        {
            if (lr.positionCount != count) lr.positionCount = count;
            for (int i = 0; i < count; i++) lr.SetPosition(i, pts[start + i]);
        }

        // Unwrapped polar angles of pts in fr's frame.
        private static void Angles(List<Vector3> pts, ReplayArcTrail fr, bool useRef, float refAngle, float dir, List<float> outTh)
        {
            // Unlike Polar, keeps every point with no radius or monotonic filter, so outTh stays
            // index-aligned with pts; seeding and back-jump rules match Polar's.
            outTh.Clear();
            float last = 0f, angAcc = 0f;
            bool have = false;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 v = pts[i] - fr._c;
                float h = Vector3.Dot(v, fr._n);
                Vector3 rp = v - fr._n * h;
                float a = Mathf.Atan2(Vector3.Dot(rp, fr._e2), Vector3.Dot(rp, fr._e1)) * Mathf.Rad2Deg;
                if (!have)
                    angAcc = useRef ? refAngle + Mathf.DeltaAngle(refAngle, a) : a;
                else
                {
                    float d = Mathf.DeltaAngle(last, a);
                    if (dir != 0f && BackJumpDeg > 0f && d * dir < -BackJumpDeg) d += 360f * dir;
                    angAcc += d;
                }
                last = a; have = true;
                outTh.Add(angAcc);
            }
        }

        // Point on the polyline pts at angle x (angles th increase along dir).
        private static Vector3 CurveAt(List<Vector3> pts, List<float> th, float x, float dir)
        {
            // Multiplying by dir turns a descending run into an ascending one; angles outside the
            // range clamp to the end points.
            int n = Mathf.Min(pts.Count, th.Count);
            if (n == 0) return Vector3.zero;
            float xd = x * dir;
            if (xd <= th[0] * dir) return pts[0];
            if (xd >= th[n - 1] * dir) return pts[n - 1];
            for (int i = 1; i < n; i++)
            {
                float hi = th[i] * dir;
                if (xd <= hi)
                {
                    float lo = th[i - 1] * dir;
                    return Vector3.Lerp(pts[i - 1], pts[i], (xd - lo) / Mathf.Max(1e-6f, hi - lo));
                }
            }
            return pts[n - 1];
        }

        // Gaussian smoothing by arc length; the width shrinks toward the ends.
        private static void SmoothArc(List<Vector3> src, float sigma, List<Vector3> dst)
        {
            dst.Clear();
            sArc.Clear();
            int n = src.Count;
            if (n < 3 || sigma <= 0f)
            {
                dst.AddRange(src);
                return;
            }
            float total = 0f;
            sArc.Add(0f);
            for (int i = 1; i < n; i++)
            {
                total += (src[i] - src[i - 1]).magnitude;
                sArc.Add(total);
            }
            for (int i = 0; i < n; i++)
            {
                // Width is capped at a third of the distance to the nearer end, so the 3σ reach
                // never passes either end; 3 cm from the start with sigma 1.5 cm gives 1 cm, and
                // endpoints get zero width and stay exact.
                float edge = Mathf.Min(sArc[i], total - sArc[i]);
                float sig = Mathf.Min(sigma, edge / 3f);
                if (sig < 0.0001f)
                {
                    dst.Add(src[i]);
                    continue;
                }
                float inv = 1f / (2f * sig * sig);
                float reach = 3f * sig;
                Vector3 acc = Vector3.zero;
                float wsum = 0f;
                // Walks outward both ways over the prefix distances until 3σ is exceeded, relying
                // on sArc being non-decreasing.
                for (int j = i; j >= 0 && sArc[i] - sArc[j] <= reach; j--)
                {
                    float d = sArc[i] - sArc[j];
                    float w = Mathf.Exp(-d * d * inv);
                    acc += src[j] * w;
                    wsum += w;
                }
                for (int j = i + 1; j < n && sArc[j] - sArc[i] <= reach; j++)
                {
                    float d = sArc[j] - sArc[i];
                    float w = Mathf.Exp(-d * d * inv);
                    acc += src[j] * w;
                    wsum += w;
                }
                dst.Add(wsum > 0f ? acc / wsum : src[i]);
            }
        }

        /// <summary>
        /// Smoothstep on the clamped input: 0→0, 0.25→0.156, 0.5→0.5, 1→1, with zero slope at both
        /// ends.
        /// </summary>
        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// About x for small x and approaching ±m for large x; x = m gives 0.76m. m must not be
        /// zero.
        /// </summary>
        private static float SoftLimit(float x, float m)
        {
            return m * (float)System.Math.Tanh(x / m);
        }

        // Gaussian-weighted local linear regression of ys over xs at x0; widens
        // the window up to three times when too few samples fall in it, then
        // falls back to the nearest sample.
        private static float LocalLinear(List<float> xs, List<float> ys, float x0, float sigma)
        {
            sigma = Mathf.Max(sigma, 0.001f);
            for (int attempt = 0; attempt < 3; attempt++, sigma *= 2f)
            {
                double sw = 0d, swx = 0d, swy = 0d, swxx = 0d, swxy = 0d;
                float inv = 1f / (2f * sigma * sigma);
                for (int i = 0; i < xs.Count; i++)
                {
                    // x is measured from x0, so the fitted line's intercept is the value at x0.
                    float dx = xs[i] - x0;
                    if (dx * dx > 9f * sigma * sigma) continue;
                    double w = System.Math.Exp(-dx * dx * inv);
                    sw += w;
                    swx += w * dx;
                    swy += w * ys[i];
                    swxx += w * dx * dx;
                    swxy += w * dx * ys[i];
                }
                // Needs a total weight of at least 1.5, roughly two nearby samples; otherwise the
                // loop retries at 2σ, then 4σ.
                if (sw < 1.5) continue;
                double det = sw * swxx - swx * swx;
                // All weight at one x: weighted mean instead of a line.
                if (System.Math.Abs(det) < 1e-9) return (float)(swy / sw);
                // Intercept of the weighted least-squares line, by Cramer's rule.
                return (float)((swxx * swy - swx * swxy) / det);
            }
            // Nearest sample by x; zero when there are no samples.
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < xs.Count; i++)
            {
                float d = Mathf.Abs(xs[i] - x0);
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return ys.Count > 0 ? ys[best] : 0f;
        }

        // Fallback: 5-point moving average of the raw points, endpoints kept.
        private void RawSmooth()
        {
            // The window shrinks near the ends: index 1 averages indices 0 to 3.
            int n = _raw.Count;
            for (int i = 0; i < n; i++)
            {
                if (i == 0 || i == n - 1)
                {
                    _shown.Add(_raw[i]);
                    continue;
                }
                int lo = Mathf.Max(0, i - 2);
                int hi = Mathf.Min(n - 1, i + 2);
                Vector3 sum = Vector3.zero;
                for (int j = lo; j <= hi; j++) sum += _raw[j];
                _shown.Add(sum / (hi - lo + 1));
            }
        }

        private void Push()
        {
            if (_lr == null) return;
            if (_lr.positionCount != _shown.Count) _lr.positionCount = _shown.Count;
            for (int i = 0; i < _shown.Count; i++) _lr.SetPosition(i, _shown[i]);
        }

        // Circle fit to a (and b, if given): plane normal from the summed
        // cross products, then an algebraic circle fit in that plane.
        private static bool Fit(List<Vector3> a, List<Vector3> b, out Vector3 cc, out Vector3 nrm, out float R, float maxErr)
        {
            cc = Vector3.zero;
            nrm = Vector3.up;
            R = 0f;
            int na = a.Count;
            int n = na + (b != null ? b.Count : 0);
            if (n < 3) return false;

            Vector3 mean = Vector3.zero;
            for (int i = 0; i < n; i++) mean += P(a, b, na, i);
            mean /= n;

            Vector3 crossA = Vector3.zero, crossB = Vector3.zero;
            // For points going around an arc, the summed cross products about the mean point along
            // the plane normal, growing with the swept area.
            for (int i = 1; i < na; i++) crossA += Vector3.Cross(a[i - 1] - mean, a[i] - mean);
            if (b != null)
                for (int i = 1; i < b.Count; i++) crossB += Vector3.Cross(b[i - 1] - mean, b[i] - mean);
            // b is flipped to agree with a, since the two halves sweep opposite ways and would
            // otherwise cancel.
            if (Vector3.Dot(crossA, crossB) < 0f) crossB = -crossB;
            Vector3 sumCross = crossA + crossB;
            if (sumCross.sqrMagnitude < 1e-10f) return false;
            nrm = sumCross.normalized;

            Vector3 e1 = Vector3.ProjectOnPlane(a[0] - mean, nrm);
            if (e1.sqrMagnitude < 1e-8f) return false;
            e1.Normalize();
            Vector3 e2 = Vector3.Cross(nrm, e1);

            // Least squares for u² + v² + D·u + E·v + F = 0 in plane coordinates; these sums form
            // its 3×3 normal equations, solved below by Cramer's rule.
            double su = 0d, sv = 0d, suu = 0d, svv = 0d, suv = 0d, sw = 0d, suw = 0d, svw = 0d;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = P(a, b, na, i) - mean;
                double u = Vector3.Dot(d, e1);
                double v = Vector3.Dot(d, e2);
                double w = u * u + v * v;
                su += u;
                sv += v;
                suu += u * u;
                svv += v * v;
                suv += u * v;
                sw += w;
                suw += u * w;
                svw += v * w;
            }
            double cnt = n;
            double det = suu * (svv * cnt - sv * sv) - suv * (suv * cnt - sv * su) + su * (suv * sv - svv * su);
            if (System.Math.Abs(det) < 1e-12) return false;
            double r1 = -suw, r2 = -svw, r3 = -sw;
            double coefD = (r1 * (svv * cnt - sv * sv) - suv * (r2 * cnt - sv * r3) + su * (r2 * sv - svv * r3)) / det;
            double coefE = (suu * (r2 * cnt - sv * r3) - r1 * (suv * cnt - sv * su) + su * (suv * r3 - r2 * su)) / det;
            double coefF = (suu * (svv * r3 - r2 * sv) - suv * (suv * r3 - r2 * su) + r1 * (suv * sv - svv * su)) / det;
            // Centre is (−D/2, −E/2) and r² = cu² + cv² − F; a non-positive r² means no circle.
            double cu = -coefD / 2d;
            double cv = -coefE / 2d;
            double rSq = cu * cu + cv * cv - coefF;
            if (rSq <= 0d) return false;
            R = (float)System.Math.Sqrt(rSq);
            cc = mean + e1 * (float)cu + e2 * (float)cv;

            float err = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = P(a, b, na, i) - cc;
                // Each point adds its radial miss in the plane plus its distance from the plane; 2
                // cm outward and 1 cm off-plane adds 0.03 m.
                err += Mathf.Abs(Vector3.ProjectOnPlane(d, nrm).magnitude - R) + Mathf.Abs(Vector3.Dot(d, nrm));
            }
            err /= n;
            // Only radii from 0.4 m to 3.5 m are accepted.
            return R >= 0.4f && R <= 3.5f && err <= maxErr;
        }

        // Index into a followed by b.
        private static Vector3 P(List<Vector3> a, List<Vector3> b, int na, int i)
        {
            return i >= na ? b[i - na] : a[i];
        }
    }
}
