/*
 * Turns a folder of captured JPEG frames into a numbered PNG sequence in its parent folder for
 * replay. Emit keeps frames whose index is a multiple of a stride read from meta.json, lays any
 * matching RGBA overlay over each one, rotates it and shrinks it so its long side is at most 640
 * px. It then draws an fps label and, from the address frame through the impact frame, a head
 * guide built from keypoints/meta.json and pose.json. Leftover higher-numbered PNGs from earlier
 * runs are deleted afterwards. Metadata is read by plain string scanning, and read failures fall
 * back to 0 or null so emission continues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;

namespace TalvaTo.HighSpeedCapture
{
    public static class HighSpeedReplayFrameEmitter
    {
        private const string Tag = "[HSC-RP] ";
        /// <summary>
        /// Upper limit in pixels for the longer side of each emitted PNG.
        /// </summary>
        private const int REPLAY_MAX = 640;

        /// <summary>
        /// Looks for "rotateDeg" only in the first 8 lines of pose.json and returns it normalised
        /// to 0..359, e.g. -90 gives (-90 % 360 + 360) % 360 = 270; a missing file, key or number
        /// gives 0.
        /// </summary>
        private static int ReadRotateDeg(string hispeedFolder)
        {
            try
            {
                string p = Path.Combine(hispeedFolder, "pose.json");
                if (!File.Exists(p))
                {
                    return 0;
                }

                using (StreamReader sr = new StreamReader(p))
                {
                    for (int line = 0; line < 8; line++)
                    {
                        string ln = sr.ReadLine();
                        if (ln == null)
                        {
                            break;
                        }

                        int key = ln.IndexOf("\"rotateDeg\"", StringComparison.Ordinal);
                        if (key >= 0)
                        {
                            int colon = ln.IndexOf(':', key);
                            if (colon >= 0)
                            {
                                int q = colon + 1;
                                // The value run stops at the first character that is not a digit,
                                // minus sign or space, such as the trailing comma.
                                while (q < ln.Length && (char.IsDigit(ln[q]) || ln[q] == '-' || ln[q] == ' '))
                                {
                                    q++;
                                }

                                int deg;
                                if (int.TryParse(ln.Substring(colon + 1, q - colon - 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out deg))
                                {
                                    return (deg % 360 + 360) % 360;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Rotates in place. 180 can rotate within the same Mat, but a quarter turn swaps width and
        /// height, so it goes through a temporary Mat and is copied back. 90 turns clockwise, and
        /// any other non-zero value, such as 270, turns counterclockwise.
        /// </summary>
        private static void RotateToDisplay(Mat m, int deg)
        {
            int d = (deg % 360 + 360) % 360;
            if (d == 0 || m == null || m.empty())
            {
                return;
            }

            if (d == 180)
            {
                Core.rotate(m, m, Core.ROTATE_180);
                return;
            }

            using (Mat rot = new Mat())
            {
                Core.rotate(m, rot, d == 90 ? Core.ROTATE_90_CLOCKWISE : Core.ROTATE_90_COUNTERCLOCKWISE);
                rot.copyTo(m);
            }
        }

        /// <summary>
        /// Returns how many PNGs were written. Output goes to the parent of the frames folder,
        /// named by slot (frame_0.png, frame_1.png, …) rather than by source index, so the sequence
        /// is contiguous.
        /// </summary>
        public static int Emit(string hispeedFolder)
        {
            if (string.IsNullOrEmpty(hispeedFolder) || !Directory.Exists(hispeedFolder))
            {
                return 0;
            }

            string dest = Directory.GetParent(hispeedFolder).FullName;
            int stride = ReadStride(hispeedFolder);
            // A missing or unusable meta.json gives stride 0, which falls back to keeping every
            // fourth frame.
            if (stride < 1)
            {
                stride = 4;
            }

            // With stride 4 and files frame_0000 to frame_0010, the backbone is 0, 4, 8. The sort
            // matters because GetFiles order is not guaranteed and slots are assigned in this
            // order.
            List<int> backbone = new List<int>();
            foreach (string jpg in Directory.GetFiles(hispeedFolder, "frame_*.jpg"))
            {
                int idx = ParseIdx(jpg);
                if (idx >= 0 && idx % stride == 0)
                {
                    backbone.Add(idx);
                }
            }

            backbone.Sort();
            if (backbone.Count == 0)
            {
                return 0;
            }

            int rotateDeg = ReadRotateDeg(hispeedFolder);
            int actualFps = ReadActualFps(hispeedFolder);
            string fpsLabel = actualFps > 0 ? actualFps + "fps" : null;
            // Label colours are BGR: green at 100 fps or more, yellow from 60, orange below. An
            // actualFps of 0 leaves the label null, and DrawFpsLabel then draws nothing.
            Scalar fpsColor = actualFps >= 100
                ? new Scalar(0, 255, 0)
                : (actualFps >= 60 ? new Scalar(0, 255, 255) : new Scalar(0, 165, 255));

            HeadGuide guide = BuildHeadGuide(hispeedFolder, backbone, stride);

            int emitted = 0;
            for (int slot = 0; slot < backbone.Count; slot++)
            {
                // At the impact slot the exact impact frame can replace the nearest stride-aligned
                // frame, so the replay shows the real impact.
                int srcIdx = guide != null && slot == guide.impSlot ? guide.impSrc : backbone[slot];
                string jpg = Path.Combine(hispeedFolder,
                    string.Format(CultureInfo.InvariantCulture, "frame_{0:0000}.jpg", srcIdx));
                string dst = Path.Combine(dest, "frame_" + slot + ".png");
                try
                {
                    using (Mat m = Imgcodecs.imread(jpg))
                    {
                        if (m.empty())
                        {
                            continue;
                        }

                        string overlayPath = Path.Combine(hispeedFolder,
                            string.Format(CultureInfo.InvariantCulture, "overlay_{0:0000}.png", srcIdx));
                        // The overlay is used only when it has four channels and the same size as
                        // the frame. Its alpha acts as a copy mask, so every pixel with non-zero
                        // alpha takes the overlay colour fully, with no blending.
                        if (File.Exists(overlayPath))
                        {
                            using (Mat ov = Imgcodecs.imread(overlayPath, Imgcodecs.IMREAD_UNCHANGED))
                            {
                                if (ov != null && !ov.empty() && ov.channels() == 4 &&
                                    ov.cols() == m.cols() && ov.rows() == m.rows())
                                {
                                    using (Mat bgr = new Mat())
                                    using (Mat alpha = new Mat())
                                    {
                                        Imgproc.cvtColor(ov, bgr, Imgproc.COLOR_BGRA2BGR);
                                        Core.extractChannel(ov, alpha, 3);
                                        bgr.copyTo(m, alpha);
                                    }
                                }
                            }
                        }

                        // Rotation comes before resizing and drawing, so the labels end up upright
                        // in the displayed orientation.
                        RotateToDisplay(m, rotateDeg);
                        int cols = m.cols();
                        int rows = m.rows();
                        int longSide = Math.Max(cols, rows);
                        // For example, a 1280×720 frame gives s = 0.5 and is written at 640×360;
                        // the same s scales the head-guide coordinates.
                        if (longSide > REPLAY_MAX)
                        {
                            float s = (float)REPLAY_MAX / longSide;
                            using (Mat small = new Mat())
                            {
                                Imgproc.resize(m, small, new Size(Math.Max(1, (int)(cols * s)), Math.Max(1, (int)(rows * s))),
                                    0, 0, Imgproc.INTER_AREA);
                                // A failure while drawing the guide is swallowed so the frame is
                                // still written.
                                try { DrawHeadGuide(small, guide, slot, srcIdx, s); } catch (Exception) { }
                                DrawFpsLabel(small, fpsLabel, fpsColor);
                                if (Imgcodecs.imwrite(dst, small))
                                {
                                    emitted++;
                                }
                            }
                        }
                        else
                        {
                            try { DrawHeadGuide(m, guide, slot, srcIdx, 1.0); } catch (Exception) { }
                            DrawFpsLabel(m, fpsLabel, fpsColor);
                            if (Imgcodecs.imwrite(dst, m))
                            {
                                emitted++;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Deletes PNGs numbered from the current frame count upward, stopping at the first
            // missing file or failed delete, so a shorter run does not leave old frames at the end
            // of the sequence.
            int extra = backbone.Count;
            for (;;)
            {
                string stale = Path.Combine(dest, "frame_" + extra + ".png");
                if (!File.Exists(stale))
                {
                    break;
                }

                try
                {
                    File.Delete(stale);
                }
                catch
                {
                    break;
                }

                extra++;
            }

            return emitted;
        }

        /// <summary>
        /// Holds the state shared between building and drawing the guide: the address reference,
        /// the raw pose text, the slot range from address to impact, the source frame for the
        /// impact slot, and an offset from landmark 0 to the midpoint of landmarks 7 and 8 taken at
        /// the address frame.
        /// </summary>
        private sealed class HeadGuide
        {
            public HighSpeedKeypointEmitter.AddrRef r;
            public string poseJson;
            public int addrIdx;
            public int addrSlot;
            public int impSlot;
            public int impSrc;
            public bool impInRange;
            public bool hasNoseOff;
            public float noseOffX;
            public float noseOffY;
        }

        /// <summary>
        /// Returns null, so no guide is drawn, unless both keypoints/meta.json in the parent folder
        /// and pose.json exist, an address frame is found, the impact frame comes after it and an
        /// address reference can be built.
        /// </summary>
        private static HeadGuide BuildHeadGuide(string hispeedFolder, List<int> backbone, int stride)
        {
            try
            {
                string video = Path.Combine(Directory.GetParent(hispeedFolder).FullName, "keypoints", "meta.json");
                string poseJson = Path.Combine(hispeedFolder, "pose.json");
                if (!File.Exists(video) || !File.Exists(poseJson))
                {
                    return null;
                }

                string meta = File.ReadAllText(video);
                int addr = PointFrame(meta, "1_address");
                int imp = PointFrame(meta, "4_impact");
                // When there is no "4_impact" point, the rounded "impactIndex" value is used
                // instead; a value of 0 or less leaves impact at -1, and the check below rejects
                // it.
                if (imp < 0)
                {
                    float ii = ParseNum(meta, "\"impactIndex\":");
                    if (ii > 0f)
                    {
                        imp = (int)Math.Round(ii);
                    }
                }

                if (addr < 0 || imp <= addr)
                {
                    return null;
                }

                string pose = File.ReadAllText(poseJson);
                HighSpeedKeypointEmitter.AddrRef r = HighSpeedKeypointEmitter.BuildAddressReference(pose, addr);
                if (r == null)
                {
                    return null;
                }

                HeadGuide g = new HeadGuide { r = r, poseJson = pose, addrIdx = addr };
                // Maps the frame indices to slots. With backbone 0, 4, 8, 12 and impact 10, frames
                // 8 and 12 are both 2 away, and NearestSlot keeps the earlier one, slot 2.
                g.addrSlot = NearestSlot(backbone, addr);
                g.impSlot = NearestSlot(backbone, imp);
                if (g.impSlot < g.addrSlot)
                {
                    return null;
                }

                g.impSrc = backbone[g.impSlot];
                // The exact impact frame is substituted only when the nearest kept frame is within
                // one stride of it and its JPEG exists. impInRange also controls whether the
                // IMPACT label is drawn.
                g.impInRange = Math.Abs(backbone[g.impSlot] - imp) <= stride;
                if (g.impInRange)
                {
                    string impPath = Path.Combine(hispeedFolder, string.Format(CultureInfo.InvariantCulture, "frame_{0:0000}.jpg", imp));
                    if (File.Exists(impPath))
                    {
                        g.impSrc = imp;
                    }
                }

                float[] lmx = new float[33];
                float[] lmy = new float[33];
                bool[] pres = new bool[33];
                // The offset is recorded only if landmarks 0, 7 and 8 are all present at the
                // address frame. DrawHeadGuide later adds it to landmark 0 to estimate the
                // midpoint of 7 and 8 on frames where only landmark 0 is present.
                if (HighSpeedKeypointEmitter.ReadLmPresent(pose, addr, lmx, lmy, pres) && pres[7] && pres[8] && pres[0])
                {
                    g.hasNoseOff = true;
                    g.noseOffX = (lmx[7] + lmx[8]) * 0.5f - lmx[0];
                    g.noseOffY = (lmy[7] + lmy[8]) * 0.5f - lmy[0];
                }

                return g;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Draws only on slots from address through impact. It draws the address reference scaled
        /// by s, then an ellipse at the current head position joined to the reference head centre.
        /// </summary>
        private static void DrawHeadGuide(Mat m, HeadGuide g, int slot, int srcIdx, double s)
        {
            if (g == null || slot < g.addrSlot || slot > g.impSlot)
            {
                return;
            }

            HighSpeedKeypointEmitter.DrawAddressReference(m, g.r, 0, 0, s, s);
            Scalar green = new Scalar(0, 255, 158);
            Scalar black = new Scalar(0, 0, 0);

            if (slot == g.impSlot && g.impInRange)
            {
                // Each label is drawn twice, thick black then thin colour, to give an outline that
                // stays readable on any background.
                Imgproc.putText(m, "IMPACT", new Point(8, 24), Imgproc.FONT_HERSHEY_SIMPLEX, 0.6, black, 4, Imgproc.LINE_AA);
                Imgproc.putText(m, "IMPACT", new Point(8, 24), Imgproc.FONT_HERSHEY_SIMPLEX, 0.6, green, 1, Imgproc.LINE_AA);
            }

            if (!g.r.hasHead)
            {
                return;
            }

            float[] lmx = new float[33];
            float[] lmy = new float[33];
            bool[] pres = new bool[33];
            if (!HighSpeedKeypointEmitter.ReadLmPresent(g.poseJson, srcIdx, lmx, lmy, pres))
            {
                return;
            }

            // Head position: the midpoint of landmarks 7 and 8 when both are present, otherwise
            // landmark 0 shifted by the address offset if one was recorded; with neither, no
            // ellipse is drawn.
            float nx, ny;
            if (pres[7] && pres[8])
            {
                nx = (lmx[7] + lmx[8]) * 0.5f;
                ny = (lmy[7] + lmy[8]) * 0.5f;
            }
            else if (pres[0])
            {
                nx = lmx[0] + (g.hasNoseOff ? g.noseOffX : 0f);
                ny = lmy[0] + (g.hasNoseOff ? g.noseOffY : 0f);
            }
            else
            {
                return;
            }

            Point p0 = new Point(g.r.headX * s, g.r.headY * s);
            Point pn = new Point(nx * s, ny * s);
            // The axes are floored at 3 and 4 px so the ellipse stays visible after downscaling.
            Size axes = new Size(Math.Max(3, (int)Math.Round(g.r.headRx * s)), Math.Max(4, (int)Math.Round(g.r.headRy * s)));
            Imgproc.ellipse(m, pn, axes, 0, 0, 360, black, 4);
            Imgproc.ellipse(m, pn, axes, 0, 0, 360, green, 2);
            double ddx = pn.x - p0.x;
            double ddy = pn.y - p0.y;
            // The connecting line is drawn only when the two points are more than 3 px apart (3² =
            // 9).
            if (ddx * ddx + ddy * ddy > 9.0)
            {
                Imgproc.line(m, p0, pn, black, 4);
                Imgproc.line(m, p0, pn, green, 2);
            }

            Imgproc.circle(m, p0, 3, new Scalar(255, 0, 255), -1);
            Imgproc.circle(m, pn, 3, green, -1);
        }

        /// <summary>
        /// Linear scan for the index closest to idx; ties keep the lower slot, and an empty list
        /// returns 0.
        /// </summary>
        private static int NearestSlot(List<int> backbone, int idx)
        {
            int best = 0;
            for (int i = 1; i < backbone.Count; i++)
            {
                if (Math.Abs(backbone[i] - idx) < Math.Abs(backbone[best] - idx))
                {
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Finds the exact text "name": "&lt;name&gt;" with one space after the colon, then reads
        /// "frameIndex" only up to the next closing brace. It returns -1 if either key is missing
        /// or the number does not parse.
        /// </summary>
        private static int PointFrame(string meta, string name)
        {
            int pos = meta.IndexOf("\"name\": \"" + name + "\"", StringComparison.Ordinal);
            if (pos < 0)
            {
                return -1;
            }

            int end = meta.IndexOf('}', pos);
            string seg = end > pos ? meta.Substring(pos, end - pos) : meta.Substring(pos);
            if (seg.IndexOf("\"frameIndex\":", StringComparison.Ordinal) < 0)
            {
                return -1;
            }

            // 13 is the length of the "frameIndex": key including its quotes and colon.
            int p = seg.IndexOf("\"frameIndex\":", StringComparison.Ordinal) + 13;
            while (p < seg.Length && seg[p] == ' ')
            {
                p++;
            }

            int e = p;
            while (e < seg.Length && (char.IsDigit(seg[e]) || seg[e] == '-'))
            {
                e++;
            }

            int v;
            return int.TryParse(seg.Substring(p, e - p), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        /// <summary>
        /// Uses "stride" from meta.json when it is 1 or more, otherwise the rounded ratio actualFps
        /// / keepFps, e.g. 240 / 30 = 8. Returns 0 when neither is usable.
        /// </summary>
        private static int ReadStride(string hispeedFolder)
        {
            try
            {
                string mp = Path.Combine(hispeedFolder, "meta.json");
                if (!File.Exists(mp))
                {
                    return 0;
                }

                string s = File.ReadAllText(mp);
                int st = (int)ParseNum(s, "\"stride\":");
                if (st >= 1)
                {
                    return st;
                }

                float af = ParseNum(s, "\"actualFps\":");
                float kf = ParseNum(s, "\"keepFps\":");
                if (af >= 1f && kf >= 1f)
                {
                    return Math.Max(1, (int)Math.Round(af / kf));
                }
            }
            catch
            {
            }

            return 0;
        }

        private static int ReadActualFps(string hispeedFolder)
        {
            try
            {
                string mp = Path.Combine(hispeedFolder, "meta.json");
                if (!File.Exists(mp))
                {
                    return 0;
                }

                float af = ParseNum(File.ReadAllText(mp), "\"actualFps\":");
                return (int)Math.Round(af);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Right-aligns the text 8 px from the right edge at baseline y 24; on frames too narrow
        /// for that, x is held at 8.
        /// </summary>
        private static void DrawFpsLabel(Mat m, string text, Scalar color)
        {
            if (m == null || m.empty() || string.IsNullOrEmpty(text))
            {
                return;
            }

            int[] baseline = new int[1];
            Size sz = Imgproc.getTextSize(text, Imgproc.FONT_HERSHEY_SIMPLEX, 0.6, 1, baseline);
            Point org = new Point(Math.Max(8, m.cols() - sz.width - 8), 24);
            Scalar black = new Scalar(0, 0, 0);
            Imgproc.putText(m, text, org, Imgproc.FONT_HERSHEY_SIMPLEX, 0.6, black, 4, Imgproc.LINE_AA);
            Imgproc.putText(m, text, org, Imgproc.FONT_HERSHEY_SIMPLEX, 0.6, color, 1, Imgproc.LINE_AA);
        }

        /// <summary>
        /// Reads the number after the first occurrence of key anywhere in the text, taking only
        /// digits, '.' and '-', so exponents are not read. A missing key or unparsable text returns
        /// 0, which callers treat as absent.
        /// </summary>
        private static float ParseNum(string s, string key)
        {
            int ki = s.IndexOf(key, StringComparison.Ordinal);
            if (ki < 0)
            {
                return 0f;
            }

            ki += key.Length;
            while (ki < s.Length && (s[ki] == ' ' || s[ki] == '\t'))
            {
                ki++;
            }

            int e = ki;
            while (e < s.Length && (char.IsDigit(s[e]) || s[e] == '.' || s[e] == '-'))
            {
                e++;
            }

            float v;
            return float.TryParse(
                s.Substring(ki, e - ki),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out v) ? v : 0f;
        }

        /// <summary>
        /// Parses the digits after the last underscore, e.g. frame_0012.jpg gives 12; a name with
        /// no underscore or a non-numeric tail gives -1.
        /// </summary>
        private static int ParseIdx(string path)
        {
            string n = Path.GetFileNameWithoutExtension(path);
            int us = n.LastIndexOf('_');
            int v;
            return us < 0 || !int.TryParse(n.Substring(us + 1), out v) ? -1 : v;
        }
    }
}
