/*
 * Rates one frame before capture. ClubHeadEstimator supplies a club length that decides whether
 * the club counts as visible. Canny edge density, measured in a band around the pose's bounding
 * box, gives a background-clutter percentage. Both feed an ok flag and a user message. Check does
 * the work. CheckFromFiles loads an image plus one frame's 33 landmarks from a pose JSON file
 * through the hand-rolled ParseLm, then formats Check's Result as one diagnostic line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnityExample.DnnModel;
using ML = OpenCVForUnityExample.DnnModel.MediaPipePoseEstimator;

namespace TalvaTo.HighSpeedCapture
{
    public static class PreCaptureQualityCheck
    {
        /// <summary>
        /// Threshold in percent of edge pixels in the sampled region; for example 30 edge pixels
        /// out of 2000 sampled gives exactly 1.5 and counts as high.
        /// </summary>
        public const float CLUTTER_WARN_PCT = 1.5f;

        /// <summary>
        /// Filled by Check; lCal and clutterPct stay 0 when their measurement is skipped, so a
        /// region that could not be sampled reads as no clutter.
        /// </summary>
        public struct Result
        {
            public bool clubVisible;
            public float lCal;
            public float clutterPct;
            public bool clutterHigh;
            public bool ok;
            public string message;
        }

        public static Result Check(Mat bgr, ML.ScreenLandmark[] lm, CaptureConfig cfg)
        {
            // Starts in the passing state, so bad input returns ok and an empty message rather
            // than blocking capture; the catch below also forces a pass.
            var R = new Result { clubVisible = true, ok = true, message = "" };
            try
            {
                // An empty frame or fewer than 33 landmarks returns that passing default without
                // measuring anything.
                if (bgr == null || bgr.empty() || lm == null || lm.Length < 33) return R;

                R.lCal = ClubHeadEstimator.CalibrateLength(bgr, lm, cfg);
                // A calibrated length of 1 pixel or less is read as no club found.
                R.clubVisible = R.lCal > 1f;

                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                int valid = 0;
                for (int i = 0; i < 33; i++)
                {
                    ML.ScreenLandmark p = lm[i];
                    // Landmarks with presence at or below 0.4 are left out of the body box.
                    if (p.presence <= 0.4f) continue;
                    if (p.x < minX) minX = p.x;
                    if (p.x > maxX) maxX = p.x;
                    if (p.y < minY) minY = p.y;
                    if (p.y > maxY) maxY = p.y;
                    valid++;
                }
                // Needs at least 10 usable landmarks and a box more than 10 pixels wide and tall;
                // otherwise clutterPct stays 0.
                if (valid >= 10 && maxX > minX + 10f && maxY > minY + 10f)
                {
                    int frameW = bgr.cols(), frameH = bgr.rows();
                    float bw = maxX - minX, bh = maxY - minY;
                    // The sampled region reaches 1.2 box widths to each side, half a box height
                    // above and a tenth below, clamped to the frame; e.g. box x 300..400, y
                    // 200..600 gives x 180..520 and y 0..640.
                    int rx0 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(minX - 1.2f * bw), 0, frameW - 1);
                    int rx1 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(maxX + 1.2f * bw), 0, frameW - 1);
                    int ry0 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(minY - 0.5f * bh), 0, frameH - 1);
                    int ry1 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(maxY + 0.1f * bh), 0, frameH - 1);
                    // An exclusion box 10% wider than the body and starting a tenth of the height
                    // above the top landmark is skipped, so the person's own edges are not
                    // counted; with the example above it covers x 290..410 from y 160 down.
                    int skx0 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(minX - 0.1f * bw), 0, frameW - 1);
                    int skx1 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(maxX + 0.1f * bw), 0, frameW - 1);
                    int sky1 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(minY - 0.1f * bh), 0, frameH - 1);

                    if (rx1 > rx0 + 4 && ry1 > ry0 + 4)
                    {
                        using (var gray = new Mat())
                        using (var edges = new Mat())
                        {
                            Imgproc.cvtColor(bgr, gray, Imgproc.COLOR_BGR2GRAY);
                            Imgproc.Canny(gray, edges, 40, 120);
                            // Copies the whole single-channel edge image once, indexed as y *
                            // frameW + x, so the loop reads bytes instead of calling into the Mat
                            // per pixel.
                            var buf = new byte[frameW * frameH];
                            edges.get(0, 0, buf);
                            long roiTot = 0, roiNz = 0;
                            for (int yy = ry0; yy <= ry1; yy++)
                            {
                                bool inBody = yy >= sky1;
                                int row = yy * frameW;
                                for (int xx = rx0; xx <= rx1; xx++)
                                {
                                    if (inBody && xx >= skx0 && xx <= skx1) continue;
                                    roiTot++;
                                    if (buf[row + xx] != 0) roiNz++;
                                }
                            }
                            // Requires more than 1000 sampled pixels; a smaller region leaves the
                            // percentage at 0.
                            if (roiTot > 1000) R.clutterPct = 100f * roiNz / roiTot;
                        }
                    }
                }

                R.clutterHigh = R.clutterPct >= CLUTTER_WARN_PCT;
                // Only a visible club with low clutter passes; the chain below picks one message
                // per failing combination and leaves it empty on pass.
                R.ok = R.clubVisible && !R.clutterHigh;
                if (!R.clubVisible && R.clutterHigh)
                    R.message = "클럽이 화면에 보이지 않고 배경이 복잡합니다. 깨끗한 배경에서 클럽 헤드가 보이게 다시 서 주세요.";
                else if (!R.clubVisible)
                    R.message = "클럽 헤드가 화면에 보이지 않습니다. 클럽이 공 뒤 바닥에 보이도록 구도를 잡아 주세요.";
                else if (R.clutterHigh)
                    R.message = "배경이 복잡해 클럽 인식 정확도가 떨어질 수 있습니다. 깨끗한 배경에서 촬영해 주세요.";
            }
            catch (Exception) { R.ok = true; R.clubVisible = true; R.clutterHigh = false; }
            return R;
        }

        public static string CheckFromFiles(string imagePath, string poseJsonPath, int frameIdx)
        {
            try
            {
                if (!File.Exists(imagePath) || !File.Exists(poseJsonPath))
                    return "ERR file missing";
                string json = File.ReadAllText(poseJsonPath);
                // Finds the frame by the literal text {"i":N, so "i" must be the record's first
                // key with no space after the colon; the chunk then ends at the first "]}" after
                // it.
                string key = "{\"i\":" + frameIdx + ",";
                int start = json.IndexOf(key, StringComparison.Ordinal);
                if (start < 0) return "ERR frame " + frameIdx + " not in pose.json";
                int end = json.IndexOf("]}", start, StringComparison.Ordinal);
                ML.ScreenLandmark[] lm = ParseLm(end > start ? json.Substring(start, end - start + 2) : json.Substring(start));
                if (lm == null) return "ERR lm parse";
                using (var bgr = Imgcodecs.imread(imagePath))
                {
                    // Runs with a default CaptureConfig rather than any live settings.
                    Result r = Check(bgr, lm, new CaptureConfig());
                    return string.Format(CultureInfo.InvariantCulture,
                        "ok={0} clubVisible={1} lCal={2:0.#} clutter={3:0.##}% high={4} msg={5}",
                        r.ok, r.clubVisible, r.lCal, r.clutterPct, r.clutterHigh, r.message);
                }
            }
            catch (Exception e) { return "ERR " + e.Message; }
        }

        /// <summary>
        /// Walks the "lm" array as consecutive bracketed groups, taking the first five floats of
        /// each as ScreenLandmark arguments; one unparsable number or a count other than 33 returns
        /// null.
        /// </summary>
        private static ML.ScreenLandmark[] ParseLm(string chunk)
        {
            try
            {
                int k = chunk.IndexOf("\"lm\":[", StringComparison.Ordinal);
                if (k < 0) return null;
                k += 6;
                var list = new List<ML.ScreenLandmark>(33);
                var f = new float[5];
                while (k < chunk.Length && list.Count < 33)
                {
                    int a = chunk.IndexOf('[', k);
                    if (a < 0) break;
                    int b = chunk.IndexOf(']', a);
                    if (b < 0) break;
                    string[] parts = chunk.Substring(a + 1, b - a - 1).Split(',');
                    if (parts.Length < 5) break;
                    for (int t = 0; t < 5; t++)
                        if (!float.TryParse(parts[t], NumberStyles.Float, CultureInfo.InvariantCulture, out f[t])) return null;
                    list.Add(new ML.ScreenLandmark(f[0], f[1], f[2], f[3], f[4]));
                    k = b + 1;
                }
                return list.Count == 33 ? list.ToArray() : null;
            }
            catch { return null; }
        }
    }
}
