/*
 * Estimates where a golf club's grip and head sit in one video frame by combining pose landmarks
 * with grayscale, edge, motion and saturation analysis. Landmark x and y are used directly as
 * pixel coordinates of the frame, with y growing downward, and every size threshold scales with
 * either the shoulder-to-hip distance or a known club length in pixels. Estimate and
 * EstimateMotion search a square region around the hands for a dark or moving elongated shape.
 * CalibrateLength, GripLine, RingHead, GroundHeadAt, GripDirHead and FarHead find or reuse a pixel
 * club length and aim along a darkness-chosen angle. The ridge helpers test shaft contrast across
 * a ray to refine angles and list club-end candidates. They share a static saturation frame and
 * color counters that SetSatFrame, ClearSatFrame and ResetColorStats control between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.GeometryModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnityExample.DnnModel;
using UnityEngine;
using Rect = OpenCVForUnity.CoreModule.Rect;

namespace TalvaTo.HighSpeedCapture {
    /// <summary>
    /// Every member is static, so the saturation frame, the ColorOr switch and the counters are
    /// shared by all callers until changed.
    /// </summary>
    public static class ClubHeadEstimator {
        /// <summary>
        /// When true, ElbowConeViolated returns false at once, so no angle is ever rejected by the
        /// elbow check.
        /// </summary>
        public static bool DisableCone = false;

        /// <summary>
        /// Result record: gx,gy is the grip and hx,hy the head, both in full-frame pixels. length
        /// is in pixels, conf lies in 0..1, and scaleS is the shoulder-to-hip distance used for
        /// thresholds. method names the path that produced the result ("contour", "hough",
        /// "motion", "grip" or "hand"), and ApplyBlurLatest may append suffixes. A default instance
        /// has found false, which every failure path returns.
        /// </summary>
        public struct ClubEstimate {
            public bool found;
            public float gx, gy, hx, hy;
            public float length;
            public float conf;
            public string method;
            public float scaleS;
        }

        /// <summary>
        /// RidgeAt samples from -RIDGE_HALF to +RIDGE_HALF in steps of 2, giving the 9 values its
        /// array holds. The outer RIDGE_EDGE samples on each side form the background, and
        /// RIDGE_MIN is the gray contrast RidgeScore requires.
        /// </summary>
        const int RIDGE_HALF = 8, RIDGE_EDGE = 2;
        const float RIDGE_MIN = 35f;
        /// <summary>
        /// RefineAngleByRidge replaces the angle only when the current angle's best run is at most
        /// RIDGE_CUR_MAX samples and the best tried angle reaches RIDGE_BEST_MIN samples, which is
        /// 15 × 6 px = 90 px of continuous shaft.
        /// </summary>
        const int RIDGE_CUR_MAX = 2, RIDGE_BEST_MIN = 15;
        /// <summary>
        /// Multiples of the club length that RingHead tests at each candidate angle, from 5% short
        /// to 17.5% long.
        /// </summary>
        static readonly float[] RingRadialFactors = { 0.95f, 1.025f, 1.10f, 1.175f };

        const int TPL_NR = 26, TPL_NT = 9;
        /// <summary>
        /// Of this group, TPL_RMAX is read by FarHead as the outer radius of its darkness sweep:
        /// 1.25 times the club length.
        /// </summary>
        const float TPL_RMAX = 1.25f, TPL_WFRAC = 0.075f;
        /// <summary>
        /// CE_MINRIDGE is the per-sample gray contrast ShaftClosedRuns demands. Runs of such
        /// samples are only reported when at least CE_GAPMIN failing samples follow them.
        /// </summary>
        const float CE_STEP = 6f, CE_MINRIDGE = 35f;
        const int CE_GAPMIN = 4;
        /// <summary>
        /// Minimum closed-run length in samples for ClubEndCandidates: 8 samples at 6 px spacing is
        /// roughly 48 px of visible shaft.
        /// </summary>
        public const int CE_MINRUN = 8;
        /// <summary>
        /// BlobAt contrast HeadBeyond needs before it extends the head past the shaft end.
        /// </summary>
        const float CE_BLOB = 24f;

        /// <summary>
        /// Saturation ridge contrast a sample needs in RidgeOk's default mode and in
        /// ColorConfirmRay. In ColorOr mode the saturation-only path needs twice this.
        /// </summary>
        public static float SatRidgeMin = 12f;
        /// <summary>
        /// Stored by reference and never disposed here. While it is set, RidgeOk and
        /// ColorConfirmRay read from it, so it must match the gray frame's size and coordinates.
        /// </summary>
        static Mat s_satFrame = null;
        public static void SetSatFrame(Mat sat) => s_satFrame = sat;
        public static void ClearSatFrame() => s_satFrame = null;

        /// <summary>
        /// s_ccGray counts RidgeOk samples that passed the gray test, and s_ccBoth counts those
        /// that also passed (or skipped) the saturation test. s_ccHist bins saturation ridge values
        /// by the upper bounds in CC_BINS, and index 7 collects values of 70 and above.
        /// </summary>
        static long s_ccGray = 0, s_ccBoth = 0;
        static readonly int[] s_ccHist = new int[8];
        static readonly float[] CC_BINS = { 4f, 8f, 12f, 20f, 30f, 45f, 70f };
        /// <summary>
        /// The counters keep growing across every RidgeOk call, including the many made by angle
        /// sweeps, until this resets them.
        /// </summary>
        public static void ResetColorStats() { s_ccGray = 0; s_ccBoth = 0; for (int i = 0; i < s_ccHist.Length; i++) s_ccHist[i] = 0; }
        /// <summary>
        /// Builds a one-line report of the two pass counts, their integer percentage and the
        /// saturation histogram. Bin labels print as "&lt;4", "&lt;8" … "&lt;70", then "70+" for
        /// the last bin. The percentage is skipped when no gray pass was counted, so there is no
        /// division by zero.
        /// </summary>
        public static string ColorStats() {
            var sb = new StringBuilder();
            sb.Append("컬러확인 그레이통과 ").Append(s_ccGray).Append(" → 둘다통과 ").Append(s_ccBoth);
            if (s_ccGray > 0) sb.Append(" (").Append((100 * s_ccBoth / s_ccGray)).Append("%)");
            sb.Append(" | 채도능선 분포 <4:").Append(s_ccHist[0]);
            for (int i = 1; i < s_ccHist.Length; i++) {
                sb.Append(' ');
                if (i < CC_BINS.Length) sb.Append('<').Append(CC_BINS[i]); else sb.Append("70+");
                sb.Append(':').Append(s_ccHist[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Color check along a ray: samples the saturation frame every 6 px from 0.30·lRef to
        /// 1.02·lRef out from the grip and finds the longest run of consecutive samples whose
        /// cross-ray ridge reaches SatRidgeMin. For example, lRef 300 gives t = 90…306, 37 samples.
        /// It returns true when no saturation frame is set, so a missing color image never vetoes a
        /// candidate.
        /// </summary>
        public static bool ColorConfirmRay(float gx, float gy, float aDeg, float lRef, int minRun) {
            if (s_satFrame == null || s_satFrame.empty()) return true;
            int W = s_satFrame.cols(), H = s_satFrame.rows();
            float th = aDeg * Mathf.Deg2Rad;
            float nx = Mathf.Cos(th), ny = Mathf.Sin(th);
            // (fx, fy) is the ray direction turned 90°, so RidgeAt samples straight across the
            // shaft.
            float fx = -ny, fy = nx;
            int run = 0, best = 0;
            for (float t = 0.30f * lRef; t <= 1.02f * lRef; t += 6f) {
                float px = gx + nx * t, py = gy + ny * t;
                // The frame is convex, so once a ray point falls within 20 px of an edge every
                // later point does too, and stopping here loses nothing.
                if (px < 20 || py < 20 || px >= W - 20 || py >= H - 20) break;
                float ridge = RidgeAt(s_satFrame, px, py, fx, fy);
                if (ridge >= SatRidgeMin) {
                    run++;
                    if (run > best) best = run;
                } else run = 0;
            }
            return best >= minRun;
        }

        /// <summary>
        /// Static-frame estimator: thresholds a region around the hands for dark pixels, scores
        /// elongated contours that start near the wrist, and falls back to Hough segments when none
        /// qualifies. The grip is always reported at the hand centre. The head is the contour point
        /// or segment end farthest from it.
        /// </summary>
        public static ClubEstimate Estimate(Mat bgr, MediaPipePoseEstimator.ScreenLandmark[] lm, CaptureConfig cfg) {
            var r = new ClubEstimate();
            try {
                // 33 is the full MediaPipe pose landmark count. Fixed indices below (11/12
                // shoulders, 23/24 hips, 15/16 wrists, 17–22 hand points) are read without further
                // bounds checks.
                if (bgr == null || bgr.empty() || lm == null || lm.Length < 33) return r;
                Vector2 wristC;
                // Prefers the mean of hand points 17–22 and falls back to the two wrists. Only
                // landmarks with presence above 0.5 contribute.
                if (!MeanPoint(lm, new[] { 17, 18, 19, 20, 21, 22 }, 0.5f, out wristC))
                    if (!MeanPoint(lm, new[] { 15, 16 }, 0.5f, out wristC)) return r;
                Vector2 shoulderC, hipC;
                if (!MeanPoint(lm, new[] { 11, 12 }, 0.5f, out shoulderC)) return r;
                if (!MeanPoint(lm, new[] { 23, 24 }, 0.5f, out hipC)) return r;
                // S, the shoulder-centre to hip-centre distance, is the body scale. Under 10 px
                // the pose is treated as too small to use.
                float S = Vector2.Distance(shoulderC, hipC);
                if (S < 10f) return r;
                // Region half-size, the largest allowed gap between contour and wrist, and the
                // minimum reach all scale with S through the config fractions.
                float roiHalf = cfg.clubRoiScale * S;            
                float maxNear = cfg.clubNearGripFrac * S;        
                float minLen  = cfg.clubMinLenFrac * S;          
                // Clamping keeps the square inside the frame and at least one pixel wide and tall.
                // For example, a wrist at x = 50 with roiHalf 200 on a 1920-wide frame gives rx =
                // 0 and rx2 = 250.
                int rx = Mathf.Clamp(Mathf.RoundToInt(wristC.x - roiHalf), 0, bgr.cols() - 2);
                int ry = Mathf.Clamp(Mathf.RoundToInt(wristC.y - roiHalf), 0, bgr.rows() - 2);
                int rx2 = Mathf.Clamp(Mathf.RoundToInt(wristC.x + roiHalf), rx + 1, bgr.cols() - 1);
                int ry2 = Mathf.Clamp(Mathf.RoundToInt(wristC.y + roiHalf), ry + 1, bgr.rows() - 1);
                var roiRect = new Rect(rx, ry, rx2 - rx, ry2 - ry);
                // Contours are found in region coordinates, so the wrist is shifted into them.
                // Results add rx and ry back to return to frame pixels.
                var wristLocal = new Vector2(wristC.x - rx, wristC.y - ry);
                using (var roi = new Mat(bgr, roiRect)) {
                    using (var gray = new Mat()) {
                        using (var binary = new Mat()) {
                            Imgproc.cvtColor(roi, gray, Imgproc.COLOR_BGR2GRAY);
                            Imgproc.GaussianBlur(gray, gray, new OpenCVForUnity.CoreModule.Size(3, 3), 0);
                            using (var mean = new MatOfDouble())
                            using (var stdD = new MatOfDouble()) {
                                Core.meanStdDev(gray, mean, stdD);
                                double m = mean.get(0, 0)[0];
                                double sd = stdD.get(0, 0)[0];
                                // Cut-off is one standard deviation below the region's mean gray,
                                // clamped to the configured range. THRESH_BINARY_INV makes the
                                // darker pixels white, so a dark shaft becomes foreground. For
                                // example, mean 120 and sd 30 give 90 before clamping.
                                double thr = m - 1.0 * sd;
                                thr = Math.Max(cfg.clubThreshMin, Math.Min(cfg.clubThreshMax, thr));
                                Imgproc.threshold(gray, binary, thr, 255, Imgproc.THRESH_BINARY_INV);
                            }
                            using (var kern = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new OpenCVForUnity.CoreModule.Size(3, 3))) {
                                // Opening removes isolated specks. The two dilations then thicken
                                // the mask so a thin shaft broken into pieces tends to merge into
                                // one contour.
                                Imgproc.morphologyEx(binary, binary, Imgproc.MORPH_OPEN, kern);
                                Imgproc.dilate(binary, binary, kern, new Point(-1, -1), 2);
                            }
                            var contours = new List<MatOfPoint>();
                            using (var hier = new Mat()) {
                                // Only outer contours are kept, so holes inside a blob do not add
                                // candidates.
                                Imgproc.findContours(binary, contours, hier, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
                            }
                            float best = 0f;
                            foreach (var cMat in contours) {
                                var pts = cMat.toArray();
                                // Each contour owns native memory, so it is disposed on every path
                                // out of this loop body. Contours under 8 points are too small to
                                // measure.
                                if (pts.Length < 8) { cMat.Dispose(); continue; }
                                // minD2W holds the nearest distance from any contour point to
                                // the wrist. maxD2W is the farthest, and that point becomes the
                                // head.
                                float minD2W = float.MaxValue;
                                float maxD2W = 0f;
                                Point farthest = pts[0];
                                foreach (var p in pts) {
                                    float dx = (float)p.x - wristLocal.x, dy = (float)p.y - wristLocal.y;
                                    float d2w = Mathf.Sqrt(dx * dx + dy * dy);
                                    if (d2w < minD2W) minD2W = d2w;
                                    if (d2w > maxD2W) { maxD2W = d2w; farthest = p; }
                                }
                                // The contour must come within maxNear of the wrist and reach at
                                // least minLen from it. Otherwise it is not attached to the hands
                                // or is too short.
                                if (minD2W > maxNear || maxD2W < minLen) { cMat.Dispose(); continue; }
                                float elong;
                                using (var m2f = new MatOfPoint2f(pts)) {
                                    var rr = Geometry.minAreaRect(m2f);
                                    // Elongation is the long side over the short side of the
                                    // minimum-area rotated rectangle. The short side is floored at
                                    // 1 px so a one-pixel-wide line cannot divide by zero.
                                    float L = (float)Math.Max(rr.size.width, rr.size.height);
                                    float Wd = (float)Math.Max(1f, Math.Min(rr.size.width, rr.size.height));
                                    elong = L / Wd;
                                }
                                if (elong < cfg.clubMinElong) { cMat.Dispose(); continue; }
                                // Score multiplies reach relative to the region half-size,
                                // elongation saturating at 10, and closeness to the wrist. For
                                // example, reach 0.5·roiHalf, elongation 5 and gap 0.25·maxNear
                                // give 0.5 × 0.5 × 0.75 = 0.1875, which is reported as 0.4 + 0.6 ×
                                // 0.1875 ≈ 0.51.
                                float conf = Mathf.Clamp01(maxD2W / roiHalf)
                                           * Mathf.Clamp01(elong / 10f)
                                           * (1f - Mathf.Clamp01(minD2W / maxNear));
                                if (conf > best) {
                                    best = conf;
                                    r.found = true; r.scaleS = S; r.method = "contour";
                                    r.hx = (float)farthest.x + rx; r.hy = (float)farthest.y + ry;
                                    r.gx = wristC.x; r.gy = wristC.y;
                                    r.length = maxD2W;
                                    r.conf = Mathf.Clamp01(0.4f + 0.6f * conf);
                                }
                                cMat.Dispose();
                            }
                            // The Hough fallback runs on the blurred gray image, not on the
                            // threshold mask, so it can find a shaft that thresholding missed.
                            if (!r.found) {
                                using (var edges = new Mat())
                                using (var lines = new Mat()) {
                                    Imgproc.Canny(gray, edges, 60, 150);
                                    // Minimum segment length is 60% of minLen but never under 20
                                    // px. Gaps up to 10 px are bridged.
                                    Imgproc.HoughLinesP(edges, lines, 1, Math.PI / 180.0, 40, Mathf.Max(20f, minLen * 0.6f), 10);
                                    float bestH = 0f;
                                    int[] vals = ReadHoughLines(lines);
                                    for (int i = 0; i + 3 < vals.Length; i += 4) {
                                        var p1 = new Vector2(vals[i], vals[i + 1]);
                                        var p2 = new Vector2(vals[i + 2], vals[i + 3]);
                                        float d1 = Vector2.Distance(p1, wristLocal);
                                        float d2 = Vector2.Distance(p2, wristLocal);
                                        var far = d1 > d2 ? p1 : p2;
                                        // A segment qualifies when its closest point is within
                                        // maxNear of the wrist, its nearer end is within
                                        // 1.6·maxNear, and its far end is at least minLen away.
                                        // The longest qualifying segment wins with a fixed
                                        // confidence of 0.35.
                                        float nearD = DistPointToSegment(wristLocal, p1, p2);
                                        if (nearD > maxNear) continue;
                                        if (Mathf.Min(d1, d2) > maxNear * 1.6f) continue;
                                        if (Vector2.Distance(far, wristLocal) < minLen) continue;
                                        float len = Vector2.Distance(p1, p2);
                                        if (len > bestH) {
                                            bestH = len;
                                            r.found = true; r.scaleS = S; r.method = "hough";
                                            r.hx = far.x + rx; r.hy = far.y + ry;
                                            r.gx = wristC.x; r.gy = wristC.y;
                                            r.length = Vector2.Distance(far, wristLocal);
                                            r.conf = 0.35f;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception) { r.found = false; }
            return r;
        }

        /// <summary>
        /// Post-correction between frames. If the hand moved more than 2 px and the grip-to-head
        /// vector points against that motion (cosine below −0.35, about 110° apart), the head is
        /// mirrored through the grip. For example, grip (0,0), head (100,0) and hand motion (−5,0)
        /// give cosine −1, so the head becomes (−100,0). Then, when lRef is known, a result more
        /// than 15% longer than lRef is shortened to exactly lRef along its own direction.
        /// </summary>
        public static void ApplyBlurLatest(ref ClubEstimate r, Vector2 handPrev, Vector2 handNow, float lRef) {
            if (!r.found) return;
            Vector2 g = new Vector2(r.gx, r.gy), h = new Vector2(r.hx, r.hy), H = h - g;
            if (H.magnitude < 1e-3f) return;
            Vector2 dH = handNow - handPrev;
            if (dH.sqrMagnitude > 4f) {
                Vector2 mDir = dH.normalized;
                if (Vector2.Dot(H.normalized, mDir) < -0.35f) {
                    h = g - H; r.hx = h.x; r.hy = h.y; r.method = r.method + "+blurLatest";
                }
            }
            if (lRef > 1f) {
                Vector2 H2 = new Vector2(r.hx - r.gx, r.hy - r.gy);
                if (H2.magnitude > 1.15f * lRef) {
                    Vector2 h2 = g + H2.normalized * lRef;
                    r.hx = h2.x; r.hy = h2.y; r.length = lRef; r.method = r.method + "+lenClamp";
                }
            }
        }

        /// <summary>
        /// Motion estimator: differences the current region against the same rectangle of the
        /// previous gray frame, keeps moving pixels that lie near edges, and then tries, in order,
        /// a dark grip line tracked below the wrists, the hand direction, and elongated motion
        /// contours. grayPrev must have the current frame's size so the shared rectangle lines up.
        /// </summary>
        public static ClubEstimate EstimateMotion(Mat bgrCur, Mat grayPrev, MediaPipePoseEstimator.ScreenLandmark[] lm, CaptureConfig cfg) {
            var r = new ClubEstimate();
            try {
                if (bgrCur == null || bgrCur.empty() || grayPrev == null || grayPrev.empty() || lm == null || lm.Length < 33) return r;
                Vector2 wristC;
                if (!MeanPoint(lm, new[] { 17, 18, 19, 20, 21, 22 }, 0.5f, out wristC))
                    if (!MeanPoint(lm, new[] { 15, 16 }, 0.5f, out wristC)) return r;
                Vector2 shC, hipC;
                if (!MeanPoint(lm, new[] { 11, 12 }, 0.5f, out shC)) return r;
                if (!MeanPoint(lm, new[] { 23, 24 }, 0.5f, out hipC)) return r;
                float S = Vector2.Distance(shC, hipC);
                if (S < 10f) return r;
                float roiHalf = cfg.clubRoiScale * S;
                // The near-grip allowance here is 1.5 times the one Estimate uses. Reach and
                // region size are unchanged.
                float maxNear = cfg.clubNearGripFrac * S * 1.5f;
                float minLen = cfg.clubMinLenFrac * S;
                int rx = Mathf.Clamp(Mathf.RoundToInt(wristC.x - roiHalf), 0, bgrCur.cols() - 2);
                int ry = Mathf.Clamp(Mathf.RoundToInt(wristC.y - roiHalf), 0, bgrCur.rows() - 2);
                int rx2 = Mathf.Clamp(Mathf.RoundToInt(wristC.x + roiHalf), rx + 1, bgrCur.cols() - 1);
                int ry2 = Mathf.Clamp(Mathf.RoundToInt(wristC.y + roiHalf), ry + 1, bgrCur.rows() - 1);
                var roiRect = new Rect(rx, ry, rx2 - rx, ry2 - ry);
                var wristLocal = new Vector2(wristC.x - rx, wristC.y - ry);
                // The hip position gives a hip-to-wrist axis. Contour points only count as the
                // head when they lie on the far side of the wrist along that axis.
                var hipLocal = new Vector2(hipC.x - rx, hipC.y - ry);
                using (var roi = new Mat(bgrCur, roiRect))
                using (var curGrayFull = new Mat()) {
                    Imgproc.cvtColor(roi, curGrayFull, Imgproc.COLOR_BGR2GRAY);
                    using (var prevCrop = new Mat(grayPrev, roiRect)) {
                        using (var absDiff = new Mat())
                        using (var binary = new Mat())
                        using (var edges = new Mat()) {
                            Core.absdiff(curGrayFull, prevCrop, absDiff);
                            // binary keeps the thresholded motion mask, dilated four times, for
                            // the later walks. absDiff is then narrowed to moving pixels near
                            // dilated Canny edges before contours are taken from it.
                            Imgproc.threshold(absDiff, absDiff, cfg.clubMotionThresh, 255, Imgproc.THRESH_BINARY);
                            using (var k30 = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new OpenCVForUnity.CoreModule.Size(3, 3))) {
                                absDiff.copyTo(binary);
                                Imgproc.dilate(binary, binary, k30, new Point(-1, -1), 4);
                            }
                            Imgproc.Canny(curGrayFull, edges, 40, 120);
                            using (var k31 = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new OpenCVForUnity.CoreModule.Size(3, 3))) {
                                Imgproc.dilate(edges, edges, k31, new Point(-1, -1), 2);
                            }
                            Core.bitwise_and(absDiff, edges, absDiff);
                            using (var k32 = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new OpenCVForUnity.CoreModule.Size(3, 3))) {
                                Imgproc.dilate(absDiff, absDiff, k32, new Point(-1, -1), 4);
                            }
                            var mContours = new List<MatOfPoint>();
                            using (var hier = new Mat()) {
                                Imgproc.findContours(absDiff, mContours, hier, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
                            }
                            var axis = (wristLocal - hipLocal).normalized;
                            int WF = curGrayFull.cols(), HF = curGrayFull.rows();
                            // Row-major copy of the region's gray values, indexed as y·WF + x, so
                            // the scans below avoid per-pixel native calls.
                            var gray8p = new byte[WF * HF];
                            curGrayFull.get(0, 0, gray8p);
                            Vector2 anchor;
                            // Grip anchor is the mean of the two wrists, or the hand centre when
                            // neither wrist is present.
                            Vector2 gLocal = MeanPoint(lm, new[] { 15, 16 }, 0.5f, out anchor) ? new Vector2(anchor.x - rx, anchor.y - ry) : wristLocal;
                            // Search box for the dark grip line: 260 px either side of the anchor
                            // (a fixed pixel width, not scaled by S), from 20 px below it down to
                            // one S below.
                            int bx0 = Mathf.Clamp(Mathf.RoundToInt(gLocal.x - 260), 0, WF - 2);
                            int bx1 = Mathf.Clamp(Mathf.RoundToInt(gLocal.x + 260), bx0 + 1, WF - 1);
                            int by0 = Mathf.Clamp(Mathf.RoundToInt(gLocal.y + 20), 0, HF - 2);
                            int by1 = Mathf.Clamp(Mathf.RoundToInt(gLocal.y + 1.0f * S), by0 + 1, HF - 1);
                            var bvals = new List<byte>();
                            for (int y = by0; y <= by1; y += 3) { int o = y * WF; for (int x = bx0; x <= bx1; x += 3) bvals.Add(gray8p[o + x]); }
                            bvals.Sort();
                            // Darkness threshold is the 5th-percentile brightness of every third
                            // pixel in the box plus 5, clamped to 40..200. For example, 1000
                            // samples use index 50, and a value of 22 gives 27, which clamps to
                            // 40.
                            int thrA = Mathf.Clamp(bvals[(int)(bvals.Count * 0.05f)] + 5, 40, 200);
                            var cands = new List<Vector2>();
                            float xc = float.NaN; int missing = 0;
                            // Tracks the line downward every 8 rows. Until it starts, a row seeds
                            // at its darkest pixel only if that pixel is darker than thrA. After
                            // that, each row is searched ±60 px around the previous centre. The
                            // centre is a darkness-weighted mean: with thrA 60, pixels of 40 at
                            // x=100 and 50 at x=104 weigh 20 and 10, giving x ≈ 101.3. Three rows
                            // in a row with fewer than two dark samples end the track.
                            for (int y = by0; y <= by1; y += 8) {
                                int o = y * WF;
                                float seed, svx, smx;
                                if (float.IsNaN(xc)) {
                                    int s0 = 255; int bestX = -1;
                                    for (int x = bx0; x <= bx1; x += 2) { int v = gray8p[o + x]; if (v < s0) { s0 = v; bestX = x; } }
                                    if (s0 >= thrA) continue;
                                    seed = bestX;
                                } else seed = xc;
                                svx = 0; smx = 0; int n0 = 0;
                                int lo = Mathf.Max(bx0, Mathf.RoundToInt(seed) - 60);
                                int hi = Mathf.Min(bx1, Mathf.RoundToInt(seed) + 60);
                                for (int x = lo; x <= hi; x += 2) {
                                    int g = gray8p[o + x];
                                    if (g < thrA) { float w = thrA - g; svx += w; smx += w * x; n0++; }
                                }
                                if (n0 < 2) { if (float.IsNaN(xc)) continue; missing++; if (missing > 2) break; continue; }
                                missing = 0;
                                xc = smx / svx;
                                cands.Add(new Vector2(xc, y));
                            }
                            Vector2 gripLine = gLocal;
                            Vector2 fitN = Vector2.zero;
                            string dirBy = null;
                            // With at least five row centres, x is regressed on y (x = fit·y + b),
                            // which stays stable for a near-vertical shaft. The direction (fit, 1)
                            // always points down the image. For example, centres
                            // (100,0),(102,8),(104,16),(106,24),(108,32) give sxy 160, syy 640,
                            // fit 0.25, direction ≈ (0.24, 0.97). The walk starts from the topmost
                            // centre.
                            if (cands.Count >= 5) {
                                float mx = 0, my = 0; int cn2 = cands.Count;
                                foreach (var c in cands) { mx += c.x; my += c.y; }
                                mx /= cn2; my /= cn2;
                                float sxy2 = 0, syy2 = 0; 
                                foreach (var c in cands) { sxy2 += (c.x - mx) * (c.y - my); syy2 += (c.y - my) * (c.y - my); }
                                float fit = syy2 > 1f ? sxy2 / syy2 : 0f; fitN = new Vector2(fit, 1f).normalized; gripLine = cands[0];
                                dirBy = "grip";
                            } else {
                                // Fallback direction runs from the wrist mean to the mean of
                                // landmarks 19 and 20. It is taken in frame coordinates, but only
                                // its direction is used, so no region offset is needed. It must
                                // exceed 3 px.
                                if (MeanPoint(lm, new[] { 15, 16 }, 0.5f, out Vector2 wl) && MeanPoint(lm, new[] { 19, 20 }, 0.5f, out Vector2 hl)) {
                                    Vector2 d = hl - wl; if (d.sqrMagnitude > 9f) { fitN = d.normalized; dirBy = "hand"; gripLine = gLocal; }
                                }
                            }
                            // Walks from the grip in 3 px steps up to 2.8·S. A step is a hit when
                            // the motion mask is set at the point or any of its four neighbours.
                            // Within 0.9·S of the start, a pixel darker than thrA also counts.
                            // Five misses in a row stop the walk. The length runs to the last hit,
                            // but never less than 60 px.
                            if (dirBy != null) {
                                var mask8 = new byte[WF * HF];
                                binary.get(0, 0, mask8);
                                var cur = gripLine; float reach = 0f;
                                int miss = 0;
                                float maxReach = 2.8f * S; 
                                float edgeTol = 0.9f * S;
                                Vector2 lastDark = gripLine;
                                for (; reach < maxReach; reach += 3f) {
                                    var cand = cur + fitN * 3f;
                                    int ix = Mathf.RoundToInt(cand.x), iy = Mathf.RoundToInt(cand.y);
                                    if (ix < 1 || iy < 1 || ix >= WF - 1 || iy >= HF - 1) break;
                                    bool isE = mask8[iy * WF + ix] != 0 || mask8[iy * WF + ix - 1] != 0 || mask8[iy * WF + ix + 1] != 0 || mask8[(iy - 1) * WF + ix] != 0 || mask8[(iy + 1) * WF + ix] != 0;
                                    if (!isE && reach < edgeTol && gray8p[iy * WF + ix] < thrA) isE = true;
                                    if (isE) { lastDark = cand; miss = 0; } else { if (++miss > 4) break; }
                                    cur = cand;
                                }
                                float drawn = Vector2.Distance(lastDark, gripLine);
                                float useLen = Mathf.Max(drawn, 60f);
                                var head = gripLine + fitN * useLen;
                                r.found = true;
                                r.scaleS = S;
                                r.method = dirBy;
                                r.gx = gripLine.x + rx; r.gy = gripLine.y + ry;
                                r.hx = head.x + rx; r.hy = head.y + ry;
                                r.length = useLen;
                                // Base confidence is 0.6 for the fitted grip line and 0.5 for the
                                // hand direction, plus up to 0.4 for walked length relative to
                                // 1.6·S. For example, S 200 and walk 160 give 0.6 + 0.4 × 0.5 =
                                // 0.8.
                                r.conf = Mathf.Clamp01((dirBy == "grip" ? 0.6f : 0.5f) + 0.4f * Mathf.Clamp01(drawn / (1.6f * S)));
                                // The contour loop that would dispose these is skipped by this
                                // early return, so they are released here.
                                foreach (var cm in mContours) cm.Dispose();
                                return r;
                            }
                            // Used only when no direction could be found. It scores motion
                            // contours like Estimate, but with the motion elongation minimum,
                            // elongation saturating at 8, and a head point required to lie ahead
                            // of the wrist along the hip-to-wrist axis.
                            float bestConf = 0f;
                            foreach (var cMat in mContours) {
                                var pts = cMat.toArray();
                                if (pts.Length < 8) { cMat.Dispose(); continue; }
                                float minD2W = float.MaxValue, maxD2W = 0f;
                                Point farthest = null; bool found = false;
                                foreach (var p in pts) {
                                    float dx = (float)p.x - wristLocal.x, dy = (float)p.y - wristLocal.y;
                                    float d2w = Mathf.Sqrt(dx * dx + dy * dy);
                                    if (d2w < minD2W) minD2W = d2w;
                                    if (d2w > maxD2W && (dx * axis.x + dy * axis.y) > 0f) { maxD2W = d2w; farthest = p; found = true; }
                                }
                                // found stays false when every contour point lies behind the wrist
                                // along the axis, and such a contour is skipped.
                                if (!found || minD2W > maxNear || maxD2W < minLen) { cMat.Dispose(); continue; }
                                float elong;
                                using (var m2f = new MatOfPoint2f(pts)) {
                                    var rr = Geometry.minAreaRect(m2f);
                                    float L = (float)Math.Max(rr.size.width, rr.size.height);
                                    float Wd = (float)Math.Max(1f, Math.Min(rr.size.width, rr.size.height));
                                    elong = L / Wd;
                                }
                                if (elong < cfg.clubMotionMinElong) { cMat.Dispose(); continue; }
                                float conf = Mathf.Clamp01(maxD2W / roiHalf) * Mathf.Clamp01(elong / 8f) * (1f - Mathf.Clamp01(minD2W / maxNear));
                                if (conf > bestConf) {
                                    bestConf = conf;
                                    r.found = true; r.scaleS = S; r.method = "motion";
                                    r.hx = (float)farthest.x + rx; r.hy = (float)farthest.y + ry;
                                    r.gx = wristC.x; r.gy = wristC.y;
                                    r.length = maxD2W;
                                    r.conf = Mathf.Clamp01(0.5f + 0.5f * conf);
                                }
                                cMat.Dispose();
                            }
                            // Extends the chosen head outward along the wrist-to-head direction
                            // while the dilated motion mask stays on, up to 0.8·roiHalf,
                            // tolerating three missed steps. Afterwards it pulls back 3 px per
                            // trailing miss toward the last on-mask point.
                            if (r.found) {
                                int WR = binary.cols(), HR = binary.rows();
                                var mask = new byte[WR * HR];
                                binary.get(0, 0, mask);
                                var head0 = new Vector2(r.hx - rx, r.hy - ry);
                                var dir2 = head0 - wristLocal;
                                if (dir2.sqrMagnitude > 1f) {
                                    dir2.Normalize();
                                    var cur = head0; float reach = 0f; int miss = 0;
                                    float maxReach = 0.8f * roiHalf;
                                    for (; reach < maxReach; reach += 3f) {
                                        var cand = cur + dir2 * 3f;
                                        int ix = Mathf.RoundToInt(cand.x), iy = Mathf.RoundToInt(cand.y);
                                        if (ix < 1 || iy < 1 || ix >= WR - 1 || iy >= HR - 1) break;
                                        bool on = mask[iy * WR + ix] != 0 || mask[iy * WR + ix - 1] != 0 || mask[iy * WR + ix + 1] != 0 || mask[(iy - 1) * WR + ix] != 0 || mask[(iy + 1) * WR + ix] != 0;
                                        if (on) { cur = cand; miss = 0; } else { if (++miss > 3) break; cur = cand; }
                                    }
                                    cur -= dir2 * (3f * miss);
                                    r.hx = cur.x + rx; r.hy = cur.y + ry;
                                    // Length is recomputed in frame pixels from the hand centre to
                                    // the extended head.
                                    r.length = Vector2.Distance(new Vector2(r.hx, r.hy), new Vector2(r.gx, r.gy));
                                }
                            }
                        }
                    }
                }
            } catch (Exception) { r.found = false; }
            return r;
        }

        /// <summary>
        /// Finds the dark grip line below the wrists in the whole frame and returns its top point
        /// and its angle from vertical. angDeg = atan(dx/dy): 0 is straight down, and positive
        /// leans toward +x as y grows, so fit 0.25 gives about 14°. thrA is returned so callers can
        /// reuse the darkness level. The tracking matches EstimateMotion's, but with a ±170 px box,
        /// a depth of 0.55·S and a 210 upper clamp.
        /// </summary>
        public static bool GripLine(Mat bgr, MediaPipePoseEstimator.ScreenLandmark[] lm, CaptureConfig cfg,
                                    out Vector2 gripTop, out float angDeg, out int thrA) {
            gripTop = Vector2.zero; angDeg = 0f; thrA = 0;
            try {
                if (bgr == null || bgr.empty() || lm == null || lm.Length < 33) return false;
                Vector2 grip;
                if (!MeanPoint(lm, new[] { 15, 16 }, 0.5f, out grip)) return false;
                Vector2 shC, hipC;
                if (!MeanPoint(lm, new[] { 11, 12 }, 0.5f, out shC)) return false;
                if (!MeanPoint(lm, new[] { 23, 24 }, 0.5f, out hipC)) return false;
                float S = Vector2.Distance(shC, hipC);
                if (S < 10f) return false;
                int W = bgr.cols(), H = bgr.rows();
                using (var gray = new Mat()) {
                    // A single-channel input is treated as gray already. Any other input is
                    // converted from BGR.
                    if (bgr.channels() == 1) bgr.copyTo(gray);
                    else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                    var g8 = new byte[W * H];
                    gray.get(0, 0, g8);
                    int bx0 = Mathf.Clamp(Mathf.RoundToInt(grip.x - 170), 0, W - 2);
                    int bx1 = Mathf.Clamp(Mathf.RoundToInt(grip.x + 170), bx0 + 1, W - 1);
                    int by0 = Mathf.Clamp(Mathf.RoundToInt(grip.y + 20), 0, H - 2);
                    int by1 = Mathf.Clamp(Mathf.RoundToInt(grip.y + 0.55f * S), by0 + 1, H - 1);
                    var bvals = new List<byte>();
                    for (int y = by0; y <= by1; y += 3) { int o = y * W; for (int x = bx0; x <= bx1; x += 3) bvals.Add(g8[o + x]); }
                    // Fewer than 30 sampled pixels give too few values for a stable 5th
                    // percentile.
                    if (bvals.Count < 30) return false;
                    bvals.Sort(); thrA = Mathf.Clamp(bvals[(int)(bvals.Count * 0.05f)] + 5, 40, 210);
                    var cands = new List<Vector2>();
                    float xc = float.NaN; int miss = 0;
                    for (int y = by0; y <= by1; y += 8) {
                        int o = y * W; float seed, svx, smx;
                        if (float.IsNaN(xc)) {
                            int s0 = 255;
                            int bestX = -1;
                            for (int x = bx0; x <= bx1; x += 2) { int v = g8[o + x]; if (v < s0) { s0 = v; bestX = x; } }
                            if (s0 >= thrA) continue;
                            seed = bestX;
                        } else seed = xc;
                        svx = 0; smx = 0; int n0 = 0;
                        int lo = Mathf.Max(bx0, Mathf.RoundToInt(seed) - 60);
                        int hi = Mathf.Min(bx1, Mathf.RoundToInt(seed) + 60);
                        for (int x = lo; x <= hi; x += 2) {
                            int g = g8[o + x];
                            if (g < thrA) { float w = thrA - g; svx += w; smx += w * x; n0++; }
                        }
                        if (n0 < 2) { if (float.IsNaN(xc)) continue; miss++; if (miss > 2) break; continue; }
                        miss = 0;
                        xc = smx / svx;
                        cands.Add(new Vector2(xc, y));
                    }
                    // The fit needs at least five tracked rows, which is a span of 32 px or more.
                    if (cands.Count < 5) return false;
                    float mx = 0, my = 0; int cn = cands.Count;
                    foreach (var c in cands) { mx += c.x; my += c.y; }
                    mx /= cn; my /= cn;
                    float sxy = 0, syy = 0;
                    foreach (var c in cands) { sxy += (c.x - mx) * (c.y - my); syy += (c.y - my) * (c.y - my); }
                    float fit = syy > 1f ? sxy / syy : 0f;
                    angDeg = Mathf.Atan(fit) * Mathf.Rad2Deg;
                    // gripTop is the first tracked centre, which is the highest row because the
                    // scan runs downward.
                    gripTop = cands[0];
                    return true;
                }
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Finds the darkest spot in a band below the hands: rows from 55% to 135% of the
        /// wrist-to-ground span every 12 px, columns ±170 px every 15 px, each scored by MeanPatch
        /// over a 21×21 window. For example, wrist y 400 and ground y 700 give span 300 and rows
        /// 565..805. MeanPatch returns 255 for off-image patches, so they never win. It succeeds
        /// only when the darkest mean is under 150 and the span is at least 50 px.
        /// </summary>
        static bool GroundHead(byte[] gm, int W, int H, Vector2 wc, float groundY, out Vector2 head, out float darkV) {
            head = Vector2.zero; darkV = 255f;
            float span = groundY - wc.y;
            if (span < 50f) return false;
            int ay0 = Mathf.RoundToInt(wc.y + span * 0.55f), ay1 = Mathf.RoundToInt(wc.y + span * 1.35f);
            float bestV = 255f; Vector2 bestP = Vector2.zero; bool any = false;
            for (int y = ay0; y <= ay1; y += 12)
                for (int dx = -170; dx <= 170; dx += 15) {
                    float v = MeanPatch(gm, W, H, wc.x + dx, y, 10);
                    if (v < bestV) { bestV = v; bestP = new Vector2(wc.x + dx, y); any = true; }
                }
            head = bestP; darkV = bestV;
            return any && bestV < 150f;
        }

        /// <summary>
        /// Distance from the shoulder midpoint to the mean of the hand landmarks 15–22 that have
        /// presence above 0.5. Shoulders only need presence above 0.4. It returns −1 when shoulders
        /// or all hand points are missing.
        /// </summary>
        static float ArmLenFor(MediaPipePoseEstimator.ScreenLandmark[] lm) {
            if (lm == null || lm.Length < 33) return -1f;
            if (lm[11].presence <= 0.4f || lm[12].presence <= 0.4f) return -1f;
            float sx = (lm[11].x + lm[12].x) * 0.5f, sy = (lm[11].y + lm[12].y) * 0.5f;
            float wx = 0f, wy = 0f; int n = 0;
            for (int i = 15; i <= 22; i++) if (lm[i].presence > 0.5f) { wx += lm[i].x; wy += lm[i].y; n++; }
            if (n == 0) return -1f;
            return Mathf.Sqrt((wx / n - sx) * (wx / n - sx) + (wy / n - sy) * (wy / n - sy));
        }

        /// <summary>
        /// Measures how far a dark line runs below the hands. It tries rays from 75° to 105° in 3°
        /// steps (90° is straight down in image coordinates) and steps each ray 6 px from
        /// 0.35·span. A sample is a hit when the darkest pixel in a 7-row by 51-column strip is
        /// more than 32 below the median of the surrounding 81×81 area. Three misses end a ray, and
        /// the farthest hit over all rays is returned. It returns −1 when there is no hit or when
        /// the frame bottom allows less than 0.6·span.
        /// </summary>
        static float ScanClubEndDown(byte[] gm, int W, int H, Vector2 wc, float span) {
            float rMax = Mathf.Min(2.6f * span, Mathf.Max(H - wc.y - 6f, 0f));
            if (rMax < 0.6f * span) return -1f;
            float best = -1f;
            for (float ang = 75f; ang <= 105f; ang += 3f) {
                float th = ang * Mathf.Deg2Rad;
                float c = Mathf.Cos(th), s = Mathf.Sin(th);
                float end = -1f; int miss = 0;
                for (float r = 0.35f * span; r <= rMax; r += 6f) {
                    float x = wc.x + c * r, y = wc.y + s * r;
                    if (x < 12 || y < 12 || x >= W - 12 || y >= H - 12) break;
                    float v = RowMin(gm, W, H, x, y, 25);
                    if (LocalMedian(gm, W, H, x, y, 40) - v > 32f) { end = r; miss = 0; }
                    else { if (++miss >= 3) break; }
                }
                if (end > best) best = end;
            }
            return best;
        }

        /// <summary>
        /// Minimum over rows y−3..y+3 and columns x±half. Near the top or bottom edge it returns
        /// 255, which makes the contrast test in ScanClubEndDown fail.
        /// </summary>
        static float RowMin(byte[] gm, int W, int H, float cx, float cy, int half) {
            int y = Mathf.RoundToInt(cy), x = Mathf.RoundToInt(cx);
            if (y < 4 || y >= H - 4) return 255f;
            int x0 = Mathf.Max(0, x - half), x1 = Mathf.Min(W - 1, x + half);
            float m = 255f;
            for (int yy = y - 3; yy <= y + 3; yy++)
                for (int xx = x0; xx <= x1; xx++) { float v = gm[yy * W + xx]; if (v < m) m = v; }
            return m;
        }

        /// <summary>
        /// Median over every second pixel of the clamped square, read from a 256-bin histogram. It
        /// returns the first level whose cumulative count reaches half of the samples: with 1681
        /// samples, half is 840.
        /// </summary>
        static float LocalMedian(byte[] gm, int W, int H, float cx, float cy, int r) {
            int x0 = Mathf.Max(0, Mathf.RoundToInt(cx) - r), x1 = Mathf.Min(W - 1, Mathf.RoundToInt(cx) + r);
            int y0 = Mathf.Max(0, Mathf.RoundToInt(cy) - r), y1 = Mathf.Min(H - 1, Mathf.RoundToInt(cy) + r);
            var hist = new int[256]; int cnt = 0;
            for (int y = y0; y <= y1; y += 2)
                for (int x = x0; x <= x1; x += 2) { hist[gm[y * W + x]]++; cnt++; }
            // A centre far enough outside the frame leaves the clamped range empty, and the
            // neutral 128 is returned.
            if (cnt == 0) return 128f;
            int half = cnt / 2, acc = 0;
            for (int v = 0; v < 256; v++) { acc += hist[v]; if (acc >= half) return v; }
            return 128f;
        }

        /// <summary>
        /// Measures club length in pixels for a frame where the club points toward the ground. It
        /// computes both the downward dark-line length and the hand-to-dark-spot distance from
        /// GroundHead. The downward length is preferred when it is 0.85–1.75 arm lengths, more than
        /// 1.15 times the spot distance, and under 2.6 wrist-to-ankle spans. For example, arm 200,
        /// downward 300 and spot 240 return 300, because 300 &gt; 276. It returns −1 when nothing
        /// is plausible.
        /// </summary>
        public static float CalibrateLength(Mat bgr, MediaPipePoseEstimator.ScreenLandmark[] lm, CaptureConfig cfg) {
            try {
                if (bgr == null || bgr.empty() || lm == null || lm.Length < 33) return -1f;
                Vector2 wc;
                if (!MeanPoint(lm, new[] { 15, 16, 17, 18, 19, 20, 21, 22 }, 0.5f, out wc)) return -1f;
                Vector2 ankles;
                if (!MeanPoint(lm, new[] { 27, 28, 29, 30, 31, 32 }, 0.5f, out ankles)) return -1f;
                int W = bgr.cols(), H = bgr.rows();
                using (var gray = new Mat()) {
                    if (bgr.channels() == 1) bgr.copyTo(gray);
                    else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                    var g = new byte[W * H];
                    gray.get(0, 0, g);
                    // The vertical distance from hands to the ankle mean serves as the span for
                    // both searches.
                    float syGround = ankles.y - wc.y;
                    float down = ScanClubEndDown(g, W, H, wc, syGround);
                    if (GroundHead(g, W, H, wc, ankles.y, out Vector2 head, out float headV)) {
                        // A dark spot within 28 px of the frame edge is rejected outright rather
                        // than falling back to the downward scan.
                        if (head.x < 28f || head.y < 28f || head.x > W - 28f || head.y > H - 28f) return -1f;
                        float gh = Vector2.Distance(wc, head);
                        float arm = ArmLenFor(lm);
                        if (arm > 20f && down / arm >= 0.85f && down / arm <= 1.75f && down > gh * 1.15f && down < 2.6f * syGround)
                            return down;
                        return gh;
                    }
                    // Without a dark spot, the downward scan alone is accepted when it exceeds 60%
                    // of the span and fits the same arm-length ratio. A −1 scan fails these tests.
                    float arm0 = ArmLenFor(lm);
                    if (down > 0.60f * syGround && arm0 > 20f && down / arm0 >= 0.85f && down / arm0 <= 1.75f)
                        return down;
                }
                return -1f;
            } catch (Exception) { return -1f; }
        }

        /// <summary>
        /// Reuses GroundHead and accepts the dark spot only when its distance from the hands is
        /// 60–140% of L. An L of 1 or less disables that check. angDeg uses atan2, where 0° is +x
        /// and 90° is straight down.
        /// </summary>
        public static bool GroundHeadAt(Mat bgr, MediaPipePoseEstimator.ScreenLandmark[] lm, float L,
                                        out Vector2 grip, out Vector2 head, out float angDeg) {
            grip = Vector2.zero; head = Vector2.zero; angDeg = 0f;
            try {
                if (bgr == null || bgr.empty() || lm == null || lm.Length < 33) return false;
                Vector2 wc;
                if (!MeanPoint(lm, new[] { 15, 16, 17, 18, 19, 20, 21, 22 }, 0.5f, out wc)) return false;
                Vector2 ankles;
                if (!MeanPoint(lm, new[] { 27, 28, 29, 30, 31, 32 }, 0.5f, out ankles)) return false;
                grip = wc;
                int W = bgr.cols(), H = bgr.rows();
                using (var gray = new Mat()) {
                    if (bgr.channels() == 1) bgr.copyTo(gray);
                    else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                    var gm = new byte[W * H];
                    gray.get(0, 0, gm);
                    if (GroundHead(gm, W, H, wc, ankles.y, out Vector2 h0, out _)) {
                        float d = Vector2.Distance(wc, h0);
                        if (L <= 1f || (d >= 0.60f * L && d <= 1.40f * L)) {
                            head = h0;
                            angDeg = Mathf.Atan2(h0.y - wc.y, h0.x - wc.x) * Mathf.Rad2Deg;
                            return true;
                        }
                    }
                }
                return false;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Starts from GripLine's top point and angle, then scans ±22° around that angle in 1.5°
        /// steps at the four ring radii, which makes 30 angles × 4 radii = 120 dark-patch samples,
        /// and takes the darkest. When nothing is darker than 200, it keeps the fitted angle at
        /// radius L and darkHit stays false. Angles here are measured from straight down, so x uses
        /// sine and y uses cosine.
        /// </summary>
        public static bool RingHead(Mat bgr, MediaPipePoseEstimator.ScreenLandmark[] lm, CaptureConfig cfg, float L,
                                    out Vector2 gripTop, out Vector2 head, out float usedAngDeg, out bool darkHit) {
            head = Vector2.zero; usedAngDeg = 0f; darkHit = false;
            gripTop = Vector2.zero;
            try {
                if (!GripLine(bgr, lm, cfg, out gripTop, out float angDeg, out int thrA)) return false;
                int W = bgr.cols(), H = bgr.rows();
                using (var gray = new Mat()) {
                    if (bgr.channels() == 1) bgr.copyTo(gray);
                    else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                    var g8 = new byte[W * H];
                    gray.get(0, 0, g8);
                    float bestDark = 255f;
                    float bestAng = angDeg; float bestR = L;
                    for (float aa = angDeg - 22f; aa <= angDeg + 22f; aa += 1.5f) {
                        float sa = Mathf.Sin(aa * Mathf.Deg2Rad), ca = Mathf.Cos(aa * Mathf.Deg2Rad);
                        foreach (float fac in RingRadialFactors) {
                            float rr = L * fac;
                            float v = MeanPatch(g8, W, H, gripTop.x + sa * rr, gripTop.y + ca * rr, 8);
                            if (v < bestDark) { bestDark = v; bestAng = aa; bestR = rr; }
                        }
                    }
                    if (bestDark < 200f) {
                        usedAngDeg = bestAng; darkHit = true;
                    } else {
                        usedAngDeg = angDeg; bestR = L;
                    }
                    // The head is placed from GripLine's top point before gripTop is replaced
                    // below. Reordering these steps would move the head.
                    head = new Vector2(gripTop.x + Mathf.Sin(usedAngDeg * Mathf.Deg2Rad) * bestR,
                                       gripTop.y + Mathf.Cos(usedAngDeg * Mathf.Deg2Rad) * bestR);
                    // gripTop becomes the hand centre pushed along the chosen direction to the
                    // farthest present hand landmark. maxT starts at 0, so it never moves behind
                    // the centre.
                    if (MeanPoint(lm, new[] { 15, 16, 17, 18, 19, 20, 21, 22 }, 0.5f, out Vector2 wristC)) {
                        float unx = Mathf.Sin(usedAngDeg * Mathf.Deg2Rad), uny = Mathf.Cos(usedAngDeg * Mathf.Deg2Rad);
                        float maxT = 0f;
                        foreach (int i in new[] { 15, 16, 17, 18, 19, 20, 21, 22 }) {
                            if (i >= lm.Length || lm[i].presence <= 0.5f) continue;
                            float t = (lm[i].x - wristC.x) * unx + (lm[i].y - wristC.y) * uny;
                            if (t > maxT) maxT = t;
                        }
                        gripTop = new Vector2(wristC.x + unx * maxT, wristC.y + uny * maxT);
                    }
                    return true;
                }
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Picks the club angle as the direction from the hands whose samples, between 0.13·L and
        /// 0.38·L, have the lowest mean gray, and places the head at distance L along it. Angles
        /// run 0..180° in 2° steps with standard cosine/sine axes, so in image coordinates they
        /// cover the half-plane at or below the hands. For example, L 500 gives radii 65..185 every
        /// 6 px, which is 21 samples per angle.
        /// </summary>
        public static bool GripDirHead(Mat bgr, MediaPipePoseEstimator.ScreenLandmark[] lm, CaptureConfig cfg, float L,
                                       out Vector2 grip, out Vector2 head, out float angDeg) {
            grip = Vector2.zero; head = Vector2.zero; angDeg = 0f;
            try {
                if (bgr == null || bgr.empty() || lm == null || lm.Length < 33 || L <= 1f) return false;
                Vector2 wc;
                if (!MeanPoint(lm, new[] { 15, 16, 17, 18, 19, 20, 21, 22 }, 0.5f, out wc)) return false;
                int W = bgr.cols(), H = bgr.rows();
                int r0 = Mathf.Max(20, Mathf.RoundToInt(0.13f * L));
                int r1 = Mathf.Max(r0 + 10, Mathf.RoundToInt(0.38f * L));
                int step = Mathf.Max(2, Mathf.RoundToInt(0.012f * L));
                using (var gray = new Mat()) {
                    if (bgr.channels() == 1) bgr.copyTo(gray);
                    else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                    var g8 = new byte[W * H];
                    gray.get(0, 0, g8);
                    float best = 255f, bestDeg = -1f;
                    for (int a = 0; a <= 180; a += 2) {
                        float th = a * Mathf.Deg2Rad;
                        float c = Mathf.Cos(th), s = Mathf.Sin(th);
                        float sum = 0f; int n = 0;
                        for (int r = r0; r < r1; r += step) {
                            int x = Mathf.RoundToInt(wc.x + c * r), y = Mathf.RoundToInt(wc.y + s * r);
                            // Samples off the frame are skipped rather than counted, so an angle
                            // with some samples inside still averages only those.
                            if (x < 0 || y < 0 || x >= W || y >= H) continue;
                            sum += g8[y * W + x]; n++;
                        }
                        if (n == 0) continue;
                        float t = sum / n;
                        if (t < best) { best = t; bestDeg = a; }
                    }
                    if (bestDeg < 0f) return false;
                    angDeg = bestDeg;
                    float th2 = bestDeg * Mathf.Deg2Rad;
                    grip = wc;
                    head = new Vector2(wc.x + Mathf.Cos(th2) * L, wc.y + Mathf.Sin(th2) * L);
                    return true;
                }
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Image y grows downward, so the hands count as above the shoulders only when their mean y
        /// is more than 20 px smaller.
        /// </summary>
        public static bool HandsAboveShoulders(MediaPipePoseEstimator.ScreenLandmark[] lm) {
            if (lm == null || !MeanPoint(lm, new[] { 15, 16, 17, 18, 19, 20, 21, 22 }, 0.5f, out Vector2 w)) return false;
            if (!MeanPoint(lm, new[] { 11, 12 }, 0.5f, out Vector2 s)) return false;
            return w.y < s.y - 20f;
        }

        /// <summary>
        /// Head finder for a known length L, tried in order. With hands overhead: first a Hough
        /// segment starting near the hands and pointing outside the 30°–150° sector, confirmed by a
        /// dark spot near its projected head; then a darkness sweep that depends on afterImpact.
        /// With hands not overhead: GroundHead against the ankles. If every step fails or throws,
        /// the head is placed L along the shoulder-to-hands direction.
        /// </summary>
        public static bool FarHead(Mat bgr, MediaPipePoseEstimator.ScreenLandmark[] lm, CaptureConfig cfg, float L,
                                   bool afterImpact, out Vector2 grip, out Vector2 head, out float angDeg) {
            grip = Vector2.zero; head = Vector2.zero; angDeg = 0f;
            if (lm == null || lm.Length < 33 || L <= 1f) return false;
            Vector2 wc;
            if (!MeanPoint(lm, new[] { 15, 16, 17, 18, 19, 20, 21, 22 }, 0.5f, out wc)) return false;
            if (!MeanPoint(lm, new[] { 11, 12 }, 0.5f, out Vector2 sh)) return false;
            grip = wc;

            bool overhead = wc.y < sh.y - 20f;
            try {
                if (overhead && bgr != null && !bgr.empty()) {
                    int W = bgr.cols(), H = bgr.rows();
                    using (var gray = new Mat()) {
                        if (bgr.channels() == 1) bgr.copyTo(gray);
                        else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                        var g8 = new byte[W * H];
                        gray.get(0, 0, g8);
                        int cch = bgr.channels();
                        var bgr8 = new byte[W * H * cch];
                        bgr.get(0, 0, bgr8);
                        using (var edges = new Mat())
                        using (var linesM = new Mat()) {
                            Imgproc.Canny(gray, edges, 40, 120);
                            // Edges are masked to a disc of radius 1.3·L around the hands so the
                            // Hough search only sees lines that could belong to the club.
                            using (var hm = Mat.zeros(H, W, CvType.CV_8UC1)) {
                                Imgproc.circle(hm, new Point((double)wc.x, (double)wc.y),
                                    Mathf.RoundToInt(1.30f * L), new Scalar(255), -1);
                                Core.bitwise_and(edges, hm, edges);
                            }
                            // Segments must be at least 0.35·L long, and gaps up to 25 px are
                            // bridged.
                            Imgproc.HoughLinesP(edges, linesM, 1, Mathf.Deg2Rad, 40, 0.35f * L, 25);
                            float bestLen = 0f, bestCandDeg = 0f; bool found = false;
                            int[] pts = ReadHoughLines(linesM);
                            for (int ii = 0; ii + 3 < pts.Length; ii += 4) {
                                var p1 = new Vector2(pts[ii], pts[ii + 1]);
                                var p2 = new Vector2(pts[ii + 2], pts[ii + 3]);
                                float d1 = Vector2.Distance(wc, p1), d2 = Vector2.Distance(wc, p2);
                                if (Mathf.Min(d1, d2) > 0.35f * L) continue;
                                var far = d1 > d2 ? p1 : p2;
                                float ad = Mathf.Atan2(far.y - wc.y, far.x - wc.x) * Mathf.Rad2Deg;
                                if (ad < 0) ad += 360f;
                                // Far-end angles are in 0..360 after wrapping. Only the 30°–150°
                                // sector, which is below the hands in image coordinates, is
                                // rejected.
                                bool forward = (ad >= 150f && ad <= 360f) || (ad >= 0f && ad <= 30f);
                                if (!forward) continue;
                                float sL = Vector2.Distance(p1, p2);
                                if (sL > bestLen) { bestLen = sL; bestCandDeg = ad; found = true; }
                            }
                            if (found && bestLen > 0.3f * L) {
                                float th = bestCandDeg * Mathf.Deg2Rad;
                                var headPt = new Vector2(wc.x + Mathf.Cos(th) * L, wc.y + Mathf.Sin(th) * L);
                                // The segment only sets the direction. The head is placed at full
                                // length L, and it must have a patch mean under 150 within 0.15·L
                                // of that point.
                                if (MinDarkNear(g8, W, H, headPt, Mathf.RoundToInt(0.15f * L)) < 150f) {
                                    head = headPt; angDeg = bestCandDeg; return true;
                                }
                            }
                        }
                        if (!afterImpact) {
                            int fy = Mathf.Clamp(Mathf.RoundToInt(wc.y), 0, H - 1);
                            int lx0 = 0, rx0 = W - 1;
                            // On the hands' row, the search is trimmed to start 15 px inside the
                            // first pixel brighter than 30 from each side. When a half has no such
                            // pixel, that edge stays at the frame border.
                            for (int xx = 0; xx < W / 2; xx++) if (g8[fy * W + xx] > 30) { lx0 = xx + 15; break; }
                            for (int xx = W - 1; xx > W / 2; xx--) if (g8[fy * W + xx] > 30) { rx0 = xx - 15; break; }
                            float bestV = 255f; Vector2 bestP = Vector2.zero; float bestAng = 0f; bool anyP = false;
                            for (int a = 160; a <= 380; a += 2) {
                                // a runs 160..380, which wraps to 160°..359° and 0°..20°. ai holds
                                // the wrapped angle that is stored.
                                int ai = ((a % 360) + 360) % 360;
                                float th = ai * Mathf.Deg2Rad;
                                float dx = Mathf.Cos(th), dy = Mathf.Sin(th);
                                for (float rr = 0.6f; rr <= TPL_RMAX; rr += 0.06f) {
                                    float rad = L * rr;
                                    int px = Mathf.RoundToInt(wc.x + dx * rad);
                                    int py = Mathf.RoundToInt(wc.y + dy * rad);
                                    if (py < 12 || py >= H - 12 || px < lx0 || px > rx0) continue;
                                    float v = MeanPatch(g8, W, H, px, py, 11);
                                    // Patches with a mean under 25 are skipped, so the darkest
                                    // accepted value is 25 or more.
                                    if (v < 25f) continue;
                                    int po = (py * W + px) * cch;
                                    // Reads the centre pixel in BGR order. Pixels whose green
                                    // exceeds both red and blue by more than 15 are skipped.
                                    int pb = bgr8[po] & 0xff, pg = bgr8[po + 1] & 0xff, pr = bgr8[po + 2] & 0xff;
                                    bool grass = pg > pr + 15 && pg > pb + 15;
                                    if (grass) continue;
                                    if (v < bestV) { bestV = v; bestP = new Vector2(wc.x + dx * rad, wc.y + dy * rad); bestAng = ai; anyP = true; }
                                }
                            }
                            if (anyP && bestV < 170f) {
                                head = bestP; angDeg = bestAng; return true;
                            }
                        }
                        else {
                            // SwingHandedness.LeadArmLeft selects the swept sector: 110°..185°
                            // when true, −5°..70° otherwise. Negative angles are kept as they are
                            // in angDeg.
                            bool leftArm = SwingHandedness.LeadArmLeft;
                            int aMin = leftArm ? 110 : -5, aMax = leftArm ? 185 : 70;
                            float bestV = 255f; Vector2 bestP = Vector2.zero; float bestAng = 0f; bool anyP = false;
                            for (int a = aMin; a <= aMax; a += 2) {
                                float th = a * Mathf.Deg2Rad;
                                float dx = Mathf.Cos(th), dy = Mathf.Sin(th);
                                for (float rr = 0.72f; rr <= TPL_RMAX; rr += 0.05f) {
                                    float rad = L * rr;
                                    int px = Mathf.RoundToInt(wc.x + dx * rad);
                                    int py = Mathf.RoundToInt(wc.y + dy * rad);
                                    if (px < 2 || py < 2 || px >= W - 2 || py >= H - 2) continue;
                                    float v = MeanPatch(g8, W, H, px, py, 11);
                                    if (v < 25f) continue;
                                    int po = (py * W + px) * cch;
                                    int pb = bgr8[po] & 0xff, pg = bgr8[po + 1] & 0xff, pr = bgr8[po + 2] & 0xff;
                                    bool grass = pg > pr + 15 && pg > pb + 15;
                                    if (grass) continue;
                                    if (v < bestV) { bestV = v; bestP = new Vector2(wc.x + dx * rad, wc.y + dy * rad); bestAng = a; anyP = true; }
                                }
                            }
                            if (anyP && bestV < 175f) {
                                head = bestP; angDeg = bestAng; return true;
                            }
                        }
                    }
                }

                if (!overhead && bgr != null && !bgr.empty() && MeanPoint(lm, new[] { 27, 28, 29, 30, 31, 32 }, 0.5f, out Vector2 ank)) {
                    int W = bgr.cols(), H = bgr.rows();
                    using (var gray = new Mat()) {
                        if (bgr.channels() == 1) bgr.copyTo(gray);
                        else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                        var g8 = new byte[W * H];
                        gray.get(0, 0, g8);
                        if (GroundHead(g8, W, H, wc, ank.y, out Vector2 h0, out _)) {
                            head = h0;
                            angDeg = Mathf.Atan2(h0.y - wc.y, h0.x - wc.x) * Mathf.Rad2Deg;
                            return true;
                        }
                    }
                }
            } catch (Exception) { }

            // Last resort: the head lies L beyond the hands in the shoulder-to-hands direction. It
            // fails only when hands and shoulders coincide within 1 px.
            var d = wc - sh;
            if (d.magnitude < 1f) return false;
            d.Normalize();
            head = new Vector2(wc.x + d.x * L, wc.y + d.y * L);
            angDeg = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// Signed angle from one forearm's direction to a candidate club angle. The sign makes
        /// positive mean the side toward which the elbow bends. For example, upper arm at 0° and
        /// forearm at 30° give bend +30, and a candidate at 50° gives delta +20. When the arm is
        /// nearly straight (bend under 8°), the sign comes from which side of the forearm the hip
        /// centre lies on. It fails for missing joints, forearms under 4 px or under half the upper
        /// arm, and bends over 100°.
        /// </summary>
        public static bool ElbowConeDelta(MediaPipePoseEstimator.ScreenLandmark[] lm, bool leftArm, float candDeg, out float delta) {
            delta = 0f;
            if (lm == null || lm.Length < 33) return false;
            int sh = leftArm ? 11 : 12, el = leftArm ? 13 : 14, wr = leftArm ? 15 : 16;
            if (lm[sh].presence <= 0.5f || lm[el].presence <= 0.5f || lm[wr].presence <= 0.5f) return false;
            Vector2 a = new Vector2(lm[el].x - lm[sh].x, lm[el].y - lm[sh].y);
            Vector2 b = new Vector2(lm[wr].x - lm[el].x, lm[wr].y - lm[el].y);
            float la = a.magnitude, lb = b.magnitude;
            if (la < 4f || lb < 4f) return false;
            if (lb / la < 0.5f) return false;
            float angA = Mathf.Atan2(a.y, a.x) * Mathf.Rad2Deg;
            float angB = Mathf.Atan2(b.y, b.x) * Mathf.Rad2Deg;
            float bend = Mathf.DeltaAngle(angA, angB);
            if (Mathf.Abs(bend) > 100f) return false;
            float sign;
            if (Mathf.Abs(bend) >= 8f) {
                sign = Mathf.Sign(bend);
            } else {
                if (!MeanPoint(lm, new[] { 23, 24 }, 0.5f, out Vector2 hipC)) return false;
                // Cross product of the forearm with the wrist-to-hip vector. Its sign tells which
                // side the hip is on, and a value near zero gives no side.
                float cross = b.x * (hipC.y - lm[wr].y) - b.y * (hipC.x - lm[wr].x);
                if (Mathf.Abs(cross) < 1e-3f) return false;
                sign = Mathf.Sign(cross);
            }
            delta = Mathf.DeltaAngle(angB, candDeg) * sign;
            return true;
        }

        /// <summary>
        /// Plausibility gate for a candidate angle near impact. More than 6 frames after impact it
        /// never rejects. At or before impact only the lead arm is checked: it rejects when that
        /// delta is below −25° or above 110°, and an unmeasurable lead arm never rejects. After
        /// impact it rejects only when every measurable arm is out of range. For example, lead 120°
        /// but trail 40° passes.
        /// </summary>
        public static bool ElbowConeViolated(MediaPipePoseEstimator.ScreenLandmark[] lm, int relToImpact, float candDeg,
                                             bool leadArmLeft = true) {
            if (DisableCone) return false;
            if (lm == null || lm.Length < 33) return false;
            if (relToImpact > 6) return false;                  
            bool lead = ElbowConeDelta(lm, leadArmLeft, candDeg, out float dL);
            if (relToImpact <= 0) {
                return lead && (dL < -25f || dL > 110f);        
            }
            bool trail = ElbowConeDelta(lm, !leadArmLeft, candDeg, out float dT);
            bool ltOk = lead && dL >= -25f && dL <= 110f;
            bool tOk = trail && dT >= -25f && dT <= 110f;
            if (!lead && !trail) return false;                  
            return !ltOk && !tOk;
        }

        /// <summary>
        /// Cross-profile contrast at a point: nine 3×3 means spaced 2 px along (nx, ny). The value
        /// named shaft is the upper median of the four outer samples. The result is the larger of
        /// how far the middle five dip below it or rise above it, so dark and bright shafts both
        /// score. For example, outer values 98, 100, 102, 104 give 102, and a middle minimum of 60
        /// gives 42. Any sample within 3 px of the edge returns 0.
        /// </summary>
        static float RidgeAt(Mat gray, float x, float y, float nx, float ny) {
            int W = gray.cols(), H = gray.rows();
            float[] vals = new float[9];
            int n = 0;
            for (int t = -RIDGE_HALF; t <= RIDGE_HALF; t += 2) {
                float px = x + nx * t, py = y + ny * t;
                if (px < 3 || py < 3 || px >= W - 3 || py >= H - 3) return 0f;
                vals[n++] = PatchMean3(gray, px, py);
            }
            if (n < 2 * RIDGE_EDGE + 1) return 0f;
            var border = new List<float>();
            for (int i = 0; i < RIDGE_EDGE; i++) { border.Add(vals[i]); border.Add(vals[n - 1 - i]); }
            border.Sort();
            float shaft = border[border.Count / 2];
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = RIDGE_EDGE; i < n - RIDGE_EDGE; i++) {
                if (vals[i] < lo) lo = vals[i];
                if (vals[i] > hi) hi = vals[i];
            }
            if (lo > hi) return 0f;
            return Mathf.Max(shaft - lo, hi - shaft);
        }

        /// <summary>
        /// Mean of the 3×3 block around the point, clamped to stay fully inside the image.
        /// </summary>
        static float PatchMean3(Mat gray, float cx, float cy) {
            int x0 = Mathf.Clamp(Mathf.RoundToInt(cx) - 1, 0, gray.cols() - 3);
            int y0 = Mathf.Clamp(Mathf.RoundToInt(cy) - 1, 0, gray.rows() - 3);
            using (var p = new Mat(gray, new Rect(x0, y0, 3, 3)))
                return (float)Core.mean(p).val[0];
        }

        /// <summary>
        /// Along the ray from 0.30·lRef to 1.02·lRef in 6 px steps, best is the longest run of
        /// consecutive RidgeOk samples. last is the distance of the final passing sample anywhere
        /// on the ray, or −1 when none passed.
        /// </summary>
        static void RidgeScore(Mat gray, float gx, float gy, float aDeg, float lRef, out int best, out float last) {
            best = 0; last = -1f;
            int W = gray.cols(), H = gray.rows();
            float th = aDeg * Mathf.Deg2Rad;
            float nx = Mathf.Cos(th), ny = Mathf.Sin(th);
            float fx = -ny, fy = nx;
            int run = 0;
            for (float t = 0.30f * lRef; t <= 1.02f * lRef; t += 6f) {
                float px = gx + nx * t, py = gy + ny * t;
                if (px < 20 || py < 20 || px >= W - 20 || py >= H - 20) break;
                if (RidgeOk(gray, px, py, fx, fy, RIDGE_MIN)) {
                    run++;
                    if (run > best) best = run;
                    last = t;
                } else run = 0;
            }
        }

        /// <summary>
        /// Scores the current angle, then every angle within ±30° in 2° steps (31 rays), keeping
        /// the first angle with the strictly longest run. A new angle and its last ridge distance
        /// are returned only when the current angle is nearly unsupported and the best is well
        /// supported. Every ray goes through RidgeOk, so this also adds to the color counters.
        /// </summary>
        public static bool RefineAngleByRidge(Mat gray, float gx, float gy, float curDeg, float lRef,
                                              out float newDeg, out float newLen, out int curRun, out int bestRun) {
            RidgeScore(gray, gx, gy, curDeg, lRef, out curRun, out newLen);
            newDeg = curDeg; newLen = -1f;
            newLen = -1f;
            bestRun = 0;
            float bestDeg = curDeg; float bestLen = -1f;
            for (float a = curDeg - 30f; a <= curDeg + 30f + 1e-3f; a += 2f) {
                RidgeScore(gray, gx, gy, a, lRef, out int rr, out float lLen);
                if (rr > bestRun) { bestRun = rr; bestDeg = a; bestLen = lLen; }
            }
            if (curRun > RIDGE_CUR_MAX || bestRun < RIDGE_BEST_MIN) return false;
            newDeg = bestDeg; newLen = bestLen;
            return true;
        }

        /// <summary>
        /// Wider contrast than RidgeAt, used for the club head: the minimum and maximum of nine
        /// samples across ±wide are compared with the upper median of four side samples at ±1.8 and
        /// ±2.2·wide. For example, wide 15 samples every 3.75 px across ±15 and takes sides at ±27
        /// and ±33.
        /// </summary>
        static float BlobAt(Mat gray, float x, float y, float nx, float ny, float wide) {
            int W = gray.cols(), H = gray.rows();
            float shaft = float.MaxValue, dist = float.MinValue;
            for (float t = -wide; t <= wide + 0.01f; t += wide / 4f) {
                float px = x + nx * t, py = y + ny * t;
                if (px < 3 || py < 3 || px >= W - 3 || py >= H - 3) return 0f;
                float v = PatchMean3(gray, px, py);
                if (v < shaft) shaft = v;
                if (v > dist) dist = v;
            }
            var sides = new List<float>();
            float[] offs = { -2.2f * wide, -1.8f * wide, 1.8f * wide, 2.2f * wide };
            foreach (float off in offs) {
                float px = x + nx * off, py = y + ny * off;
                if (px < 3 || py < 3 || px >= W - 3 || py >= H - 3) return 0f;
                sides.Add(PatchMean3(gray, px, py));
            }
            sides.Sort();
            float mid = sides[sides.Count / 2];
            return Mathf.Max(mid - shaft, dist - mid);
        }

        /// <summary>
        /// Extends past a shaft end in 6 px steps, up to 0.22·lRef beyond it, while BlobAt reaches
        /// CE_BLOB, and stops after two misses in a row. The blob half-width is 5% of lRef but at
        /// least 6 px, so lRef 400 gives 20 px and an 88 px search. It returns rShaftEnd unchanged
        /// when nothing qualifies.
        /// </summary>
        public static float HeadBeyond(Mat gray, float gx, float gy, float aDeg, float lRef, float rShaftEnd) {
            float th = aDeg * Mathf.Deg2Rad;
            float nx = Mathf.Cos(th), ny = Mathf.Sin(th);
            float fx = -ny, fy = nx;
            float wide = Mathf.Max(6f, 0.05f * lRef);
            float end = rShaftEnd; int miss = 0;
            for (float t = rShaftEnd + 6f; t <= rShaftEnd + 0.22f * lRef; t += 6f) {
                float v = BlobAt(gray, gx + nx * t, gy + ny * t, fx, fy, wide);
                if (v >= CE_BLOB) { end = t; miss = 0; }
                else { if (++miss >= 2) break; }
            }
            return end;
        }

        /// <summary>
        /// Splits the ray's RidgeOk samples into runs and keeps only runs followed by at least
        /// CE_GAPMIN failing samples. Each kept run is returned as (distance of its last sample,
        /// run length). For example, pass ×3, fail ×4, pass ×2 to the scan end keeps only (first
        /// run's end, 3). A run that reaches the scan end has no closing gap and is dropped.
        /// </summary>
        public static List<KeyValuePair<float, int>> ShaftClosedRuns(Mat gray, float gx, float gy, float aDeg, float lRef) {
            var runs = new List<KeyValuePair<float, int>>();
            int W = gray.cols(), H = gray.rows();
            float th = aDeg * Mathf.Deg2Rad;
            float nx = Mathf.Cos(th), ny = Mathf.Sin(th);
            float fx = -ny, fy = nx;
            var ts = new List<float>();
            var ok = new List<bool>();
            for (float t = 0.30f * lRef; t <= 1.02f * lRef; t += 6f) {
                float px = gx + nx * t, py = gy + ny * t;
                if (px < 20 || py < 20 || px >= W - 20 || py >= H - 20) break;
                ts.Add(t);
                ok.Add(RidgeOk(gray, px, py, fx, fy, CE_MINRIDGE));
            }
            int i = 0;
            while (i < ok.Count) {
                if (!ok[i]) { i++; continue; }
                int j = i;
                while (j + 1 < ok.Count && ok[j + 1]) j++;
                int k = j + 1, miss = 0;
                while (k < ok.Count && !ok[k]) { k++; miss++; }
                if (miss >= CE_GAPMIN) runs.Add(new KeyValuePair<float, int>(ts[j], j - i + 1));
                i = j + 1;
            }
            return runs;
        }

        /// <summary>
        /// Longest closed run on the ray, or 0 when none exists.
        /// </summary>
        public static int ShaftSupport(Mat gray, float gx, float gy, float aDeg, float lRef) {
            int cur = 0;
            foreach (var p in ShaftClosedRuns(gray, gx, gy, aDeg, lRef))
                if (p.Value > cur) cur = p.Value;
            return cur;
        }

        /// <summary>
        /// For each angle within ±30° of aCenter in 2° steps, every closed run of at least
        /// CE_MINRUN samples gives a head distance from HeadBeyond. Candidates with that distance
        /// within 0.40–1.15·lRef are appended as (angle in degrees, distance in px, run length).
        /// The list is cleared first, so earlier contents are lost.
        /// </summary>
        public static void ClubEndCandidates(Mat gray, float gx, float gy, float lRef, float aCenter, List<Vector3> outCands) {
            outCands.Clear();
            for (float a = aCenter - 30f; a <= aCenter + 30f + 1e-3f; a += 2f) {
                foreach (var run in ShaftClosedRuns(gray, gx, gy, a, lRef)) {
                    if (run.Value < CE_MINRUN) continue;
                    float R = HeadBeyond(gray, gx, gy, a, lRef, run.Key);
                    if (R < 0.40f * lRef || R > 1.15f * lRef) continue;
                    outCands.Add(new Vector3(a, R, run.Value));
                }
            }
        }

        /// <summary>
        /// When true, RidgeOk passes a sample if either the gray ridge or a saturation ridge of
        /// 2·SatRidgeMin is present, instead of requiring both.
        /// </summary>
        public static bool ColorOr = false;

        /// <summary>
        /// Default mode: the gray ridge must pass. A sample then passes outright when no saturation
        /// frame is set. Otherwise its saturation contrast is binned and must reach SatRidgeMin.
        /// For example, a saturation of 15 lands in the bin labelled "&lt;20". In ColorOr mode the
        /// histogram is not updated, and samples passing only on saturation leave the counters
        /// unchanged.
        /// </summary>
        static bool RidgeOk(Mat gray, float x, float y, float nx, float ny, float minRidge) {
            if (ColorOr) {
                if (RidgeAt(gray, x, y, nx, ny) >= minRidge) { s_ccGray++; s_ccBoth++; return true; }
                if (s_satFrame == null || s_satFrame.empty()) return false;
                return RidgeAt(s_satFrame, x, y, nx, ny) >= 2f * SatRidgeMin;
            }
            if (RidgeAt(gray, x, y, nx, ny) < minRidge) return false;
            s_ccGray++;
            if (s_satFrame == null || s_satFrame.empty()) { s_ccBoth++; return true; }
            float sat = RidgeAt(s_satFrame, x, y, nx, ny);
            int bin = s_ccHist.Length - 1;
            for (int i = 0; i < CC_BINS.Length; i++) if (sat < CC_BINS[i]) { bin = i; break; }
            s_ccHist[bin]++;
            if (sat < SatRidgeMin) return false;
            s_ccBoth++;
            return true;
        }

        /// <summary>
        /// Mean over every second pixel of a (2r+1)-square, so r = 10 reads 11×11 = 121 values.
        /// Patches that would leave the image return 255, so darkest-patch searches never choose
        /// them.
        /// </summary>
        static float MeanPatch(byte[] gm, int W, int H, float cx, float cy, int r) {
            int px = Mathf.RoundToInt(cx), py = Mathf.RoundToInt(cy);
            if (px < r || py < r || px >= W - r || py >= H - r) return 255f;
            int s = 0, n = 0;
            for (int dy = -r; dy <= r; dy += 2)
                for (int dx = -r; dx <= r; dx += 2) { s += gm[(py + dy) * W + (px + dx)]; n++; }
            return (float)s / n;
        }

        /// <summary>
        /// Smallest 19×19 patch mean on 24 rays every 15° around c, at radii 0..rad in 8 px steps.
        /// The centre itself is included.
        /// </summary>
        static float MinDarkNear(byte[] gm, int W, int H, Vector2 c, int rad) {
            float m = 255f;
            for (int a = 0; a < 360; a += 15) {
                float th = a * Mathf.Deg2Rad;
                float cx = Mathf.Cos(th), cy = Mathf.Sin(th);
                for (int r = 0; r <= rad; r += 8) {
                    float v = MeanPatch(gm, W, H, c.x + cx * r, c.y + cy * r, 9);
                    if (v < m) m = v;
                }
            }
            return m;
        }

        /// <summary>
        /// Averages the listed landmarks whose presence is strictly above minPresence. Indices past
        /// the array end are skipped. It returns false and a zero point when none qualify.
        /// </summary>
        static bool MeanPoint(MediaPipePoseEstimator.ScreenLandmark[] lm, int[] idx, float minPresence, out Vector2 p) {
            float sx = 0, sy = 0; int n = 0;
            foreach (int i in idx) {
                if (i >= lm.Length || lm[i].presence <= minPresence) continue;
                sx += lm[i].x; sy += lm[i].y; n++;
            }
            if (n == 0) { p = Vector2.zero; return false; }
            p = new Vector2(sx / n, sy / n); return true;
        }

        /// <summary>
        /// HoughLinesP writes one 4-channel integer element per segment (x1, y1, x2, y2). This
        /// flattens them into one array, four values per segment, and returns an empty array when
        /// there are no lines.
        /// </summary>
        public static int[] ReadHoughLines(Mat lines) {
            long total = lines.total() * lines.channels();
            if (total <= 0) return new int[0];
            var vals = new int[total];
            lines.get(0, 0, vals);
            return vals;
        }

        /// <summary>
        /// Projects p onto segment ab and clamps the parameter to 0..1 so the closest point stays
        /// on the segment. The divisor floor makes a zero-length segment give t = 0, which is the
        /// distance to a.
        /// </summary>
        static float DistPointToSegment(Vector2 p, Vector2 a, Vector2 b) {
            Vector2 ab = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-5f, ab.sqrMagnitude));
            Vector2 closest = a + t * ab;
            return Vector2.Distance(p, closest);
        }
    }
}
