using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnityExample.DnnModel;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    public static partial class HighSpeedBatchAnalyzer
    {
        /// <summary>
        /// Swing-direction axis scan (shaft line if persistent/visible; else SWING PLANE from the
        /// grip trail, D). A centred line stripe reads as line (contrast vs both flanks); a line
        /// beyond a body edge reads as edge (printed vs a background-differencing band). Both use
        /// the signed run-max (brightest/darkest contiguous grip-near run per direction).
        /// </summary>
        private static bool FinishAxisScan(byte[] gray, byte[] gp, byte[] gn, int W, int H, UnityEngine.Vector2 grip, float L, bool trueLine, out float outDeg)
        {
            outDeg = 0f;
            if (gray == null || L < 1f) return false;
            // The edge components need at least one neighbouring frame; with neither and no true
            // line there is nothing to score.
            bool edgeComp = gp != null || gn != null;
            if (!trueLine && !edgeComp) return false;
            float edgeBest = -1f;
            System.Collections.Generic.List<float> scores = new System.Collections.Generic.List<float>();
            float bestScore = -1f;
            float bestH = 0f;
            // Full circle in 2-degree steps; both -180 and 180 are visited, so that direction is
            // scored twice.
            for (float h0 = -180f; h0 <= 180f; h0 += 2f)
            {
                float hr = h0 * (float)System.Math.PI / 180f;
                float cw = (float)System.Math.Cos(hr), sw = (float)System.Math.Sin(hr);
                float nx = -sw, ny = cw;
                int cnt = 0; float sum = 0f; int ecnt = 0; float esum = 0f;
                // Samples run from 0.25L to 0.8L, skipping the hand region near the grip and the
                // uncertain tip.
                for (float r0 = 0.25f * L; r0 <= 0.8f * L; r0 += 4f)
                {
                    int px0 = Mathf.RoundToInt(grip.x + cw * r0), py0 = Mathf.RoundToInt(grip.y + sw * r0);
                    int px1 = Mathf.RoundToInt(grip.x + cw * r0 + nx * 10f), py1 = Mathf.RoundToInt(grip.y + sw * r0 + ny * 10f);
                    int px2 = Mathf.RoundToInt(grip.x + cw * r0 - nx * 10f), py2 = Mathf.RoundToInt(grip.y + sw * r0 - ny * 10f);
                    // A sample is used only when the centre and both flanks 10 px to each side lie
                    // inside the frame.
                    if (px0 < 0 || py0 < 0 || px0 >= W || py0 >= H || px1 < 0 || py1 < 0 || px1 >= W || py1 >= H || px2 < 0 || py2 < 0 || px2 >= W || py2 >= H) continue;
                    int idx0 = py0 * W + px0;
                    float darkness = gray[idx0] & 0xFF;
                    // dark perpendicular cross-section (shaft): the min needs to be as dark as
                    // possible there; a larger sample of the shaft band may only darken, never break
                    // continuity (the detected line stripe may be much narrower than a fixed band).
                    int ax0 = Mathf.RoundToInt(grip.x + cw * r0 + nx * 3f), ay0 = Mathf.RoundToInt(grip.y + sw * r0 + ny * 3f);
                    int ax1 = Mathf.RoundToInt(grip.x + cw * r0 - nx * 3f), ay1 = Mathf.RoundToInt(grip.y + sw * r0 - ny * 3f);
                    if (ax0 >= 0 && ay0 >= 0 && ax0 < W && ay0 < H) darkness = Mathf.Min(darkness, gray[ay0 * W + ax0] & 0xFF);
                    if (ax1 >= 0 && ay1 >= 0 && ax1 < W && ay1 < H) darkness = Mathf.Min(darkness, gray[ay1 * W + ax1] & 0xFF);
                    cnt++;
                    // Line mode scores the weaker of the two flank contrasts, so both sides must
                    // be brighter than the core; edge mode scores the mean of the flanks, so one
                    // bright side is enough.
                    sum += trueLine ? Mathf.Max(0f, Mathf.Min((gray[py1 * W + px1] & 0xFF) - darkness, (gray[py2 * W + px2] & 0xFF) - darkness)) : Mathf.Max(0f, 0.5f * ((gray[py1 * W + px1] & 0xFF) + (gray[py2 * W + px2] & 0xFF)) - darkness);
                    if (edgeComp)
                    {
                        float bg = 255f;
                        if (gp != null) bg = Mathf.Min(bg, Mathf.Abs((gray[idx0] & 0xFF) - (gp[idx0] & 0xFF)));
                        if (gn != null) bg = Mathf.Min(bg, Mathf.Abs((gray[idx0] & 0xFF) - (gn[idx0] & 0xFF)));
                        ecnt++;
                        // Differences are capped at 80 so one strongly moving patch cannot
                        // dominate the mean.
                        esum += Mathf.Min(bg, 80f);
                    }
                }
                // Axes with fewer than 10 in-frame samples are ignored; with a 4 px step that is
                // roughly 40 px of path inside the frame.
                if (cnt >= 10)
                {
                    float score = sum / cnt;
                    if (trueLine) scores.Add(score);
                    if (score > bestScore) { bestScore = score; bestH = h0; }
                    // An axis counts for the edge result only if the mean clipped background
                    // difference along it is at least 3 grey levels; without frame-difference
                    // inputs every axis qualifies.
                    bool edgeOk = !edgeComp || (ecnt > 0 && esum / ecnt >= 3f);
                    if (edgeOk && score > edgeBest) { edgeBest = score; outDeg = h0; }
                }
            }
            // Edge-only mode (no true line) succeeds only when some axis passed the
            // background-difference gate and its contrast reaches BG_DIFF_MIN.
            if (!trueLine) return edgeBest >= BG_DIFF_MIN;
            // When no axis passed the background gate, fall back to the plain best contrast axis
            // before the median test.
            if (edgeBest < 0f && bestScore >= 0f) { edgeBest = bestScore; outDeg = bestH; }
            // Fewer than five scored axes (grip near the frame border) give no meaningful median,
            // so the scan reports failure.
            if (scores.Count < 5) return false;
            // Decisive shaft line: the best score must clear BG_W0 and 2.5x the median axis score.
            scores.Sort();
            float med = scores[scores.Count / 2];
            // Accept only when the best axis clears BG_W0 and is at least 2.5x the median of all
            // axis scores; the median is floored at 0.5 so a near-black frame (median 0) cannot
            // pass on any tiny score. Example: median 4 needs a best of 10 or more.
            return edgeBest >= BG_W0 && edgeBest >= 2.5f * Mathf.Max(med, 0.5f);
        }

        private static string SiblingFrameFile(string file, int idx)
        {
            if (file == null || idx < 0) return null;
            string dir = Path.GetDirectoryName(file);
            // Sibling frames must follow the zero-padded pattern frame_0000.jpg in the same
            // folder; a missing file yields null instead of throwing.
            string cand = Path.Combine(dir, string.Format(CultureInfo.InvariantCulture, "frame_{0:0000}.jpg", idx));
            return File.Exists(cand) ? cand : null;
        }

        /// <summary>Grayscale pixels of a sibling frame read from disk + rotation (for edge
        /// components); null if the file is missing.</summary>
        private static byte[] LoadGrayRot(string file, int rotateDeg, out int W, out int H)
        {
            W = H = 0;
            if (file == null) return null;
            Mat gm = GetGrayRot(file, rotateDeg);
            if (gm == null || gm.empty()) return null;
            try
            {
                W = gm.cols(); H = gm.rows();
                byte[] buf = new byte[W * H];
                gm.get(0, 0, buf);
                return buf;
            }
            catch { return null; }
        }

        /// <summary>Trailing club edge within ±30° of the shaft (Track B): in frames after impact
        /// the shaft still lags in the SAME axis, so the swingEdge finish samples score the CLUB's
        /// own edges rather than the hand clusters ("shoulder"). One-sided: like/forward frames
        /// additionally require the leading edge (so a body baseline above the club fails). Single
        /// axis per ±30° sweep (best always < 15° from the axis), 45° dead-zone margin per side,
        /// only ADDS/RAISES the best score. Out: direction into outDeg, long-end distance into
        /// outLen (capped at the path length).</summary>
        private static bool MotionScanDir(byte[] cur, byte[] prv, byte[] nxt, int W, int H,
            UnityEngine.Vector2 grip, float L, float predDeg, bool forwardEdge, float fwdSign, float spanDeg,
            out float outDeg, out float outLen)
        {
            // On failure outDeg is the prediction and outLen is L, so callers may read both either
            // way.
            outDeg = predDeg; outLen = L;
            if (cur == null || prv == null || L < 1f) return false;
            var scores = new System.Collections.Generic.List<float>();
            var sums = new System.Collections.Generic.List<float>();
            float max = 0f;
            for (float h = -spanDeg; h <= spanDeg; h += 2f)
            {
                float deg = predDeg + h;
                float hr = deg * (float)System.Math.PI / 180f;
                float cw = (float)System.Math.Cos(hr), sw = (float)System.Math.Sin(hr);
                int cnt = 0; float sum = 0f;
                for (float r = 0.2f * L; r <= 1.05f * L; r += 4f)
                {
                    int px = Mathf.RoundToInt(grip.x + cw * r), py = Mathf.RoundToInt(grip.y + sw * r);
                    if (px < 0 || py < 0 || px >= W || py >= H) continue;
                    int idx = py * W + px;
                    float diff = Mathf.Abs((cur[idx] & 0xFF) - (prv[idx] & 0xFF));
                    // Two-sided (leaving) components also require motion into the path: the
                    // returning tip vanishes symmetrically from both, but the PREVIOUS club
                    // footprint (prev-next on a still background) exists ONLY at previous-
                    // club positions -> two-sided fits double the true length (V015
                    // probe: 1.54L vs true ~1.1L).
                    if (forwardEdge && nxt != null) diff = Mathf.Min(diff, Mathf.Abs((cur[idx] & 0xFF) - (nxt[idx] & 0xFF)));
                    cnt++; sum += Mathf.Min(diff, 80f);
                }
                // Angles with fewer than 13 in-frame samples are dropped, so the scores and sums
                // lists stay index-aligned only over accepted angles.
                if (cnt < 13) continue;
                scores.Add(deg); float sc = sum / cnt; sums.Add(sc); if (sc > max) max = sc;
            }
            // A peak mean difference under 4 grey levels is treated as no motion.
            if (scores.Count == 0 || max < 4f) return false;
            // The accepted arc around the peak reaches out while neighbouring scores stay at or
            // above 40% (forward edge) or 55% (otherwise) of the maximum; the looser forward floor
            // lets the arc reach the leading edge.
            float floor = (forwardEdge ? 0.4f : 0.55f) * max;
            int bi = 0;
            for (int k2 = 1; k2 < sums.Count; k2++) if (sums[k2] > sums[bi]) bi = k2;
            int lo = bi, hi = bi;
            while (lo > 0 && sums[lo - 1] >= floor) lo--;
            while (hi < sums.Count - 1 && sums[hi + 1] >= floor) hi++;
            // outDeg: arc CENTRE (normal timing). A finish LATENCY shifts the leading edge by up
            // to a couple of frames along the swing sweep (delta at the max frame span: ~+90°
            // i.e. ~28° = 0.07L) and a trailing club edge lies behind the centre (measured true
            // lag up to ~0.14L across the dataset). The lagging setup axis (predDeg) would drag
            // the centre up to the predicted axis (V066: 50° -> 65°). Like/forward class ONLY
            // (two-sided tolerances proved both directions): when the arc reaches 5° OR the centre
            // is within 10° across the downswing (sweep() > 0) the low member IS the leading
            // edge, off by up to ~20° after a steep sign flip (V017: A=4° T=24.3° giA=12.8°) —
            // take it directly. Otherwise the centre IS the axis (U033 visualisation agrees
            // within 2.1°); the sweep() guard means the A=4° member can never hijack the result
            // as a plain median.
            outDeg = forwardEdge ? (fwdSign < 0 ? scores[lo] : scores[hi]) : 0.5f * (scores[lo] + scores[hi]);
            float hrad = outDeg * (float)System.Math.PI / 180f;
            float dcw = (float)System.Math.Cos(hrad), dsw = (float)System.Math.Sin(hrad);
            float required = PoseConf * L;
            // The length walk extends to 1.45L and keeps the farthest sample with a difference
            // above 12, so gaps in the motion do not cut it short; leaving the frame stops the
            // walk.
            for (float r = 0.3f * L; r <= 1.45f * L; r += 4f)
            {
                int px = Mathf.RoundToInt(grip.x + dcw * r), py = Mathf.RoundToInt(grip.y + dsw * r);
                if (px < 0 || py < 0 || px >= W || py >= H) break;
                int idx = py * W + px;
                if (Mathf.Abs((cur[idx] & 0xFF) - (prv[idx] & 0xFF)) > 12f) required = r;
            }
            // The trail (and, past impact, the lagging row) tip is often a faint tether; altitude is
            // removed by the caller's ray correction either way. floor>lenFinal+14 strongly
            // recommends this (every swingEdge finish in 038/039 tapered to the path cap) — re-swept
            // only after the deterministic picture pass.
            outLen = Mathf.Clamp(required, PersonScore * L, 1.45f * L);
            return true;
        }

        /// <summary>Robust heavy-blur impact detector (T048, 047-ultrahard P076): a fast downswing's
        /// LED line streaks into a ~35x100 smear darker than skin, and its head is the brightest pixel
        /// in a cone around the in-frame fast swing axis. Scans the cone at reduced radius for the
        /// direction maximising "bright (110<V<235) and unsaturated (S<75)" coverage; impact iff coverage
        /// >= 0.40 in the winner, head = grip + L along the winner.</summary>
        private static bool ImpactShaftBlur(Mat hsv, UnityEngine.Vector2 grip, float L, out UnityEngine.Vector2 head, out float angDeg)
        {
            head = UnityEngine.Vector2.zero; angDeg = 0f;
            if (hsv == null || hsv.empty() || L < 1f) return false;
            int W = hsv.cols(), H = hsv.rows();
            byte[] px = new byte[W * H * 3]; hsv.get(0, 0, px);
            float best = -1f; int bestDeg = 90;
            // Only directions from 40 to 140 degrees are scanned, i.e. a cone around straight down
            // in image coordinates (y grows downward).
            for (int d0 = 40; d0 <= 140; d0 += 2)
            {
                float hr = d0 * (float)System.Math.PI / 180f;
                float cw = (float)System.Math.Cos(hr), sw = (float)System.Math.Sin(hr);
                int cnt = 0, hits = 0;
                for (float r = 0.15f * L; r <= 1.05f * L; r += 4f)
                {
                    int x = Mathf.RoundToInt(grip.x + cw * r), y = Mathf.RoundToInt(grip.y + sw * r);
                    if (x < 0 || y < 0 || x >= W || y >= H) continue;
                    int o = (y * W + x) * 3;
                    int s = px[o + 1] & 0xFF, v = px[o + 2] & 0xFF;
                    cnt++;
                    // A hit is an unsaturated (S under 75) mid-to-bright pixel, V between LED_SMIN
                    // and 235; pure white is excluded.
                    if (s < 75 && v > LED_SMIN && v < 235) hits++;
                }
                if (cnt < 15) continue;
                float frac = hits / (float)cnt;
                if (frac > best) { best = frac; bestDeg = d0; }
            }
            // Impact needs at least 40% of the samples along the winner to be hits.
            if (best < 0.40f) return false;
            // head: grip + L along the winner
            float hr2 = bestDeg * (float)System.Math.PI / 180f;
            // The head is placed at the full length L even though sampling reaches 1.05L.
            head = new UnityEngine.Vector2(grip.x + Mathf.Cos(hr2) * L, grip.y + Mathf.Sin(hr2) * L);
            angDeg = bestDeg;
            return true;
        }

        private static int RefineImpactHandsBetweenLegs(System.Collections.Generic.List<FrameRec> recs, int nominalIdx, int actualFps, float L)
        {
            if (DocV2) return nominalIdx;
            if (nominalIdx < 0) return nominalIdx;
            // Window half-width is about 33 ms of frames: at 240 fps that is 8 frames either side;
            // an unknown fps uses 2.
            int win = actualFps > 0 ? Mathf.Max(1, Mathf.RoundToInt(0.033f * actualFps)) : 2;
            var candidates = new System.Collections.Generic.List<FrameRec>();
            foreach (var r in recs) if (r.screenLm != null && Math.Abs(r.idx - nominalIdx) <= win) candidates.Add(r);
            candidates.Sort((a, b) => a.idx.CompareTo(b.idx));
            if (candidates.Count == 0) return nominalIdx;

            float firstX = float.NaN, lastX = float.NaN;
            foreach (var r in candidates)
            {
                if (!HandsMean(r.screenLm, out var hp)) continue;
                if (float.IsNaN(firstX)) firstX = hp.x;
                lastX = hp.x;
            }
            if (float.IsNaN(firstX)) return nominalIdx;
            // The impact direction is the sign of the hands' horizontal travel across the window;
            // equal first and last x counts as positive.
            float impactSign = (lastX >= firstX) ? 1f : -1f;

            int bestOnIdx = -1;  float bestOnDelta = float.MaxValue;
            int bestOffIdx = nominalIdx; float bestOffAbs = float.MaxValue;
            foreach (var r in candidates)
            {
                if (!HandsMean(r.screenLm, out var hp)) continue;
                if (!LegCenterX(r.screenLm, out float lx)) continue;
                // Positive 'along' means the hands are at or past the leg centre in the travel
                // direction; the smallest such overshoot marks the first frame past the legs.
                float along = (hp.x - lx) * impactSign;
                if (along >= 0) { if (along < bestOnDelta) { bestOnDelta = along; bestOnIdx = r.idx; } }
                else { float abs = -along; if (abs < bestOffAbs) { bestOffAbs = abs; bestOffIdx = r.idx; } }
            }
            if (bestOnIdx >= 0)
            {
                // Cohesion (T043, 047-ultrahard 082): shoulders may overhang the shank line at impact,
                // which shifts leg_center ("4-hand spread") and picks a neighbour frame; the true
                // impact has all four hands clustered -> reject winners that fail it.
                if (L > 1f && bestOnDelta > CEG_GATE * L)
                {
                    return bestOffAbs < float.MaxValue ? bestOffIdx : nominalIdx;
                }
                return bestOnIdx;
            }
            // When no frame reached the legs and the nearest is more than half a club length
            // short, the estimate is not trusted and the nominal index stays.
            if (L > 1f && bestOffAbs > 0.5f * L) return nominalIdx;
            return bestOffAbs < float.MaxValue ? bestOffIdx : nominalIdx;
        }

        /// <summary>
        /// Past-impact frames: shaft from the upper hand cluster toward the trailing shoulder
        /// ("finishSh"), direction picked from the hands' cross-track motion across impact.
        /// </summary>
        private static void FinishTrailShoulder(System.Collections.Generic.List<FrameRec> recs, int impactIdx, float L, int rotateDeg)
        {
            if (DocV2) return; // 'finishSh' frame editing forbidden (false-
            try                // impact media; replaced by the upcoming swing-phase approach).
            {
                if (L < 1f) return;
                var fl = recs.Where(r => r.screenLm != null).OrderBy(r => r.idx).ToList();
                if (fl.Count < 4) return;
                // Tie-source cross-track direction. The shaft-pixel
                // primary's 2.6L-5L scan follows whatever the downswing direction scan found on a
                // cross-track video; when no downswing line list survives OrderDeterministic can
                // keep timing but leave the tie direction pitch-contaminated. The host-frame hand
                // spread across the tie is the same cross-track signal the synthesis mux keys on
                // (asset analyzer). Default +1 preserves the behaviour of every video without a
                // measured cross spread.
                float tieSign = 1f;
                {
                    float xa = float.NaN, xb = float.NaN;
                    foreach (var fr in fl)
                    {
                        if (!HandsMean(fr.screenLm, out var hp)) continue;
                        // xa ends as the last hand x among frames 2 to 6 before impact, xb as the
                        // first among frames 2 to 6 after impact, skipping the frames right at
                        // impact.
                        if (fr.idx <= impactIdx - 2 && fr.idx >= impactIdx - 6) xa = hp.x;
                        if (fr.idx >= impactIdx + 2 && fr.idx <= impactIdx + 6 && float.IsNaN(xb)) xb = hp.x;
                    }
                    // A shift of 4 px or less keeps the default +1 so noise cannot flip the
                    // direction.
                    if (!float.IsNaN(xa) && !float.IsNaN(xb) && Mathf.Abs(xb - xa) > 4f) tieSign = xb >= xa ? 1f : -1f;
                }
                foreach (var r in fl)
                {
                    if (r.idx <= impactIdx) continue;
                    var lm = r.screenLm;
                    // Both shoulder landmarks, 11 and LAG_SPAN, must be present with at least 0.4
                    // presence.
                    if (LAG_SPAN >= lm.Length || lm[11].presence < 0.4f || lm[LAG_SPAN].presence < 0.4f) continue;
                    Vector2 cL = HandCluster(lm, true), cR = HandCluster(lm, false);
                    // HandCluster returns (-1,-1) when no landmark of that hand is visible; the
                    // -0.5 test detects that marker.
                    if (cL.x < -0.5f && cR.x < -0.5f) continue;
                    Vector2 keep;
                    if (cL.x < -0.5f) keep = cR;
                    else if (cR.x < -0.5f) keep = cL;
                    else keep = cL.y <= cR.y ? cL : cR;
                    // Track B: past impact the club (= shaft for finish axes) lags the swing, so the
                    // tie-side club edge sits up to ~30° behind the HAND line; the old
                    // shoulder-shifted ?forward? keepout put the tip anchor midway between club and
                    // shoulder (U032 @106: 800 vs GT 910). The tween direction is the
                    // hand-line direction minus this tie-side hand's own lag behind its shoulder
                    // only (bounded by the 12° shaft-axis lag budget in MotionSamplesDir), so the
                    // matched club edge of THIS hand lands on the Movement2D-driven line — an
                    // elbow lag cancels exactly, which keeps forward-swing geometry intact (033/T142).
                    Vector2 sL = new Vector2(lm[11].x, lm[11].y), sR = new Vector2(lm[12].x, lm[12].y);
                    if (keep.y >= Mathf.Min(sL.y, sR.y)) continue; // hands must sit above both shoulders
                    // The target shoulder is the one further left when tieSign is positive,
                    // further right otherwise; lag is the vector from the kept hand to it.
                    Vector2 lag = ((tieSign > 0f) ? (sL.x <= sR.x ? sL : sR) : (sL.x >= sR.x ? sL : sR)) - keep;
                    // Hands within 2 px of the shoulder give no usable direction.
                    if (lag.sqrMagnitude < 4f) continue;
                    // The direction equals lag*1.08, so the unit direction is that of lag and the
                    // length is 8% past the shoulder.
                    Vector2 dir = (keep + lag * 1.08f) - keep;
                    float mag = dir.magnitude; if (mag < 1f) continue;
                    r.clubFound = true; r.anchored = true;
                    r.gx = keep.x; r.gy = keep.y; r.dirX = dir.x / mag; r.dirY = dir.y / mag;
                    r.lenMeasured = mag; r.lenFinal = mag; r.snapped = false;
                    r.cf = 0.85f; r.method = "finishSh";
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Data-driven club-visibility extent: walk from the grip
        /// along the swing axis; break only after >=0.16L of REAL background (or the frame).
        /// A gap segment that discards the very edges setting the extent (segment 47%/59%
        /// of L with tail edges at 47.6%/59.7%: 039/V095 telemetry) or one far beyond the
        /// hand cluster (>83%) falls back to the personLen-capped extent.
        /// </summary>
        private static float MeasureVisibleExtent(byte[] gm, float[] df, float edgeTol, int W, int H,
            UnityEngine.Vector2 g, float angDeg, float L, float bx0, float bx1, float by0, float by1,
            float hcx, float hcy, float hr, MediaPipePoseEstimator.ScreenLandmark[] lm)
        {
            float hr0 = angDeg * (float)Math.PI / 180f;
            float cw = (float)Math.Cos(hr0), sw = (float)Math.Sin(hr0);
            float step = Mathf.Max(3f, 0.02f * L);
            float hrr = hr * hr;
            float margin = 0.05f * L;
            float lastEdge = -1f; float gap = 0f;
            for (float r = 0.2f * L; r <= 1.06f * L; r += step)
            {
                float px = g.x + cw * r, py = g.y + sw * r;
                int ix = Mathf.RoundToInt(px), iy = Mathf.RoundToInt(py);
                // A one-pixel border is kept so reaching the frame edge ends the walk.
                if (ix < 1 || iy < 1 || ix >= W - 1 || iy >= H - 1) break;
                bool near = bx0 >= 0f && px >= bx0 && px <= bx1 && py >= by0 && py <= by1;
                if (!near && hr > 0f) { float dx = px - hcx, dy = py - hcy; if (dx * dx + dy * dy < hrr) near = true; }
                if (!near && NearLimb(lm, new UnityEngine.Vector2(px, py), margin)) near = true;
                if (!near && s_maskTopFrac > 0f && py < s_maskTopFrac * H) near = true;
                // Masked samples (body box, head circle, limbs, top band) add to the gap but never
                // set an edge; the walk stops after a gap over 0.16L, only once an edge past 0.28L
                // was seen.
                if (near) { gap += step; if (gap > 0.16f * L && lastEdge > 0.28f * L) break; continue; }
                // A sample counts as club where it lies within edgeTol of a Canny edge or is
                // darker than 95.
                if (df[iy * W + ix] <= edgeTol || gm[iy * W + ix] < 95) { lastEdge = r; gap = 0f; }
                else { gap += step; if (gap > 0.16f * L && lastEdge > 0.28f * L) break; }
            }
            // Returns -1 when no edge was seen from 0.2L outward, so callers must treat negative
            // as unmeasured.
            return lastEdge;
        }

        /// <summary>Re-measure the club-visible extent (data-driven) after a
        /// trust-genuine micro-shift: line walk from the applied grip along the applied axis,
        /// break only after >=0.16L of background (39/V095/V096).</summary>
        private static float MeasureExtentForFrame(FrameRec r, int rotateDeg, float L)
        {
            if (r.screenLm == null) return -1f;
            // 57.29578 converts radians to degrees.
            float angDeg = Mathf.Atan2(r.dirY, r.dirX) * 57.29578f;
            UnityEngine.Vector2 g = new UnityEngine.Vector2(r.gx, r.gy);
            Mat bgr = GetGrayRot(r.file, rotateDeg);
            if (bgr == null || bgr.empty()) return -1f;
            try
            {
                int W = bgr.cols(), H = bgr.rows();
                using (var edges = new Mat())
                using (var bin = new Mat())
                using (var dist = new Mat())
                {
                    Imgproc.Canny(bgr, edges, 40, 120);
                    Core.bitwise_not(edges, bin);
                    // The inverted edge map makes edge pixels zero, so the distance transform
                    // gives each pixel's distance to the nearest Canny edge.
                    Imgproc.distanceTransform(bin, dist, Imgproc.DIST_L2, 3);
                    byte[] gm = new byte[W * H]; bgr.get(0, 0, gm);
                    float[] df = new float[W * H]; dist.get(0, 0, df);
                    // Edge tolerance is 2% of L, at least 4 px; for L = 400 that is 8 px.
                    float tol = Mathf.Max(4f, 0.02f * L);
                    BodyMask(r.screenLm, out float bx0, out float bx1, out float by0, out float by1, out float hcx, out float hcy, out float hr);
                    return MeasureVisibleExtent(gm, df, tol, W, H, g, angDeg, L, bx0, bx1, by0, by1, hcx, hcy, hr, r.screenLm);
                }
            }
            catch { return -1f; }
        }

        /// <summary>
        /// Direct-evidence fraction along a ray (grip+angle):
        /// A ray carrying more direct club edge than the final line is
        /// the better observation (the diagonal ray found 011's bottom line; the axis-aligned
        /// walk, the grip or limb issues clipped it).
        /// </summary>
        private static float RayEvidence(byte[] gm, float[] df, float edgeTol, int W, int H,
            UnityEngine.Vector2 g, float angDeg, float L, float bx0, float bx1, float by0, float by1,
            float hcx, float hcy, float hr, MediaPipePoseEstimator.ScreenLandmark[] lm, bool edgeOnly = false, byte[] mv = null)
        {
            float hr0 = angDeg * (float)Math.PI / 180f;
            float cw = (float)Math.Cos(hr0), sw = (float)Math.Sin(hr0);
            int hits = 0; int samples = 0;
            float jitter = Mathf.Max(4f, 0.045f * L);
            float hrr = hr * hr;
            float margin = 0.05f * L;
            // Probe from grip+25% — the club DOWN edge often lies
            // in the grip neighbourhood (the grip finder may have hit an edge foreign for the
            // chosen ray: 001/V006/V014 FF had UP slightly ahead but DOWN ran 7% further out).
            for (float r = RATIO_IMPACT_TOL * L; r <= 1.02f * L; r += jitter)
            {
                float px = g.x + cw * r, py = g.y + sw * r;
                int ix = Mathf.RoundToInt(px), iy = Mathf.RoundToInt(py);
                // Out-of-frame samples are skipped without counting, so the fraction is over
                // in-frame samples only.
                if (ix < 1 || iy < 1 || ix >= W - 1 || iy >= H - 1) continue;
                samples++;
                bool near = bx0 >= 0f && px >= bx0 && px <= bx1 && py >= by0 && py <= by1;
                if (!near && hr > 0f) { float dx = px - hcx, dy = py - hcy; if (dx * dx + dy * dy < hrr) near = true; }
                if (!near && NearLimb(lm, new UnityEngine.Vector2(px, py), margin)) near = true;
                if (!near && s_maskTopFrac > 0f && py < s_maskTopFrac * H) near = true;
                // The published club is exactly the CLUB mask's ink — a ray band
                // direct up-frame of the blue away-hand tip clump (13.5% of U043/A's *030
                // line-1 35px inside the tip cap + wash around it) carries club-line evidence
                // the clump congruent with ink outside pointsTouchingTheClub released; the
                // canny+blue bands still provide exactly that evidence (top sleeve in 039
                // winter clothes) but they are not published club surface, so evidence rays
                // stay inside it (GRIP-ANCHOR symmetry: same call on publish and packer).
                if (!near && mv != null && mv[iy * W + ix] == 0) near = true;
                if (!near)
                {
                    // The dark х<95 band alone is
                    // mask-congruent by construction (MeasureVisibleExtent's -1 discipline: a
                    // stitched 3D chain that detaches kills the whole attempt), recovering 2 of
                    // 7 (015/@14/DN4 only; 036/mini@47 and 011/T139 salt-pepper arcs survived
                    // strength 16.3/18.9). Pure canny geometry replaces it: a colour-soup edge
                    // far from the line only ADDS evidence here and is bounded by the caller's
                    // +-7 deg sweep (+-12deg step-stick is caller-owned). Endpoints move off
                    // grip+angle only FROM 0.5L (r starts at 0.25L).
                    if (df[iy * W + ix] <= edgeTol || (!edgeOnly && gm[iy * W + ix] < 95)) hits++;
                }
            }
            // Rays with fewer than five in-frame samples return 0 so a short clipped ray cannot
            // score a high fraction.
            if (samples < 5) return 0f;
            return hits / (float)samples;
        }

        /// <summary>Min gray in ±6px cross around the projected tip — the club is darker than
        /// its background, so a detached tip still reads below it (V094: value 243,
        /// per-pixel bursts 229-236 vs variance 11-23: antialiasing).</summary>
        private static float TipDarkScore(byte[] gm, int W, int H, UnityEngine.Vector2 g, float angDeg, float L,
            float bx0, float bx1, float by0, float by1, float hcx, float hcy, float hr,
            MediaPipePoseEstimator.ScreenLandmark[] lm, byte[] mv = null)
        {
            float hr0 = angDeg * (float)Math.PI / 180f;
            float cw = (float)Math.Cos(hr0), sw = (float)Math.Sin(hr0);
            float best = 255f; float hrr = hr * hr; float margin = 0.05f * L;
            // Tip probes at 0.85L, 0.95L, 1.05L and 1.15L; masked or border probes are skipped.
            for (float f = 0.85f; f <= 1.16f; f += 0.1f)
            {
                float px = g.x + cw * L * f, py = g.y + sw * L * f;
                if (bx0 >= 0f && px >= bx0 && px <= bx1 && py >= by0 && py <= by1) continue;
                if (hr > 0f) { float dx = px - hcx, dy = py - hcy; if (dx * dx + dy * dy < hrr) continue; }
                if (NearLimb(lm, new UnityEngine.Vector2(px, py), margin)) continue;
                if (s_maskTopFrac > 0f && py < s_maskTopFrac * H) continue;
                int ix = Mathf.RoundToInt(px), iy = Mathf.RoundToInt(py);
                if (ix < 6 || iy < 6 || ix >= W - 6 || iy >= H - 6) continue;
                if (mv != null && mv[iy * W + ix] == 0) continue;
                int sum = 0, n = 0;
                // Each probe averages a 5x5 grid at 3 px spacing, spanning 13x13 px.
                for (int mi = -6; mi <= 6; mi += 3)
                for (int mj = -6; mj <= 6; mj += 3)
                { sum += gm[(iy + mj) * W + (ix + mi)]; n++; }
                float val = sum / (float)n;
                if (val < best) best = val;
            }
            // Maps the darkest mean to 0..1: 200 or brighter gives 0, 80 or darker gives 1; with
            // no usable probe best stays 255 and the score is 0.
            return UnityEngine.Mathf.Clamp01((200f - best) / 120f);
        }

        private static bool GripAxisDeg(MediaPipePoseEstimator.ScreenLandmark[] lm, out float axisDeg)
        {
            axisDeg = 0f;
            Vector2 wrists = Vector2.zero; var wc = 0;
            foreach (int k in new[] { 15, 16 })
            {
                if (k >= lm.Length || !(lm[k].presence > 0.5f)) continue;
                wrists += new Vector2(lm[k].x, lm[k].y); wc++;
            }
            if (wc == 0) return false;
            // Arm AXIS wrist→hand (047-hard: wrist-wrist ~0):
            // club runs from the hands, which sit at or past the wrists after impact. Wrist center
            // is averaged even when a single wrist is visible (047-hard: lonely-wrist
            // fallback fit the stitched 2025 detector's upper band and placed the grip mid-shaft,
            // 86px below the wrist). RESIDUAL RISK: a wrist pair with presence above 0.5 that
            // still sits mid-flesh would yield a near-zero axis; all measured hands-still cases
            // (V11 arms head-up refs, crossed-arm line e) are open-space.
            Vector2 hands = Vector2.zero; var hc = 0;
            // Hand landmarks 17 to 22 are averaged; the direction is from the wrist mean to this
            // mean.
            for (int k = 17; k <= 22 && k < lm.Length; k++)
            {
                if (!(lm[k].presence > 0.5f)) continue;
                hands += new Vector2(lm[k].x, lm[k].y); hc++;
            }
            if (hc == 0) return false;
            Vector2 d = hands / hc - wrists / wc;
            // Offsets under 2 px give no reliable angle.
            if (d.sqrMagnitude < 4f) return false; // 047-hard: degenerate 2-4px
            axisDeg = Mathf.Atan2(d.y, d.x) * 57.29578f;
            return true;
        }

        private static bool NearLimb(MediaPipePoseEstimator.ScreenLandmark[] lm, UnityEngine.Vector2 p, float tol)
        {
            int[,] seg = { { 11, 13 }, { 13, 15 }, { 12, 14 }, { 14, 16 }, { 23, 25 }, { 25, 27 }, { 24, 26 }, { 26, 28 } };
            for (int s = 0; s < seg.GetLength(0); s++)
            {
                int a = seg[s, 0], b = seg[s, 1];
                // Only arm and leg segments with both ends above 0.5 presence are tested.
                if (a >= lm.Length || b >= lm.Length || lm[a].presence <= 0.5f || lm[b].presence <= 0.5f) continue;
                Vector2 pa = new Vector2(lm[a].x, lm[a].y), pb = new Vector2(lm[b].x, lm[b].y);
                Vector2 d = pb - pa;
                // The projection is clamped to the segment, so distance is to the nearest point,
                // endpoints included; the tiny floor avoids dividing by zero for coincident
                // landmarks.
                float tt = Mathf.Clamp01(Vector2.Dot(p - pa, d) / Mathf.Max(1e-5f, d.sqrMagnitude));
                Vector2 proj = pa + tt * d;
                if (Vector2.Distance(p, proj) < tol) return true;
            }
            return false;
        }

        private static float DistPtLine(UnityEngine.Vector2 p, UnityEngine.Vector2 pA, UnityEngine.Vector2 pB)
        {
            Vector2 ab = pB - pA;
            float ll = ab.magnitude;
            if (ll < 1e-3f) return Vector2.Distance(p, pA);
            Vector2 ap = p - pA;
            // Cross product over length gives the perpendicular distance to the infinite line;
            // coincident points fall back to point distance.
            return Mathf.Abs(ap.x * ab.y - ap.y * ab.x) / ll;
        }

        private static void RotateInPlace(Mat m, int rotateDeg)
        {
            // Angles other than 90, 180 and 270 leave the Mat unrotated.
            if (rotateDeg == 90) Core.rotate(m, m, Core.ROTATE_90_CLOCKWISE);
            else if (rotateDeg == 180) Core.rotate(m, m, Core.ROTATE_180);
            else if (rotateDeg == 270) Core.rotate(m, m, Core.ROTATE_90_COUNTERCLOCKWISE);
        }

        private static bool ImpactVerticalHead(Mat bgr, MediaPipePoseEstimator.ScreenLandmark[] lm, float L,
            out UnityEngine.Vector2 grip, out UnityEngine.Vector2 head, out float angDeg)
        {
            grip = UnityEngine.Vector2.zero; head = UnityEngine.Vector2.zero; angDeg = 0f;
            if (bgr == null || bgr.empty()) return false;
            if (!HandsMean(lm, out grip)) return false;
            int W = bgr.cols(), H = bgr.rows();
            using (var gray = new Mat())
            {
                if (bgr.channels() == 1) bgr.copyTo(gray);
                else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                byte[] g = new byte[W * H]; gray.get(0, 0, g);
                float bestVal = 255; UnityEngine.Vector2 tip = UnityEngine.Vector2.zero; bool found = false;
                // Searches straight below the grip, 0.3L to each side, from PersonScore*L to 1.4L
                // down.
                for (float r = PersonScore * L; r <= 1.4f * L; r += 6f)
                    for (float x = -0.3f * L; x <= 0.3f * L; x += 8f)
                    {
                        float px = grip.x + x, py = grip.y + r;
                        int ix = Mathf.RoundToInt(px), iy = Mathf.RoundToInt(py);
                        if (ix < 8 || iy < 8 || ix >= W - 8 || iy >= H - 8) continue;
                        int sum = 0, cnt = 0;
                        for (int dx = -8; dx <= 8; dx += 4)
                            for (int dy = -8; dy <= 8; dy += 4)
                            { sum += g[(iy + dy) * W + (ix + dx)]; cnt++; }
                        float val = sum / (float)cnt;
                        if (val < bestVal) { bestVal = val; tip = new UnityEngine.Vector2(px, py); found = true; }
                    }
                // The darkest block mean must be 150 or darker, otherwise no head is reported.
                if (!found || bestVal > 150f) return false;
                head = tip;
                angDeg = Mathf.Atan2(head.y - grip.y, head.x - grip.x) * 57.29578f;
                return true;
            }
        }

        private static Vector2 HandCluster(MediaPipePoseEstimator.ScreenLandmark[] lm, bool left)
        {
            // Hand-only line origin (039/M2: wrists sit DOWN the shaft).
            int[] idx = left ? new[] { 15, 17, 19, 21 } : new[] { 16, 18, 20, 22 };
            float ax = 0f, ay = 0f; int c = 0;
            foreach (int k in idx)
            {
                if (k >= lm.Length || !(lm[k].presence > 0.5f)) continue;
                ax += lm[k].x; ay += lm[k].y; c++;
            }
            // (-1,-1) marks a hand with no visible landmark; callers test x < -0.5.
            if (c <= 0) return new Vector2(-1f, -1f);
            return new Vector2(ax / c, ay / c);
        }

        private static bool HandsMean(MediaPipePoseEstimator.ScreenLandmark[] lm, out Vector2 p)
        {
            p = Vector2.zero;
            float ax = 0f, ay = 0f; int c = 0;
            // Wrists, pinkies, indices and thumbs of both hands (15 to 22) are averaged; presence
            // must exceed 0.5.
            for (int k = 15; k <= 22 && k < lm.Length; k++)
            {
                if (!(lm[k].presence > 0.5f)) continue;
                ax += lm[k].x; ay += lm[k].y; c++;
            }
            if (c == 0) return false;
            p = new Vector2(ax / c, ay / c);
            return true;
        }

        private static bool ShouldersMean(MediaPipePoseEstimator.ScreenLandmark[] lm, out Vector2 p)
        {
            p = Vector2.zero;
            float ax = 0f, ay = 0f; int c = 0;
            foreach (int k in new[] { 11, 12 })
            {
                if (k >= lm.Length || !(lm[k].presence > 0.5f)) continue;
                ax += lm[k].x; ay += lm[k].y; c++;
            }
            if (c == 0) return false;
            p = new Vector2(ax / c, ay / c);
            return true;
        }
    }
}
