/*
 * Corrects the club estimate stored in FrameRec records of a high-speed swing capture, using pose
 * landmarks and grayscale frame images. Each pass picks frames by index relative to impactIdx or
 * by an earlier method label, then rewrites grip (gx, gy), unit direction (dirX, dirY), length,
 * method and a confidence cf that is only ever raised. The address and top passes set anchored,
 * and DownHeadByMotion skips anchored frames, so running those passes before it keeps their
 * results. The pixel helpers at the end read row-major byte images (index y*W+x) and return NaN or
 * false outside the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCVForUnityExample.DnnModel;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    public static partial class HighSpeedBatchAnalyzer
    {
        /// <summary>
        /// Handles address frames, from the first frame with a club up to 0.15 s later and at least
        /// 0.3 s before impact, where the hands are below the hips and clear of the ground line. A
        /// club head already hanging near the legs is kept; otherwise the club is made vertical or
        /// only relabelled.
        /// </summary>
        private static void AddressFootCenter(List<FrameRec> recs, int impactIdx, int actualFps, float L)
        {
            if (DocV2) return;
            if (L < 1f) return;
            // A floor of 15 keeps the time windows from collapsing when actualFps is zero or very
            // low.
            int fps = Mathf.Max(actualFps, 15);
            int startIdx = int.MaxValue;
            // The address window starts at the earliest frame where a club was found; with no such
            // frame there is nothing to fix.
            foreach (FrameRec r in recs) if (r.clubFound && r.idx < startIdx) startIdx = r.idx;
            if (startIdx == int.MaxValue) return;
            // Example: fps 40, startIdx 10, impactIdx 60 gives min(10+6, 60-12) = 16, so frames 10
            // to 16 are examined.
            int endIdx = Mathf.Min(startIdx + Mathf.RoundToInt(0.15f * fps),
                                   impactIdx - Mathf.RoundToInt(0.3f * fps));
            foreach (FrameRec r in recs)
            {
                if (r.idx < startIdx || r.idx > endIdx || r.screenLm == null || !r.clubFound) continue;
                MediaPipePoseEstimator.ScreenLandmark[] lm = r.screenLm;
                Vector2 hands;
                if (!HandsMean(lm, out hands)) continue;
                float hipY = -1f;
                // The hip height is the mean y of landmarks 23 and 24 and needs both presences
                // above 0.4; otherwise hipY stays -1 and the frame is skipped below.
                if (lm.Length > 23 && lm[23].presence > 0.4f && lm[24].presence > 0.4f)
                    hipY = 0.5f * (lm[23].y + lm[24].y);
                // With y growing downward, hands.y < hipY means the hands sit above the hip line.
                if (hipY < 0f || hands.y < hipY) continue;           // address hands must be below the hips
                float legX;
                if (!LegCenterX(lm, out legX)) continue;
                float groundY = GroundY(lm);
                // The ground line must lie at least RATIO_IMPACT_TOL * L below the hands, so
                // frames with the hands near the feet are left alone.
                if (groundY < hands.y + RATIO_IMPACT_TOL * L) continue;
                float tol = 0.15f * L;
                float headX = r.gx + r.dirX * r.lenFinal;
                // The current head counts as already at the feet when it is more than 0.5L below
                // the hands and within 0.15L horizontally of the leg centre; such frames keep
                // their estimate.
                bool headAtFeet = r.gy + r.dirY * r.lenFinal > hands.y + 0.5f * L
                                  && Mathf.Abs(headX - legX) <= tol;
                if (headAtFeet) continue;
                if (s_kfRefine)
                {
                    // club hangs straight down from the hands to just below the ground line
                    float len = Mathf.Clamp(groundY - hands.y + 0.15f * L, PoseConf * L, 1.4f * L);
                    r.gx = hands.x;
                    r.gy = hands.y;
                    r.dirX = 0f;
                    r.dirY = 1f;
                    r.lenFinal = len;
                    r.lenMeasured = len;
                    r.snapped = false;
                    r.method = "addrVert";
                    // Max keeps any higher confidence the frame already had.
                    r.cf = Mathf.Max(r.cf, 0.8f);
                    // anchored marks the frame as finalised, so DownHeadByMotion skips it later.
                    r.anchored = true;
                }
                else
                {
                    // Without s_kfRefine the geometry is left as is; only the label and confidence
                    // change.
                    r.method = "addrFoot";
                    r.cf = Mathf.Max(r.cf, PersonScore);
                }
            }
        }

        /// <summary>
        /// Finds the angle of the sharpest dark line leaving grip by trying centerDeg - spanDeg to
        /// centerDeg + spanDeg in 2-degree steps (span 55 gives 56 angles). Each angle is scored by
        /// the mean darkness of points every 4 px from RATIO_IMPACT_TOL * L to 0.8L along the ray
        /// against points 10 px to either side. Returns true only when the best angle clearly beats
        /// the typical one.
        /// </summary>
        private static bool SharpAxisScan(byte[] gray, int W, int H, Vector2 grip, float L, float centerDeg, float spanDeg, bool trueLine, out float outDeg)
        {
            // On failure the caller still receives centerDeg.
            outDeg = centerDeg;
            if (gray == null || L < 1f) return false;
            float best = -1f;
            List<float> scores = new List<float>();
            for (float off = -spanDeg; off <= spanDeg; off += 2f)
            {
                float deg = centerDeg + off;
                float rad = deg * Mathf.Deg2Rad;
                float dx = Mathf.Cos(rad);
                float dy = Mathf.Sin(rad);
                // (px, py) is the unit normal to the ray, used to reach the side samples.
                float px = -dy;
                float py = dx;
                int samples = 0;
                float sum = 0f;
                for (float t = RATIO_IMPACT_TOL * L; t <= 0.8f * L; t += 4f)
                {
                    int cx = Mathf.RoundToInt(grip.x + dx * t);
                    int cy = Mathf.RoundToInt(grip.y + dy * t);
                    int ax = Mathf.RoundToInt(grip.x + dx * t + px * 10f);
                    int ay = Mathf.RoundToInt(grip.y + dy * t + py * 10f);
                    int bx = Mathf.RoundToInt(grip.x + dx * t - px * 10f);
                    int by = Mathf.RoundToInt(grip.y + dy * t - py * 10f);
                    // A point is used only when the centre and both side samples are inside the
                    // image; skipped points do not count toward samples.
                    if (cx < 0 || cy < 0 || cx >= W || cy >= H
                        || ax < 0 || ay < 0 || ax >= W || ay >= H
                        || bx < 0 || by < 0 || bx >= W || by >= H) continue;
                    float center = gray[cy * W + cx];
                    float sideA = gray[ay * W + ax];
                    float sideB = gray[by * W + bx];
                    samples++;
                    // In trueLine mode the centre also takes the darkest of the pixels 3 px to
                    // either side, and the score is the smaller side difference, so both sides
                    // must be brighter; otherwise the mean of the sides is used and one bright
                    // side can carry the score.
                    if (trueLine)
                    {
                        int nx = Mathf.RoundToInt(grip.x + dx * t + px * 3f);
                        int ny = Mathf.RoundToInt(grip.y + dy * t + py * 3f);
                        int mx = Mathf.RoundToInt(grip.x + dx * t - px * 3f);
                        int my = Mathf.RoundToInt(grip.y + dy * t - py * 3f);
                        if (nx >= 0 && ny >= 0 && nx < W && ny < H)
                            center = Mathf.Min(center, gray[ny * W + nx]);
                        if (mx >= 0 && my >= 0 && mx < W && my < H)
                            center = Mathf.Min(center, gray[my * W + mx]);
                        sum += Mathf.Max(0f, Mathf.Min(sideA - center, sideB - center));
                    }
                    else
                    {
                        sum += Mathf.Max(0f, 0.5f * (sideA + sideB) - center);
                    }
                }
                // Angles with fewer than 10 usable points, typically rays leaving the frame, are
                // neither scored nor eligible as best.
                if (samples >= 10)
                {
                    float mean = sum / samples;
                    scores.Add(mean);
                    if (mean > best)
                    {
                        best = mean;
                        outDeg = deg;
                    }
                }
            }
            // At least 5 scored angles are needed for a meaningful median.
            if (scores.Count < 5) return false;
            scores.Sort();
            float median = scores[scores.Count / 2];
            // Example: median 3 and best 9 need 9 >= 7.5 and 9 >= BG_W0. The 0.5 floor means a
            // flat background still requires a best of at least 1.25.
            return best >= BG_W0 && best >= 2.5f * Mathf.Max(median, 0.5f);
        }

        /// <summary>
        /// Finds the top of the backswing as the frame with the highest hands (smallest y) between
        /// 1 s and 0.08 s before impact, then re-aims the club for frames within 3 of it. A sharp
        /// line found by SharpAxisScan replaces the direction from the hands and anchors the frame;
        /// otherwise a club pointing up but against the swing direction is mirrored horizontally.
        /// </summary>
        private static void TopPhysicalFix(List<FrameRec> recs, int impactIdx, int actualFps, float L, int rotateDeg)
        {
            if (DocV2) return;
            if (L < 1f || impactIdx < 0) return;
            List<FrameRec> withPose = recs.Where(q => q.screenLm != null).OrderBy(q => q.idx).ToList();
            if (withPose.Count < 4) return;
            int fps = Mathf.Max(actualFps, 15);
            int topIdx = -1;
            float topY = float.MaxValue;
            // Example: fps 30, impactIdx 100 gives frames 70 to 98 as candidates for the top.
            int fromIdx = impactIdx - Mathf.RoundToInt(1f * fps);
            int toIdx = impactIdx - Mathf.RoundToInt(0.08f * fps);
            foreach (FrameRec r in withPose)
            {
                Vector2 hands;
                if (r.idx >= fromIdx && r.idx <= toIdx && HandsMean(r.screenLm, out hands) && hands.y < topY)
                {
                    topY = hands.y;
                    topIdx = r.idx;
                }
            }
            if (topIdx < 0) return;

            // swing direction from hand travel through impact
            float swingSign = 1f;
            float preX = float.NaN;
            float postX = float.NaN;
            foreach (FrameRec r in withPose)
            {
                Vector2 hands;
                if (!HandsMean(r.screenLm, out hands)) continue;
                // Frames are in ascending index order, so preX ends as the hands x in the latest
                // frame from impact-6 to impact-2, and postX as the earliest from impact+2 to
                // impact+6.
                if (r.idx <= impactIdx - 2 && r.idx >= impactIdx - 6) preX = hands.x;
                if (r.idx >= impactIdx + 2 && r.idx <= impactIdx + 6 && float.IsNaN(postX)) postX = hands.x;
            }
            // The default sign of +1 is kept unless both samples exist and the hands moved more
            // than 4 px across impact.
            if (!float.IsNaN(preX) && !float.IsNaN(postX) && Mathf.Abs(postX - preX) > 4f)
                swingSign = postX >= preX ? 1f : -1f;

            foreach (FrameRec r in withPose)
            {
                Vector2 hands;
                if (Math.Abs(r.idx - topIdx) > 3 || !r.clubFound || !HandsMean(r.screenLm, out hands)) continue;
                int w, h;
                // LoadGrayRot may give null; SharpAxisScan then returns false and the fallback
                // branch runs.
                byte[] gray = LoadGrayRot(r.file, rotateDeg, out w, out h);
                // With y downward, -45 points up and toward +x and -135 up and toward -x; the
                // 55-degree span around either covers upward directions on that side.
                float centerDeg = swingSign > 0f ? -45f : -135f;
                float deg;
                if (SharpAxisScan(gray, w, h, hands, L, centerDeg, 55f, false, out deg))
                {
                    float rad = deg * Mathf.Deg2Rad;
                    r.gx = hands.x;
                    r.gy = hands.y;
                    r.dirX = Mathf.Cos(rad);
                    r.dirY = Mathf.Sin(rad);
                    r.method = "topSharp";
                    r.cf = Mathf.Max(r.cf, 0.85f);
                    r.anchored = true;
                }
                else if (r.dirY < 0f && r.dirX * swingSign < -0.15f)
                {
                    r.dirX = -r.dirX;
                    r.method = "topFix";
                    r.cf = Mathf.Max(r.cf, PersonScore);
                }
            }
        }

        /// <summary>
        /// Refines frames labelled finishSh. A shared hand axis is built first, from the
        /// lead-to-far hand angle of frames with hands at least 0.4L apart. Each frame is then
        /// scanned with FinishAxisScan, helped by the nearest usable neighbour frames for motion.
        /// The result is refined by ridge fitting, the hand axis or length scans, and the frame is
        /// relabelled finSharp, finMot or finHand.
        /// </summary>
        private static void FinishSharpMeasure(List<FrameRec> recs, int impactIdx, float L, int rotateDeg)
        {
            if (DocV2) return;
            if (L < 1f) return;
            List<float> handAngles = new List<float>();
            foreach (FrameRec r in recs)
            {
                Vector2 lead, far;
                if (r.method != "finishSh" || r.screenLm == null || !r.clubFound || !HandLeadFar(r.screenLm, out lead, out far)) continue;
                if ((far - lead).magnitude < 0.4f * L) continue;
                handAngles.Add(Mathf.Atan2(far.y - lead.y, far.x - lead.x) * Mathf.Rad2Deg);
            }
            bool haveHandAxis = handAngles.Count >= 2;
            bool stableHandAxis = false;
            float handAxisDeg = 0f;
            if (haveHandAxis)
            {
                handAngles.Sort();
                // Index Count/2 is the upper median; for example angles 10, 12, 40 give 12.
                float median = handAngles[handAngles.Count / 2];
                List<float> inliers = new List<float>();
                foreach (float a in handAngles)
                    if (Mathf.Abs(Mathf.DeltaAngle(a, median)) <= BG_DIFF_MIN) inliers.Add(a);
                inliers.Sort();
                handAxisDeg = inliers.Count > 0 ? inliers[inliers.Count / 2] : median;
                // The axis is called stable only with at least three agreeing frames; with two it
                // is used only to check ridge fits.
                stableHandAxis = inliers.Count >= 3;
            }

            foreach (FrameRec r in recs)
            {
                if (r.method != "finishSh" || r.screenLm == null || !r.clubFound) continue;
                Vector2 grip = new Vector2(r.gx, r.gy);
                int w, h;
                byte[] gray = LoadGrayRot(r.file, rotateDeg, out w, out h);
                byte[] prev = null;
                byte[] next = null;
                // Looks up to 4 frames back and stops at the first neighbour that loads with the
                // same size as the current frame; the forward search below does the same.
                for (int k = 1; k <= 4 && prev == null; k++)
                {
                    int pw, ph;
                    prev = LoadGrayRot(SiblingFrameFile(r.file, r.idx - k), rotateDeg, out pw, out ph);
                    if (prev != null && (pw != w || ph != h)) prev = null;
                }
                for (int k = 1; k <= 4 && next == null; k++)
                {
                    int nw, nh;
                    next = LoadGrayRot(SiblingFrameFile(r.file, r.idx + k), rotateDeg, out nw, out nh);
                    if (next != null && (nw != w || nh != h)) next = null;
                }

                float deg;
                string method = null;
                // The sharp scan is tried first; the motion variant runs only when at least one
                // neighbour frame exists. If neither succeeds the frame is left unchanged.
                if (FinishAxisScan(gray, prev, next, w, h, grip, L, true, out deg))
                    method = "finSharp";
                else if ((prev != null || next != null) && FinishAxisScan(gray, prev, next, w, h, grip, L, false, out deg))
                    method = "finMot";
                if (method == null) continue;

                float snapDeg;
                Vector2 snapOrigin;
                // A motion result takes the ridge fit with no angle check. The length is
                // remeasured only if the fit succeeds; otherwise the scanned angle and old grip
                // stay.
                if (method == "finMot")
                {
                    if (FinishRidgeSnap(gray, prev, next, w, h, grip, deg, L, out snapDeg, out snapOrigin, false))
                    {
                        deg = snapDeg;
                        r.gx = snapOrigin.x;
                        r.gy = snapOrigin.y;
                        float len;
                        if (FinishLenAlong(gray, prev, next, w, h, snapOrigin, snapDeg, L, out len))
                        {
                            r.lenFinal = len;
                            r.lenMeasured = len;
                            r.snapped = false;
                        }
                    }
                }
                else if (haveHandAxis)
                {
                    // The frame's own hand direction is preferred when its hands are at least 0.4L
                    // apart; otherwise the shared hand axis is the target.
                    float targetDeg = handAxisDeg;
                    Vector2 lead, far;
                    bool handsOk = HandLeadFar(r.screenLm, out lead, out far);
                    if (handsOk && (far - lead).magnitude >= 0.4f * L)
                        targetDeg = Mathf.Atan2(far.y - lead.y, far.x - lead.x) * Mathf.Rad2Deg;
                    // The ridge fit is accepted only within 10 degrees of the hand target.
                    if (FinishRidgeSnap(gray, prev, next, w, h, grip, deg, L, out snapDeg, out snapOrigin, false)
                        && Mathf.Abs(Mathf.DeltaAngle(snapDeg, targetDeg)) <= 10f)
                    {
                        deg = snapDeg;
                        r.gx = snapOrigin.x;
                        r.gy = snapOrigin.y;
                        float len;
                        if (FinishLenAlong(gray, prev, next, w, h, snapOrigin, snapDeg, L, out len))
                        {
                            r.lenFinal = len;
                            r.lenMeasured = len;
                            r.snapped = false;
                        }
                    }
                    else if (stableHandAxis && handsOk)
                    {
                        deg = targetDeg;
                        r.gx = lead.x;
                        r.gy = lead.y;
                        float len;
                        if (FinishLenAlongPA(gray, prev, next, w, h, lead, targetDeg, L, out len))
                        {
                            r.lenFinal = Mathf.Min(len, PoseConf * L);
                            r.lenMeasured = r.lenFinal;
                            r.snapped = false;
                        }
                        else
                        {
                            // If the length scan fails, the existing length is still capped.
                            r.lenFinal = Mathf.Min(r.lenFinal, PoseConf * L);
                        }
                        method = "finHand";
                    }
                }
                else if (FinishRidgeSnap(gray, prev, next, w, h, grip, deg, L, out snapDeg, out snapOrigin, true)
                         && Mathf.Abs(Mathf.DeltaAngle(snapDeg, deg)) <= BG_W0)
                {
                    deg = snapDeg;
                    r.gx = snapOrigin.x;
                    r.gy = snapOrigin.y;
                    float len;
                    if (FinishLenAlongPA(gray, prev, next, w, h, snapOrigin, snapDeg, L, out len))
                    {
                        r.lenFinal = Mathf.Min(len, PoseConf * L);
                        r.lenMeasured = r.lenFinal;
                        r.snapped = false;
                    }
                }
                // Every frame that reached here gets its direction from deg, the scanned angle
                // unless a branch replaced it.
                float rad = deg * Mathf.Deg2Rad;
                r.dirX = Mathf.Cos(rad);
                r.dirY = Mathf.Sin(rad);
                r.method = method;
                r.cf = Mathf.Max(r.cf, 0.85f);
            }
        }

        /// <summary>
        /// Orders the two hand clusters so that lead is the higher one (smaller y); equal heights
        /// keep the first as lead. A cluster x below -0.5 is treated as missing, and lead and far
        /// then stay zero.
        /// </summary>
        private static bool HandLeadFar(MediaPipePoseEstimator.ScreenLandmark[] lm, out Vector2 lead, out Vector2 far)
        {
            lead = far = Vector2.zero;
            Vector2 first = HandCluster(lm, true);
            Vector2 second = HandCluster(lm, false);
            if (first.x < -0.5f || second.x < -0.5f) return false;
            if (first.y <= second.y)
            {
                lead = first;
                far = second;
            }
            else
            {
                lead = second;
                far = first;
            }
            return true;
        }

        /// <summary>
        /// Brightest of three samples at -3, 0 and +3 px along (px, py); NaN when all three are
        /// outside the image.
        /// </summary>
        private static float Bright3(byte[] g, int W, int H, float x, float y, float px, float py)
        {
            float best = float.NaN;
            for (int s = -3; s <= 3; s += 3)
            {
                float v = SampleG(g, W, H, x + px * s, y + py * s);
                if (float.IsNaN(v)) continue;
                if (float.IsNaN(best) || v > best) best = v;
            }
            return best;
        }

        /// <summary>
        /// Measures club length from origin along deg in 3 px steps from 0.1L to 1.5L, stopping
        /// where the three-sample probe leaves the image. A point is a hit when it is dark (&lt;=
        /// 95), much darker than the brighter side at BG_W0 px, or much brighter than the darker
        /// side (contrast &gt;= 25). The last hit sets the length, clamped to 0.5L..1.5L, so no
        /// hits give 0.5L and a last hit at 1.1L gives 1.1L.
        /// </summary>
        private static bool FinishLenAlongPA(byte[] gray, byte[] gp, byte[] gn, int W, int H, Vector2 origin, float deg, float L, out float outLen)
        {
            outLen = L;
            if (gray == null || L < 1f) return false;
            bool hasMotion = gp != null || gn != null;
            float rad = deg * Mathf.Deg2Rad;
            float dx = Mathf.Cos(rad);
            float dy = Mathf.Sin(rad);
            float px = -dy;
            float py = dx;
            float lastHit = 0.5f * L;
            for (float t = 0.1f * L; t <= 1.5f * L; t += 3f)
            {
                float x = origin.x + dx * t;
                float y = origin.y + dy * t;
                float dark = Dark3(gray, W, H, x, y, px, py);
                if (float.IsNaN(dark)) break;
                float bright = Bright3(gray, W, H, x, y, px, py);
                float sideA = SampleG(gray, W, H, x + px * BG_W0, y + py * BG_W0);
                float sideB = SampleG(gray, W, H, x - px * BG_W0, y - py * BG_W0);
                // If one side sample is outside the image the other is used for both; if both are,
                // only the dark threshold can make a hit.
                float sideMax = float.IsNaN(sideA) ? sideB : float.IsNaN(sideB) ? sideA : Mathf.Max(sideA, sideB);
                float sideMin = float.IsNaN(sideA) ? sideB : float.IsNaN(sideB) ? sideA : Mathf.Min(sideA, sideB);
                float contrast = 0f;
                if (!float.IsNaN(sideMax)) contrast = Mathf.Max(0f, sideMax - dark);
                if (!float.IsNaN(sideMin) && !float.IsNaN(bright))
                    contrast = Mathf.Max(contrast, Mathf.Max(0f, bright - sideMin));
                bool hit = contrast >= 25f || dark <= 95f;
                // With neighbour frames, a pixel that barely changed from them is treated as
                // background and cannot be a hit.
                if (hit && hasMotion && StaticAt(gray, gp, gn, W, H, x, y)) hit = false;
                if (hit) lastHit = t;
            }
            outLen = Mathf.Clamp(lastHit, 0.5f * L, 1.5f * L);
            return true;
        }

        /// <summary>
        /// Re-aims the club for frames 2 to 6 before impact, and only at capture rates below 60
        /// fps, by finding where the moving club head is. The strongest frame-difference point
        /// within 30 degrees of the current direction and 0.85L to 1.3L from the grip becomes the
        /// new head; the grip is kept.
        /// </summary>
        private static void DownHeadByMotion(List<FrameRec> recs, int impactIdx, float L, int rotateDeg, int actualFps)
        {
            if (DocV2) return;
            if (impactIdx < 0 || L < 1f || actualFps >= 60) return;
            foreach (FrameRec r in recs)
            {
                // The bound idx >= impactIdx - 1 excludes the frame just before impact; anchored
                // frames from earlier passes are left untouched.
                if (r.screenLm == null || !r.clubFound || r.anchored || r.idx >= impactIdx - 1 || r.idx < impactIdx - 6) continue;
                int w, h, sw, sh;
                byte[] cur = LoadGrayRot(r.file, rotateDeg, out w, out h);
                if (cur == null) continue;
                byte[] prev = LoadGrayRot(SiblingFrameFile(r.file, r.idx - 1), rotateDeg, out sw, out sh);
                // Neighbours of a different size are dropped so MotionMean5 indexes all images
                // alike; a frame needs at least one neighbour.
                if (prev != null && (sw != w || sh != h)) prev = null;
                byte[] next = LoadGrayRot(SiblingFrameFile(r.file, r.idx + 1), rotateDeg, out sw, out sh);
                if (next != null && (sw != w || sh != h)) next = null;
                if (prev == null && next == null) continue;

                Vector2 grip = new Vector2(r.gx, r.gy);
                float baseDeg = Mathf.Atan2(r.dirY, r.dirX) * Mathf.Rad2Deg;
                float best = -1f;
                float bestX = 0f;
                float bestY = 0f;
                // 61 angles in 1-degree steps, each sampled every 4 px across the head range.
                for (int off = -30; off <= 30; off++)
                {
                    float rad = (baseDeg + off) * Mathf.Deg2Rad;
                    float dx = Mathf.Cos(rad);
                    float dy = Mathf.Sin(rad);
                    for (float t = 0.85f * L; t <= 1.3f * L; t += 4f)
                    {
                        float x = grip.x + dx * t;
                        float y = grip.y + dy * t;
                        float motion = MotionMean5(cur, prev, next, w, h, x, y);
                        if (motion > best)
                        {
                            best = motion;
                            bestX = x;
                            bestY = y;
                        }
                    }
                }
                // A best mean difference below 8 grey levels is not trusted as motion.
                if (best < 8f) continue;
                Vector2 head = new Vector2(bestX, bestY) - grip;
                float len = head.magnitude;
                // Guards the division that normalises the new direction.
                if (len < 1f) continue;
                r.dirX = head.x / len;
                r.dirY = head.y / len;
                r.lenFinal = len;
                r.lenMeasured = len;
                r.snapped = false;
                r.method = "kfHead";
                r.cf = Mathf.Max(r.cf, 0.85f);
            }
        }

        /// <summary>
        /// Averages, over a 5x5 window around (x, y), each pixel's smallest absolute difference to
        /// the previous and next frames. Pixels with no neighbour frame keep the 255 marker and are
        /// left out; the result is 0 when no pixel counts.
        /// </summary>
        private static float MotionMean5(byte[] cur, byte[] gp, byte[] gn, int W, int H, float x, float y)
        {
            int cx = Mathf.RoundToInt(x);
            int cy = Mathf.RoundToInt(y);
            float sum = 0f;
            int count = 0;
            for (int oy = -2; oy <= 2; oy++)
            {
                for (int ox = -2; ox <= 2; ox++)
                {
                    int px = cx + ox;
                    int py = cy + oy;
                    if (px < 0 || py < 0 || px >= W || py >= H) continue;
                    int i = py * W + px;
                    float v = cur[i];
                    float diff = 255f;
                    if (gp != null) diff = Mathf.Min(diff, Mathf.Abs(v - gp[i]));
                    if (gn != null) diff = Mathf.Min(diff, Mathf.Abs(v - gn[i]));
                    if (diff < 255f)
                    {
                        sum += diff;
                        count++;
                    }
                }
            }
            if (count <= 0) return 0f;
            return sum / count;
        }

        /// <summary>
        /// Nearest-pixel read with rounding; NaN outside the image lets callers skip such points.
        /// </summary>
        private static float SampleG(byte[] g, int W, int H, float x, float y)
        {
            int px = Mathf.RoundToInt(x);
            int py = Mathf.RoundToInt(y);
            if (px < 0 || py < 0 || px >= W || py >= H) return float.NaN;
            return g[py * W + px];
        }

        /// <summary>
        /// Darkest of three samples at -3, 0 and +3 px along (px, py), widening the probe so a thin
        /// line is not missed; NaN when all are outside.
        /// </summary>
        private static float Dark3(byte[] g, int W, int H, float x, float y, float px, float py)
        {
            float best = float.NaN;
            for (int s = -3; s <= 3; s += 3)
            {
                float v = SampleG(g, W, H, x + px * s, y + py * s);
                if (float.IsNaN(v)) continue;
                if (float.IsNaN(best) || v < best) best = v;
            }
            return best;
        }

        /// <summary>
        /// True when the pixel differs by less than 3 from the closer of the available neighbour
        /// frames. Out-of-bounds points or no neighbour frames give false, so nothing is filtered
        /// then.
        /// </summary>
        private static bool StaticAt(byte[] cur, byte[] gp, byte[] gn, int W, int H, float x, float y)
        {
            int px = Mathf.RoundToInt(x);
            int py = Mathf.RoundToInt(y);
            if (px < 0 || py < 0 || px >= W || py >= H) return false;
            int i = py * W + px;
            float v = cur[i];
            float diff = 255f;
            if (gp != null) diff = Mathf.Min(diff, Mathf.Abs(v - gp[i]));
            if (gn != null) diff = Mathf.Min(diff, Mathf.Abs(v - gn[i]));
            return diff < 255f && diff < 3f;
        }

        /// <summary>
        /// Fits a straight ridge near anchor in 6 rounds. Each round steps every 4 px from 0.1L to
        /// 1.2L along the current axis and takes, within 26 px on either side, the point of
        /// strongest contrast (at least 6, not static). It fits the contrast-weighted principal
        /// axis of those points and moves the origin to where the anchor projects onto that axis.
        /// Fails if any round finds fewer than 8 such points.
        /// </summary>
        private static bool FinishRidgeSnap(byte[] gray, byte[] gp, byte[] gn, int W, int H, Vector2 anchor, float initDeg, float L, out float outDeg, out Vector2 outOrigin, bool pa = false)
        {
            outDeg = initDeg;
            outOrigin = anchor;
            if (gray == null || L < 1f) return false;
            bool hasMotion = gp != null || gn != null;
            double angle = initDeg * Mathf.Deg2Rad;
            Vector2 origin = anchor;
            for (int iter = 0; iter < 6; iter++)
            {
                float dx = (float)Math.Cos(angle);
                float dy = (float)Math.Sin(angle);
                float px = -dy;
                float py = dx;
                double sw = 0d, swx = 0d, swy = 0d, swxx = 0d, swxy = 0d, swyy = 0d;
                int rows = 0;
                for (float t = 0.1f * L; t <= 1.2f * L; t += 4f)
                {
                    float cx = origin.x + dx * t;
                    float cy = origin.y + dy * t;
                    float bestW = -1f;
                    float bestX = 0f;
                    float bestY = 0f;
                    for (int s = -26; s <= 26; s++)
                    {
                        float x = cx + px * s;
                        float y = cy + py * s;
                        float dark = Dark3(gray, W, H, x, y, px, py);
                        if (float.IsNaN(dark)) continue;
                        float sideA = SampleG(gray, W, H, x + px * 10f, y + py * 10f);
                        float sideB = SampleG(gray, W, H, x - px * 10f, y - py * 10f);
                        if (float.IsNaN(sideA) || float.IsNaN(sideB)) continue;
                        // Contrast is how much darker the point is than both samples 10 px to the
                        // sides; in pa mode a bright stripe brighter than both sides also counts.
                        float contrast = Mathf.Max(0f, Mathf.Min(sideA - dark, sideB - dark));
                        if (pa)
                        {
                            float bright = Bright3(gray, W, H, x, y, px, py);
                            if (!float.IsNaN(bright))
                                contrast = Mathf.Max(contrast, Mathf.Min(bright - sideA, bright - sideB));
                        }
                        if (contrast < 6f) continue;
                        if (hasMotion && StaticAt(gray, gp, gn, W, H, x, y)) continue;
                        if (contrast > bestW)
                        {
                            bestW = contrast;
                            bestX = x;
                            bestY = y;
                        }
                    }
                    if (bestW < 0f) continue;
                    rows++;
                    sw += bestW;
                    swx += bestW * bestX;
                    swy += bestW * bestY;
                    swxx += (double)bestW * (double)bestX * bestX;
                    swxy += (double)bestW * (double)bestX * bestY;
                    swyy += (double)bestW * (double)bestY * bestY;
                }
                if (rows < 8 || sw <= 0d) return false;

                // principal axis of the weighted ridge points
                double mx = swx / sw;
                double my = swy / sw;
                double cxx = swxx / sw - mx * mx;
                double cxy = swxy / sw - mx * my;
                double cyy = swyy / sw - my * my;
                double half = 0.5 * (cxx + cyy);
                double det = cxx * cyy - cxy * cxy;
                // lambda is the larger eigenvalue of the 2x2 covariance, and (cxy, lambda - cxx)
                // its eigenvector.
                double lambda = half + Math.Sqrt(Math.Max(0d, half * half - det));
                double ex = cxy;
                double ey = lambda - cxx;
                double norm = Math.Sqrt(ex * ex + ey * ey);
                // That vector vanishes when cxy is 0 and lambda equals cxx; for example cxx 9, cyy
                // 1, cxy 0 gives lambda 9 and the fallback (8, 0), the x axis.
                if (norm < 1e-6)
                {
                    ex = lambda - cyy;
                    ey = cxy;
                    norm = Math.Sqrt(ex * ex + ey * ey);
                }
                if (norm < 1e-6) return false;
                ex /= norm;
                ey /= norm;
                // An eigenvector has no sign, so it is flipped to agree with the previous angle,
                // keeping the club pointed away from the grip.
                if (ex * Math.Cos(angle) + ey * Math.Sin(angle) < 0d)
                {
                    ex = -ex;
                    ey = -ey;
                }
                angle = Math.Atan2(ey, ex);
                // The origin becomes the point on the fitted line nearest the anchor, so the grip
                // slides onto the ridge.
                double along = (anchor.x - mx) * ex + (anchor.y - my) * ey;
                origin = new Vector2((float)(mx + ex * along), (float)(my + ey * along));
            }
            outDeg = (float)(angle * Mathf.Rad2Deg);
            outOrigin = origin;
            return true;
        }

        /// <summary>
        /// Same length walk as FinishLenAlongPA but dark-only: a hit needs a point at most 95 or at
        /// least 25 darker than the brighter side sample. The last hit is clamped to 0.5L..1.5L,
        /// and the result is true whenever the image is present.
        /// </summary>
        private static bool FinishLenAlong(byte[] gray, byte[] gp, byte[] gn, int W, int H, Vector2 origin, float deg, float L, out float outLen)
        {
            outLen = L;
            if (gray == null || L < 1f) return false;
            bool hasMotion = gp != null || gn != null;
            float rad = deg * Mathf.Deg2Rad;
            float dx = Mathf.Cos(rad);
            float dy = Mathf.Sin(rad);
            float px = -dy;
            float py = dx;
            float lastHit = 0.5f * L;
            for (float t = 0.1f * L; t <= 1.5f * L; t += 3f)
            {
                float x = origin.x + dx * t;
                float y = origin.y + dy * t;
                float dark = Dark3(gray, W, H, x, y, px, py);
                if (float.IsNaN(dark)) break;
                float sideA = SampleG(gray, W, H, x + px * BG_W0, y + py * BG_W0);
                float sideB = SampleG(gray, W, H, x - px * BG_W0, y - py * BG_W0);
                float sideMax = float.IsNaN(sideA)
                    ? (float.IsNaN(sideB) ? float.NaN : sideB)
                    : (float.IsNaN(sideB) ? sideA : Mathf.Max(sideA, sideB));
                float contrast = float.IsNaN(sideMax) ? 0f : Mathf.Max(0f, sideMax - dark);
                bool hit = contrast >= 25f || dark <= 95f;
                if (hit && hasMotion && StaticAt(gray, gp, gn, W, H, x, y)) hit = false;
                if (hit) lastHit = t;
            }
            outLen = Mathf.Clamp(lastHit, 0.5f * L, 1.5f * L);
            return true;
        }
    }
}
