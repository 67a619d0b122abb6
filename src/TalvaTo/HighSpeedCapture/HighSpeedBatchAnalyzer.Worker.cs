/*
 * Runs the offline analysis of one capture folder. Each frame_*.jpg is read in ordinal name order
 * with a configurable stride, rotated, passed through a person detector and a pose estimator, and
 * optionally given a first club estimate, producing one FrameRec per posed frame. After the loop,
 * a fixed sequence of helpers from the partial class refines those records in place, sharing lRef,
 * the impact index, a position-confidence map and static state such as s_docKf and image caches.
 * Results go to pose.json, per-frame overlay PNGs, a phase-timing summary and a pass-error list.
 * Thread priority and the OpenCV thread count are changed for the run and restored in the outer
 * finally block, which also clears the caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.DnnModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnityExample.DnnModel;
using Debug = UnityEngine.Debug;

namespace TalvaTo.HighSpeedCapture
{
    public static partial class HighSpeedBatchAnalyzer
    {
        /// <summary>
        /// 프레임 폴더 배치 분석 — 사람 검출 + 포즈 랜드마크 + 클럽 추정 후 pose.json·오버레이 PNG 저장.
        /// 반환값 = { 읽은 프레임 수, 포즈 검출 프레임 수, 저장한 오버레이 수 }.
        /// </summary>
        private static int[] Worker(CaptureConfig cfg, string folder, string personPath, string posePath, int rotateDeg, CsvInfo info)
        {
            // swPhase only starts after the thread setup below, so the first markPhase entry
            // covers model construction plus the frame loop, not the priority and thread-count
            // changes.
            var swPhase = new Stopwatch();
            Stopwatch totalSw = Stopwatch.StartNew();
            // 단계별 소요시간을 analyze_phases.txt에 저장(실측 프로파일용).
            var phaseLog = new StringBuilder(320);
            // Each call appends the name and the milliseconds since the previous mark, then
            // restarts the watch, so entries do not overlap. For example, 1234 ms after the last
            // mark it appends "프레임루프 1234ms | ".
            System.Action<string> markPhase = (name) => { phaseLog.Append(name).Append(' ').Append(swPhase.ElapsedMilliseconds).Append("ms | "); swPhase.Restart(); };
            // The previous priority is kept so the finally block can put it back; failures to set
            // it are ignored.
            System.Threading.ThreadPriority prevPriority = Thread.CurrentThread.Priority;
            try { Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal; } catch { }
            int prevThreads = -1;
            try
            {
                // Example: with 8 logical processors wantThreads is 6; with 2 or 3 processors the
                // floor keeps it at 2. The count is only changed when it differs from the current
                // value.
                prevThreads = Core.getNumThreads();
                int wantThreads = Math.Max(2, Environment.ProcessorCount - 2);
                if (wantThreads != prevThreads)
                    Core.setNumThreads(wantThreads);
            }
            catch
            {
                // A value of -1 tells the finally block not to restore a thread count, since the
                // original could not be read or set.
                prevThreads = -1;
            }
            swPhase.Start();

            MediaPipePersonDetector personDetector = null;
            MediaPipePoseEstimator poseEstimator = null;
            int framesRead = 0;
            int framesPosed = 0;
            int overlaysSaved = 0;
            var recs = new List<FrameRec>();
            // The six document keyframes are reset to -1 on every run, so bodyKf in pose.json
            // shows -1 for any slot that nothing later in the run assigns.
            s_docKf = new int[] { -1, -1, -1, -1, -1, -1 };
            s_docFaceOn = false;
            s_docFaceRatio = 0f;
            try
            {
                // If either constructor throws, the finally block disposes whichever model was
                // already created and the exception leaves the method.
                personDetector = new MediaPipePersonDetector(personPath, 0.3f, PersonScore, PersonTopK, Dnn.DNN_BACKEND_OPENCV, Dnn.DNN_TARGET_CPU);
                poseEstimator = new MediaPipePoseEstimator(posePath, PoseConf, Dnn.DNN_BACKEND_OPENCV, Dnn.DNN_TARGET_CPU);
                // The ordinal sort gives frame order by file-name characters, which matches
                // numeric order only when the indices in the names have the same width.
                string[] files = Directory.GetFiles(folder, "frame_*.jpg");
                Array.Sort(files, StringComparer.Ordinal);
                // A stride of 0 or less is treated as 1. With a stride of 3, files 0, 3, 6… are
                // processed and the rest are skipped entirely.
                int stride = Math.Max(1, cfg.analyzeStride);
                long readMs = 0, personMs = 0, poseMs = 0, clubMs = 0, overlayMs = 0, landmarkMs = 0, jsonMs = 0, prevGrayMs = 0, boxCloneMs = 0, loopMs = 0, cleanupMs = 0;
                var frameSw = new Stopwatch();
                var sw = new Stopwatch();
                SetHsvWindow(info.impactIndex, info.actualFps);
                // prevGray may point either at ownedPrevGray or at a Mat returned by SeedGrayRot.
                // Only ownedPrevGray is disposed by this method.
                Mat prevGray = null;
                Mat ownedPrevGray = null;
                // prevGrayIdx records which frame index prevGray came from, so the motion estimate
                // is only used when the previous gray image belongs to the immediately preceding
                // index.
                int prevGrayIdx = int.MinValue;
                Mat cachedBox = null;
                // Starts high so the reuse counter can never allow a cached box before the first
                // detection; a null cachedBox also forces detection.
                int framesSinceDetect = 999;
                bool poseLost = false;
                MediaPipePoseEstimator.ScreenLandmark[] prevLandmarks = null;

                for (int fi = 0; fi < files.Length; fi += stride)
                {
                    frameSw.Restart();
                    // ParseIndex supplies the numeric index from the file name. A negative result
                    // is never treated as the impact frame.
                    int idx = ParseIndex(files[fi]);
                    bool isImpact = idx >= 0 && idx == info.impactIndex;
                    sw.Restart();
                    Mat frame = Imgcodecs.imread(files[fi]);
                    // An unreadable or empty image is disposed and skipped without being counted
                    // in framesRead.
                    if (frame == null || frame.empty())
                    {
                        if (frame != null)
                            frame.Dispose();
                        continue;
                    }
                    // Rotation is in place. Any rotateDeg other than 90, 180 or 270 leaves the
                    // frame as read. All landmarks and club points below are in this rotated
                    // frame's coordinates, whose size is stored as rotW and rotH.
                    if (rotateDeg == 90) Core.rotate(frame, frame, Core.ROTATE_90_CLOCKWISE);
                    else if (rotateDeg == 180) Core.rotate(frame, frame, Core.ROTATE_180);
                    else if (rotateDeg == 270) Core.rotate(frame, frame, Core.ROTATE_90_COUNTERCLOCKWISE);
                    sw.Stop();
                    readMs += sw.ElapsedMilliseconds;
                    framesRead++;

                    // 사람 박스는 5프레임마다 재검출, 그 사이에는 직전 박스를 재사용한다.
                    Mat persons = null;
                    bool fromCache = false;
                    // Trace: a detection sets the counter to 0, the next five processed frames
                    // reuse the box (counter 1 to 5), and the sixth runs detection again. A frame
                    // whose pose was lost also forces detection on the next frame.
                    if (cachedBox == null || cachedBox.empty() || poseLost || framesSinceDetect >= 5)
                    {
                        sw.Restart();
                        persons = personDetector.infer(frame);
                        sw.Stop();
                        personMs += sw.ElapsedMilliseconds;
                        framesSinceDetect = 0;
                    }
                    else
                    {
                        sw.Restart();
                        persons = cachedBox.clone();
                        sw.Stop();
                        boxCloneMs += sw.ElapsedMilliseconds;
                        fromCache = true;
                        framesSinceDetect++;
                    }
                    // If detection found nobody, the last good box is reused and marked as cached,
                    // so the enlarged-box retry below can still run for this frame.
                    if ((persons == null || persons.rows() == 0) && cachedBox != null && !cachedBox.empty())
                    {
                        if (persons != null)
                            persons.Dispose();
                        persons = cachedBox.clone();
                        fromCache = true;
                    }
                    // With no box at all, pose is skipped for this frame and the next frame is
                    // forced to detect.
                    if (persons == null || persons.rows() == 0)
                        poseLost = true;

                    if (persons != null && persons.rows() > 0)
                    {
                        sw.Restart();
                        // Only the first detected person row is used for pose.
                        List<Mat> poses = poseEstimator.infer(frame, persons.row(0), false, false);
                        sw.Stop();
                        poseMs += sw.ElapsedMilliseconds;
                        Mat pose = poses != null && poses.Count > 0 ? poses[0] : null;
                        // The retry only happens for cached boxes, which may no longer fit the
                        // moving body. The enlarge factor is raised for one call and then set back
                        // to 1.0, so later infer calls run with that value.
                        if ((pose == null || pose.empty() || pose.rows() < 317) && fromCache)
                        {
                            poseEstimator.PERSON_BOX_PRE_ENLARGE_FACTOR = 1.6;
                            sw.Restart();
                            List<Mat> retry = poseEstimator.infer(frame, persons.row(0), false, false);
                            sw.Stop();
                            poseMs += sw.ElapsedMilliseconds;
                            poseEstimator.PERSON_BOX_PRE_ENLARGE_FACTOR = 1.0;
                            Mat retryPose = retry != null && retry.Count > 0 ? retry[0] : null;
                            if (retryPose != null && !retryPose.empty() && retryPose.rows() >= 317)
                                pose = retryPose;
                        }
                        // A pose is accepted only when it is non-empty and has at least 317 rows;
                        // the same test is applied to every pose result in this method.
                        bool poseOk = pose != null && !pose.empty() && pose.rows() >= 317;
                        // The cache is only refreshed from a freshly detected box that produced a
                        // valid pose, so a box that failed pose estimation is never cached.
                        if (poseOk && !fromCache)
                        {
                            if (cachedBox != null)
                                cachedBox.Dispose();
                            sw.Restart();
                            cachedBox = persons.clone();
                            sw.Stop();
                            boxCloneMs += sw.ElapsedMilliseconds;
                        }
                        // poseLost reflects only this frame and decides whether the next frame
                        // forces detection.
                        poseLost = !poseOk;
                        if (poseOk)
                        {
                            sw.Restart();
                            MediaPipePoseEstimator.EstimationData data = poseEstimator.getData(pose);
                            MediaPipePoseEstimator.ScreenLandmark[] lms = poseEstimator.getScreenLandmarks(data.landmarks_screen);
                            sw.Stop();
                            landmarkMs += sw.ElapsedMilliseconds;
                            // When the hands are above the shoulders, pose is re-run with a 1.5
                            // enlarge factor. A valid wider result replaces data and lms, but the
                            // overlay below still draws the first `pose` Mat.
                            if (ClubHeadEstimator.HandsAboveShoulders(lms))
                            {
                                poseEstimator.PERSON_BOX_PRE_ENLARGE_FACTOR = 1.5;
                                sw.Restart();
                                List<Mat> wide = poseEstimator.infer(frame, persons.row(0), false, false);
                                sw.Stop();
                                poseMs += sw.ElapsedMilliseconds;
                                poseEstimator.PERSON_BOX_PRE_ENLARGE_FACTOR = 1.0;
                                Mat widePose = wide != null && wide.Count > 0 ? wide[0] : null;
                                if (widePose != null && !widePose.empty() && widePose.rows() >= 317)
                                {
                                    data = poseEstimator.getData(widePose);
                                    lms = poseEstimator.getScreenLandmarks(data.landmarks_screen);
                                }
                            }

                            var club = default(ClubHeadEstimator.ClubEstimate);
                            sw.Restart();
                            // The first club pass runs only when club detection is on and DocV2 is
                            // off. The motion estimate needs the gray image of index idx-1; with a
                            // stride above 1 consecutive indices are not processed, so it falls
                            // through to the static Estimate.
                            if (cfg.detectClub && !DocV2)
                            {
                                if (prevGray != null && prevGrayIdx == idx - 1)
                                    club = ClubHeadEstimator.EstimateMotion(frame, prevGray, lms, cfg);
                                if (!club.found)
                                    club = ClubHeadEstimator.Estimate(frame, lms, cfg);
                                Vector2 prevHand, curHand;
                                // ApplyBlurLatest is applied only when a club was found and hand
                                // means exist for both this frame and the previous posed frame.
                                // prevLandmarks is updated only inside this branch.
                                if (club.found && lms != null && prevLandmarks != null && HandMean(prevLandmarks, out prevHand) && HandMean(lms, out curHand))
                                    ClubHeadEstimator.ApplyBlurLatest(ref club, prevHand, curHand, 0f);
                                prevLandmarks = lms;
                            }
                            sw.Stop();
                            clubMs += sw.ElapsedMilliseconds;

                            long ts;
                            // A frame index missing from the timestamp table leaves ts at 0.
                            info.ts.TryGetValue(idx, out ts);
                            var rec = new FrameRec
                            {
                                idx = idx,
                                ts = ts,
                                impact = isImpact,
                                conf = data.confidence,
                                lmJson = BuildLmJson(lms),
                                rotW = frame.cols(),
                                rotH = frame.rows(),
                                clubFound = club.found,
                                file = files[fi],
                                screenLm = lms
                            };
                            // The direction is the unit vector from grip to head. Example: grip
                            // (100,200) and head (100,260) give dx 0, dy 60, len 60 and dir (0,1).
                            // If len ≤ 1, the direction defaults to (0,1), pointing straight down
                            // the image.
                            if (club.found)
                            {
                                float dx = club.hx - club.gx;
                                float dy = club.hy - club.gy;
                                float len = Mathf.Sqrt(dx * dx + dy * dy);
                                rec.gx = club.gx;
                                rec.gy = club.gy;
                                rec.dirX = len > 1f ? dx / len : 0f;
                                rec.dirY = len > 1f ? dy / len : 1f;
                                rec.lenMeasured = len;
                                rec.lenFinal = len;
                                rec.cf = club.conf;
                                rec.method = club.method;
                                rec.scaleS = club.scaleS;
                            }
                            recs.Add(rec);
                            framesPosed++;

                            if (cfg.saveOverlay)
                            {
                                sw.Restart();
                                // The overlay is a transparent 4-channel canvas of the rotated
                                // size. After drawing, it is rotated by the inverse turn so the
                                // PNG lines up with the unrotated source image.
                                Mat overlay = new Mat(frame.rows(), frame.cols(), CvType.CV_8UC4, new Scalar(0, 0, 0, 0));
                                try
                                {
                                    poseEstimator.visualize(overlay, pose, false, true, 0L);
                                    if (rotateDeg == 90) Core.rotate(overlay, overlay, Core.ROTATE_90_COUNTERCLOCKWISE);
                                    else if (rotateDeg == 180) Core.rotate(overlay, overlay, Core.ROTATE_180);
                                    else if (rotateDeg == 270) Core.rotate(overlay, overlay, Core.ROTATE_90_CLOCKWISE);
                                    if (isImpact)
                                        Imgproc.rectangle(overlay, new Point(2, 2), new Point(overlay.cols() - 3, overlay.rows() - 3), new Scalar(0, 0, 255, 255), 6);
                                    // The name uses the frame index padded to four digits, e.g.
                                    // overlay_0007.png for index 7. overlaysSaved counts only
                                    // writes that reported success.
                                    if (Imgcodecs.imwrite(Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "overlay_{0:0000}.png", idx)), overlay))
                                        overlaysSaved++;
                                }
                                finally
                                {
                                    overlay.Dispose();
                                }
                                sw.Stop();
                                overlayMs += sw.ElapsedMilliseconds;
                            }
                        }
                        // All pose Mats from the first infer call are released here, including the
                        // one used for data and the overlay, after their last use.
                        if (poses != null)
                        {
                            foreach (Mat m in poses)
                            {
                                if (m != null)
                                    m.Dispose();
                            }
                        }
                    }
                    // The box is released every frame; cachedBox holds its own clone.
                    if (persons != null)
                        persons.Dispose();

                    sw.Restart();
                    // Gray and HSV seeding receive the rotated frame for every read frame,
                    // including frames where no pose was found.
                    Mat seededGray = SeedGrayRot(files[fi], frame);
                    SeedHsvRot(files[fi], idx, frame);
                    sw.Stop();
                    prevGrayMs += sw.ElapsedMilliseconds;
                    if (cfg.detectClub)
                    {
                        // If seeding returned nothing, a private gray copy is made. The previous
                        // owned copy is disposed first, so at most one owned gray Mat exists at a
                        // time. A seeded Mat is not disposed here.
                        if (seededGray == null)
                        {
                            if (ownedPrevGray != null)
                                ownedPrevGray.Dispose();
                            ownedPrevGray = new Mat();
                            Imgproc.cvtColor(frame, ownedPrevGray, Imgproc.COLOR_BGR2GRAY);
                            prevGray = ownedPrevGray;
                        }
                        else
                        {
                            prevGray = seededGray;
                        }
                        prevGrayIdx = idx;
                    }
                    sw.Restart();
                    frame.Dispose();
                    // The optional per-frame sleep falls inside cleanupMs, so that figure includes
                    // deliberate delay.
                    if (cfg.analyzeDelayMs > 0)
                        Thread.Sleep(cfg.analyzeDelayMs);
                    sw.Stop();
                    cleanupMs += sw.ElapsedMilliseconds;
                    frameSw.Stop();
                    loopMs += frameSw.ElapsedMilliseconds;
                }

                // The "미지" value in the log is loop time minus every measured bucket, i.e. time
                // spent in steps that no bucket covers.
                long measuredMs = readMs + personMs + poseMs + clubMs + overlayMs + landmarkMs + jsonMs + prevGrayMs + boxCloneMs + cleanupMs;
                phaseLog.Append("[루프 총 ").Append(loopMs).Append("ms / 미지 ").Append(loopMs - measuredMs)
                    .Append("ms / 정리+sleep ").Append(cleanupMs).Append("ms / 랜드마크 ").Append(landmarkMs)
                    .Append("ms / JSON ").Append(jsonMs).Append("ms / prevGray ").Append(prevGrayMs)
                    .Append("ms / 박스클론 ").Append(boxCloneMs).Append("ms / 읽기+회전 ").Append(readMs)
                    .Append("ms / person.infer ").Append(personMs).Append("ms / pose.infer ").Append(poseMs)
                    .Append("ms / 1차클럽 ").Append(clubMs).Append("ms / 오버레이 ").Append(overlayMs).Append("ms] ");
                // Loop-only resources are released before post-processing. prevGray is cleared
                // because it may still reference a seeded Mat.
                if (ownedPrevGray != null)
                {
                    ownedPrevGray.Dispose();
                    ownedPrevGray = null;
                }
                prevGray = null;
                if (cachedBox != null)
                    cachedBox.Dispose();
                markPhase("프레임루프");

                // 클럽 길이 보정: 앞쪽 포즈 프레임 8장에서 길이를 재서 75백분위를 쓴다.
                float lCal = 0f;
                // Calibration uses the first 8 posed frames by index, reloading each one as a
                // rotated gray image. Frames whose image cannot be loaded, whose calibration
                // throws, or whose length is ≤ 1 are dropped.
                List<FrameRec> calFrames = recs.Where(r => r.screenLm != null).OrderBy(r => r.idx).Take(8).ToList();
                var calLens = new List<float>();
                foreach (FrameRec rec in calFrames)
                {
                    Mat gray = GetGrayRot(rec.file, rotateDeg);
                    if (gray == null || gray.empty())
                        continue;
                    try
                    {
                        float len = ClubHeadEstimator.CalibrateLength(gray, rec.screenLm, cfg);
                        if (len > 1f)
                            calLens.Add(len);
                    }
                    catch { }
                }
                // At least two lengths are required. Index = round(0.75·(n−1)); e.g. sorted
                // [100,110,120,130,140] gives 0.75·4 = 3, so lCal = 130.
                if (calLens.Count >= 2)
                {
                    calLens.Sort();
                    lCal = calLens[Mathf.Clamp(Mathf.RoundToInt(0.75f * (calLens.Count - 1)), 0, calLens.Count - 1)];
                }

                // 발 랜드마크 중앙값이 화면 하단 근처인지(카메라가 낮은 경우).
                bool feetNearBottom = false;
                var footYs = new List<float>();
                int frameH = 0;
                foreach (FrameRec rec in recs)
                {
                    // frameH ends up as the height of the last record with a positive height.
                    if (rec.rotH > 0)
                        frameH = rec.rotH;
                    if (rec.screenLm == null)
                        continue;
                    float sum = 0f;
                    int count = 0;
                    foreach (int li in new int[] { 27, 28, 31, 32 })
                    {
                        // Only landmarks with presence above 0.4 contribute. A frame with none of
                        // the four points adds no value.
                        if (rec.screenLm[li].presence > 0.4f)
                        {
                            sum += rec.screenLm[li].y;
                            count++;
                        }
                    }
                    if (count > 0)
                        footYs.Add(sum / count);
                }
                // The median (upper middle for even counts) is compared with a band 40 pixels
                // above the frame bottom. Example: frameH 1920 and a median of 1890 give 1890 >
                // 1880, so feetNearBottom is true.
                if (footYs.Count > 0 && frameH > 0)
                {
                    footYs.Sort();
                    feetNearBottom = footYs[footYs.Count / 2] > frameH - 40f;
                }

                float lRef = lCal;
                // Reference frames are first-pass club results with enough confidence and a
                // measured length above 1.
                List<FrameRec> refFrames = recs.Where(r => r.clubFound && r.cf >= cfg.clubLenRefMinConf && r.lenMeasured > 1f).ToList();
                // With six or more such frames, their 75th percentile replaces lRef when there is
                // no calibration. It also replaces a calibrated lRef when the feet are near the
                // bottom and p75 lies between 1.08× and 1.6× of it. Example: lCal 300 and p75 350
                // qualify, since 324 < 350 < 480.
                if (refFrames.Count >= 6)
                {
                    List<float> lens = refFrames.Select(r => r.lenMeasured).OrderBy(v => v).ToList();
                    float p75 = lens[Mathf.Clamp(Mathf.RoundToInt(0.75f * (lens.Count - 1)), 0, lens.Count - 1)];
                    if (lRef <= 1f)
                        lRef = p75;
                    else if (feetNearBottom && p75 > lRef * 1.08f && p75 < lRef * 1.6f)
                        lRef = p75;
                }
                else if (lRef <= 1f)
                {
                    // With fewer than six reference frames and no calibration, lRef becomes 1.4 ×
                    // the median scaleS of those frames. If no frame has scaleS > 1, lRef stays at
                    // or below 1, which disables the steps guarded by lRef > 1.
                    List<float> scales = refFrames.Select(r => r.scaleS).Where(v => v > 1f).OrderBy(v => v).ToList();
                    if (scales.Count > 0)
                        lRef = 1.4f * scales[scales.Count / 2];
                }

                if (info.impactIndex >= 0)
                {
                    // The refined impact may only be capped from above. Example: at 240 fps,
                    // round(0.025·240) = 6, so it may not exceed impactIndex + 6; at 30 fps the
                    // cap is impactIndex + 1. The new value is used by every later step and
                    // written to pose.json.
                    int refined = RefineImpactHandsBetweenLegs(recs, info.impactIndex, info.actualFps, lRef);
                    if (s_kfRefine && info.actualFps > 0)
                    {
                        int maxImpact = info.impactIndex + Mathf.Max(1, Mathf.RoundToInt(0.025f * info.actualFps));
                        if (refined > maxImpact)
                            refined = maxImpact;
                    }
                    if (refined != info.impactIndex)
                        info.impactIndex = refined;
                }

                if (DocV2)
                {
                    markPhase("lCal+lRef");
                    // In DocV2 mode, the club stage returns the lRef used for the rest of the run.
                    lRef = DocV2ClubAtKeyframes(recs, info, folder, lRef, rotateDeg);
                    markPhase("docV2Club");
                    phaseLog.Append(s_docNote);
                }

                if (!DocV2 && lRef > 1f)
                {
                    // 임팩트에서 가까운 프레임부터(거리 0~2) 클럽 앵커를 잡는다.
                    bool anchored = false;
                    // Frames are tried at distances 0, 1 and 2 from impact. All frames at one
                    // distance are processed, so both neighbours can be anchored at distance 1,
                    // and the search stops after the first distance that anchors anything. With no
                    // impact index, d is int.MaxValue and nothing is anchored.
                    for (int dist = 0; dist <= 2 && !anchored; dist++)
                    {
                        foreach (FrameRec rec in recs)
                        {
                            if (rec.screenLm == null)
                                continue;
                            int d = info.impactIndex >= 0 ? Math.Abs(rec.idx - info.impactIndex) : int.MaxValue;
                            if (d != dist)
                                continue;
                            Mat gray = GetGrayRot(rec.file, rotateDeg);
                            // An empty gray image is treated like a missing one, which skips all
                            // estimation for the frame.
                            if (gray != null && gray.empty())
                                gray = null;
                            Vector2 grip = Vector2.zero;
                            Vector2 head = Vector2.zero;
                            float angle = 0f;
                            bool found = false;
                            string method = "";
                            float conf = 0.5f;
                            try
                            {
                                if (gray != null)
                                {
                                    // The ground-contact estimate is tried first; only if it fails
                                    // does the ring/grip-line estimate run. That estimate reports
                                    // through `ring` which of its two methods produced the result
                                    // and sets conf from constants accordingly.
                                    found = ClubHeadEstimator.GroundHeadAt(gray, rec.screenLm, lRef, out grip, out head, out angle);
                                    if (found)
                                    {
                                        method = "ground";
                                        conf = 0.85f;
                                    }
                                    else
                                    {
                                        bool ring;
                                        found = ClubHeadEstimator.RingHead(gray, rec.screenLm, cfg, lRef, out grip, out head, out angle, out ring);
                                        method = ring ? "ring" : "gripline";
                                        conf = ring ? PoseConf : PersonScore;
                                    }
                                    // At the impact frame itself, the vertical-head estimate
                                    // overrides when nothing was found or the shaft angle is more
                                    // than LAG_TOL_DEG from 90°. Example: angle 120 gives
                                    // DeltaAngle 30, which is compared against that tolerance.
                                    if (dist == 0 && (!found || Mathf.Abs(Mathf.DeltaAngle(angle, 90f)) > LAG_TOL_DEG))
                                    {
                                        Vector2 vGrip, vHead;
                                        float vAngle;
                                        if (ImpactVerticalHead(gray, rec.screenLm, lRef, out vGrip, out vHead, out vAngle))
                                        {
                                            grip = vGrip;
                                            head = vHead;
                                            angle = vAngle;
                                            found = true;
                                            method = "impactV";
                                            conf = 0.85f;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception is recorded under the label "cacheSite6" and,
                                // unless a result was already set, the frame is skipped.
                                PassErr("cacheSite6", ex);
                            }
                            if (!found)
                                continue;
                            float sx = head.x - grip.x;
                            float sy = head.y - grip.y;
                            float slen = Mathf.Sqrt(sx * sx + sy * sy);
                            // A result shorter than about one pixel is not used. A valid anchor
                            // overwrites any first-pass club values on the record.
                            if (slen > 1f)
                            {
                                rec.clubFound = true;
                                // anchored marks the frame as an anchor; later smoothing and the length snap
                                // skip these frames.
                                rec.anchored = true;
                                rec.gx = grip.x;
                                rec.gy = grip.y;
                                rec.dirX = sx / slen;
                                rec.dirY = sy / slen;
                                rec.lenMeasured = slen;
                                rec.lenFinal = slen;
                                rec.snapped = false;
                                rec.cf = conf;
                                rec.method = method;
                                anchored = true;
                            }
                        }
                    }
                    markPhase("lCal+lRef");
                    // Sequence tracking runs only outside DocV2 and only when a usable lRef
                    // exists, starting from whatever anchors were set above.
                    TrackClubSequence(recs, info.impactIndex, lRef, rotateDeg);
                    markPhase("TrackClubSequence");
                }

                if (!DocV2)
                {
                    // 샤프트 각도를 ±2프레임 중앙값으로 평활화.
                    List<FrameRec> clubRecs = recs.Where(r => r.clubFound).OrderBy(r => r.idx).ToList();
                    // Angles are measured from the +y axis: dir (0,1) gives 0° and (1,0) gives
                    // 90°. The writes below use sin for x and cos for y to invert this. theta is
                    // captured before smoothing, so updated frames do not feed into their
                    // neighbours' medians.
                    Dictionary<int, float> theta = clubRecs.ToDictionary(r => r.idx, r => Mathf.Atan2(r.dirX, r.dirY) * Mathf.Rad2Deg);
                    foreach (FrameRec cur in clubRecs)
                    {
                        // Anchored frames and the "sweep" and "pin" methods keep their own
                        // direction.
                        if (cur.anchored || cur.method == "sweep" || cur.method == "pin")
                            continue;
                        float own = theta[cur.idx];
                        // Neighbours are unwrapped around the frame's own angle so the ±180° seam
                        // does not split the median. Example: own 179° and neighbour −179° becomes
                        // 181°. The frame itself is included, and even counts take the upper
                        // middle.
                        List<float> near = clubRecs.Where(o => Math.Abs(o.idx - cur.idx) <= 2)
                            .Select(o => own + Mathf.DeltaAngle(own, theta[o.idx]))
                            .OrderBy(v => v)
                            .ToList();
                        float med = near[near.Count / 2];
                        cur.dirX = Mathf.Sin(med * Mathf.Deg2Rad);
                        cur.dirY = Mathf.Cos(med * Mathf.Deg2Rad);
                    }
                }

                // Example: at 240 fps the window is round(28.8) = 29 frames; without a frame rate
                // it is 8. Because && binds tighter than ||, the test reads (impact known and
                // inside the window) or method "pin".
                int impactWin = info.actualFps > 0 ? Mathf.RoundToInt(0.12f * info.actualFps) : 8;
                foreach (FrameRec rec in recs)
                {
                    if (!rec.clubFound || rec.anchored)
                        continue;
                    if (info.impactIndex >= 0 && Math.Abs(rec.idx - info.impactIndex) <= impactWin || rec.method == "pin")
                    {
                        // Example: lRef 300, measured 240 and a tolerance of 0.1 give 60/300 = 0.2
                        // > 0.1, so the length snaps to 300.
                        if (lRef > 1f && Mathf.Abs(rec.lenMeasured - lRef) / lRef > cfg.clubLenSnapTol)
                        {
                            rec.lenFinal = lRef;
                            rec.snapped = true;
                        }
                    }
                    else
                    {
                        // Outside the impact window, a measured image extent above 28% of lRef
                        // wins, capped at lRef. The result counts as snapped only when it is below
                        // 97% of lRef. Otherwise the same tolerance snap as near impact applies.
                        float extent = MeasureExtentForFrame(rec, rotateDeg, lRef);
                        if (extent > 0.28f * lRef)
                        {
                            rec.lenFinal = Mathf.Min(extent, lRef);
                            rec.snapped = rec.lenFinal < lRef * 0.97f;
                        }
                        else if (lRef > 1f && Mathf.Abs(rec.lenMeasured - lRef) / lRef > cfg.clubLenSnapTol)
                        {
                            rec.lenFinal = lRef;
                            rec.snapped = true;
                        }
                    }
                }

                // These passes run in this fixed order on the shared records, each using the
                // current impact index and lRef.
                FinishTrailShoulder(recs, info.impactIndex, lRef, rotateDeg);
                ImpactExtendToGround(recs, info.impactIndex, lRef);
                ComputeTopIdx(recs, info.impactIndex);
                // Color statistics and the pass-error list are emptied here. The summary and
                // pass_errors.txt therefore reflect only calls from this point on, not the
                // anchoring errors recorded earlier.
                ClubHeadEstimator.ResetColorStats();
                s_passErr.Clear();
                RefineWindowShaftBlur(recs, info.impactIndex, lRef, rotateDeg, info.actualFps);
                markPhase("RefineWindowShaftBlur");
                phaseLog.Append("[블러내역 그레이 ").Append(WsGrayMs).Append("ms / 읽기+HSV ").Append(WsHsvMs)
                    .Append("ms / 모션스캔 ").Append(WsMotionMs).Append("ms / 스캔 ").Append(WsScanMs).Append("ms] ");
                DownHeadByMotion(recs, info.impactIndex, lRef, rotateDeg, info.actualFps);
                ImpactHandsExtension(recs, info.impactIndex, lRef, rotateDeg);
                FinishSharpMeasure(recs, info.impactIndex, lRef, rotateDeg);
                AddressFootCenter(recs, info.impactIndex, info.actualFps, lRef);
                if (s_kfRefine)
                    TopPhysicalFix(recs, info.impactIndex, info.actualFps, lRef, rotateDeg);

                if (!DocV2 && lRef > 1f && info.impactIndex >= 0)
                {
                    // Near impact, a club shorter than 85% of lRef is raised to lRef, except for
                    // "pin" frames and frames where the hands are above the shoulders. The window
                    // is RATIO_IMPACT_TOL × fps, or 30 frames without a frame rate.
                    int tol = info.actualFps > 0 ? Mathf.RoundToInt(RATIO_IMPACT_TOL * info.actualFps) : 30;
                    foreach (FrameRec rec in recs)
                    {
                        if (!rec.clubFound || rec.method == "pin" || Math.Abs(rec.idx - info.impactIndex) > tol)
                            continue;
                        if (rec.screenLm != null && ClubHeadEstimator.HandsAboveShoulders(rec.screenLm))
                            continue;
                        if (rec.lenFinal < 0.85f * lRef)
                        {
                            rec.lenFinal = lRef;
                            rec.snapped = true;
                        }
                    }
                }

                CultureInfo inv = CultureInfo.InvariantCulture;
                // JSON is assembled by hand in invariant culture so decimals always use a period.
                // The header records rotation, impact, lengths, DocV2 flags and the six document
                // keyframes.
                var json = new StringBuilder(1048576);
                json.Append("{\n\"rotateDeg\": ").Append(rotateDeg)
                    .Append(",\n\"impactIndex\": ").Append(info.impactIndex)
                    .Append(",\n\"actualFps\": ").Append(info.actualFps)
                    .Append(",\n\"lRef\": ").Append(lRef.ToString("F1", inv))
                    .Append(",\n\"lCal\": ").Append(lCal.ToString("F1", inv))
                    .Append(",\n\"docV2\": ").Append(DocV2 ? "true" : "false")
                    .Append(",\n\"faceOn\": ").Append(s_docFaceOn ? "true" : "false")
                    .Append(",\n\"faceOnRatio\": ").Append(s_docFaceRatio.ToString("F2", inv))
                    .Append(",\n\"leadLeft\": ").Append(s_docLeadLeft ? "true" : "false")
                    .Append(",\n\"bodyKf\": {\"address\": ").Append(s_docKf[0])
                    .Append(", \"top\": ").Append(s_docKf[1])
                    .Append(", \"down\": ").Append(s_docKf[2])
                    .Append(", \"impact\": ").Append(s_docKf[3])
                    .Append(", \"follow\": ").Append(s_docKf[4])
                    .Append(", \"finish\": ").Append(s_docKf[5]).Append("}")
                    .Append(",\n\"frames\": [\n");

                // 어드레스 구간 헤드 위치 중앙값 = 공 위치 추정.
                float ballX = -1f;
                float ballY = -1f;
                var headXs = new List<float>();
                var headYs = new List<float>();
                // The ball estimate uses the first LAG_SPAN club frames by index, taking head =
                // grip + dir × lenFinal. At least three are required. The x and y medians are
                // taken separately, so the point need not match any single frame.
                foreach (FrameRec early in recs.Where(q => q.clubFound && q.lenFinal > 1f).OrderBy(q => q.idx).Take(LAG_SPAN))
                {
                    headXs.Add(early.gx + early.dirX * early.lenFinal);
                    headYs.Add(early.gy + early.dirY * early.lenFinal);
                }
                if (headXs.Count >= 3)
                {
                    headXs.Sort();
                    headYs.Sort();
                    ballX = headXs[headXs.Count / 2];
                    ballY = headYs[headYs.Count / 2];
                }

                // groundY is the median per-frame foot height over all posed frames, or 0 when no
                // foot point passed the presence test.
                float groundY = 0f;
                var groundYs = new List<float>();
                foreach (FrameRec rec in recs)
                {
                    if (rec.screenLm == null)
                        continue;
                    float sum = 0f;
                    int count = 0;
                    foreach (int li in new int[] { 27, 28, 31, 32 })
                    {
                        if (rec.screenLm[li].presence > 0.4f)
                        {
                            sum += rec.screenLm[li].y;
                            count++;
                        }
                    }
                    if (count > 0)
                        groundYs.Add(sum / count);
                }
                if (groundYs.Count > 0)
                {
                    groundYs.Sort();
                    groundY = groundYs[groundYs.Count / 2];
                }

                // On a duplicate index, the later record wins.
                var byIdx = new Dictionary<int, FrameRec>();
                foreach (FrameRec rec in recs)
                    byIdx[rec.idx] = rec;
                markPhase("중간처리");

                var rawHead = new Dictionary<int, Vector2>();
                foreach (FrameRec rec in recs)
                {
                    // The head position is captured before this loop's corrections and written as
                    // rhx/rhy, so the JSON shows head placement both before and after the
                    // remaining refinements.
                    float rawHx = rec.gx + rec.dirX * rec.lenFinal;
                    float rawHy = rec.gy + rec.dirY * rec.lenFinal;
                    if (!DocV2)
                    {
                        // Lengths more than 15% over lRef are cut back to lRef before the
                        // direction checks use lenFinal.
                        if (lRef > 1f && rec.lenFinal > 1.15f * lRef)
                            rec.lenFinal = lRef;

                        // 앞뒤 이웃 방향과 반대로 뒤집힌 샤프트는 되돌린다.
                        FrameRec nb;
                        // The nearest club frame up to 3 indices before and after is found. byIdx
                        // holds the same objects this loop edits, so an earlier neighbour is seen
                        // with any flip already applied.
                        bool hasPrev = false;
                        bool hasNext = false;
                        float prevDx = 0f, prevDy = 0f, nextDx = 0f, nextDy = 0f;
                        for (int k = 1; k <= 3 && !hasPrev; k++)
                        {
                            if (byIdx.TryGetValue(rec.idx - k, out nb) && nb.clubFound)
                            {
                                prevDx = nb.dirX;
                                prevDy = nb.dirY;
                                hasPrev = true;
                            }
                        }
                        for (int k = 1; k <= 3 && !hasNext; k++)
                        {
                            if (byIdx.TryGetValue(rec.idx + k, out nb) && nb.clubFound)
                            {
                                nextDx = nb.dirX;
                                nextDy = nb.dirY;
                                hasNext = true;
                            }
                        }
                        // Both neighbours must roughly agree (dot > 0.2). A frame is then flipped
                        // only when it points against their mean by a dot below −0.5. Example:
                        // prev (0,1), next (0.2,0.98), current (0,−1) gives a dot near −1, so the
                        // frame flips.
                        if (hasPrev && hasNext && prevDx * nextDx + prevDy * nextDy > 0.2f)
                        {
                            float mx = prevDx + nextDx;
                            float my = prevDy + nextDy;
                            float mlen = Mathf.Sqrt(mx * mx + my * my);
                            if (mlen > 0.001f)
                            {
                                mx /= mlen;
                                my /= mlen;
                                if (rec.dirX * mx + rec.dirY * my < -0.5f)
                                {
                                    rec.dirX = -rec.dirX;
                                    rec.dirY = -rec.dirY;
                                    rec.method += "+blurLatest";
                                }
                            }
                        }

                        // 임팩트 ±1프레임: 헤드는 공(또는 다리 중앙) 쪽을 향한다.
                        if (info.impactIndex > 0 && Mathf.Abs(rec.idx - info.impactIndex) <= 1 && rec.screenLm != null)
                        {
                            float aimX = 0f;
                            float aimY = GroundY(rec.screenLm);
                            bool haveBall = false;
                            if (ballX > 0f && ballY > 0f)
                            {
                                aimX = ballX;
                                aimY = ballY;
                                haveBall = true;
                            }
                            if ((haveBall || LegCenterX(rec.screenLm, out aimX)) && aimY > rec.gy)
                            {
                                float tipX = rec.gx + rec.dirX * rec.lenFinal;
                                float tipY = rec.gy + rec.dirY * rec.lenFinal;
                                float backX = rec.gx - rec.dirX * rec.lenFinal;
                                float backY = rec.gy - rec.dirY * rec.lenFinal;
                                float tipD2 = (tipX - aimX) * (tipX - aimX) + (tipY - aimY) * (tipY - aimY);
                                float backD2 = (backX - aimX) * (backX - aimX) + (backY - aimY) * (backY - aimY);
                                // The shaft flips when its back end is closer to the aim point
                                // than the tip by the RATIO_MIN factor on squared distances. At
                                // the exact impact frame, the direction is then pointed straight
                                // at the aim point.
                                if (backD2 < tipD2 * RATIO_MIN)
                                {
                                    rec.dirX = -rec.dirX;
                                    rec.dirY = -rec.dirY;
                                    rec.method += "+ballSide";
                                }
                                if (rec.idx == info.impactIndex)
                                {
                                    float toX = aimX - rec.gx;
                                    float toY = aimY - rec.gy;
                                    float toLen = Mathf.Sqrt(toX * toX + toY * toY);
                                    if (toLen > 0.001f)
                                    {
                                        rec.dirX = toX / toLen;
                                        rec.dirY = toY / toLen;
                                        rec.method += "+ballAim";
                                    }
                                }
                            }
                        }

                        // 헤드가 바닥선 아래로 파고들면 길이를 자른다.
                        if (groundY > 1f && rec.lenFinal > 1f && rec.dirY > 0.05f && rec.gy + rec.dirY * rec.lenFinal - (groundY + BG_W0) > 0f)
                        {
                            float clamped = (groundY + BG_W0 - rec.gy) / rec.dirY;
                            if (clamped > 0.35f * rec.lenFinal)
                            {
                                rec.lenFinal = clamped;
                                rec.method += "+gndClamp";
                            }
                        }
                    }
                    rawHead[rec.idx] = new Vector2(rawHx, rawHy);
                }
                markPhase("본추출+1차검출");

                // The image refinement, lag rules and gates run in this order. posConf is filled
                // and re-read across them, and the position gate runs three times so each later
                // rule is followed by a fresh gate.
                RefineAnglesByImage(recs, info, lRef, rotateDeg);
                markPhase("RefineAnglesByImage");
                ApplyLagRules(recs, info, lRef, rotateDeg);
                var posConf = new Dictionary<int, float>();
                ApplyPositionGate(recs, lRef, posConf);
                markPhase("Lag+PosGate");
                ApplyClubEndGate(recs, lRef, rotateDeg, posConf);
                markPhase("ApplyClubEndGate");
                ApplyLedHead(recs, lRef, rotateDeg, posConf);
                // Saturation and HSV caches are released once the LED step is done. Failures here
                // are ignored so the remaining gates still run.
                try { ClubHeadEstimator.ClearSatFrame(); } catch { }
                try { ClearHsvCache(); } catch { }
                ApplyPositionGate(recs, lRef, posConf);
                ApplyForwardRule(recs, posConf, info.impactIndex);
                ApplyBankRatio(recs, info.impactIndex, posConf);
                ApplyPositionGate(recs, lRef, posConf);
                markPhase("LED+Forward+Bank");
                RefineBlurredByBackground(recs, info, lRef, rotateDeg);
                markPhase("RefineBlurredByBackground");
                phaseLog.Append("[배경차분내역 캐시 ").Append(BgCacheMs).Append("ms(").Append(BgNeed)
                    .Append("장) / 후보수집 ").Append(BgCandMs).Append("ms / 규칙선택 ").Append(BgScanMs)
                    .Append("ms(").Append(BgTargets).Append("프레임)] ");

                bool first = true;
                foreach (FrameRec rec in recs)
                {
                    Vector2 raw;
                    if (!rawHead.TryGetValue(rec.idx, out raw))
                        raw = Vector2.zero;
                    // The head is recomputed from the final grip, direction and length after every
                    // refinement.
                    float hx = rec.gx + rec.dirX * rec.lenFinal;
                    float hy = rec.gy + rec.dirY * rec.lenFinal;
                    if (!first)
                        json.Append(",\n");
                    first = false;
                    json.Append("{\"i\":").Append(rec.idx)
                        .Append(",\"ts\":").Append(rec.ts)
                        .Append(",\"impact\":").Append(rec.impact ? "true" : "false")
                        .Append(",\"conf\":").Append(rec.conf.ToString("F3", inv))
                        .Append(",\"club\":");
                    if (rec.clubFound)
                    {
                        json.Append("{\"found\":true,\"gx\":").Append(rec.gx.ToString("F1", inv))
                            .Append(",\"gy\":").Append(rec.gy.ToString("F1", inv))
                            .Append(",\"hx\":").Append(hx.ToString("F1", inv))
                            .Append(",\"hy\":").Append(hy.ToString("F1", inv))
                            .Append(",\"len\":").Append(rec.lenFinal.ToString("F1", inv))
                            .Append(",\"snap\":").Append(rec.snapped ? "true" : "false")
                            .Append(",\"cf\":").Append(rec.cf.ToString("F2", inv))
                            .Append(",\"lms\":").Append(rec.lenMeasured.ToString("F1", inv))
                            .Append(",\"rhx\":").Append(raw.x.ToString("F1", inv))
                            .Append(",\"rhy\":").Append(raw.y.ToString("F1", inv))
                            .Append(",\"sS\":").Append(rec.scaleS.ToString("F1", inv))
                            .Append(",\"pc\":").Append((posConf.ContainsKey(rec.idx) ? posConf[rec.idx] : 0.5f).ToString("F2", inv))
                            .Append(",\"m\":\"").Append(rec.method).Append("\"}");
                    }
                    else
                    {
                        json.Append("{\"found\":false}");
                    }
                    json.Append(",\"lm\":[").Append(rec.lmJson).Append("]}");

                    // 오버레이에 클럽을 그릴지: 화면 밖 헤드·임팩트 근처 위로 솟은 헤드는 제외.
                    bool inFrame = true;
                    if (rec.clubFound && rec.rotW > 0 && rec.rotH > 0)
                    {
                        float marginX = 0.15f * rec.rotW;
                        float marginY = 0.15f * rec.rotH;
                        if (hx < -marginX || hx > rec.rotW + marginX || hy < -marginY || hy > rec.rotH + marginY)
                            inFrame = false;
                        if (!inFrame && (rec.anchored || rec.method == "kfBlur" || rec.method == "kfMot" || rec.method == "kfHead" || rec.method == "sweep" || rec.method == "pin"))
                            inFrame = true;
                    }
                    // Within the impact window, a head more than 0.15 × lRef above the grip
                    // (smaller y) is not drawn.
                    if (inFrame && rec.clubFound && info.impactIndex >= 0 && lRef > 1f)
                    {
                        int win = info.actualFps > 0 ? Mathf.RoundToInt(0.12f * info.actualFps) : 8;
                        if (Math.Abs(rec.idx - info.impactIndex) <= win && hy < rec.gy - 0.15f * lRef)
                            inFrame = false;
                    }
                    bool skipVertical = false;
                    // In DocV2 mode, near-vertical shafts (|dirY| > 0.5) are not drawn between top
                    // and impact, or between impact and finish. Address stands in when top is
                    // unset, and an unset finish leaves the follow-through open-ended.
                    if (DocV2 && rec.clubFound && s_docKf != null && s_docKf.Length >= 6 && s_docKf[3] > 0)
                    {
                        int fromKf = s_docKf[1] > 0 ? s_docKf[1] : s_docKf[0];
                        int impactKf = s_docKf[3];
                        int finishKf = s_docKf[5] > 0 ? s_docKf[5] : int.MaxValue;
                        bool downswing = rec.idx > fromKf && rec.idx < impactKf;
                        bool followThrough = rec.idx > impactKf && rec.idx < finishKf;
                        if ((downswing || followThrough) && Mathf.Abs(rec.dirY) > 0.5f)
                            skipVertical = true;
                    }
                    // Only frames whose pose overlay exists on disk are redrawn, and only when the
                    // club is anchored or its confidence reaches CEG_GATE.
                    if (cfg.saveOverlay && rec.clubFound && inFrame && !skipVertical && (rec.anchored || rec.cf >= CEG_GATE))
                    {
                        string overlayPath = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "overlay_{0:0000}.png", rec.idx));
                        if (File.Exists(overlayPath))
                        {
                            Mat img = Imgcodecs.imread(overlayPath, Imgcodecs.IMREAD_UNCHANGED);
                            try
                            {
                                // The overlay PNG was rotated back to the source orientation, so
                                // rotated-frame points are mapped back with InvRot before drawing.
                                Point gripPt = InvRot(rotateDeg, rec.rotW, rec.rotH, rec.gx, rec.gy);
                                Point headPt = InvRot(rotateDeg, rec.rotW, rec.rotH, hx, hy);
                                // The length check guards the two landmark reads that follow.
                                // Colors are BGRA: white hand-to-grip lines, a yellow shaft, a
                                // filled red head and a cyan grip.
                                if (rec.screenLm != null && rec.screenLm.Length > 16)
                                {
                                    if (rec.screenLm[15].presence > 0.5f)
                                    {
                                        Point wristL = InvRot(rotateDeg, rec.rotW, rec.rotH, rec.screenLm[15].x, rec.screenLm[15].y);
                                        Imgproc.line(img, wristL, gripPt, new Scalar(255, 255, 255, 255), 3);
                                    }
                                    if (rec.screenLm[16].presence > 0.5f)
                                    {
                                        Point wristR = InvRot(rotateDeg, rec.rotW, rec.rotH, rec.screenLm[16].x, rec.screenLm[16].y);
                                        Imgproc.line(img, wristR, gripPt, new Scalar(255, 255, 255, 255), 3);
                                    }
                                }
                                Imgproc.line(img, gripPt, headPt, new Scalar(0, 255, 255, 255), 3);
                                Imgproc.circle(img, headPt, 10, new Scalar(0, 0, 255, 255), -1);
                                Imgproc.circle(img, gripPt, 5, new Scalar(255, 255, 0, 255), -1);
                                Imgcodecs.imwrite(overlayPath, img);
                            }
                            finally
                            {
                                img.Dispose();
                            }
                        }
                    }
                }
                json.Append("\n]\n}\n");
                markPhase("오버레이+JSON");
                // The pose.json write is not guarded, so a failure here propagates after the
                // finally cleanup. The two text files below swallow write errors.
                File.WriteAllText(Path.Combine(folder, "pose.json"), json.ToString());

                string summary = "총 " + totalSw.ElapsedMilliseconds + "ms (" + recs.Count + "프레임) | [제외 탑f" + s_topIdx
                    + " 이전 보정스킵 " + s_preSkipped + "회 / HSV창 " + s_hsvWinLo + "~끝 " + s_hsvCache.Count
                    + "장 / " + ClubHeadEstimator.ColorStats() + "]" + phaseLog.ToString();
                try
                {
                    File.WriteAllText(Path.Combine(folder, "analyze_phases.txt"), summary);
                }
                catch { }
                try
                {
                    // An empty error list is written as a single placeholder line so the file
                    // always has content.
                    File.WriteAllLines(Path.Combine(folder, "pass_errors.txt"), s_passErr.Count > 0 ? s_passErr.ToArray() : new string[] { "(예외 없음)" });
                }
                catch { }
            }
            finally
            {
                // Every cleanup step has its own try, so one failure does not skip the rest. The
                // thread count is restored only if it was read successfully.
                if (personDetector != null)
                    personDetector.dispose();
                if (poseEstimator != null)
                    poseEstimator.dispose();
                try { Thread.CurrentThread.Priority = prevPriority; } catch { }
                try
                {
                    if (prevThreads > 0)
                        Core.setNumThreads(prevThreads);
                }
                catch { }
                try { ClearGrayCache(); } catch { }
                try { ClubHeadEstimator.ClearSatFrame(); } catch { }
                try
                {
                    if (s_satScratch != null)
                    {
                        s_satScratch.Dispose();
                        s_satScratch = null;
                    }
                }
                catch { }
                try { ClearHsvCache(); } catch { }
            }
            // The counts are returned only when the whole run finishes without an exception.
            return new int[] { framesRead, framesPosed, overlaysSaved };
        }
    }
}
