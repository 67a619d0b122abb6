/*
 * Acts as a high-speed capture source backed by a recorded video file. StartAnalysisCapture opens
 * the file once to read its frame rate and frame count, clamps the requested range, and releases
 * the file. SaveSelected reopens the file, reads forward through that range, and writes the chosen
 * frames as JPEGs plus a timestamps.csv. The range fields and squareOut must be set beforehand,
 * and SaveSelected relies on the saveFolder, jpegQuality and ActualFps values set by
 * StartAnalysisCapture. Results and errors are reported through the events, not through return
 * values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.VideoioModule;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    public class VideoFileProCapture : IProCapture
    {
        public string VideoPath;

        private string saveFolder;
        private int squareOut;   // 0 = save frames as-is; >0 = square side (SgSquareCrop)

        public event Action OnOpened;
        public event Action<int> OnClosed;                       // frames in range
        public event Action<int> OnStoppedAndSaved;              // saved frame count
        public event Action<string> OnFailed;
        public event Action<CapturedFrame> FrameReady;           // not used for file path

        public bool IsSupported => true;
        public bool IsCapturing { get; private set; }
        public int ActualFps { get; private set; }               // used for timestamps.csv (SaveSelected)
        public double ReportedVideoFps { get; private set; }     // container CAP_PROP_FPS
        public int TotalVideoFrames { get; private set; }
        public int EffRangeLo { get; private set; }
        public int EffRangeHi { get; private set; }

        public int rangeStartFrame = -1;                 // -1 = from start
        public int rangeEndFrame = -1;                   // -1 = to end
        public int maxFramesCap = 2000;                  // safety against accidental whole-file grab
        private int jpegQuality = 85;

        /// <summary>Set the center-square side for the next SaveSelected (0 = save frames
        /// without square crop).</summary>
        public void SetCenterSquare(int outSize) { squareOut = outSize > 0 ? outSize : 0; }

        /// <summary>Open the trimmed range, measure fps + frame count (no frames saved).</summary>
        public void StartAnalysisCapture(CaptureConfig cfg, string folder)
        {
            saveFolder = folder;
            jpegQuality = cfg.jpegQuality;
            // Timestamps use the configured fps; the container's CAP_PROP_FPS is kept only in
            // ReportedVideoFps.
            ActualFps = cfg.fps;

            if (string.IsNullOrEmpty(VideoPath) || !File.Exists(VideoPath)) { OnFailed?.Invoke("video-not-found:" + VideoPath); return; }

            VideoCapture cap = null;
            try
            {
                cap = new VideoCapture(VideoPath);
                if (!cap.isOpened()) { OnFailed?.Invoke("video-open-failed (videoio/ffmpeg 미지원?)"); return; }
                ReportedVideoFps = cap.get(Videoio.CAP_PROP_FPS);
                TotalVideoFrames = (int)cap.get(Videoio.CAP_PROP_FRAME_COUNT);
                if (TotalVideoFrames <= 0) { OnFailed?.Invoke("video-frame-count-unknown"); return; }
                // Example: 300 frames with a range of -1 to 500 gives 0 to 299; an end below the
                // start is raised to the start.
                EffRangeLo = Mathf.Clamp(rangeStartFrame < 0 ? 0 : rangeStartFrame, 0, TotalVideoFrames - 1);
                EffRangeHi = Mathf.Clamp(rangeEndFrame < 0 ? TotalVideoFrames - 1 : rangeEndFrame, EffRangeLo, TotalVideoFrames - 1);
                // Example: 5000 frames from 100 to the end gives 100 to 4999, which is 4900
                // frames, so the range is cut to 100 to 2099.
                if (EffRangeHi - EffRangeLo + 1 > maxFramesCap) EffRangeHi = EffRangeLo + maxFramesCap - 1;   // cap length too
                IsCapturing = true;
                OnOpened?.Invoke();
            }
            catch (Exception e) { OnFailed?.Invoke("video-exception:" + e.Message); }
            finally { if (cap != null) cap.release(); }
        }

        /// <summary>
        /// Reports the inclusive range length, or 0 when the range is inverted.
        /// </summary>
        public void StopAnalysisCapture() { IsCapturing = false; OnClosed?.Invoke(EffRangeHi >= EffRangeLo ? (EffRangeHi - EffRangeLo + 1) : 0); }

        /// <summary>Write the range's frames as frame_NNNN.jpg (every frame within ±radius of
        /// impactIndex plus every stride-th frame) and timestamps.csv with per-frame
        /// timestamps t = idx*1e9/ActualFps.</summary>
        public void SaveSelected(int impactIndex, int radius, int stride)
        {
            stride = Mathf.Max(1, stride);
            int saved = 0;
            VideoCapture cap = null;
            try
            {
                Directory.CreateDirectory(saveFolder);
                cap = new VideoCapture(VideoPath);
                if (!cap.isOpened()) { OnFailed?.Invoke("video-reopen-failed"); return; }
                var csv = new StringBuilder((EffRangeHi - EffRangeLo + 1) * 24 + 64);
                csv.Append("orientation,0,facing,0\n");
                csv.Append("impactIndex,").Append(impactIndex).Append(",actualFps,").Append(ActualFps).Append('\n');
                // Example: ActualFps 240 gives 4166666 ns per frame after truncation; Math.Max
                // stops a zero fps from dividing by zero.
                long frameNs = (long)(1e9 / Math.Max(1, ActualFps));
                using (var jpegParams = new MatOfInt(Imgcodecs.IMWRITE_JPEG_QUALITY, jpegQuality))
                {
                    // Grabbing without decoding moves the reader to EffRangeLo; if the file ends
                    // first, EffRangeHi drops below the start and nothing is saved.
                    for (int i = 0; i < EffRangeLo; i++) { if (!cap.grab()) { EffRangeHi = i - 1; break; } }
                    for (int idx = EffRangeLo; idx <= EffRangeHi; idx++)
                    {
                        // Example: impact 120, radius 5 and stride 4 save frames 115 to 125 plus
                        // every index divisible by 4; a negative impactIndex keeps only the stride
                        // frames.
                        bool nearImpact = impactIndex >= 0 && Math.Abs(idx - impactIndex) <= radius;
                        bool onStride = (idx % stride) == 0;
                        if (!nearImpact && !onStride) { if (!cap.grab()) break; continue; }   // far from impact & off-stride: skip cheaply
                        using (var frame = new Mat())
                        {
                            // A failed read ends the loop, but the frames and CSV rows written
                            // before it are kept.
                            if (!cap.read(frame) || frame.empty()) break;
                            string fp = Path.Combine(saveFolder, string.Format(CultureInfo.InvariantCulture, "frame_{0:0000}.jpg", idx));
                            // If the square crop fails, Make returns null and the unmodified frame
                            // is written instead.
                            using (var sq = squareOut > 0 ? SgSquareCrop.Make(frame, squareOut) : null)
                                Imgcodecs.imwrite(fp, sq ?? frame, jpegParams);
                            // Each row holds the absolute frame index, the timestamp in ns, and 1
                            // on the impact frame or 0 otherwise.
                            csv.Append(idx).Append(',').Append(idx * frameNs).Append(',').Append(idx == impactIndex ? 1 : 0).Append('\n');
                            saved++;
                        }
                    }
                }
                File.WriteAllText(Path.Combine(saveFolder, "timestamps.csv"), csv.ToString());
            }
            catch (Exception e) { OnFailed?.Invoke("save-exception:" + e.Message); return; }
            finally { if (cap != null) cap.release(); }
            // Reached only when no exception occurred; a failed reopen or an exception raises
            // OnFailed instead.
            OnStoppedAndSaved?.Invoke(saved);
        }

        public void HandleNativeEvent(string msg) { /* no jni */ }
    }
}
