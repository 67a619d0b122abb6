/*
 * Runs a batch analysis over a folder of captured frames. Analyze reads the folder's
 * timestamps.csv and resolves a display rotation on the calling coroutine, then runs Worker on a
 * thread-pool task and yields once per frame until it completes. The club tracker builds a
 * per-frame angle map in degrees, keyed by frame index, with a parallel score map. It seeds these
 * from anchored frames, or from a first-frame seed plus pins while the hands are still, then
 * passes both maps through PropagatePass, ImpactSweepFit, IsolatedFlipFix and optionally
 * FinishHoldMedian before writing angles back into the frame records. Scores act as trust levels:
 * 9 for anchored, 8 for seeds and pins, at least 6 for impact-fit frames, and every pass leaves
 * scores of 8.9 or more alone.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityIntegration;
using OpenCVForUnity.UnityIntegration.Worker.DataStructure;
using OpenCVForUnityExample.DnnModel;

namespace TalvaTo.HighSpeedCapture
{
    public static partial class HighSpeedBatchAnalyzer
    {
        const string Tag = "[HSC-AN] ";
        const int    PERSON_REDETECT_FRAMES = 5;
        const float  PersonNms = 0.3f, PersonScore = 0.6f; const int PersonTopK = 5000;
        const float  PoseConf   = 0.9f;
        /// <summary>
        /// Static, so these values are shared by every analysis run in the process rather than held
        /// per call.
        /// </summary>
        internal static long WsGrayMs = 0, WsHsvMs = 0, WsScanMs = 0, WsMotionMs = 0;

        const float LAG_TOL_DEG = 35f;
        const int   LAG_SPAN = 12, LAG_IMPACT_BEFORE = 5, LAG_IMPACT_AFTER = 4;
        const int    LED_SMIN = 110, LED_VCORE = 245;
        const int    LED_AMIN = 40, LED_AMAX = 2500;
        const int    CEG_NB = 8, CEG_CUR_MAX = 6; const float CEG_GATE = 0.45f;
        const float  BG_DIFF_MIN = 15f, BG_W0 = 12f;
        const int    BG_RAY_STEP = 6, BG_COLOR_RUN = 4;
        static Mat   s_satScratch;
        internal static long BgCacheMs = 0, BgCandMs = 0, BgScanMs = 0;
        internal static int  BgNeed = 0, BgTargets = 0;
        const float  RATIO_MIN = 0.7f, RATIO_MAX = 2.4f;
        const float  RATIO_IMPACT = 1.25f, RATIO_IMPACT_TOL = 0.25f;
        /// <summary>
        /// A written-back frame whose tracked score falls below this gets cf 0.30 and method
        /// "track-weak".
        /// </summary>
        const float  POS_GATE = 0.30f;   // 追踪分数门
        static bool s_docFaceOn; static float s_docFaceRatio;

        public static IEnumerator Analyze(CaptureConfig cfg, string folder)
        {
            // These statics are set before the worker task starts, so Worker and the passes read
            // this call's settings; maskTopFrac is held to 0..0.5.
            s_maskTopFrac = Mathf.Clamp(cfg.maskTopFrac, 0f, 0.5f);
            s_motionGate = cfg.motionGate;
            s_kfRefine = cfg.keyframeRefine;
            string personPath = OpenCVForUnityEnv.GetFilePath("OpenCVForUnity/dnn/person_detection_mediapipe_2023mar.onnx", false, 0);
            string posePath   = OpenCVForUnityEnv.GetFilePath("OpenCVForUnity/dnn/pose_estimation_mediapipe_2023mar.onnx", false, 0);
            // If either model file cannot be resolved, the coroutine ends without analysing and
            // without any message.
            if (string.IsNullOrEmpty(personPath) || string.IsNullOrEmpty(posePath)) yield break;

            // 主线程预读 csv：相机朝向（→ 推理用"竖正"显示方向，身体归一化用）
            CsvInfo info = ReadCsv(folder);
            int rotateDeg = ResolveRotation(cfg, info);
            // The value is discarded and any exception is swallowed; only the read matters, so in
            // this call it first happens on the main thread rather than inside the worker.
            try { _ = SwingHandedness.LeadArmLeft; } catch { }   // [pre-analyze] 主线程预取

            var task = Task.Run(() => Worker(cfg, folder, personPath, posePath, rotateDeg, info));
            while (!task.IsCompleted) yield return null;
            // Reading Exception marks a faulted task as observed; a failure in Worker is otherwise
            // dropped without being reported here.
            _ = task.Exception;   // 观察任务异常
        }

        /// <summary>
        /// Parses timestamps.csv. Row 1 is "orientation,o,_,front,key,value,...", row 2 is
        /// "impactIndex,i,_,fps", and every other row is "index,timestamp". A missing file returns
        /// a fresh CsvInfo. Any parse exception stops reading and returns whatever was filled so
        /// far.
        /// </summary>
        static CsvInfo ReadCsv(string folder)
        {
            var ci = new CsvInfo();
            try
            {
                string csv = Path.Combine(folder, "timestamps.csv");
                if (!File.Exists(csv)) return ci;
                using var sr = new StreamReader(csv);
                string line; int n = 0;
                while ((line = sr.ReadLine()) != null)
                {
                    n++;
                    var p = line.Split(',');
                    // The header fields are only recognised on their own row numbers. Example:
                    // "orientation,90,x,1,sensor,270,disp,90" gives orientation 90, front true,
                    // sensor 270 and disp 90; field 2 is ignored.
                    if (n == 1 && p.Length >= 4 && p[0] == "orientation")
                    {
                        ci.orientation = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
                        ci.front       = p[3].Trim() == "1";
                        // Key/value pairs start at field 4. A trailing key with no value, an
                        // unknown key, or a non-integer value is skipped rather than aborting the
                        // read.
                        for (int k = 4; k + 1 < p.Length; k += 2)
                        {
                            string key = p[k].Trim();
                            if (int.TryParse(p[k + 1].Trim(), System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int v))
                            {
                                if (key == "sensor") ci.sensor = v;
                                else if (key == "disp") ci.disp = v;
                            }
                        }
                    }
                    else if (n == 2 && p.Length >= 4 && p[0] == "impactIndex")
                    { ci.impactIndex = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture); ci.actualFps = int.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture); }
                    else if (p.Length >= 2)
                    {
                        // A first field that is not an integer throws and ends the read through
                        // the catch. A repeated index keeps the later timestamp.
                        int idx = int.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture);
                        ci.ts[idx] = long.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (System.Exception) { }
            return ci;
        }

        /// <summary>cfg 非负时恒优先（调试模式）；否则 csv：有 sensor+disp 时前摄=sensor+disp、后摄=sensor−disp；
        /// 仅 orientation 时前摄 → (360−o)，后摄 → o。</summary>
        static int ResolveRotation(CaptureConfig cfg, CsvInfo info)
        {
            // Double modulo maps negatives into 0..359, e.g. -90 becomes 270.
            if (cfg.rotateDegrees >= 0) return ((cfg.rotateDegrees % 360) + 360) % 360;
            if (info.disp >= 0 && info.sensor >= 0)
                return (((info.front ? info.sensor + info.disp : info.sensor - info.disp) % 360) + 360) % 360;
            if (!info.front) return info.orientation % 360;
            // Example: front camera with orientation 90 gives 270, and orientation 0 gives 0.
            return (360 - info.orientation) % 360;
        }

        // =============== 球杆方向序列追踪 ===============
        // anchored 已锁定的帧作为强锚；首帧无锚时用地址轴扫描 / 地面杆头 / 手-肩方向做种子，
        // 手部基本静止期间逐帧 pin；之后双向传播、击球段拟合、孤立翻转纠正，最后回写未锁定帧。
        private static void TrackClubSequence(List<FrameRec> recs, int impactIdx, float L, int rotateDeg)
        {
            // When DocV2 is set, the records are left untouched.
            if (DocV2) return;
            try
            {
                // Frames without landmarks are neither tracked nor rewritten.
                var seq = recs.Where(r => r.screenLm != null).OrderBy(r => r.idx).ToList();
                if (seq.Count == 0) return;
                // 1) 收锚：anchored 找到杆的帧
                var anchorsTheta = new Dictionary<int, float>();
                var anchorScore  = new Dictionary<int, float>();
                foreach (var r in seq.Where(r => r.anchored && r.clubFound))
                {
                    // Angle is measured from +x via atan2, so it lies in -180..180.
                    float theta = Mathf.Atan2(r.dirY, r.dirX) * Mathf.Rad2Deg;   // 弧度→度
                    // Anchored frames get score 9, above the 8.9 gate later passes use to leave frames
                    // untouched. Seeds and pins get 8, so impact fitting and flip fixing may still
                    // rewrite them.
                    anchorsTheta[r.idx] = theta; anchorScore[r.idx] = 9f;
                }
                // Every pass appends rows in this column layout, using "-" for columns it does not
                // fill.
                var diag = new List<string>();
                diag.Add("pass,idx,gap,pred,win,gripAx,best,bestTh");
                // 1.4) 首帧无锚时的种子
                if (!anchorsTheta.ContainsKey(seq[0].idx))
                {
                    // Seed sources are tried in order: address-axis scan, then ground club-head
                    // angle, then the direction from the shoulder mean to the hand mean.
                    var fr0 = seq[0]; float seed = float.NaN; float sSc = 0f;
                    var g0 = GetGrayRot(fr0.file, rotateDeg);
                    try
                    {
                        if (g0 != null && !g0.empty())
                        {
                            seed = AddressAxisScan(g0, fr0.screenLm, L, out sSc);
                            // 轴扫描无结果 → 地面杆头定位；杆头落在脚部关键点附近则不采信
                            if (float.IsNaN(seed) && ClubHeadEstimator.GroundHeadAt(g0, fr0.screenLm, L, out _, out var gqh, out var gqAng))
                            {
                                bool nq = false;
                                // Landmarks 27..32 are the MediaPipe pose ankle, heel and
                                // foot-index points.
                                for (int qi = 27; qi <= 32 && qi < fr0.screenLm.Length; qi++)
                                {
                                    float qdx = gqh.x - fr0.screenLm[qi].x, qdy = gqh.y - fr0.screenLm[qi].y;
                                    // 0.0036·L² equals (0.06·L)², so a head within 0.06·L of any
                                    // foot point is rejected; with L=400 that is 24 px.
                                    if (qdx * qdx + qdy * qdy < 0.0036f * L * L) { nq = true; break; }
                                }
                                // The ground score of 2 only goes to the diagnostic row; the
                                // anchor score below is still 8.
                                if (!nq) { seed = gqAng; sSc = 2f; }
                            }
                        }
                    }
                    catch (System.Exception e) { PassErr("cacheSite1", e); }
                    if (float.IsNaN(seed) && HandsMean(fr0.screenLm, out var hmPin) && ShouldersMean(fr0.screenLm, out var smPin))
                    {
                        var v = hmPin - smPin;
                        // Requires the hands to be more than 1 px from the shoulders; otherwise
                        // the direction is undefined and no seed is set.
                        if (v.sqrMagnitude > 1f) seed = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
                    }
                    if (!float.IsNaN(seed))
                    {
                        anchorsTheta[seq[0].idx] = seed; anchorScore[seq[0].idx] = 8f;
                        diag.Add($"seed,{seq[0].idx},0,-,-,-,{sSc.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},{seed.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
                        // 手部静止期间逐帧 pin：每帧重新扫描，扫描失败则沿用上一角度
                        if (HandsMean(seq[0].screenLm, out var hmStart))
                        {
                            float pinAngle = seed;

                            // Pins stop at the first anchored frame, at a frame without hands, or
                            // once the hand mean drifts beyond 0.06·L from the first frame's, e.g.
                            // 24 px with L=400.
                            for (int pi = 1; pi < seq.Count; pi++)
                            {
                                var cur = seq[pi];
                                if ((cur.anchored && cur.clubFound) || !HandsMean(cur.screenLm, out var hm))
                                    break; // anchored 重锁或腕缺失 → 方向未知/已定
                                // 手部相对起点移动 > 0.06L → 结束 pin
                                if ((hm - hmStart).magnitude > 0.06f * L)
                                { diag.Add($"pinend,{cur.idx},0,-,-,-,-,-"); break; }
                                float sc2 = float.NaN; float su2 = 0f;
                                var g2 = GetGrayRot(cur.file, rotateDeg);
                                try
                                {
                                    if (g2 != null && !g2.empty())
                                        sc2 = AddressAxisScan(g2, cur.screenLm, L, out su2);
                                }
                                catch (System.Exception e) { PassErr("cacheSite2", e); }
                                // A failed scan keeps the previous pin angle, so a run of failures
                                // repeats the last good angle at score 8.
                                if (!float.IsNaN(sc2)) pinAngle = sc2;
                                anchorsTheta[cur.idx] = pinAngle; anchorScore[cur.idx] = 8f;
                                diag.Add($"pin,{cur.idx},0,-,-,-,{su2.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},{pinAngle.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
                            }
                        }
                    }
                }
                // With no seed and no anchor, nothing is propagated or rewritten.
                if (anchorsTheta.Count == 0) return;
                // Runs twice on the same maps with the flag true, then false. The later passes
                // read the angles these calls leave behind.
                PropagatePass(seq, anchorsTheta, anchorScore, L, rotateDeg, true, diag, impactIdx);
                PropagatePass(seq, anchorsTheta, anchorScore, L, rotateDeg, false, diag, impactIdx);
                // ImpactSweepFit：击球前后按角速度线性拟合，再在 ±25° 内用射线证据微调
                ImpactSweepFit(seq, anchorsTheta, anchorScore, impactIdx, L, rotateDeg, diag);
                // IsolatedFlipFix：孤立180°翻转纠正
                IsolatedFlipFix(seq, anchorsTheta, anchorScore, diag, impactIdx);
                if (s_motionGate) FinishHoldMedian(seq, anchorsTheta, anchorScore, L, impactIdx, diag);

                // 导出诊断表
                try { System.IO.File.WriteAllLines(Path.Combine(Path.GetDirectoryName(seq[0].file), "club_track.csv"), diag); } catch { }
                // 2) 把每一帧（缺杆或杆方向弱）用追踪后的 θ 重写 dirX/dirY + 头屏 + 长度
                foreach (var r in seq)
                {
                    // Anchored frames keep their own direction and length. Only tracked frames are
                    // overwritten with L and the hand centre.
                    if (r.anchored && r.clubFound) continue;   // anchored 已经给出高质量方向，不动
                    // Frames left without a tracked angle keep their earlier club values.
                    if (!anchorsTheta.TryGetValue(r.idx, out float theta)) continue;
                    if (!HandsMean(r.screenLm, out var hm)) continue;
                    float score = anchorScore.TryGetValue(r.idx, out float s) ? s : 0f;
                    // Tracked frames are rebuilt as a line of length L from the hand centre along
                    // theta.
                    r.clubFound = true; r.gx = hm.x; r.gy = hm.y;
                    r.dirX = Mathf.Cos(theta * Mathf.Deg2Rad); r.dirY = Mathf.Sin(theta * Mathf.Deg2Rad);
                    r.lenMeasured = L; r.lenFinal = L; r.snapped = false;
                    // Example: a score of 0.45 gives 0.5 + 0.35·0.75 = 0.7625. Any score of 0.6 or
                    // more reaches the 0.85 ceiling, and scores under 0.30 get 0.30.
                    r.cf = score >= POS_GATE ? Mathf.Clamp01(0.50f + 0.35f * Mathf.Clamp01(score / PersonScore)) : 0.30f;
                    // Seeds and pins (8) map to "pin" and impact-fit frames (at least 6) to
                    // "sweep". Anchored frames never reach this line.
                    r.method = score >= 7.9f ? "pin" : score >= 5.9f ? "sweep" : score >= POS_GATE ? "track" : "track-weak";
                }
            }
            catch (System.Exception e) { PassErr("TrackClubSequence", e); }
        }

        /// <summary>地址轴扫描：以手心为起点在 30°..150° 扇区每 2° 取射线证据 × 杆头暗度加成，
        /// 杆头落在脚部附近的角度跳过，违反肘锥的角度降权；最强分 ≥0.3 时返回
        /// 与最强值相差 3% 以内的连续平台中心角，否则返回 NaN。</summary>
        static float AddressAxisScan(Mat bgr, OpenCVForUnityExample.DnnModel.MediaPipePoseEstimator.ScreenLandmark[] lm, float L, out float scoreOut)
        {
            // scoreOut is set even when NaN is returned, so callers can log the best raw score.
            scoreOut = 0f;
            if (!HandsMean(lm, out var hm)) return float.NaN;
            float best = float.NaN;
            using (var gray = new Mat()) using (var edges = new Mat()) using (var resp = new Mat()) using (var lap = new Mat())
            {
                // Copies single-channel input as-is; anything else is converted as BGR.
                if (bgr.channels() == 1) bgr.copyTo(gray); else Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                // Inverting the Canny edges makes edge pixels 0, so the distance transform gives
                // each pixel's distance to the nearest edge.
                Imgproc.Canny(gray, edges, 40, 120);
                Core.bitwise_not(edges, resp);
                Imgproc.distanceTransform(resp, lap, Imgproc.DIST_L2, 3);   // 线内0，其余=到最近边缘距离
                int W = bgr.cols(), H = bgr.rows();
                // Reads the whole image as W·H bytes into flat arrays indexed y·W+x for the ray
                // helpers.
                var px = new byte[W * H]; gray.get(0, 0, px);
                var dt = new float[W * H]; lap.get(0, 0, dt);
                // Tolerance is at least 4 px and otherwise 2% of L, e.g. 8 px with L=400.
                float tol = Mathf.Max(4f, 0.02f * L);
                BodyMask(lm, out var bl, out var bt, out var br_, out var bbo, out var brN, out var brC, out var brR);
                // 61 slots cover 30°..150° in 2° steps.
                var tops = new float[61];
                int bestIT = -1;
                for (int i = 0; i < 61; i++)
                {
                    float th = 30f + 2 * i; float r = th * Mathf.Deg2Rad;
                    var tip = hm + new Vector2(Mathf.Cos(r), Mathf.Sin(r)) * L;
                    // 0.0064·L² equals (0.08·L)², so an angle whose tip lands within 0.08·L of a
                    // foot point is skipped and its slot stays 0.
                    bool ni = false; for (int qi = 27; qi <= 32 && qi < lm.Length; qi++) { float qdx = tip.x - lm[qi].x, qdy = tip.y - lm[qi].y; if (qdx * qdx + qdy * qdy < 0.0064f * L * L) { ni = true; break; } }
                    if (!ni)
                    {
                        float core = RayEvidence(px, dt, tol, W, H, hm, th, L, bl, bt, br_, bbo, brN, brC, brR, lm, true, null);
                        float sn = TipDarkScore(px, W, H, hm, th, L, bl, bt, br_, bbo, brN, brC, brR, lm, null);
                        // 杆头暗度加成 0.75+0.25*sn
                        float val = core * (0.75f + RATIO_IMPACT_TOL * sn);
                        // An elbow-cone violation cuts the value to 15%.
                        if (val > 0 && ClubHeadEstimator.ElbowConeViolated(lm, -1, th, SwingHandedness.LeadArmLeft)) val *= 0.15f;
                        tops[i] = val;
                        // The strict comparison keeps the lowest angle on ties.
                        if (val > scoreOut) { scoreOut = val; bestIT = i; }
                    }
                }
                // Below 0.3 the scan counts as failed and returns NaN.
                if (bestIT >= 0 && scoreOut >= 0.3f)
                {
                    const float gate = 0.97f;
                    int lo = bestIT, hi = bestIT;
                    while (lo > 0 && tops[lo - 1] >= gate * scoreOut) lo--;
                    while (hi < 60 && tops[hi + 1] >= gate * scoreOut) hi++;
                    // Returns the plateau centre. Example: best at i=20 (70°) with
                    // tops[19]=0.98·best and tops[21]=0.975·best and tops[22] lower gives lo 19,
                    // hi 21 and 70°; if tops[22] also passed, the result would be 71°.
                    best = 30f + 2 * ((lo + hi) * 0.5f);
                }
            }
            return best;
        }

        /// <summary>击球段拟合（仅当击球帧为 anchored 强锚时）：先由击球前后手部水平位移、
        /// 否则由下杆段角度变化的多数方向确定挥杆方向；取击球 ±6 帧内同向锚间角速度中位数
        /// （不足两个时按 20°/帧），并用上杆顶点到击球的扫角给出下限；±6 帧内非强锚按
        /// θ(impact)+ω·Δ 线性外推，再在 ±25° 内用射线证据 × 杆头暗度微调。</summary>
        private static void ImpactSweepFit(List<FrameRec> seq, Dictionary<int, float> theta, Dictionary<int, float> score, int impactIdx, float L, int rotateDeg, List<string> diag)
        {
            if (impactIdx < 0 || !theta.ContainsKey(impactIdx)) return;
            // Fitting is only done when the impact angle comes from an anchored frame (score 9). Seeds at 8 are
            // not trusted as the pivot.
            if (!score.TryGetValue(impactIdx, out var sc0) || sc0 < 8.9f) return;
            var idxs = seq.Select(r => r.idx).Where(i => theta.ContainsKey(i)).OrderBy(i => i).ToList();
            // Assumes unique frame indices; ToDictionary throws on a duplicate, which the caller's
            // catch absorbs.
            var byIdx = seq.ToDictionary(r => r.idx, r => r);
            // 1) 挥杆方向：击球前后手部水平位移优先
            float sgn = 0f;
            float hxBefore = float.NaN, hxAfter = float.NaN;
            // Uses the nearest frame with hands within 5 frames on each side of impact.
            for (int o = 1; o <= 5; o++)
                if (byIdx.TryGetValue(impactIdx - o, out var rb) && rb.screenLm != null && HandsMean(rb.screenLm, out var hb)) { hxBefore = hb.x; break; }
            for (int o = 1; o <= 5; o++)
                if (byIdx.TryGetValue(impactIdx + o, out var ra) && ra.screenLm != null && HandsMean(ra.screenLm, out var ha)) { hxAfter = ha.x; break; }
            // A horizontal hand shift under 8 px is treated as no evidence.
            if (!float.IsNaN(hxBefore) && !float.IsNaN(hxAfter) && Mathf.Abs(hxAfter - hxBefore) >= 8f)
            {
                float dx = hxAfter - hxBefore;
                // Hands moving toward +x give sgn −1, meaning the angle is expected to decrease
                // through impact.
                sgn = dx > 0f ? -1f : 1f;
                diag.Add($"sgnH,{impactIdx},0,-,-,-,{dx.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)},{sgn.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)}");
            }
            // 否则看下杆段（impact-24..-6）角度变化的多数方向
            if (sgn == 0f)
            {
                int pos = 0, neg = 0;
                for (int k = 1; k < idxs.Count; k++)
                {
                    int a = idxs[k - 1], b = idxs[k];
                    // Only steps whose later frame lies 6..24 frames before impact vote, and
                    // changes under 3° are ignored.
                    if (b < impactIdx - 24 || b > impactIdx - 6) continue;
                    float d = Mathf.DeltaAngle(theta[a], theta[b]);
                    if (Mathf.Abs(d) < 3f) continue;
                    if (d > 0f) pos++; else neg++;
                }
                // With fewer than two votes or a tie, no direction is known and the whole fit is
                // skipped.
                if (pos + neg < 2 || pos == neg) return;
                sgn = pos > neg ? 1f : -1f;
            }
            // 2) 击球段角速度：相邻锚间速率中位数（同向 ≥4°/帧、≤60°/帧）
            var rates = new List<float>();
            for (int k = 1; k < idxs.Count; k++)
            {
                int a = idxs[k - 1], b = idxs[k];
                if (a < impactIdx - 6 || b > impactIdx + 6) continue;
                // The rate is per frame across index gaps. Example: 40° and 70° two frames apart
                // gives 15°/frame.
                float rate = Mathf.DeltaAngle(theta[a], theta[b]) / (b - a);
                // Keeps only rates of at least 4°/frame in the swing direction and at most
                // 60°/frame in magnitude.
                if (rate * sgn < 4f || Mathf.Abs(rate) > 60f) continue;
                rates.Add(rate);
            }
            float omega;
            // For an even count this takes the upper middle value; with fewer than two rates it
            // falls back to 20°/frame in the swing direction.
            if (rates.Count >= 2) { rates.Sort(); omega = rates[rates.Count / 2]; }
            else omega = sgn * 20f;
            // 3) 下限：上杆顶点（手最高）到击球的扫角 / 帧数
            int top = -1; float topY = float.MaxValue;
            foreach (int i in idxs)
                if (i >= impactIdx - 60 && i <= impactIdx - 8 && byIdx.TryGetValue(i, out var rt) && rt.screenLm != null && HandsMean(rt.screenLm, out var ht) && ht.y < topY)
                { topY = ht.y; top = i; }
            // top > 0 also excludes frame 0 as a top.
            if (top > 0 && impactIdx - top >= 8 && theta.ContainsKey(top))
            {
                // This is the angle swept from top to impact in the swing direction, in 0..360;
                // under 120° a full extra turn is assumed.
                float sweep = Mathf.Repeat((theta[impactIdx] - theta[top]) * sgn, 360f);
                if (sweep < 120f) sweep += 360f;
                // Example: a sweep of 150° over 30 frames gives 1.8·150/30 = 9°/frame, and the cap
                // is min(34, 9) = 9, so any smaller |ω| is raised to 9.
                float cap = Mathf.Min(34f, 1.8f * sweep / (impactIdx - top));
                if (Mathf.Abs(omega) < cap)
                {
                    diag.Add($"omega,{top},0,{omega.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},-,-,{sweep.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)},{(sgn * cap).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
                    omega = sgn * cap;
                }
            }
            // 4) ±6 帧非强锚按 θ(impact) + ω·Δ 线性外推
            float th0 = theta[impactIdx];
            foreach (int i in idxs)
            {
                if (i < impactIdx - 6 || i > impactIdx + 6 || i == impactIdx) continue;
                if (score.TryGetValue(i, out var si) && si >= 8.9f) continue;
                // Example: th0 250°, ω 15 and i two frames before impact give 220°.
                float fit = th0 + omega * (i - impactIdx);
                diag.Add($"fit,{i},0,{fit.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},-,-,{omega.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},{theta[i].ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
                theta[i] = fit;
                // Raising the score to at least 6 makes these frames report as "sweep" on
                // write-back.
                score[i] = Mathf.Max(score.ContainsKey(i) ? score[i] : 0f, 6f);
            }
            // 5) 在拟合角 ±25° 内用射线证据 × 杆头暗度微调（偏离拟合角越远越降权）
            foreach (int i in idxs)
            {
                if (i < impactIdx - 6 || i > impactIdx + 6) continue;
                if (score.TryGetValue(i, out var si) && si >= 8.9f) continue;
                if (!byIdx.TryGetValue(i, out var rec) || rec.screenLm == null || !HandsMean(rec.screenLm, out var hm)) continue;
                var g = GetGrayRot(rec.file, rotateDeg);
                try
                {
                    if (g == null || g.empty()) continue;
                    int W = g.cols(), H = g.rows();
                    using (var edges = new Mat()) using (var resp = new Mat()) using (var lap = new Mat())
                    {
                        Imgproc.Canny(g, edges, 40, 120);
                        Core.bitwise_not(edges, resp);
                        Imgproc.distanceTransform(resp, lap, Imgproc.DIST_L2, 3);
                        var px = new byte[W * H]; g.get(0, 0, px);
                        var dt = new float[W * H]; lap.get(0, 0, dt);
                        float tol = Mathf.Max(4f, 0.02f * L);
                        BodyMask(rec.screenLm, out var bl, out var bt, out var br_, out var bbo, out var brN, out var brC, out var brR);
                        float fitTh = theta[i], best = 0f, bestTh = fitTh;
                        // 21 candidates from −25° to +25° in 2.5° steps; the 0.01 keeps +25°
                        // despite float rounding.
                        for (float th = fitTh - 25f; th <= fitTh + 25.01f; th += 2.5f)
                        {
                            float ev = RayEvidence(px, dt, tol, W, H, hm, th, L, bl, bt, br_, bbo, brN, brC, brR, rec.screenLm, false, null);
                            float sn = TipDarkScore(px, W, H, hm, th, L, bl, bt, br_, bbo, brN, brC, brR, rec.screenLm, null);
                            // Weight is 0.45 + 0.8·sn, times a distance penalty falling to 0.7 at
                            // ±25°. Example: ev 0.5, sn 0.5 and 10° off gives 0.5·0.85·0.88 ≈
                            // 0.374.
                            float val = ev * (CEG_GATE + 0.8f * sn) * (1f - 0.3f * Mathf.Abs(Mathf.DeltaAngle(th, fitTh)) / 25f);
                            if (val > best) { best = val; bestTh = th; }
                        }
                        // Snaps only when the best value is at least 0.25 and moves the angle by
                        // more than 1°.
                        if (best >= RATIO_IMPACT_TOL && Mathf.Abs(Mathf.DeltaAngle(bestTh, fitTh)) > 1f)
                        {
                            diag.Add($"snap,{i},0,{fitTh.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},-,-,{best.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},{bestTh.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
                            // Adding the signed difference keeps the stored angle next to the fit
                            // angle instead of wrapping it.
                            theta[i] = fitTh + Mathf.DeltaAngle(fitTh, bestTh);
                        }
                    }
                }
                catch (System.Exception e) { PassErr("cacheSite3", e); }
            }
        }

        /// <summary>孤立 180° 翻转纠正：非强锚帧与前后两锚都相差 &gt;120°，且翻转后总偏差减少 &gt;90°，
        /// 翻转角不违反肘锥（或原角本就违反）→ 改为 θ+180°，分数下限 CEG_GATE。</summary>
        private static void IsolatedFlipFix(List<FrameRec> seq, Dictionary<int, float> theta, Dictionary<int, float> score, List<string> diag, int impactIdx)
        {
            var idxs = seq.Select(r => r.idx).Where(i => theta.ContainsKey(i)).OrderBy(i => i).ToList();
            // The first and last angled frames are never flipped, because each check needs both
            // neighbours.
            for (int k = 1; k < idxs.Count - 1; k++)
            {
                int i = idxs[k];
                if (score.TryGetValue(i, out var si) && si >= 8.9f) continue;
                // Neighbours are read from the live map, so a frame flipped here is already the
                // previous value for the next frame.
                float prev = theta[idxs[k - 1]], cur = theta[i], next = theta[idxs[k + 1]];
                float dPrev = Mathf.Abs(Mathf.DeltaAngle(prev, cur)), dNext = Mathf.Abs(Mathf.DeltaAngle(cur, next));
                if (dPrev <= 120f || dNext <= 120f) continue;
                float flip = cur + 180f;
                float fPrev = Mathf.Abs(Mathf.DeltaAngle(prev, flip)), fNext = Mathf.Abs(Mathf.DeltaAngle(flip, next));
                // Example: prev 10, cur 200 and next 20 give 170+180 = 350; the flip to 380 (≡20)
                // gives 10+0 = 10, and 10+90 < 350, so the frame flips.
                if (fPrev + fNext + 90f >= dPrev + dNext) continue;
                var rec = seq.FirstOrDefault(rr => rr.idx == i);
                // Keeps the original angle when only the flipped one breaks the elbow cone.
                if (rec != null && rec.screenLm != null
                    && ClubHeadEstimator.ElbowConeViolated(rec.screenLm, i - impactIdx, flip, SwingHandedness.LeadArmLeft)
                    && !ClubHeadEstimator.ElbowConeViolated(rec.screenLm, i - impactIdx, cur, SwingHandedness.LeadArmLeft))
                    continue;
                diag.Add($"flip,{i},0,-,-,-,{cur.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},{flip.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
                // Stored unwrapped (it may exceed 180°); the later cos/sin write-back is
                // unaffected.
                theta[i] = flip;
                score.TryGetValue(i, out var old);
                // The score is raised to at least CEG_GATE (0.45), which lands in the "track" band
                // on write-back.
                score[i] = Mathf.Max(old, CEG_GATE);
            }
        }
    }
}
