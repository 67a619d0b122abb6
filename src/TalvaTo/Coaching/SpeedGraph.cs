/*
 * Draws a speed-over-time curve as a UI mesh, scaling time and speed into 0..1 and then into the
 * rect. SetCurve or Clear stores the personal curve and marks vertices dirty, and OnPopulateMesh
 * later rebuilds every quad. It draws highlighted bands where the curve reaches the pass level, a
 * base axis strip, the curve as thick segments, and an impact line with a marker. With no personal
 * curve, a fixed 65-point shape from Ghost is drawn in a fainter color; its arrays are static and
 * built once for all instances.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    public sealed class SpeedGraph : MaskableGraphic
    {
        /// <summary>
        /// Fraction of the rect height that a normalized value of 1 reaches; pass bands extend 10
        /// units above this line.
        /// </summary>
        private const float TOP = 0.88f;

        /// <summary>
        /// Normalized sample positions of the personal curve, both in 0..1 and the same length;
        /// null means the fallback shape is drawn.
        /// </summary>
        private float[] xs;
        private float[] ys;
        /// <summary>
        /// Shared fallback samples, filled lazily by EnsureGhost.
        /// </summary>
        private static float[] gx;
        private static float[] gy;

        public Color curveColor = new Color32(111, 199, 232, 255);
        public Color ghostColor = new Color32(143, 166, 154, 110);
        public Color impactColor = new Color32(233, 241, 235, 230);
        public Color passColor = new Color32(158, 255, 0, 46);
        public Color axisColor = new Color32(143, 166, 154, 120);
        /// <summary>
        /// Normalized impact position; a negative value means no marker.
        /// </summary>
        private float impactX = -1f;
        /// <summary>
        /// Threshold on the normalized curve at which pass bands start; SetCurve overwrites it even
        /// when the rest of its input is rejected.
        /// </summary>
        private float passLevel = 0.98f;

        public void Clear()
        {
            xs = ys = null;
            impactX = -1f;
            SetVerticesDirty();
        }

        public void SetCurve(float[] times, float[] speeds, float impactTime, float passRatio)
        {
            passLevel = passRatio;
            if (times == null || speeds == null || times.Length < 2 || times.Length != speeds.Length)
            { Clear(); return; }
            float t0 = times[0], t1 = times[times.Length - 1];
            float peak = 0f;
            for (int i = 0; i < speeds.Length; i++) if (speeds[i] > peak) peak = speeds[i];
            // A zero time span or no positive speed would divide by zero below, so such input
            // falls back to the cleared state.
            if (t1 <= t0 || peak <= 0f) { Clear(); return; }

            xs = new float[times.Length]; ys = new float[times.Length];
            for (int i = 0; i < times.Length; i++)
            {
                // Example: times 2, 3, 6 map to 0, 0.25, 1; speeds 5, 10, 4 with peak 10 give 0.5,
                // 1, 0.4, and negative speeds clamp to 0.
                xs[i] = (times[i] - t0) / (t1 - t0);
                ys[i] = Mathf.Clamp01(speeds[i] / peak);
            }
            // An impact time outside the sampled range pins the marker to an edge instead of
            // leaving the rect.
            impactX = Mathf.Clamp01((impactTime - t0) / (t1 - t0));
            SetVerticesDirty();
        }

        private static float Ghost(float x)
        {
            // Three pieces: a sine hump peaking at 0.12 at x 0.21, a smoothstep rise from 0 to 1
            // over 0.42..0.72, then a smoothstep fall from 1 to 0.4 by x 1. Example: x 0.57 gives
            // s 0.5 and a value of 0.5.
            if (x < 0.42f) return 0.12f * Mathf.Sin(Mathf.PI * x / 0.42f);
            if (x < 0.72f)
            {
                float s = (x - 0.42f) / 0.30f;
                return s * s * (3f - 2f * s);
            }
            float t = Mathf.Clamp01((x - 0.72f) / 0.28f);
            return 1f - 0.6f * t * t * (3f - 2f * t);
        }

        private static void EnsureGhost()
        {
            if (gx != null) return;
            const int N = 64;
            gx = new float[N + 1]; gy = new float[N + 1];
            for (int i = 0; i <= N; i++)
            {
                gx[i] = i / (float)N;
                gy[i] = Ghost(gx[i]);
            }
        }

        /// <summary>
        /// Collects [start, end] x ranges where y is at or above th, placing edges at interpolated
        /// threshold crossings. A run still open at the last sample ends at the last x, and the
        /// caller's list is reused to avoid allocating.
        /// </summary>
        private static void PassRuns(float[] x, float[] y, float th, List<Vector2> result)
        {
            result.Clear();
            bool inRun = false; float x0 = 0f;
            for (int i = 0; i < x.Length; i++)
            {
                bool above = y[i] >= th;
                if (above && !inRun) { x0 = i == 0 ? x[0] : Cross(x[i - 1], y[i - 1], x[i], y[i], th); inRun = true; }
                else if (!above && inRun) { result.Add(new Vector2(x0, Cross(x[i - 1], y[i - 1], x[i], y[i], th))); inRun = false; }
            }
            if (inRun) result.Add(new Vector2(x0, x[x.Length - 1]));
        }

        private static float Cross(float x0, float y0, float x1, float y1, float th)
        {
            float dy = y1 - y0;
            // For a flat segment the crossing is undefined, so the later sample's x is used.
            if (Mathf.Abs(dy) < 1e-6f) return x1;
            // Example: y rising from 0.5 to 1.0 over x 0.2..0.4 with th 0.75 crosses at x 0.3.
            return x0 + (x1 - x0) * Mathf.Clamp01((th - y0) / dy);
        }

        /// <summary>
        /// Linear interpolation at 'at' over ascending x; points past the last sample return the
        /// last y, and equal neighboring x values return the earlier y.
        /// </summary>
        private static float ValueAt(float[] x, float[] y, float at)
        {
            for (int i = 1; i < x.Length; i++)
                if (x[i] >= at)
                {
                    float f = x[i] > x[i - 1] ? Mathf.Clamp01((at - x[i - 1]) / (x[i] - x[i - 1])) : 0f;
                    return y[i - 1] + (y[i] - y[i - 1]) * f;
                }
            return y[y.Length - 1];
        }

        /// <summary>
        /// Reused on every mesh rebuild.
        /// </summary>
        private readonly List<Vector2> runs = new List<Vector2>();

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            bool personal = xs != null;
            if (!personal) EnsureGhost();
            float[] cx = personal ? xs : gx;
            float[] cy = personal ? ys : gy;
            // Screen y of a normalized value of 1.
            float baseY = r.yMin + r.height * TOP;

            PassRuns(cx, cy, passLevel, runs);
            foreach (var rn in runs)
            {
                float x0 = r.xMin + r.width * rn.x, x1 = r.xMin + r.width * rn.y;
                // Narrow bands are widened to 6 units around their center so a brief pass stays
                // visible.
                if (x1 - x0 < 6f) { float mid = 0.5f * (x0 + x1); x0 = mid - 3f; x1 = mid + 3f; }
                Quad(vh, new Vector2(x0, r.yMin + 2f), new Vector2(x1, baseY + 10f), passColor);
            }
            Quad(vh, new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin + 2f), axisColor);

            Color c = personal ? curveColor : ghostColor;
            float w = personal ? 4f : 3f;
            for (int i = 1; i < cx.Length; i++)
            {
                var p0 = new Vector2(r.xMin + r.width * cx[i - 1], r.yMin + r.height * TOP * cy[i - 1]);
                var p1 = new Vector2(r.xMin + r.width * cx[i], r.yMin + r.height * TOP * cy[i]);
                Segment(vh, p0, p1, w, c);
            }

            if (personal && impactX >= 0f)
            {
                float ix = r.xMin + r.width * impactX;
                Quad(vh, new Vector2(ix - 1.5f, r.yMin), new Vector2(ix + 1.5f, r.yMax), impactColor);
                // The marker sits on the curve at the impact x, found by interpolation, as a
                // 14-unit square.
                float iy = r.yMin + r.height * TOP * ValueAt(xs, ys, impactX);
                Quad(vh, new Vector2(ix - 7f, iy - 7f), new Vector2(ix + 7f, iy + 7f), impactColor);
            }
        }

        /// <summary>
        /// Axis-aligned rectangle as two triangles sharing the first vertex; indices are offset by
        /// the current vertex count so it appends to whatever the helper already holds.
        /// </summary>
        private static void Quad(VertexHelper vh, Vector2 min, Vector2 max, Color c)
        {
            int i = vh.currentVertCount;
            vh.AddVert(new Vector3(min.x, min.y), c, Vector2.zero);
            vh.AddVert(new Vector3(min.x, max.y), c, Vector2.zero);
            vh.AddVert(new Vector3(max.x, max.y), c, Vector2.zero);
            vh.AddVert(new Vector3(max.x, min.y), c, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        private static void Segment(VertexHelper vh, Vector2 a, Vector2 b, float width, Color c)
        {
            Vector2 d = b - a;
            // Zero-length segments are skipped because a zero direction has no usable
            // perpendicular.
            if (d.sqrMagnitude < 1e-6f) return;
            // Perpendicular offset of half the width, so the quad spans the full width across the
            // line direction; consecutive segments are separate quads and are not joined.
            Vector2 n = new Vector2(-d.y, d.x).normalized * (width * 0.5f);
            int i = vh.currentVertCount;
            vh.AddVert(a - n, c, Vector2.zero);
            vh.AddVert(a + n, c, Vector2.zero);
            vh.AddVert(b + n, c, Vector2.zero);
            vh.AddVert(b - n, c, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
