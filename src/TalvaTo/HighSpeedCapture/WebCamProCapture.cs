/*
 * Buffers webcam frames in memory as BGR OpenCV Mats alongside each frame's IMU time in
 * nanoseconds, then writes a chosen subset to disk as JPEGs with a timestamps.csv. Callers use it
 * in order. Configure and SetCenterSquare are optional, then StartAnalysisCapture sets the folder
 * and empties the buffer, and GrabFrame or GrabBgra runs once per new camera frame. After that,
 * StopAnalysisCapture computes ActualFps from wall-clock times, NearestIndexToImuSec locates the
 * impact frame, and SaveSelected writes files. The frames and imuTsNs lists grow in step so one
 * index addresses both, and every path out of SaveSelected empties them through ClearRing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// High-speed capture implementation backed by an OpenCVForUnity
    /// WebCamTextureToMatHelper (Unity WebCamTexture under the hood).
    ///
    /// The WebCamTexture target framerate cannot be pinned, so the real Hz is
    /// measured from per-frame wall-clock times:
    ///   actual_fps = (frameCount - 1) / (lastWallTime - firstWallTime)
    /// Each grabbed frame's IMU time is remembered so SaveSelected can write
    /// per-frame offsets relative to the first IMU timestamp
    /// (falling back to 1000/actual_fps ms steps when no IMU timestamp was available).
    ///
    /// Lifecycle: the caller drives pumping. Create the
    /// WebCamTextureToMatHelper, wait until IsPlaying(), then each Update when
    /// DidUpdateThisFrame(): call GrabFrame with helper.GetMat(). The
    /// 0/90/180/270 orientation is set on this instance and saved as the
    /// orientation CSV value.
    /// </summary>
    public class WebCamProCapture : IProCapture
    {
        /// <summary>
        /// Owns every Mat it holds, and entries are disposed only by ClearRing. Index i here
        /// matches index i in imuTsNs and the frame number in saved file names.
        /// </summary>
        private readonly List<Mat> frames = new List<Mat>();
        /// <summary>
        /// IMU time per frame in nanoseconds, or -1 when the caller passed no IMU time.
        /// </summary>
        private readonly List<long> imuTsNs = new List<long>();
        /// <summary>
        /// Wall-clock times of the first and latest buffered frame, -1 when empty;
        /// StopAnalysisCapture divides by their difference.
        /// </summary>
        private float firstWall = -1f;
        private float lastWall = -1f;
        private int cropOut = 640;
        private int jpegQuality = 85;
        private int maxFrames = 600;
        private bool centerSquare;
        private string saveFolder;
        private int orientation;
        private bool front;

        public event Action OnOpened;
        public event Action<int> OnClosed;
        public event Action<int> OnStoppedAndSaved;
        public event Action<string> OnFailed;
        public event Action<CapturedFrame> FrameReady;

        public bool IsSupported { get { return true; } }
        public bool IsCapturing { get; private set; }
        public int ActualFps { get; private set; }
        public int FrameCount { get { return frames.Count; } }
        /// <summary>outSize&gt;0 이면 프레임을 중앙 정사각형(outSize)으로 크롭.</summary>
        public void SetCenterSquare(int outSize)
        {
            // A zero or negative size turns cropping off but keeps the previous crop size.
            centerSquare = outSize > 0;
            if (outSize > 0) cropOut = outSize;
        }
        private Mat CropResize(OpenCVForUnity.CoreModule.Mat src)
        {
            // On a successful crop the full-size input is disposed and replaced; if the crop
            // helper returns null, the uncropped frame is kept.
            if (src == null || src.empty() || !centerSquare) return src;
            Mat sq = SgSquareCrop.Make(src, cropOut);
            if (sq == null) return src;
            src.Dispose();
            return sq;
        }

        // ------------------------------------------------------------------
        public void Configure(int maxFrames, int orientation, bool front)
        {
            if (maxFrames > 0) { this.maxFrames = maxFrames; }
            // Wraps any angle into 0..359, so -90 becomes 270 and 450 becomes 90.
            this.orientation = ((orientation % 360) + 360) % 360;
            this.front = front;
        }

        public void StartAnalysisCapture(CaptureConfig cfg, string folder)
        {
            saveFolder = folder;
            jpegQuality = cfg.jpegQuality;
            // A positive config limit overrides the cap set by Configure.
            if (cfg.MaxFrames > 0) { maxFrames = cfg.MaxFrames; }
            // Frames left from an earlier run are released so indices restart at 0.
            ClearRing();
            ActualFps = 0;
            IsCapturing = true;
            if (OnOpened != null) OnOpened();
        }

        /// <summary>
        /// Call when helper.IsPlaying() && helper.DidUpdateThisFrame().
        /// src = helper.GetMat() (not disposed here),
        /// srcFormat = the helper's outputColorFormat, imuSec = current IMU time
        /// (or -1), wallSec = Time.realtimeSinceStartup.
        /// </summary>
        public void GrabFrame(Mat src, WebCamTextureToMatHelper.ColorFormat fmt, float imuSec, float wallSec)
        {
            if (!IsCapturing || src == null || src.empty()) return;
            // Once the cap is reached, later frames are dropped and the earliest ones stay.
            if (frames.Count >= maxFrames) return;
            // The caller's Mat is converted into a new Mat, so the buffer never shares the
            // helper's frame.
            var bgr = new Mat();
            ToBgr(src, bgr, fmt);
            bgr = CropResize(bgr);
            frames.Add(bgr);
            imuTsNs.Add(imuSec >= 0f ? (long)(imuSec * 1e9) : -1L);
            // Only the first frame sets the start time; every frame moves the end time.
            if (frames.Count == 1) firstWall = wallSec;
            lastWall = wallSec;
        }

        private Mat _bgraWork, _bgrWork;
        private byte[] _exactBuf;
        private void DisposeWork()
        {
            if (_bgraWork != null) { _bgraWork.Dispose(); _bgraWork = null; }
            if (_bgrWork != null) { _bgrWork.Dispose(); _bgrWork = null; }
            _exactBuf = null;
        }
        /// <summary>BGRA 픽셀 버퍼 → BGR 링 버퍼.</summary>
        public void GrabBgra(byte[] bgra, int w, int h, float imuSec, float wallSec)
        {
            if (!IsCapturing || bgra == null || w <= 0 || h <= 0) return;
            if (frames.Count >= maxFrames) return;
            // Four bytes per pixel, so 640×480 needs 1,228,800 bytes. A shorter array is rejected.
            // A longer one has just its first need bytes copied into a reusable exact-size buffer
            // before being put into the Mat.
            int need = w * 4 * h;
            if (bgra.Length < need) return;
            byte[] work = bgra;
            if (bgra.Length != need)
            {
                if (_exactBuf == null || _exactBuf.Length != need) _exactBuf = new byte[need];
                Array.Copy(bgra, _exactBuf, need);
                work = _exactBuf;
            }
            // The BGRA and BGR work Mats are kept across calls and reallocated only when the frame
            // size changes or they were disposed.
            if (_bgraWork == null || _bgraWork.IsDisposed || _bgraWork.cols() != w || _bgraWork.rows() != h)
            {
                if (_bgraWork != null) _bgraWork.Dispose();
                _bgraWork = new Mat(h, w, CvType.CV_8UC4);
            }
            if (_bgrWork == null || _bgrWork.IsDisposed || _bgrWork.cols() != w || _bgrWork.rows() != h)
            {
                if (_bgrWork != null) _bgrWork.Dispose();
                _bgrWork = new Mat(h, w, CvType.CV_8UC3);
            }
            _bgraWork.put(0, 0, work);
            // BGRA → BGR.
            Imgproc.cvtColor(_bgraWork, _bgrWork, Imgproc.COLOR_BGRA2BGR);
            Mat bgr = centerSquare ? SgSquareCrop.Make(_bgrWork, cropOut) : null;
            // _bgrWork is overwritten on the next call of the same size, so the buffer must get
            // its own Mat: either the crop result or a clone.
            if (bgr == null) bgr = _bgrWork.clone();
            frames.Add(bgr);
            imuTsNs.Add(imuSec >= 0f ? (long)(imuSec * 1e9) : -1L);
            if (frames.Count == 1) firstWall = wallSec;
            lastWall = wallSec;
        }

        private static void ToBgr(Mat src, Mat dst, WebCamTextureToMatHelper.ColorFormat fmt)
        {
            switch (fmt)
            {
                case WebCamTextureToMatHelper.ColorFormat.RGBA:
                    Imgproc.cvtColor(src, dst, Imgproc.COLOR_RGBA2BGR);
                    break;
                case WebCamTextureToMatHelper.ColorFormat.BGRA:
                    Imgproc.cvtColor(src, dst, Imgproc.COLOR_BGRA2BGR);
                    break;
                case WebCamTextureToMatHelper.ColorFormat.BGR:
                    src.copyTo(dst);
                    break;
                case WebCamTextureToMatHelper.ColorFormat.RGB:
                    Imgproc.cvtColor(src, dst, Imgproc.COLOR_RGB2BGR);
                    break;
                case WebCamTextureToMatHelper.ColorFormat.GRAY:
                    Imgproc.cvtColor(src, dst, Imgproc.COLOR_GRAY2BGR);
                    break;
                default:
                    // Unknown formats fall back on channel count: four channels are read as RGBA,
                    // one as gray, and anything else is copied as is.
                    if (src.channels() == 4) Imgproc.cvtColor(src, dst, Imgproc.COLOR_RGBA2BGR);
                    else if (src.channels() == 1) Imgproc.cvtColor(src, dst, Imgproc.COLOR_GRAY2BGR);
                    else src.copyTo(dst);
                    break;
            }
        }

        public void StopAnalysisCapture()
        {
            IsCapturing = false;
            int n = frames.Count;
            // Frame rate is intervals over elapsed time: 151 frames between wall times 10.0 and
            // 15.0 give 150 / 5 = 30 fps. With fewer than two frames or no elapsed time it
            // defaults to 30. Stopping saves nothing, and frames stay buffered for SaveSelected.
            if (n >= 2 && lastWall > firstWall)
                ActualFps = Mathf.Max(1, Mathf.RoundToInt((n - 1) / (lastWall - firstWall)));
            else
                ActualFps = 30;
            if (OnClosed != null) OnClosed(n);
        }

        // ------------------------------------------------------------------
        /// <summary>IMU 시계로 주어진 임팩트 시각에 가장 가까운 프레임 인덱스(타임스탬프 없으면 -1).</summary>
        public int NearestIndexToImuSec(float imuSec)
        {
            // Frames without an IMU time are skipped, and with none stamped the result is -1.
            // Because the comparison is strict, the earlier index wins a tie.
            long ns = (long)(imuSec * 1e9);
            int best = -1;
            long bestD = long.MaxValue;
            for (int i = 0; i < imuTsNs.Count; i++)
            {
                if (imuTsNs[i] < 0) continue;
                long d = Math.Abs(imuTsNs[i] - ns);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
        public void SaveSelected(int impactIndex, int radius, int stride)
        {
            // A stride below 1 is treated as 1, which keeps every frame.
            stride = Mathf.Max(1, stride);
            int saved = 0;
            try
            {
                // saveFolder comes from StartAnalysisCapture; if it was never set, this call
                // throws and the failure is reported through OnFailed.
                Directory.CreateDirectory(saveFolder);
                int n = frames.Count;
                // 각 프레임 상대 시각(ns)의 기준.
                // IMU 타임스탬프가 하나라도 있으면 그 첫 값; 없으면 actual_fps 기반 폴백.
                long tsBase = -1;
                // Offsets are measured from the first frame that has an IMU time, even if earlier
                // frames had none.
                for (int i = 0; i < imuTsNs.Count; i++) { if (imuTsNs[i] >= 0) { tsBase = imuTsNs[i]; break; } }
                // Step used for frames without an IMU time: at 30 fps it is 33,333,333 ns, so
                // frame i gets i times that.
                long fallbackNs = (long)(1_000_000_000L / Mathf.Max(1, ActualFps));
                var sb = new StringBuilder(n * 24 + 64);
                // The CSV opens with two key/value rows for orientation, facing, impact index and
                // fps. Then comes one row per written frame: index, offset in ns, and 1 on the
                // impact frame, else 0.
                sb.Append("orientation,").Append(orientation).Append(",facing,").Append(front ? 1 : 0).Append('\n');
                sb.Append("impactIndex,").Append(impactIndex).Append(",actualFps,").Append(ActualFps).Append('\n');
                var jpgParams = new MatOfInt(Imgcodecs.IMWRITE_JPEG_QUALITY, jpegQuality);
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        // A frame is written if it lies within radius of the impact or falls on
                        // the stride grid. For example, impactIndex 100, radius 5 and stride 4
                        // write 0, 4, 8 and so on, plus every frame from 95 through 105. With
                        // impactIndex -1 only the grid is written.
                        bool inWindow = impactIndex >= 0 && Math.Abs(i - impactIndex) <= radius;
                        bool onGrid = (i % stride) == 0;
                        if (!inWindow && !onGrid) continue;
                        Mat f = frames[i];
                        if (f == null || f.empty()) continue;
                        // File names keep the buffer index padded to four digits, such as
                        // frame_0095.jpg, so skipped frames leave gaps in the numbering.
                        string p = Path.Combine(saveFolder, string.Format(CultureInfo.InvariantCulture,
                                                                          "frame_{0:0000}.jpg", i));
                        // A row is added only when the JPEG write succeeds, so the CSV lists
                        // exactly the files written.
                        if (Imgcodecs.imwrite(p, f, jpgParams))
                        {
                            long spfNs = imuTsNs[i] >= 0 && tsBase >= 0
                                ? imuTsNs[i] - tsBase
                                : (long)i * fallbackNs;
                            sb.Append(i).Append(',').Append(spfNs).Append(',').Append(i == impactIndex ? 1 : 0).Append('\n');
                            saved++;
                        }
                    }
                }
                finally
                {
                    jpgParams.Dispose();
                }
                File.WriteAllText(Path.Combine(saveFolder, "timestamps.csv"), sb.ToString());
            }
            catch (Exception ex)
            {
                // On any exception the buffer is still released and OnStoppedAndSaved is not
                // raised; timestamps.csv is missing if the failure came before it was written.
                if (OnFailed != null) OnFailed("save-exception:" + ex.Message);
                ClearRing();
                return;
            }
            // A successful save also empties the buffer, so a second SaveSelected finds no frames
            // and writes only the two header rows.
            ClearRing();
            if (OnStoppedAndSaved != null) OnStoppedAndSaved(saved);
        }

        /// <summary>
        /// Leaves ActualFps and IsCapturing unchanged; only the frame data, wall times and work
        /// buffers are reset.
        /// </summary>
        public void ClearRing()
        {
            for (int i = 0; i < frames.Count; i++)
                if (frames[i] != null) frames[i].Dispose();
            frames.Clear();
            imuTsNs.Clear();
            firstWall = -1f;
            lastWall = -1f;
            DisposeWork();
        }

        public void HandleNativeEvent(string msg)
        {
            // WebCamTexture has no native events. Parity no-op.
        }
    }
}
