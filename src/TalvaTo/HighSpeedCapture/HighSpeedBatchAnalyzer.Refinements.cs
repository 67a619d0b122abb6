/*
 * Refines each frame's club direction and length in a list of FrameRec records, using pose
 * landmarks and frame images. RefineBlurredByBackground rescans blurred frames against a per-pixel
 * median of neighbouring frames and picks a ray angle that agrees with nearby frames. ArmLengthOf
 * and ArmAngleOf measure the shoulder-midpoint-to-hands vector, which ApplyBankRatio and
 * ApplyForwardRule use to bound club length and flip reversed directions. ApplyPositionGate
 * predicts each club endpoint from its ±4 neighbours through the PredictAt line fit, and
 * RefineAnglesByImage re-searches angles with a ridge search. All of them change FrameRec fields
 * in place, several write into a shared confidence dictionary, and each returns immediately when
 * DocV2 is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnityExample.DnnModel;

namespace TalvaTo.HighSpeedCapture
{
    public static partial class HighSpeedBatchAnalyzer
    {
        // 背景差分法杆头方向重定向（需要已算出的 lRef）。
        // 只处理 method 含 sweep/kfBlur/impactBlur 的模糊帧：与邻帧中值背景求差，
        // 沿射线扫描得到方向候选，再按前后帧角度连续性与颜色确认选定方向。
        private static void RefineBlurredByBackground(List<FrameRec> recs, CsvInfo info, float lRef, int rotateDeg)
        {
            if (DocV2) return;
            // lRef is the reference club length in pixels; every radius, budget and length bound
            // below scales with it, so a value of 1 or less aborts the pass.
            if (lRef <= 1f || recs == null || recs.Count == 0) return;

            int impactIdx = info.impactIndex;
            // K becomes the idx of the frame with the smallest hands-mean y, taken only from
            // frames before impact when impactIdx is known. It is passed with impactIdx to
            // BgPhaseOf, and bestResid only tracks that minimum y.
            int K = -1; float bestResid = float.MaxValue;
            foreach (FrameRec r in recs)
            {
                if (r.screenLm == null || (impactIdx > 0 && r.idx >= impactIdx)) continue;
                if (!HandsMean(r.screenLm, out var p)) continue;
                if (p.y < bestResid) { bestResid = p.y; K = r.idx; }
            }
            var targets = new List<FrameRec>();
            foreach (FrameRec r in recs)
            {
                // A target needs a found club of usable length, a full 33-landmark pose, and a
                // method tag containing sweep, kfBlur or impactBlur.
                if (!r.clubFound || r.lenFinal <= 1f || r.screenLm == null || r.screenLm.Length < 33) continue;
                string m = r.method ?? "";
                if (m.IndexOf("sweep", StringComparison.Ordinal) >= 0 ||
                    m.IndexOf("kfBlur", StringComparison.Ordinal) >= 0 ||
                    m.IndexOf("impactBlur", StringComparison.Ordinal) >= 0)
                    targets.Add(r);
            }
            if (targets.Count == 0) return;

            var byIdx = new Dictionary<int, FrameRec>();
            foreach (FrameRec r in recs) byIdx[r.idx] = r;
            // needed collects each target plus the BG_OFFSETS neighbours that exist in recs, so
            // every grayscale image is loaded only once even when frames share neighbours.
            var needed = new HashSet<int>();
            foreach (FrameRec r in targets)
            {
                needed.Add(r.idx);
                foreach (int o in BG_OFFSETS) if (byIdx.ContainsKey(r.idx + o)) needed.Add(r.idx + o);
            }
            var gray = new Dictionary<int, byte[]>();
            int W = 0, H = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (int idx in needed)
            {
                int w, h;
                byte[] g = BgGrayOf(byIdx[idx], rotateDeg, out w, out h);
                if (g == null) continue;
                // The first image that decodes fixes W and H, and images of any other size are
                // dropped, so a pixel index p = y*W+x means the same pixel in every cached image.
                if (W == 0) { W = w; H = h; }
                if (w == W && h == H) gray[idx] = g;
            }
            long cacheMs = sw.ElapsedMilliseconds; sw.Restart();
            if (W == 0 || H == 0) return;
            int refined = 0;
            var logLines = new List<string>();
            var candMap  = new Dictionary<int, List<int>>();
            var profMap  = new Dictionary<int, float[]>();
            var directMap = new Dictionary<int, float[]>();

            foreach (FrameRec rec in targets)
            {
                if (!gray.TryGetValue(rec.idx, out byte[] cur)) continue;
                var nbList = new List<byte[]>();
                foreach (int o in BG_OFFSETS) if (gray.TryGetValue(rec.idx + o, out byte[] vN)) nbList.Add(vN);
                // A median needs at least 5 neighbour images. half = nn/2 picks the upper middle
                // for even counts, e.g. nn = 6 reads medBuf[3] after sorting.
                if (nbList.Count < 5) continue;
                int nn = nbList.Count, half = nn / 2;
                byte[] bm = BgBodyMask(rec.screenLm, W, H);
                var diffCache = new byte[W * H]; var diffDone = new bool[W * H];
                byte[][] nbArr = nbList.ToArray();
                var medBuf = new byte[nn];
                // rayDiff computes a pixel's value only on first request: the absolute difference
                // between the current frame and the median of the neighbours at that pixel. It is
                // forced to 0 where the body mask is set, and the result is memoised in
                // diffCache/diffDone because neighbouring rays overlap.
                Func<int, int, float> rayDiff = (bx, by) =>
                {
                    int p = by * W + bx;
                    if (diffDone[p]) return diffCache[p];
                    for (int k = 0; k < nn; k++) medBuf[k] = nbArr[k][p];
                    Array.Sort(medBuf);
                    byte med = medBuf[half];
                    int d = cur[p] - med; if (d < 0) d = -d;
                    byte dd = (byte)(d > 255 ? 255 : d);
                    if (bm[p] != 0) dd = 0;
                    diffCache[p] = dd; diffDone[p] = true; return dd;
                };
                // cg, the hands mean, is the origin of every ray, and cl, the shoulder-to-hands
                // angle, centres the angular window. PreDownswing frames are skipped.
                if (!HandsMean(rec.screenLm, out Vector2 cg) || !ArmAngleOf(rec.screenLm, out float cl) ||
                    PreDownswing(rec.idx)) continue;
                int phase = BgPhaseOf(rec.idx, K, impactIdx);
                float bgK = BgBlurK(phase), fwdLimit = BgFwdLimit(phase);
                // profile starts at -1 to mark angles that were never scanned (outside the window
                // or between steps), so the smoothing below can ignore them.
                var profile = new float[360]; var directProfile = new float[360];
                for (int k = 0; k < 360; k++) { profile[k] = -1f; directProfile[k] = 0f; }
                // For example, lRef = 200 gives rays from 24 to 269 px and a miss budget of 44 px,
                // so eight consecutive 6 px misses (48 px) end a ray.
                int rMin = Mathf.RoundToInt(0.12f * lRef), rMax = Mathf.RoundToInt(1.35f * lRef);
                float budget = 0.22f * lRef;
                int angleStep = BgDegStep(phase);
                for (int deg = 0; deg < 360; deg += angleStep)
                {
                    // Only angles within fwdLimit degrees of the arm angle are scanned, and the
                    // window width depends on the swing phase.
                    if (Mathf.Abs(Mathf.DeltaAngle(cl, deg)) > fwdLimit) continue;
                    float ca = Mathf.Cos(deg * 0.017453292f), sa = Mathf.Sin(deg * 0.017453292f);
                    // (px, py) is the unit vector perpendicular to the ray, used to probe across
                    // it.
                    float px = -sa, py = ca;
                    float run = 0f, miss = 0f, cscore = 0f;
                    for (int r = rMin; r < rMax; r += 6)
                    {
                        // w is the expected stroke width at radius r, widening with distance by
                        // the phase-dependent bgK.
                        float w = BG_W0 + bgK * r;
                        float ux = cg.x + ca * r, uy = cg.y + sa * r;
                        float peak = 0f;
                        // Three samples at -3, 0 and +3 px across the ray tolerate a ray that
                        // passes slightly beside a thin stroke.
                        for (int j = -3; j <= 3; j += 3)
                        {
                            int bx = Mathf.RoundToInt(ux + px * j), by = Mathf.RoundToInt(uy + py * j);
                            if (bx < 0 || bx >= W || by < 0 || by >= H) continue;
                            float d = rayDiff(bx, by); if (d > peak) peak = d;
                        }
                        // A weak sample adds 6 px of miss; the ray stops once the accumulated
                        // misses reach the budget.
                        if (peak < BG_DIFF_MIN) { miss += 6f; if (miss >= budget) break; continue; }
                        // L counts contiguous above-threshold pixels across the ray on both sides,
                        // up to maxL-1 each way. A stroke counts as a hit only if L ≤ 1.9w, so
                        // wide blobs count as misses; e.g. w = 10 gives maxL = 27 and accepts L up
                        // to 19.
                        int L = 0, maxL = Mathf.RoundToInt(w * 1.9f) + 8;
                        for (int j = 0; j < maxL; j++)
                        {
                            int bx = Mathf.RoundToInt(ux + px * j), by = Mathf.RoundToInt(uy + py * j);
                            if (bx < 0 || bx >= W || by < 0 || by >= H) break;
                            if (rayDiff(bx, by) < BG_DIFF_MIN) break;
                            L++;
                        }
                        for (int j = -1; j > -maxL; j--)
                        {
                            int bx = Mathf.RoundToInt(ux + px * j), by = Mathf.RoundToInt(uy + py * j);
                            if (bx < 0 || bx >= W || by < 0 || by >= H) break;
                            if (rayDiff(bx, by) < BG_DIFF_MIN) break;
                            L++;
                        }
                        if (L <= w * 1.9f) {
                            // run keeps the radius of the last hit, and each hit clears the miss
                            // budget. cscore adds the centre difference, capped at 90 so one
                            // bright pixel cannot dominate.
                            run = r; miss = 0f;
                            int cx = Mathf.RoundToInt(ux), cy = Mathf.RoundToInt(uy);
                            if (cx >= 0 && cx < W && cy >= 0 && cy < H) cscore += Mathf.Min(rayDiff(cx, cy), 90f);
                        }
                        else { miss += 6f; if (miss >= budget) break; }
                    }
                    // profile ranks angles by reach plus a small contrast bonus, while
                    // directProfile keeps the bare reach that later sets the length.
                    profile[deg] = run + 0.05f * cscore;
                    directProfile[deg] = run;
                }
                var sm = new float[360]; float maxS = -1f;
                // Circular 5-degree moving average over scanned angles only; an unscanned angle
                // stays -1 even when its neighbours were scanned.
                for (int deg = 0; deg < 360; deg++)
                {
                    float s = 0f; int n = 0;
                    for (int t = -2; t <= 2; t++)
                    {
                        float pv = profile[(deg + t + 360) % 360];
                        if (pv >= 0f) { s += pv; n++; }
                    }
                    sm[deg] = (profile[deg] < 0f || n == 0) ? -1f : s / n;
                    if (sm[deg] > maxS) maxS = sm[deg];
                }
                if (maxS <= 0f) continue;
                var cand = new List<int>();
                // Candidates are angles scoring at least 80% of the best smoothed score, sorted
                // best first and capped at 60.
                for (int deg = 0; deg < 360; deg++) if (sm[deg] >= 0.8f * maxS) cand.Add(deg);
                cand.Sort((a, b) => sm[b].CompareTo(sm[a]));
                if (cand.Count > 60) cand.RemoveRange(60, cand.Count - 60);
                candMap[rec.idx] = cand; profMap[rec.idx] = sm; directMap[rec.idx] = directProfile;
            }
            long candMs = sw.ElapsedMilliseconds; sw.Restart();
            var deged = new Dictionary<int, float>();

            // Ascending idx matters because the backward search reads deged, the angles already
            // chosen earlier in this same loop.
            var order = new List<FrameRec>(targets);
            order.Sort((a, b) => a.idx.CompareTo(b.idx));
            int unsafeFound = 0;
            foreach (FrameRec rec in order)
            {
                if (!candMap.TryGetValue(rec.idx, out var cand) || cand.Count == 0) continue;
                BindSatFrame(rec.file, rec.idx, rotateDeg);

                float[] dProf = directMap[rec.idx];
                float prevAng = float.NaN; int prevDist = 1;
                // Looks back up to 14 frames for either an angle chosen in this pass or a club
                // frame that had no candidates, whose existing dir is used. prevDist records the
                // gap.
                for (int j = rec.idx - 1; j >= rec.idx - 14; j--)
                {
                    if (deged.TryGetValue(j, out float da)) { prevAng = da; prevDist = rec.idx - j; break; }
                    if (byIdx.TryGetValue(j, out FrameRec pr) && pr.clubFound &&
                        !candMap.ContainsKey(j))
                    { prevAng = Mathf.Atan2(pr.dirY, pr.dirX) * Mathf.Rad2Deg; prevDist = rec.idx - j; break; }
                }
                float nextAng = float.NaN; int nextDist = 1;
                // The forward search uses only frames without candidates, since later candidate
                // frames are not decided yet.
                for (int j = rec.idx + 1; j <= rec.idx + 14; j++)
                {
                    if (byIdx.TryGetValue(j, out FrameRec nr) && nr.clubFound &&
                        !candMap.ContainsKey(j))
                    { nextAng = Mathf.Atan2(nr.dirY, nr.dirX) * Mathf.Rad2Deg; nextDist = j - rec.idx; break; }
                }
                int sel = -1;
                foreach (int deg in cand)
                {
                    // The signed rotation from prevAng to deg, and from deg to nextAng, must not
                    // exceed 2° per frame of gap; e.g. prevAng = 100 with prevDist = 2 accepts deg
                    // = 104 but not 105. The first candidate in score order that passes wins.
                    bool passPrev = float.IsNaN(prevAng) || Mathf.DeltaAngle(prevAng, deg) <= 2f * prevDist;
                    bool passNext = float.IsNaN(nextAng) || Mathf.DeltaAngle(deg, nextAng) <= 2f * nextDist;
                    if (passPrev && passNext) { sel = deg; break; }
                }
                if (sel < 0) continue;
                // A direction that fails the colour check on the bound frame is not applied.
                if (!ClubHeadEstimator.ColorConfirmRay(rec.gx, rec.gy, sel, lRef, 4)) { unsafeFound++; continue; }
                float far = dProf[sel];
                if (far < 0.15f * lRef) continue;
                // The angle is recorded here, before the later checks, so following frames use it
                // as prevAng even if this frame is skipped below.
                deged[rec.idx] = sel;
                float curLen  = rec.lenFinal;
                // Length grows to the scanned reach only when the reach exceeds the current length
                // by more than 12%; e.g. cur 150 and far 170 (> 168) gives 170, while far 160
                // keeps 150. A result outside [0.30, 1.45]×lRef falls back to lRef.
                float newLen  = far > curLen * 1.12f ? Mathf.Max(curLen, far) : curLen;
                if (newLen < 0.30f * lRef || newLen > 1.45f * lRef) newLen = lRef;
                if (!HandsMean(rec.screenLm, out Vector2 gg)) continue;
                // The endpoint is placed from the hands mean along sel, but dir and length are
                // then recomputed from the grip point (gx, gy), so the stored direction points
                // from the grip to that endpoint.
                float ex = gg.x + Mathf.Cos(sel * 0.017453292f) * newLen;
                float ey = gg.y + Mathf.Sin(sel * 0.017453292f) * newLen;
                float dx = ex - rec.gx, dy = ey - rec.gy;
                float nrm = Mathf.Sqrt(dx * dx + dy * dy); if (nrm < 1f) continue;
                float oldAng = Mathf.Atan2(rec.dirY, rec.dirX) * Mathf.Rad2Deg;
                rec.dirX = dx / nrm; rec.dirY = dy / nrm; rec.lenFinal = nrm;
                rec.method = rec.method + string.Format(CultureInfo.InvariantCulture,
                    "+bgRay{0:F0}to{1}", oldAng, sel);
                refined++;
                logLines.Add(string.Format(CultureInfo.InvariantCulture,
                    "bgRay,{0},{1:F0}->{2},far{3:F0},len{4:F0},cand{5},prev{6:F0},next{7:F0}",
                    rec.idx, oldAng, sel, far, nrm, cand.Count, prevAng, nextAng));
            }
            long scanMs = sw.ElapsedMilliseconds;
            // Timing and counts are published only when at least one frame was refined.
            if (refined > 0)
            {
                BgCacheMs = cacheMs; BgCandMs = candMs; BgScanMs = scanMs;
                BgNeed = needed.Count; BgTargets = targets.Count;
            }
        }

        // ---- 前臂长度（肩中点→手部中心，逐帧）----
        private static float ArmLengthOf(OpenCVForUnityExample.DnnModel.MediaPipePoseEstimator.ScreenLandmark[] lm)
        {
            // Uses landmarks 11 and 12 as the shoulders (presence > 0.4) and averages landmarks
            // 15–22 with presence > 0.5 as the hand centre. Returns -1 when either part is
            // unavailable.
            if (lm == null || lm.Length < 33) return -1f;
            if (lm[11].presence <= 0.4f || lm[12].presence <= 0.4f) return -1f;
            float sx = (lm[11].x + lm[12].x) * 0.5f, sy = (lm[11].y + lm[12].y) * 0.5f;
            float wx = 0f, wy = 0f; int n = 0;
            for (int i = 15; i <= 22; i++)
            {
                if (lm[i].presence <= 0.5f) continue;
                wx += lm[i].x; wy += lm[i].y; n++;
            }
            if (n == 0) return -1f;
            wx /= n; wy /= n;
            return Mathf.Sqrt((wx - sx) * (wx - sx) + (wy - sy) * (wy - sy));
        }

        // 拍摄形态核验：球杆长度 / 前臂长度。
        // 比值越界（低于 0.7 或高于 2.4）说明长度受误差影响，夹到边界并写入 conf=0.25。
        // 比值健全但明显偏离时，在击球点±1 帧强拉到 1.25。
        private static void ApplyBankRatio(List<FrameRec> recs, int impactIdx, Dictionary<int, float> conf)
        {
            // For example, if lenFinal = 300 and armL = 100, the ratio 3 is clamped to RATIO_MAX
            // when it exceeds it, the length becomes RATIO_MAX × 100, and the frame's conf entry
            // is overwritten.
            if (DocV2) return;
            int corrected = 0, impactCorrected = 0;
            foreach (FrameRec rec in recs)
            {
                if (!rec.clubFound || rec.lenFinal <= 1f || rec.screenLm == null) continue;
                float armL = ArmLengthOf(rec.screenLm);
                // The threshold of 20 also rejects the -1 that ArmLengthOf returns on failure.
                if (armL < 20f) continue;

                float ratio = rec.lenFinal / armL;
                if (ratio < RATIO_MIN || ratio > RATIO_MAX)
                {
                    float newLen = Mathf.Clamp(ratio, RATIO_MIN, RATIO_MAX) * armL;
                    rec.method = rec.method + string.Format(CultureInfo.InvariantCulture, "+bankR{0:F2}", ratio);
                    rec.lenFinal = newLen;
                    conf[rec.idx] = RATIO_IMPACT_TOL;
                    corrected++;
                }
                else if (impactIdx > 0 && Mathf.Abs(rec.idx - impactIdx) <= 1 &&
                         Mathf.Abs(ratio - RATIO_IMPACT) > RATIO_IMPACT * RATIO_IMPACT_TOL)
                {
                    // Reached only for in-range ratios within one frame of impact that deviate
                    // from RATIO_IMPACT by more than the RATIO_IMPACT_TOL fraction; the length is
                    // then forced to RATIO_IMPACT × armL, and conf is not changed.
                    rec.lenFinal = RATIO_IMPACT * armL;
                    rec.method = rec.method + string.Format(CultureInfo.InvariantCulture, "+bankImp{0:F2}", ratio);
                    impactCorrected++;
                }
            }
        }

        // ---- 朝向 vs 手关节角约束 ----
        private static bool ArmAngleOf(OpenCVForUnityExample.DnnModel.MediaPipePoseEstimator.ScreenLandmark[] lm, out float deg)
        {
            // Same landmark averaging as ArmLengthOf, but returns the Atan2 angle in degrees of
            // the shoulder-to-hands vector, within (-180, 180].
            deg = 0f;
            if (lm == null || lm.Length < 33) return false;
            if (lm[11].presence <= 0.4f || lm[12].presence <= 0.4f) return false;
            float sx = (lm[11].x + lm[12].x) * 0.5f, sy = (lm[11].y + lm[12].y) * 0.5f;
            float wx = 0f, wy = 0f; int n = 0;
            for (int i = 15; i <= 22; i++)
            {
                if (lm[i].presence <= 0.5f) continue;
                wx += lm[i].x; wy += lm[i].y; n++;
            }
            if (n == 0) return false;
            wx /= n; wy /= n;
            deg = Mathf.Atan2(wy - sy, wx - sx) * Mathf.Rad2Deg;
            return true;
        }

        // 朝向 vs 肩中心→手中心轴。
        // 击打前（impactIdx 未知或 idx ≤ impactIdx）阈值 125°，
        // 击打后（idx > impactIdx）阈值放宽到 175°。
        // 反向 = dir+180°。
        // 两个方向都不符 → 写 conf=0.2 并标 fwdBad；仅反向符合 → 翻转 dir 并追加 method 标签。
        private static void ApplyForwardRule(List<FrameRec> recs, Dictionary<int, float> conf, int impactIdx)
        {
            if (DocV2) return;
            int flipped = 0, bad = 0;
            foreach (FrameRec rec in recs)
            {
                if (!rec.clubFound || rec.lenFinal <= 1f || rec.screenLm == null) continue;
                if (!ArmAngleOf(rec.screenLm, out float a)) continue;

                float d = Mathf.Atan2(rec.dirY, rec.dirX) * Mathf.Rad2Deg;
                // For example, before impact with a = 0 and d = 150, diff = 150 exceeds 125. dInv
                // = 330 gives DeltaAngle(0, 330) = -30, which is within 125, so dir is negated.
                float maxDelta = (impactIdx > 0 && rec.idx > impactIdx) ? 175f : 125f;
                float diff = Mathf.DeltaAngle(a, d);
                if (Mathf.Abs(diff) <= maxDelta) continue;

                float dInv = d + 180f;
                if (Mathf.Abs(Mathf.DeltaAngle(a, dInv)) <= maxDelta)
                {
                    rec.dirX = -rec.dirX;
                    rec.dirY = -rec.dirY;
                    // The tag records the angle difference measured before the flip.
                    rec.method = rec.method + string.Format(CultureInfo.InvariantCulture, "+fwd{0:F0}", diff);
                    flipped++;
                }
                else
                {
                    // When neither orientation fits, only the confidence is lowered and dir stays
                    // unchanged.
                    conf[rec.idx] = 0.2f;
                    rec.method = rec.method + "+fwdBad";
                    bad++;
                }
            }
        }

        // ---- 视频内位置校正（点列滑动拟合器）----
        // PredictAt：纯函数。点数 ≥ 4 时，两两斜率中位数作速度，
        //   截距中位数作 v(t)=slope*t+intercept，返回 true。点 < 4 或无有效斜率时返回 false。
        private static bool PredictAt(List<float> ts, List<float> vs, float t, out float v)
        {
            v = 0f;
            // A Theil–Sen style fit: the median pairwise slope, then the median of the intercepts
            // vs - slope×t, which makes single outlier points harmless. ts and vs must have the
            // same length.
            int n = ts.Count;
            if (n < 4) return false;

            var slopes = new List<float>();
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    float dt = ts[j] - ts[i];
                    // Pairs with nearly equal t are skipped; with integer frame indices this only
                    // drops duplicates.
                    if (Mathf.Abs(dt) < 1e-3f) continue;
                    slopes.Add((vs[j] - vs[i]) / dt);
                }
            if (slopes.Count == 0) return false;
            slopes.Sort();
            // Upper median: with 6 slopes it takes index 3. For example, points (1,10), (2,12),
            // (3,14), (4,30) give sorted slopes 2, 2, 2, 6.67, 9, 16, so the slope is 6.67.
            float sMed = slopes[slopes.Count / 2];

            var ints = new List<float>();
            for (int i = 0; i < n; i++) ints.Add(vs[i] - sMed * ts[i]);
            ints.Sort();
            float iMed = ints[ints.Count / 2];

            v = sMed * t + iMed;
            return true;
        }

        // 位置门（±4 帧窗口）：
        //   - 用邻帧端点拟合预测本帧端点，残差 ≤ 门限时按残差写 conf；
        //   - 反向端点明显更符合时翻转 dir；
        //   - 其余帧按残差压低 conf；邻帧不足时写 conf=0.5。
        private static void ApplyPositionGate(List<FrameRec> recs, float lRef, Dictionary<int, float> confOut)
        {
            if (DocV2) return;
            if (lRef <= 1f) return;
            {
                // Only frames with a found club of usable length take part, both as targets and as
                // neighbours.
                var clubByIdx = new Dictionary<int, FrameRec>();
                foreach (FrameRec r in recs)
                    if (r.clubFound && r.lenFinal > 1f) clubByIdx[r.idx] = r;
                // 翻转前快照端点，避免前序翻转影响后续预测。
                var endX = new Dictionary<int, float>();
                var endY = new Dictionary<int, float>();
                foreach (KeyValuePair<int, FrameRec> kv in clubByIdx)
                {
                    // Endpoint = grip + dir × length, snapshotted so predictions use pre-flip
                    // positions.
                    endX[kv.Key] = kv.Value.gx + kv.Value.dirX * kv.Value.lenFinal;
                    endY[kv.Key] = kv.Value.gy + kv.Value.dirY * kv.Value.lenFinal;
                }

                int flippedCnt = 0, dimmedCnt = 0;
                foreach (KeyValuePair<int, FrameRec> kv in clubByIdx)
                {
                    int fi = kv.Key;
                    FrameRec rr = kv.Value;
                    var ts = new List<float>(); var txs = new List<float>(); var tys = new List<float>();
                    // Neighbours are the other club frames within ±4 indices, at most 8; PredictAt
                    // needs at least 4, otherwise conf is set to 0.5.
                    foreach (KeyValuePair<int, FrameRec> o in clubByIdx)
                    {
                        int ox = o.Key;
                        if (ox == fi) continue;
                        if (Mathf.Abs(ox - fi) > 4) continue;
                        ts.Add(ox); txs.Add(endX[ox]); tys.Add(endY[ox]);
                    }
                    if (!PredictAt(ts, txs, fi, out float vx) || !PredictAt(ts, tys, fi, out float vy))
                    { confOut[fi] = 0.5f; continue; }

                    // resid is the distance between this frame's snapshot endpoint and the
                    // predicted endpoint.
                    float resid = Mathf.Sqrt((endX[fi] - vx) * (endX[fi] - vx) + (endY[fi] - vy) * (endY[fi] - vy));

                    // 速度 = fi-4…fi+4 窗口内相邻帧端点位移长度中位数。
                    float medVelLen = 0f;
                    var secs = new List<float>();
                    // Pairs j, j+1 for j up to fi+4, so the last step reaches frame fi+5; missing
                    // frames simply contribute no step.
                    for (int j = fi - 4; j <= fi + 4; j++)
                    {
                        if (!endX.ContainsKey(j) || !endX.ContainsKey(j + 1)) continue;
                        float sx = endX[j + 1] - endX[j], sy = endY[j + 1] - endY[j];
                        secs.Add(Mathf.Sqrt(sx * sx + sy * sy));
                    }
                    if (secs.Count > 0)
                    {
                        secs.Sort();
                        medVelLen = secs[secs.Count / 2];
                    }
                    // gate is the larger of 0.3×lRef and 1.2× the median step, capped at
                    // PoseConf×lRef, so fast motion widens the tolerance. E.g. lRef = 200 and a
                    // median step of 80 give 96 if the cap allows.
                    float gate = Mathf.Clamp(Mathf.Max(0.3f * lRef, 1.2f * medVelLen), 0.3f * lRef, PoseConf * lRef);

                    if (resid <= gate)
                    { confOut[fi] = Mathf.Clamp01(1f - resid / gate); continue; }

                    // The back endpoint is the opposite end, grip - dir × length. A flip needs it
                    // inside the gate and less than half the forward residual, and its confidence
                    // is scaled by 0.85.
                    float backX = rr.gx - rr.dirX * rr.lenFinal;
                    float backY = rr.gy - rr.dirY * rr.lenFinal;
                    float backResid = Mathf.Sqrt((backX - vx) * (backX - vx) + (backY - vy) * (backY - vy));
                    if (backResid <= gate && backResid < resid * 0.5f)
                    {
                        rr.dirX = -rr.dirX;
                        rr.dirY = -rr.dirY;
                        rr.method = rr.method + string.Format(CultureInfo.InvariantCulture, "+flip{0:F0}", backResid);
                        confOut[fi] = Mathf.Clamp01(1f - backResid / gate) * 0.85f;
                        flippedCnt++;
                        continue;
                    }

                    // The remaining frames have resid > gate, so this confidence shrinks as the
                    // residual grows; the 1 px floor avoids division by zero.
                    confOut[fi] = Mathf.Clamp01(CEG_GATE * gate / Mathf.Max(resid, 1f));
                    dimmedCnt++;
                }
            }
        }

        // ---- 角度图像改进 ----
        // 在当前 dir 基础上，用 ClubHeadEstimator.RefineAngleByRidge 在灰度图上重新搜方向：
        //   * impact±1 跳过
        //   * PreDownswing 跳过（语义锚原点不可信）
        //   * 验证通过时写回方向，长度在 [0.4, 1.15]×lRef 内时一并写回
        private static void RefineAnglesByImage(List<FrameRec> recs, CsvInfo info, float lRef, int rotateDeg)
        {
            if (DocV2) return;
            if (lRef <= 1f) return;
            int refined = 0;
            foreach (FrameRec rec in recs)
            {
                if (!rec.clubFound || rec.lenFinal <= 1f) continue;
                if (PreDownswing(rec.idx)) continue;  // 准备期：语义锚原点不可信
                // impact±1 跳过
                if (info.impactIndex > 0 && Mathf.Abs(rec.idx - info.impactIndex) <= 1) continue;

                BindSatFrame(rec.file, rec.idx, rotateDeg);

                if (string.IsNullOrEmpty(rec.file) || !File.Exists(rec.file)) continue;
                Mat gray = GetGrayRot(rec.file, rotateDeg);
                if (gray == null) continue;
                // An exception on one frame is swallowed so the remaining frames are still
                // processed.
                try
                {
                    float dirAngle = Mathf.Atan2(rec.dirY, rec.dirX) * Mathf.Rad2Deg;
                    bool ok = ClubHeadEstimator.RefineAngleByRidge(
                        gray, rec.gx, rec.gy, dirAngle, lRef,
                        out float bestAngle, out float bestLength,
                        out int respInside, out int respAngular);
                    // The ridge response counts are appended to method even when the search fails.
                    rec.method = rec.method + string.Format(CultureInfo.InvariantCulture,
                        "|rg{0}/{1}", respInside, respAngular);
                    if (!ok) continue;

                    // 角度验证通过后写回方向；长度在合理范围内才写回。
                    float newRad = bestAngle * Mathf.Deg2Rad;
                    // The direction is replaced by the unit vector of bestAngle; the length
                    // changes only when bestLength lies in [0.4, 1.15]×lRef.
                    rec.dirX = Mathf.Cos(newRad);
                    rec.dirY = Mathf.Sin(newRad);
                    if (bestLength >= 0.4f * lRef && bestLength <= 1.15f * lRef) rec.lenFinal = bestLength;
                    rec.method = rec.method + string.Format(CultureInfo.InvariantCulture,
                        "+ridge{0:F0}to{1:F0}({2}/{3})", dirAngle, bestAngle, respInside, respAngular);
                    refined++;
                }
                catch (Exception) { /* ignore single-frame failure */ }
            }
        }
    }
}
