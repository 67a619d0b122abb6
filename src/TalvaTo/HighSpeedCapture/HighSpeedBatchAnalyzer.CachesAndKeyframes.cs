using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnityExample.DnnModel;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    public static partial class HighSpeedBatchAnalyzer
    {
        // ─────────────────────────────────────────────────────────────────────
        // 그레이/HSV 캐시 (키 = 원본 프레임 파일 경로, 값 = 회전 적용된 Mat; 캐시가 소유)
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Stores the gray image of the already-rotated frame under its file and returns it.
        /// The cache owns the Mat; callers must not dispose it.</summary>
        private static Mat SeedGrayRot(string file, Mat rotatedBgr)
        {
            if (string.IsNullOrEmpty(file) || rotatedBgr == null || rotatedBgr.empty()) return null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var g = new Mat();
            Imgproc.cvtColor(rotatedBgr, g, rotatedBgr.channels() == 4 ? Imgproc.COLOR_BGRA2GRAY : Imgproc.COLOR_BGR2GRAY);
            lock (s_grayCache)
            {
                if (s_grayCache.TryGetValue(file, out Mat old) && old != null) old.Dispose();
                s_grayCache[file] = g;
            }
            WsGrayMs += sw.ElapsedMilliseconds;
            return g;
        }

        /// <summary>Stores the HSV image of the rotated frame, only for frames inside the HSV window
        /// (when HsvWindowLimit is on).</summary>
        private static void SeedHsvRot(string file, int idx, Mat rotatedBgr)
        {
            if (string.IsNullOrEmpty(file) || rotatedBgr == null || rotatedBgr.empty()) return;
            if (HsvWindowLimit && (idx < s_hsvWinLo || idx > s_hsvWinHi)) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var hsv = new Mat();
            Imgproc.cvtColor(rotatedBgr, hsv, Imgproc.COLOR_BGR2HSV);
            lock (s_hsvCache)
            {
                if (s_hsvCache.TryGetValue(file, out Mat old) && old != null) old.Dispose();
                s_hsvCache[file] = hsv;
            }
            WsHsvMs += sw.ElapsedMilliseconds;
        }

        /// <summary>The gray, rotated image of a frame file: from the cache, else read, rotated and cached.
        /// Null when the file can't be read.</summary>
        private static Mat GetGrayRot(string file, int rotateDeg)
        {
            if (string.IsNullOrEmpty(file)) return null;
            lock (s_grayCache)
                if (s_grayCache.TryGetValue(file, out Mat hit) && hit != null && !hit.IsDisposed) return hit;
            if (!File.Exists(file)) return null;
            Mat bgr = Imgcodecs.imread(file);
            if (bgr == null || bgr.empty()) { bgr?.Dispose(); return null; }
            try
            {
                RotateInPlace(bgr, rotateDeg);
                return SeedGrayRot(file, bgr);
            }
            finally { bgr.Dispose(); }
        }

        private static Mat GetHsvRot(string file, int rotateDeg)
        {
            if (string.IsNullOrEmpty(file)) return null;
            lock (s_hsvCache)
                if (s_hsvCache.TryGetValue(file, out Mat hit) && hit != null && !hit.IsDisposed) return hit;
            if (!File.Exists(file)) return null;
            using (Mat bgr = Imgcodecs.imread(file))
            {
                if (bgr == null || bgr.empty()) return null;
                RotateInPlace(bgr, rotateDeg);
                var hsv = new Mat();
                Imgproc.cvtColor(bgr, hsv, Imgproc.COLOR_BGR2HSV);
                lock (s_hsvCache) s_hsvCache[file] = hsv;
                return hsv;
            }
        }

        private static void ClearGrayCache()
        {
            lock (s_grayCache)
            {
                foreach (Mat m in s_grayCache.Values) m?.Dispose();
                s_grayCache.Clear();
            }
        }

        private static void ClearHsvCache()
        {
            lock (s_hsvCache)
            {
                foreach (Mat m in s_hsvCache.Values) m?.Dispose();
                s_hsvCache.Clear();
            }
        }

        /// <summary>HSV window: impact ± 0.15 s (at least ±4 frames). With no impact every frame is in it.</summary>
        private static void SetHsvWindow(int impactIdx, int actualFps)
        {
            if (impactIdx < 0) { s_hsvWinLo = int.MinValue; s_hsvWinHi = int.MaxValue; return; }
            int half = Mathf.Max(4, Mathf.RoundToInt(0.15f * Mathf.Max(actualFps, 15)));
            s_hsvWinLo = Mathf.Max(0, impactIdx - half);
            s_hsvWinHi = impactIdx + half;
        }

        /// <summary>Binds the saturation plane of the frame for ClubHeadEstimator's colour checks
        /// (cleared when the frame can't be had).</summary>
        private static void BindSatFrame(string file, int idx, int rotateDeg)
        {
            Mat hsv = GetHsvRot(file, rotateDeg);
            if (hsv == null || hsv.empty()) { ClubHeadEstimator.ClearSatFrame(); return; }
            if (s_satScratch == null) s_satScratch = new Mat();
            Core.extractChannel(hsv, s_satScratch, 1);
            ClubHeadEstimator.SetSatFrame(s_satScratch);
        }

        /// <summary>Collects a pass failure (one line per frame failure) for pass_errors.txt.</summary>
        private static void PassErr(string site, Exception e)
        {
            lock (s_passErr) s_passErr.Add(site + ": " + e.GetType().Name + " " + e.Message);
        }

        // ─────────────────────────────────────────────────────────────────────
        // 몸 기하
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Torso box (shoulders/hips, widened by 15 % of the torso) and head circle (nose, radius
        /// 0.35 torso). bx0 = -1 when the torso is not seen; hr = 0 when the head is not seen.</summary>
        private static void BodyMask(MediaPipePoseEstimator.ScreenLandmark[] lm, out float bx0, out float bx1, out float by0, out float by1,
            out float hcx, out float hcy, out float hr)
        {
            bx0 = bx1 = by0 = by1 = -1f; hcx = hcy = hr = 0f;
            if (lm == null || lm.Length < 33) return;
            int[] torso = { 11, 12, 23, 24 };
            if (torso.Any(i => lm[i].presence <= 0.4f)) return;
            float x0 = torso.Min(i => lm[i].x), x1 = torso.Max(i => lm[i].x);
            float y0 = torso.Min(i => lm[i].y), y1 = torso.Max(i => lm[i].y);
            float t = Mathf.Max(1f, y1 - y0), pad = 0.15f * t;
            bx0 = x0 - pad; bx1 = x1 + pad; by0 = y0 - pad; by1 = y1 + pad;
            if (lm[0].presence > 0.4f) { hcx = lm[0].x; hcy = lm[0].y; hr = 0.35f * t; }
        }

        /// <summary>Body mask as a byte image (255 = body): the BodyMask torso box and head circle.</summary>
        private static byte[] BgBodyMask(MediaPipePoseEstimator.ScreenLandmark[] lm, int W, int H)
        {
            var m = new byte[W * H];
            BodyMask(lm, out float x0, out float x1, out float y0, out float y1, out float hx, out float hy, out float hr);
            if (x0 >= 0f)
                for (int y = Mathf.Max(0, (int)y0); y <= Mathf.Min(H - 1, (int)y1); y++)
                    for (int x = Mathf.Max(0, (int)x0); x <= Mathf.Min(W - 1, (int)x1); x++) m[y * W + x] = 255;
            if (hr > 0f)
                for (int y = Mathf.Max(0, (int)(hy - hr)); y <= Mathf.Min(H - 1, (int)(hy + hr)); y++)
                    for (int x = Mathf.Max(0, (int)(hx - hr)); x <= Mathf.Min(W - 1, (int)(hx + hr)); x++)
                        if ((x - hx) * (x - hx) + (y - hy) * (y - hy) <= hr * hr) m[y * W + x] = 255;
            return m;
        }

        /// <summary>Ground line: the lowest seen ankle/heel/foot-tip y; -1 when no foot is seen.</summary>
        private static float GroundY(MediaPipePoseEstimator.ScreenLandmark[] lm)
        {
            float g = -1f;
            if (lm == null || lm.Length < 33) return g;
            for (int i = 27; i <= 32; i++) if (lm[i].presence > 0.4f && lm[i].y > g) g = lm[i].y;
            return g;
        }

        /// <summary>Midpoint x of the two ankles (27, 28).</summary>
        private static bool LegCenterX(MediaPipePoseEstimator.ScreenLandmark[] lm, out float x)
        {
            x = 0f;
            if (lm == null || lm.Length < 33 || lm[27].presence <= 0.4f || lm[28].presence <= 0.4f) return false;
            x = 0.5f * (lm[27].x + lm[28].x);
            return true;
        }

        // ─────────────────────────────────────────────────────────────────────
        // 배경 광선 단계값 (0 = 백스윙, 1 = 다운스윙, 2 = 임팩트 부근, 3 = 팔로우)
        // ─────────────────────────────────────────────────────────────────────

        private static int BgPhaseOf(int idx, int topIdx, int impactIdx)
        {
            if (impactIdx > 0 && Math.Abs(idx - impactIdx) <= 2) return 2;
            if (impactIdx > 0 && idx > impactIdx) return 3;
            if (topIdx >= 0 && idx > topIdx) return 1;
            return 0;
        }
        /// <summary>How much the expected shaft width grows per pixel of radius (faster phases smear more).</summary>
        private static float BgBlurK(int phase) => phase == 2 ? 0.10f : (phase == 1 || phase == 3 ? 0.06f : 0.03f);
        /// <summary>Largest angle (deg) from the shoulder-to-hand direction a ray may take.</summary>
        private static float BgFwdLimit(int phase) => phase == 2 ? 70f : (phase == 0 ? 110f : 90f);
        private static int BgDegStep(int phase) => phase == 2 ? 1 : 2;

        /// <summary>Gray pixels of the frame (rotated), for the background median.</summary>
        private static byte[] BgGrayOf(FrameRec r, int rotateDeg, out int w, out int h)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            byte[] g = LoadGrayRot(r.file, rotateDeg, out w, out h);
            WsGrayMs += sw.ElapsedMilliseconds;
            return g;
        }

        // ─────────────────────────────────────────────────────────────────────
        // 키프레임 기준
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Top of backswing: the pre-impact frame whose hands are highest (smallest y); -1 if none.</summary>
        private static void ComputeTopIdx(List<FrameRec> recs, int impactIdx)
        {
            s_topIdx = -1; s_preSkipped = 0;
            float best = float.MaxValue;
            foreach (FrameRec r in recs)
            {
                if (r.screenLm == null || (impactIdx > 0 && r.idx >= impactIdx)) continue;
                if (!HandsMean(r.screenLm, out Vector2 p)) continue;
                if (p.y < best) { best = p.y; s_topIdx = r.idx; }
            }
        }

        /// <summary>True for frames before the top of the backswing (counted), when PreDownswingSkip is on.</summary>
        private static bool PreDownswing(int idx)
        {
            if (!PreDownswingSkip || s_topIdx < 0 || idx >= s_topIdx) return false;
            s_preSkipped++;
            return true;
        }

        // ─────────────────────────────────────────────────────────────────────
        // [v2] 몸 키프레임 6개 + 키프레임 클럽
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Finds the six body keyframes from the hand-height series (BodyKeyframeRules), the lead arm and
        /// face-on, then the club at each keyframe: the shaft angle inside that keyframe's cone (DOC_CONE_LO/HI
        /// about the hand-segment angle) with the longest dark run from the hands. Writes club_track.csv and
        /// returns the club length reference (1.4 × median arm length when lRef is unknown).</summary>
        private static float DocV2ClubAtKeyframes(List<FrameRec> recs, CsvInfo info, string folder, float lRef, int rotateDeg)
        {
            var lines = new List<string> { "slot,idx,found,gx,gy,deg,support" };
            s_docNote = "";
            var frames = recs.Where(r => r.screenLm != null && r.screenLm.Length >= 33)
                .Select(r => new BodyKeyframeRules.Frame { idx = r.idx, lm = r.screenLm }).ToList();
            if (lRef <= 1f)
            {
                var arms = recs.Select(r => ArmLengthOf(r.screenLm)).Where(v => v > 1f).OrderBy(v => v).ToList();
                if (arms.Count > 0) lRef = 1.4f * arms[arms.Count / 2];
            }
            bool lead = true;
            try { lead = SwingHandedness.LeadArmLeft; } catch { }
            s_docLeadLeft = lead;
            if (frames.Count >= 6)
            {
                Dictionary<int, float> hh = BodyKeyframeRules.HandHeight(frames);
                int addr = BodyKeyframeRules.AddressFromMotion(hh);
                s_docLeadLeft = lead = BodyKeyframeRules.LeadLeftFromSwing(frames, hh, addr, lead);
                Dictionary<int, float> seg = BodyKeyframeRules.HandSegSeries(frames, lead);
                int win = info.actualFps > 0 ? Mathf.Max(1, Mathf.RoundToInt(0.02f * info.actualFps)) : 2;
                if (BodyKeyframeRules.Keyframes(hh, addr, seg, win, out int top, out int down, out int imp, out int fol, out int fin))
                    s_docKf = new[] { addr, top, down, imp, fol, fin };
                else
                    s_docKf = new[] { addr, -1, -1, -1, -1, -1 };
                int lo = addr >= 0 ? addr : frames[0].idx, hi = s_docKf[1] >= 0 ? s_docKf[1] : frames[frames.Count - 1].idx;
                s_docFaceOn = BodyKeyframeRules.FaceOn(frames, lo, hi, out s_docFaceRatio);
            }
            var byIdx = recs.ToDictionary(r => r.idx, r => r);
            int found = 0;
            for (int k = 0; k < 6; k++)
            {
                int idx = s_docKf[k];
                if (idx < 0 || !byIdx.TryGetValue(idx, out FrameRec rec) || rec.screenLm == null || lRef <= 1f)
                { lines.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},false,,,,", k, idx)); continue; }
                bool ok = false; float bestDeg = 0f; int bestSup = 0; Vector2 g = Vector2.zero;
                try
                {
                    Mat gray = GetGrayRot(rec.file, rotateDeg);
                    if (gray != null && !gray.empty() && HandsMean(rec.screenLm, out g)
                        && BodyKeyframeRules.HandSegmentImageDeg(rec.screenLm, out float segDeg))
                    {
                        for (float a = segDeg + DOC_CONE_LO[k]; a <= segDeg + DOC_CONE_HI[k] + 0.01f; a += 2.5f)
                        {
                            int sup = ClubHeadEstimator.ShaftSupport(gray, g.x, g.y, a, lRef);
                            if (sup > bestSup) { bestSup = sup; bestDeg = a; }
                        }
                        ok = bestSup > 0;
                    }
                }
                catch (Exception e) { PassErr("docV2Club", e); }
                if (ok)
                {
                    float rad = bestDeg * Mathf.Deg2Rad;
                    rec.clubFound = true; rec.gx = g.x; rec.gy = g.y;
                    rec.dirX = Mathf.Cos(rad); rec.dirY = Mathf.Sin(rad);
                    rec.lenMeasured = rec.lenFinal = lRef;
                    rec.cf = Mathf.Clamp01(bestSup / Mathf.Max(1f, 0.5f * lRef));
                    rec.method = "docV2";
                    found++;
                }
                lines.Add(ok
                    ? string.Format(CultureInfo.InvariantCulture, "{0},{1},true,{2:F1},{3:F1},{4:F1},{5}", k, idx, g.x, g.y, bestDeg, bestSup)
                    : string.Format(CultureInfo.InvariantCulture, "{0},{1},false,,,,", k, idx));
            }
            s_docNote = "[docV2 kf " + string.Join("/", s_docKf) + " 클럽 " + found + "/6] ";
            try { File.WriteAllLines(Path.Combine(folder, "club_track.csv"), lines); } catch { }
            return lRef;
        }

        // ─────────────────────────────────────────────────────────────────────
        // 보정 단계 (DocV2 에서는 건너뜀 — 다른 단계와 같은 규칙)
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Carries the shaft angle from anchored frames to their neighbours in one direction: each
        /// next frame takes the best ray-evidence angle within ±(12° × gap) of the last known one.</summary>
        private static void PropagatePass(List<FrameRec> seq, Dictionary<int, float> theta, Dictionary<int, float> score,
            float L, int rotateDeg, bool forward, List<string> diag, int impactIdx)
        {
            if (DocV2 || L <= 1f || seq.Count == 0) return;
            var order = forward ? seq : Enumerable.Reverse(seq).ToList();
            float last = float.NaN; int lastIdx = 0;
            foreach (FrameRec r in order)
            {
                if (theta.TryGetValue(r.idx, out float known)) { last = known; lastIdx = r.idx; continue; }
                if (float.IsNaN(last) || !HandsMean(r.screenLm, out Vector2 hm)) continue;
                int gap = Math.Abs(r.idx - lastIdx);
                float win = 12f * gap;
                Mat g = GetGrayRot(r.file, rotateDeg);
                if (g == null || g.empty()) continue;
                try
                {
                    int W = g.cols(), H = g.rows();
                    var px = new byte[W * H]; g.get(0, 0, px);
                    using (var edges = new Mat()) using (var inv = new Mat()) using (var dist = new Mat())
                    {
                        Imgproc.Canny(g, edges, 40, 120);
                        Core.bitwise_not(edges, inv);
                        Imgproc.distanceTransform(inv, dist, Imgproc.DIST_L2, 3);
                        var dt = new float[W * H]; dist.get(0, 0, dt);
                        float tol = Mathf.Max(4f, 0.02f * L);
                        BodyMask(r.screenLm, out var b0, out var b1, out var b2, out var b3, out var hx, out var hy, out var hr);
                        float best = 0f, bestTh = last;
                        for (float th = last - win; th <= last + win + 0.01f; th += 2f)
                        {
                            float ev = RayEvidence(px, dt, tol, W, H, hm, th, L, b0, b1, b2, b3, hx, hy, hr, r.screenLm, false, null);
                            if (ev > best) { best = ev; bestTh = th; }
                        }
                        if (best < POS_GATE) continue;
                        theta[r.idx] = bestTh; score[r.idx] = best;
                        diag.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3:F1},{4:F0},-,{5:F2},{6:F1}",
                            forward ? "fwd" : "bwd", r.idx, gap, last, win, best, bestTh));
                        last = bestTh; lastIdx = r.idx;
                    }
                }
                catch (Exception e) { PassErr("PropagatePass", e); }
            }
        }

        /// <summary>After impact + 0.5 s worth of frames (the finish hold), every frame takes the median angle of
        /// the held frames.</summary>
        private static void FinishHoldMedian(List<FrameRec> seq, Dictionary<int, float> theta, Dictionary<int, float> score,
            float L, int impactIdx, List<string> diag)
        {
            if (DocV2 || impactIdx < 0) return;
            var held = seq.Where(r => r.idx > impactIdx + 12 && theta.ContainsKey(r.idx)).Select(r => r.idx).ToList();
            if (held.Count < 3) return;
            var vals = held.Select(i => theta[i]).OrderBy(v => v).ToList();
            float med = vals[vals.Count / 2];
            foreach (int i in held)
            {
                if (Mathf.Abs(Mathf.DeltaAngle(theta[i], med)) <= 20f) continue;
                diag.Add(string.Format(CultureInfo.InvariantCulture, "hold,{0},0,{1:F1},-,-,-,{2:F1}", i, theta[i], med));
                theta[i] = med;
            }
        }

        /// <summary>Impact ±1: a club shorter than 90 % of lRef is lengthened along its axis to the ground line.</summary>
        private static void ImpactExtendToGround(List<FrameRec> recs, int impactIdx, float lRef)
        {
            if (DocV2 || impactIdx < 0 || lRef <= 1f) return;
            foreach (FrameRec r in recs)
            {
                if (!r.clubFound || Math.Abs(r.idx - impactIdx) > 1 || r.lenFinal >= 0.9f * lRef || r.dirY <= 0.2f) continue;
                float gy = GroundY(r.screenLm);
                if (gy <= r.gy) continue;
                float len = (gy - r.gy) / r.dirY;
                if (len > r.lenFinal && len <= 1.15f * lRef) { r.lenFinal = len; r.method += "+toGround"; }
            }
        }

        /// <summary>Impact window (±3 frames): each shaft is re-aimed by the HSV blur streak from the hands.</summary>
        private static void RefineWindowShaftBlur(List<FrameRec> recs, int impactIdx, float lRef, int rotateDeg, int actualFps)
        {
            if (DocV2 || impactIdx < 0 || lRef <= 1f) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (FrameRec r in recs)
            {
                if (Math.Abs(r.idx - impactIdx) > 3 || r.screenLm == null || !HandsMean(r.screenLm, out Vector2 hm)) continue;
                try
                {
                    Mat hsv = GetHsvRot(r.file, rotateDeg);
                    if (hsv == null || hsv.empty()) continue;
                    if (!ImpactShaftBlur(hsv, hm, lRef, out Vector2 head, out float ang)) continue;
                    float dx = head.x - hm.x, dy = head.y - hm.y, n = Mathf.Sqrt(dx * dx + dy * dy);
                    if (n < 1f) continue;
                    r.clubFound = true; r.gx = hm.x; r.gy = hm.y; r.dirX = dx / n; r.dirY = dy / n; r.lenFinal = n;
                    r.method = (r.method ?? "") + "+impactBlur";
                }
                catch (Exception e) { PassErr("RefineWindowShaftBlur", e); }
            }
            WsScanMs += sw.ElapsedMilliseconds;
        }

        /// <summary>Impact frame: the grip moves to the lead wrist-to-hand line's far end (the hands extend at impact).</summary>
        private static void ImpactHandsExtension(List<FrameRec> recs, int impactIdx, float lRef, int rotateDeg)
        {
            if (DocV2 || impactIdx < 0 || lRef <= 1f) return;
            foreach (FrameRec r in recs)
            {
                if (r.idx != impactIdx || !r.clubFound || r.screenLm == null) continue;
                if (!HandLeadFar(r.screenLm, out Vector2 lead, out Vector2 far)) continue;
                float hx = r.gx + r.dirX * r.lenFinal, hy = r.gy + r.dirY * r.lenFinal;
                float dx = hx - far.x, dy = hy - far.y, n = Mathf.Sqrt(dx * dx + dy * dy);
                if (n < 0.5f * lRef) continue;
                r.gx = far.x; r.gy = far.y; r.dirX = dx / n; r.dirY = dy / n; r.lenFinal = n;
                r.method += "+handsExt";
            }
        }

        /// <summary>Shafts that lag the lead arm by more than LAG_TOL_DEG within LAG_SPAN frames before impact (or the
        /// impact window) are turned back to the arm direction ± LAG_TOL_DEG.</summary>
        private static void ApplyLagRules(List<FrameRec> recs, CsvInfo info, float lRef, int rotateDeg)
        {
            if (DocV2 || info.impactIndex < 0) return;
            foreach (FrameRec r in recs)
            {
                int rel = r.idx - info.impactIndex;
                bool inSpan = (rel < 0 && rel >= -LAG_SPAN) || (rel >= -LAG_IMPACT_BEFORE && rel <= LAG_IMPACT_AFTER);
                if (!inSpan || !r.clubFound || !ArmAngleOf(r.screenLm, out float arm)) continue;
                float cur = Mathf.Atan2(r.dirY, r.dirX) * Mathf.Rad2Deg;
                float d = Mathf.DeltaAngle(arm, cur);
                if (Mathf.Abs(d) <= LAG_TOL_DEG) continue;
                float a = (arm + Mathf.Sign(d) * LAG_TOL_DEG) * Mathf.Deg2Rad;
                r.dirX = Mathf.Cos(a); r.dirY = Mathf.Sin(a);
                r.method += "+lag";
            }
        }

        /// <summary>Club-end gate: a head that lands inside the body box or off the frame loses its found flag
        /// unless at least CEG_NB neighbours agree; its position confidence drops below CEG_GATE.</summary>
        private static void ApplyClubEndGate(List<FrameRec> recs, float lRef, int rotateDeg, Dictionary<int, float> posConf)
        {
            if (DocV2 || lRef <= 1f) return;
            int cut = 0;
            foreach (FrameRec r in recs)
            {
                if (!r.clubFound || r.screenLm == null || cut >= CEG_CUR_MAX) continue;
                float hx = r.gx + r.dirX * r.lenFinal, hy = r.gy + r.dirY * r.lenFinal;
                BodyMask(r.screenLm, out float x0, out float x1, out float y0, out float y1, out _, out _, out _);
                bool inBody = x0 >= 0f && hx >= x0 && hx <= x1 && hy >= y0 && hy <= y1;
                bool off = r.rotW > 0 && (hx < 0 || hy < 0 || hx >= r.rotW || hy >= r.rotH);
                if (!inBody && !off) continue;
                float c = posConf.TryGetValue(r.idx, out float pc) ? pc : 0.5f;
                if (c >= CEG_GATE) continue;
                r.clubFound = false; r.method += "+endGate"; cut++;
            }
        }

        /// <summary>LED head: at impact ±1 a small bright saturated blob (the club's LED) within 1.2 lRef of the grip
        /// becomes the head.</summary>
        private static void ApplyLedHead(List<FrameRec> recs, float lRef, int rotateDeg, Dictionary<int, float> posConf)
        {
            if (DocV2 || lRef <= 1f) return;
            foreach (FrameRec r in recs)
            {
                if (!r.impact || !r.clubFound) continue;
                Mat hsv = GetHsvRot(r.file, rotateDeg);
                if (hsv == null || hsv.empty()) continue;
                int W = hsv.cols(), H = hsv.rows();
                var px = new byte[W * H * 3]; hsv.get(0, 0, px);
                double sx = 0, sy = 0; int n = 0;
                for (int i = 0; i < W * H; i++)
                {
                    if (px[3 * i + 1] < LED_SMIN || px[3 * i + 2] < LED_VCORE) continue;
                    float x = i % W, y = i / W;
                    if ((x - r.gx) * (x - r.gx) + (y - r.gy) * (y - r.gy) > 1.44f * lRef * lRef) continue;
                    sx += x; sy += y; n++;
                }
                if (n < LED_AMIN || n > LED_AMAX) continue;
                float dx = (float)(sx / n) - r.gx, dy = (float)(sy / n) - r.gy, d = Mathf.Sqrt(dx * dx + dy * dy);
                if (d < 0.3f * lRef) continue;
                r.dirX = dx / d; r.dirY = dy / d; r.lenFinal = d; r.method += "+led";
                posConf[r.idx] = 0.9f;
            }
        }
    }
}
