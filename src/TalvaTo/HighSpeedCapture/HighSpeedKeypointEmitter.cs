/*
 * Reads pose.json from a high-speed capture folder and takes six body keyframe indices from it.
 * For each index it loads the matching frame JPEG, pastes any overlay PNG of the same size,
 * rotates the frame for display, shrinks it to at most KP_MAX pixels on the long side, draws the
 * club line and the address head outline, and saves a PNG in a keypoints folder next to the
 * capture folder. All JSON reading is done by ordinal text searches in Num, Bool, ReadLmPresent
 * and ReadClub, which find a frame by its "{"i":N," prefix. Emit then writes meta.json and carries
 * over a body-gate block from any earlier meta.json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 분석 결과(pose.json)의 몸 키프레임 6개를 스윙 폴더의 keypoints/ 에 정지 이미지
    /// (1_address … 6_finish .png, 표시 방향으로 회전, 오버레이·클럽선 합성)로 쓰고,
    /// keypoints/meta.json(KeypointDisplay·SwingBodyGate·재생 프레임 생성기가 읽는 형식)을 만든다.
    /// </summary>
    public static class HighSpeedKeypointEmitter
    {
        private const string Tag = "[HSC-KP] ";
        /// <summary>
        /// PointNames and KfKeys line up by index, and index 3 is the impact slot that Emit may
        /// fill from impactIndex.
        /// </summary>
        public static readonly string[] PointNames = { "1_address", "2_top", "3_downswing", "4_impact", "5_follow", "6_finish" };
        private static readonly string[] KfKeys = { "address", "top", "down", "impact", "follow", "finish" };
        /// <summary>
        /// Longest side, in pixels, of each emitted PNG; larger frames are scaled down to it.
        /// </summary>
        private const int KP_MAX = 640;

        /// <summary>어드레스 기준: 어드레스 프레임의 머리 위치·크기(회전된 프레임 픽셀).</summary>
        public sealed class AddrRef
        {
            public int frameIndex;
            public bool hasHead;
            public float headX, headY, headRx, headRy;
        }

        /// <summary>Returns the number of keypoint PNGs written; 0 when there is no pose.json.</summary>
        public static int Emit(string hispeedFolder)
        {
            if (string.IsNullOrEmpty(hispeedFolder) || !Directory.Exists(hispeedFolder)) return 0;
            string posePath = Path.Combine(hispeedFolder, "pose.json");
            if (!File.Exists(posePath)) return 0;
            string pose = File.ReadAllText(posePath);
            string swingFolder = Directory.GetParent(hispeedFolder).FullName;
            string outDir = Path.Combine(swingFolder, "keypoints");
            Directory.CreateDirectory(outDir);

            // When a key is missing, the rotation falls back to 0 and the impact index to -1.
            int rotateDeg = (int)Num(pose, "\"rotateDeg\":", 0f);
            int impactIndex = (int)Num(pose, "\"impactIndex\":", -1f);
            bool docV2 = Bool(pose, "\"docV2\":");
            int[] kf = new int[6];
            // Each keyframe key is searched from the bodyKf position onward, so a key with the
            // same name earlier in the text is skipped; if there is no bodyKf, all six stay -1.
            int kfAt = pose.IndexOf("\"bodyKf\":", StringComparison.Ordinal);
            for (int k = 0; k < 6; k++)
                kf[k] = kfAt < 0 ? -1 : (int)Num(pose.Substring(kfAt), "\"" + KfKeys[k] + "\":", -1f);
            // 몸 키프레임에 임팩트가 없으면 캡처가 지정한 임팩트 인덱스를 쓴다.
            if (kf[3] < 0 && impactIndex >= 0) kf[3] = impactIndex;

            // This can still be null when the address frame has no landmarks, and then no head
            // outline is drawn.
            AddrRef addr = kf[0] >= 0 ? BuildAddressReference(pose, kf[0]) : null;
            CultureInfo inv = CultureInfo.InvariantCulture;
            var points = new List<string>();
            int made = 0;
            for (int k = 0; k < 6; k++)
            {
                string name = PointNames[k];
                string png = Path.Combine(outDir, name + ".png");
                int idx = kf[k];
                // Frame numbers are zero-padded to four digits, so idx 7 reads frame_0007.jpg.
                string jpg = idx >= 0 ? Path.Combine(hispeedFolder, string.Format(inv, "frame_{0:0000}.jpg", idx)) : null;
                if (idx < 0 || !File.Exists(jpg))
                {
                    // 이전 실행이 남긴 같은 이름의 이미지는 지운다(다른 스윙 이미지가 보이지 않게).
                    try { if (File.Exists(png)) File.Delete(png); } catch { }
                    points.Add("    {\"name\": \"" + name + "\", \"frameIndex\": " + idx + ", \"found\": false, \"reason\": \""
                        + (idx < 0 ? "이 구간은 안 나왔습니다." : "이 구간의 프레임 이미지가 없습니다.") + "\"}");
                    continue;
                }
                // The club is read from pose.json whether or not the image loads, so clubFound can
                // be true on an entry whose found is false.
                bool clubFound = ReadClub(pose, idx, out float gx, out float gy, out float hx, out float hy);
                bool ok = false;
                using (Mat m = Imgcodecs.imread(jpg))
                {
                    if (!m.empty())
                    {
                        // The overlay is pasted before rotation because it has to match the
                        // unrotated frame size, and BlendOverlay skips it otherwise.
                        BlendOverlay(m, Path.Combine(hispeedFolder, string.Format(inv, "overlay_{0:0000}.png", idx)));
                        RotateToDisplay(m, rotateDeg);
                        // Example: a rotated 1920x1080 frame gives s = 640/1920 ≈ 0.333 and a
                        // 640x360 output, while a 600x400 frame gives s = 1.0 and is copied
                        // unchanged.
                        double s = Math.Max(m.cols(), m.rows()) > KP_MAX ? (double)KP_MAX / Math.Max(m.cols(), m.rows()) : 1.0;
                        using (Mat outM = new Mat())
                        {
                            if (s < 1.0) Imgproc.resize(m, outM, new Size(Math.Max(1, (int)(m.cols() * s)), Math.Max(1, (int)(m.rows() * s))), 0, 0, Imgproc.INTER_AREA);
                            else m.copyTo(outM);
                            if (clubFound)
                            {
                                // Club points are scaled by the same s as the image, so they are
                                // treated as pixels of the rotated full-size frame; the line is
                                // drawn in yellow (BGR) and the head end gets a filled red dot.
                                Imgproc.line(outM, new Point(gx * s, gy * s), new Point(hx * s, hy * s), new Scalar(0, 255, 255), 2);
                                Imgproc.circle(outM, new Point(hx * s, hy * s), 4, new Scalar(0, 0, 255), -1);
                            }
                            // The head outline is only drawn on the first four keyframes, address
                            // through impact, at zero offset and the image scale.
                            if (addr != null && k <= 3) DrawAddressReference(outM, addr, 0, 0, s, s);
                            ok = Imgcodecs.imwrite(png, outM);
                        }
                    }
                }
                if (ok) made++;
                // A reason is added only when the PNG could not be written.
                points.Add("    {\"name\": \"" + name + "\", \"frameIndex\": " + idx + ", \"found\": " + (ok ? "true" : "false")
                    + ", \"clubFound\": " + (clubFound ? "true" : "false")
                    + (ok ? "" : ", \"reason\": \"이 키프레임 이미지를 만들지 못했습니다.\"") + "}");
            }

            var sb = new StringBuilder(1024);
            sb.Append("{\n");
            sb.Append("  \"swing\": \"").Append(Path.GetFileName(swingFolder)).Append("\",\n");
            sb.Append("  \"generatedAt\": \"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv)).Append("\",\n");
            sb.Append("  \"made\": ").Append(made).Append(",\n");
            sb.Append("  \"docV2\": ").Append(docV2 ? "true" : "false").Append(",\n");
            // This method always writes verified as false.
            sb.Append("  \"verified\": false,\n");
            sb.Append("  \"verifyDetail\": \"").Append(made == 0 ? "사람이 검출되지 않아 키프레임을 만들지 못했습니다." : "키프레임 " + made + "/6").Append("\",\n");
            sb.Append("  \"impactIndex\": ").Append(impactIndex).Append(",\n");
            sb.Append("  \"points\": [\n").Append(string.Join(",\n", points)).Append("\n  ]\n}\n");
            string metaPath = Path.Combine(outDir, "meta.json");
            // 이미 기록된 몸 게이트 필드(SwingBodyGate)는 유지한다.
            try
            {
                if (File.Exists(metaPath))
                {
                    string old = File.ReadAllText(metaPath);
                    // The copied block runs from the bodyGateFailed line through the end of the
                    // line that holds bodyCoverage. It is inserted at offset 2, right after the
                    // opening "{\n", so those lines come before "swing".
                    int a = old.IndexOf("  \"bodyGateFailed\":", StringComparison.Ordinal);
                    int b = a >= 0 ? old.IndexOf("\"bodyCoverage\":", a, StringComparison.Ordinal) : -1;
                    int e = b >= 0 ? old.IndexOf('\n', b) : -1;
                    // e > a holds only when all three searches succeeded, so a partial block is
                    // never copied.
                    if (e > a) sb.Insert(2, old.Substring(a, e - a + 1));
                }
            }
            catch { }
            // Errors while reading the old meta.json are swallowed above, but an error in this
            // write reaches the caller.
            File.WriteAllText(metaPath, sb.ToString());
            UnityEngine.Debug.Log(Tag + "keypoints " + made + "/6 → " + outDir);
            return made;
        }

        /// <summary>The address frame's head (ear midpoint, else the nose; radii from the ear distance);
        /// null when the frame has no landmarks.</summary>
        public static AddrRef BuildAddressReference(string poseJson, int addrIdx)
        {
            float[] x = new float[33], y = new float[33]; bool[] p = new bool[33];
            if (!ReadLmPresent(poseJson, addrIdx, x, y, p)) return null;
            var r = new AddrRef { frameIndex = addrIdx };
            // With both points 7 and 8, the head size comes from their Manhattan distance.
            // Example: (100,50) and (120,56) give ear = 26, a centre of (110,53), headRx = 19.5
            // and headRy = 26.
            if (p[7] && p[8])
            {
                float ear = Math.Abs(x[7] - x[8]) + Math.Abs(y[7] - y[8]);
                r.hasHead = true; r.headX = (x[7] + x[8]) * 0.5f; r.headY = (y[7] + y[8]) * 0.5f;
                r.headRx = Math.Max(3f, 0.75f * ear); r.headRy = Math.Max(4f, 1.0f * ear);
            }
            else if (p[0] && p[11] && p[12])
            {
                // Only the horizontal distance between points 11 and 12 is used; sh = 40 gives
                // radii 12 and 16, with floors of 3 and 4.
                float sh = Math.Abs(x[11] - x[12]);
                r.hasHead = true; r.headX = x[0]; r.headY = y[0];
                r.headRx = Math.Max(3f, 0.3f * sh); r.headRy = Math.Max(4f, 0.4f * sh);
            }
            // The result is non-null even when hasHead is false, and DrawAddressReference then
            // draws nothing.
            return r;
        }

        /// <summary>Reads the 33 landmarks of frame frameIdx from pose.json ("lm": [[x,y,z,vis,pres],...]);
        /// pres = presence above 0.5. False when the frame or its landmarks are absent.</summary>
        public static bool ReadLmPresent(string poseJson, int frameIdx, float[] lmx, float[] lmy, bool[] pres)
        {
            if (string.IsNullOrEmpty(poseJson)) return false;
            // The trailing comma in the search text keeps frame 1 from matching "{"i":12,".
            int at = poseJson.IndexOf("{\"i\":" + frameIdx.ToString(CultureInfo.InvariantCulture) + ",", StringComparison.Ordinal);
            if (at < 0) return false;
            int lm = poseJson.IndexOf("\"lm\":[", at, StringComparison.Ordinal);
            // The "lm" key must come before the next frame object, or it would belong to another
            // frame.
            int next = poseJson.IndexOf("{\"i\":", at + 5, StringComparison.Ordinal);
            if (lm < 0 || (next >= 0 && lm > next)) return false;
            int q = lm + 6, n = 0;
            // Groups are read back to back with no whitespace allowed between them. Reading stops
            // at the array length, at a character other than '[', or at a group with fewer than 5
            // fields. Slots that are not reached keep their old values. float.Parse throws on text
            // that is not a number.
            while (n < lmx.Length && q < poseJson.Length && poseJson[q] == '[')
            {
                int e = poseJson.IndexOf(']', q);
                if (e < 0) break;
                string[] f = poseJson.Substring(q + 1, e - q - 1).Split(',');
                if (f.Length < 5) break;
                lmx[n] = float.Parse(f[0], CultureInfo.InvariantCulture);
                lmy[n] = float.Parse(f[1], CultureInfo.InvariantCulture);
                // Field 4 decides presence, and field 3 is not read.
                pres[n] = float.Parse(f[4], CultureInfo.InvariantCulture) > 0.5f;
                n++;
                q = e + 1;
                if (q < poseJson.Length && poseJson[q] == ',') q++;
            }
            // This is true even when fewer than 33 landmarks were read.
            return n > 0;
        }

        /// <summary>Draws the address head outline (black under magenta) at its address place, scaled by (sx, sy) and moved by (ox, oy).</summary>
        public static void DrawAddressReference(Mat m, AddrRef r, int ox, int oy, double sx, double sy)
        {
            if (m == null || m.empty() || r == null || !r.hasHead) return;
            var c = new Point(ox + r.headX * sx, oy + r.headY * sy);
            // The axes keep the same 3 and 4 pixel minimums after scaling as
            // BuildAddressReference.
            var axes = new Size(Math.Max(3, (int)Math.Round(r.headRx * sx)), Math.Max(4, (int)Math.Round(r.headRy * sy)));
            // The thick black ring is drawn first and the thin magenta ring on top, so the outline
            // shows on both light and dark backgrounds.
            Imgproc.ellipse(m, c, axes, 0, 0, 360, new Scalar(0, 0, 0), 3);
            Imgproc.ellipse(m, c, axes, 0, 0, 360, new Scalar(255, 0, 255), 1);
        }

        /// <summary>
        /// Only a club object written exactly as "club":{"found":true and placed before that
        /// frame's "lm" key counts. Coordinates are searched only between the two keys, and missing
        /// ones read as 0.
        /// </summary>
        private static bool ReadClub(string pose, int idx, out float gx, out float gy, out float hx, out float hy)
        {
            gx = gy = hx = hy = 0f;
            int at = pose.IndexOf("{\"i\":" + idx.ToString(CultureInfo.InvariantCulture) + ",", StringComparison.Ordinal);
            if (at < 0) return false;
            int c = pose.IndexOf("\"club\":{\"found\":true", at, StringComparison.Ordinal);
            int lm = pose.IndexOf("\"lm\":", at, StringComparison.Ordinal);
            if (c < 0 || (lm >= 0 && c > lm)) return false;
            string seg = pose.Substring(c, (lm > c ? lm : pose.Length) - c);
            gx = Num(seg, "\"gx\":", 0f); gy = Num(seg, "\"gy\":", 0f); hx = Num(seg, "\"hx\":", 0f); hy = Num(seg, "\"hy\":", 0f);
            return true;
        }

        private static void BlendOverlay(Mat m, string overlayPath)
        {
            if (!File.Exists(overlayPath)) return;
            using (Mat ov = Imgcodecs.imread(overlayPath, Imgcodecs.IMREAD_UNCHANGED))
            {
                // The overlay needs four channels and exactly the frame's size, otherwise the
                // frame is left unchanged.
                if (ov.empty() || ov.channels() != 4 || ov.cols() != m.cols() || ov.rows() != m.rows()) return;
                using (Mat bgr = new Mat()) using (Mat alpha = new Mat())
                {
                    Imgproc.cvtColor(ov, bgr, Imgproc.COLOR_BGRA2BGR);
                    Core.extractChannel(ov, alpha, 3);
                    // Where alpha is nonzero the overlay colour replaces the frame pixel fully;
                    // alpha is used as a mask and does not weight the colours.
                    bgr.copyTo(m, alpha);
                }
            }
        }

        private static void RotateToDisplay(Mat m, int deg)
        {
            // The angle is brought into 0–359, so -90 becomes 270. Any result other than 0, 90 or
            // 180 takes the counter-clockwise branch.
            int d = (deg % 360 + 360) % 360;
            if (d == 0) return;
            using (Mat rot = new Mat())
            {
                Core.rotate(m, rot, d == 90 ? Core.ROTATE_90_CLOCKWISE : d == 180 ? Core.ROTATE_180 : Core.ROTATE_90_COUNTERCLOCKWISE);
                // The result is copied back so the caller's Mat changes in place.
                rot.copyTo(m);
            }
        }

        private static float Num(string s, string key, float dflt)
        {
            int k = s.IndexOf(key, StringComparison.Ordinal);
            if (k < 0) return dflt;
            k += key.Length;
            while (k < s.Length && s[k] == ' ') k++;
            int e = k;
            while (e < s.Length && (char.IsDigit(s[e]) || s[e] == '.' || s[e] == '-')) e++;
            return float.TryParse(s.Substring(k, e - k), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : dflt;
        }

        private static bool Bool(string s, string key)
        {
            int k = s.IndexOf(key, StringComparison.Ordinal);
            if (k < 0) return false;
            k += key.Length;
            while (k < s.Length && s[k] == ' ') k++;
            // Only the exact text true gives true; a missing key or any other value gives false.
            return string.CompareOrdinal(s, k, "true", 0, 4) == 0;
        }
    }
}
