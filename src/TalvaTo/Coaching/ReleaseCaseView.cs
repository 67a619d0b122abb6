/*
 * Builds a UI mesh from scratch on each rebuild. SetTime and the Mirror setter mark the vertices
 * dirty, and OnPopulateMesh then reads the stored time. OnPopulateMesh gets the pose, phase,
 * progress and fade from ReleaseTimingAnim.PoseAt and sizes everything from a 140-px design unit
 * fitted to the rect. With a filled overlay it hands off to DrawOverlay, which works in the
 * overlay's normalized coordinates. Otherwise it draws the ground, reference ring, trail, wrist
 * ring, frozen-stretch stamp and stick figure, then optionally reflects every vertex. All shapes
 * end up as quads from Seg or as direct triangle fans.
 */
using UnityEngine;
using UnityEngine.UI;


namespace TalvaTo.Coaching
{
    /// <summary>
    /// The release-timing picture, drawn as a mesh. It shows the ground, a
    /// reference ring and a stick golfer whose hands follow the case's pose.
    /// An orange wrist ring brightens while the release window is on. During
    /// the frozen stretch after the loop, a stamp mark and an arrow from the
    /// ball appear.
    ///
    /// When a filled Overlay is present it is drawn instead of the stick figure.
    /// Mirror flips the stick figure side to side about the head's axis.
    /// </summary>
    public sealed class ReleaseCaseView : MaskableGraphic
    {
        /// <summary>
        /// Case and Topic are plain fields, so changing them does not dirty the mesh; the new
        /// values show at the next rebuild.
        /// </summary>
        public ReleaseCase Case;
        public ReleaseTopic Topic = ReleaseTopic.Speed;

        static readonly Color32 Orange = new Color32(240, 138, 60, 255);

        bool mirror;
        public bool Mirror
        {
            get { return mirror; }
            // The mesh is only dirtied on an actual change, so assigning the same value every
            // frame costs nothing.
            set { if (mirror != value) { mirror = value; SetVerticesDirty(); } }
        }

        /// <summary>
        /// Converts to Color and replaces the alpha, discarding the source alpha; C(Orange, 0.22f)
        /// gives orange at 22% opacity.
        /// </summary>
        static Color C(Color32 c, float a = 1f) { var r = (Color)c; r.a = a; return r; }

        /// <summary>
        /// Starts negative, so nothing is drawn until SetTime receives a time of zero or more.
        /// </summary>
        float t = -1f;

        /// <summary>
        /// Sets how far through the animation the view is.
        /// Negative = not playing (nothing drawn).
        /// </summary>
        public void SetTime(float time)
        {
            // Changes under 0.0005 s are ignored, so near-identical frames do not force a mesh
            // rebuild.
            if (Mathf.Abs(time - t) < 0.0005f) return;
            t = time;
            SetVerticesDirty();
        }

        /// <summary>
        /// Set from code at runtime and not saved with the component; assigning it does not dirty
        /// the mesh by itself.
        /// </summary>
        [System.NonSerialized]
        public ReleaseOverlay Overlay;

        // --- Mesh ---------------------------------------------------------

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Clearing first means a negative time leaves an empty mesh rather than the last
            // frame.
            vh.Clear();
            if (t < 0f) return;

            var r = rectTransform.rect;
            float unit = 140f;
            // The design spans 2.2 units tall and 2.25 wide; for example, a 308x400 rect gives
            // min(308/308, 400/315) = 1, so height limits the scale.
            float s = Mathf.Min(r.height / (2.2f * unit), r.width / (2.25f * unit));
            // The ground sits 0.12 * unit above the bottom edge.
            float gy = r.yMin + 0.12f * unit * s;
            // The head sits one unit above the ground, so the reference ring of radius unit*s
            // touches the ground line exactly where the ball is placed.
            var head = new Vector2(r.center.x, gy + unit * s);
            // Line width scales with the figure but never drops below 1.6 px.
            float lw = Mathf.Max(1.6f, 0.018f * unit * s);

            float fx, fz, p; int ph; float fade;
            ReleaseTimingAnim.PoseAt(Case, t, out fx, out fz, out ph, out p, out fade);
            float loopSec = 3.9499998f;
            // The frozen stretch lasts 2 s after the loop time; fz2 counts seconds into it and is
            // -1 outside it.
            bool frozen = t >= loopSec && t < loopSec + 2f;
            float fz2 = frozen ? t - loopSec : -1f;

            // A filled overlay replaces the stick figure entirely.
            if (Overlay != null && Overlay.Ok)
            {
                // Returning here skips the mirror pass below, so Mirror has no effect on the
                // overlay picture.
                DrawOverlay(vh, r, Overlay, ph, p, fade, frozen, fz2);
                return;
            }

            var ball = head + new Vector2(0f, -unit * s);
            Seg(vh, new Vector2(r.xMin + 6f, gy), new Vector2(r.xMax - 6f, gy),
                1.2f, C(CoachUi.Line));
            Ring(vh, head, unit * s, lw * 1.3f, C(CoachUi.Sky, 0.85f), 96);
            // A negative phase means no trail is drawn.
            if (ph >= 0) DrawTrail(vh, head, s, lw, ph, p, fade);

            float lfx, lfz, ffx, ffz;
            ReleasePoses.Points(fx, fz, out lfx, out lfz, out ffx, out ffz);
            var hand = head + new Vector2(lfx, lfz) * s;
            var foot = head + new Vector2(ffx, ffz) * s;
            // The wrist highlights only with a valid phase, outside the frozen stretch, and when
            // InRelease agrees.
            bool release = ph >= 0 && !frozen &&
                           ReleasePoses.InRelease(Case, ph, p);
            // The wrist ring is thick and near-opaque in the release window and thin and faint
            // otherwise; both are multiplied by fade.
            Ring(vh, hand, 82f * s, release ? lw * 1.2f : lw * 0.7f,
                 C(Orange, (release ? 0.95f : 0.22f) * fade), 64);

            // --- The beat stamp --------------------------------------------
            if (frozen)
            {
                // The stamp fades in from 0 at 0.15 s to full at 0.5 s; at fz2 = 0.325 the alpha
                // is 0.5.
                float alpha = Mathf.Clamp01((fz2 - 0.15f) / 0.35f);
                // The stamp position comes from the downswing pose at StampD, run through Points,
                // and uses the same first pair the live hand uses.
                float fpy, fpz; ReleasePoses.Down(Case, ReleasePoses.StampD(Case), out fpy, out fpz);
                float sfx, sfz, ssx, ssz;
                ReleasePoses.Points(fpy, fpz, out sfx, out sfz, out ssx, out ssz);
                var stamp = head + new Vector2(sfx, sfz) * s;
                float stampR = 82f * s;
                Ring(vh, stamp, stampR, lw * 1.4f, C(Orange, alpha), 64);
                // A ground mark under the stamp.
                Dot(vh, stamp + new Vector2(0f, -stampR), lw * 2.2f, C(Orange, alpha));
                // Arrow length per case.
                float co = Topic == ReleaseTopic.Speed ? 0.95f
                         : Case == ReleaseCase.Late ? 0.78f : 0.55f;
                // The arrow grows in from 0.35 s over 0.45 s.
                float alen = Mathf.Clamp01((fz2 - 0.35f) / 0.45f);
                // The arrow grows to full length at 0.8 s (fz2 = 0.575 gives half). Arrow itself
                // also skips lengths under 2 px.
                if (alen > 0f)
                    Arrow(vh, ball + new Vector2(lw * 2f, -lw * 2.4f),
                          co * unit * s * alen, lw * 1.3f, C(CoachUi.Body, 0.95f));
                // A ring bursting out of the ball.
                if (fz2 < 0.3f)
                    Ring(vh, ball, lw * (3f + 10f * fz2), lw * 0.8f,
                         C(CoachUi.Body, 1f - fz2 / 0.3f), 24);
            }

            // Because unit is 140, cs equals s; the offsets below are design pixels scaled by it.
            float cs = unit * s / 140f;
            var kbat = C(CoachUi.Dim, 0.95f * fade);
            // The neck is 62 design px below the head. The legs run from it to the ground at 18 px
            // either side, and the two shoulder points sit 17 px either side, 3 px below the head.
            var nk = head + new Vector2(0f, -62f * cs);
            var pe = head + new Vector2(-17f * cs, -3f * cs);
            var ps = head + new Vector2(17f * cs, -3f * cs);
            Seg(vh, head, nk, lw * 1.3f, kbat);
            Seg(vh, nk, new Vector2(head.x - 18f * cs, gy), lw * 1.2f, kbat);
            Seg(vh, nk, new Vector2(head.x + 18f * cs, gy), lw * 1.2f, kbat);
            // A small ring 20 px above the head point.
            Ring(vh, head + new Vector2(0f, 20f * cs), 12f * cs, lw, kbat, 24);
            var body = C(CoachUi.Caption, fade);
            Seg(vh, pe, ps, lw * 1.2f, body);
            Seg(vh, pe, hand, lw * 1.2f, body);
            Seg(vh, ps, hand, lw * 1.2f, body);
            // Dash and gap are both 5 design px long.
            Dashed(vh, head, hand, lw * 0.9f, C(CoachUi.Sky, 0.8f * fade), 5f * cs);
            Seg(vh, hand, foot, lw * 1.4f, C(CoachUi.Body, fade));
            Dot(vh, foot, lw * 2.3f, C(Warn(), fade));
            Dot(vh, head, lw * 1.7f, C(CoachUi.Sky, fade));
            Dot(vh, hand, lw * 1.7f, C(CoachUi.Sky, fade));
            // The ball dot ignores fade and stays fully opaque.
            Dot(vh, ball, lw * 1.5f, C(CoachUi.Body, 1f));

            // Mirror the whole thing about the head's vertical axis.
            if (mirror)
            {
                // Runs after all drawing so that every vertex is reflected: x becomes 2*head.x -
                // x. With head.x = 100, x = 130 becomes 70.
                var v = default(UIVertex);
                for (int i = 0; i < vh.currentVertCount; i++)
                {
                    vh.PopulateUIVertex(ref v, i);
                    v.position.x = 2f * head.x - v.position.x;
                    vh.SetUIVertex(v, i);
                }
            }
        }

        /// <summary>
        /// Returns the warn color as Color32 so C can apply its own alpha.
        /// </summary>
        static UnityEngine.Color32 Warn() { return CoachUi.Warn; }

        // The overlay version: ground, neck, the smoothed hand trail, the wrist
        // during the release window, hands/head and the frozen-stretch stamp and
        // arrow, all in the overlay's own 0-1 coordinates.
        void DrawOverlay(VertexHelper vh, Rect r, ReleaseOverlay o, int ph, float p, float fade, bool frozen, float fz)
        {
            // Here line width follows the rect height, not the design scale s.
            float lw = Mathf.Max(1.6f, 0.008f * r.height);
            var ball = At(r, o.Ball);
            // The neck-to-ball distance scales the low-hands threshold and the arrow length.
            float reach = Vector2.Distance(At(r, o.NeckC), ball);

            // GroundY is normalized, so 0 is the rect's bottom and 1 its top.
            float gY = r.yMin + o.GroundY * r.height;
            Seg(vh, new Vector2(r.xMin + 6f, gY), new Vector2(r.xMax - 6f, gY), 1.2f, C(CoachUi.Line));
            Poly(vh, r, o.Neck, lw * 1.3f, C(CoachUi.Sky, 0.85f));

            // The hand trail: thin accent everywhere, a thicker warn stroke
            // where the hands run low and past the ball in the Flat/Early case.
            int n = o.Trail.Count;
            // The loop needs at least two points; with fewer nothing is drawn.
            var prev = n > 0 ? At(r, o.Trail[0]) : Vector2.zero;
            // thr is the 2 px margin past the ball; segs aims for about one subdivision per 3 px
            // of span.
            float thr = 2f;
            int segs = 3;
            for (int i = 0; i + 1 < n; i++)
            {
                // The neighbours are clamped at both ends, so the first and last spans reuse their
                // endpoint as the outer control point.
                var e0 = At(r, o.Trail[Mathf.Max(0, i - 1)]);
                var e1 = At(r, o.Trail[i]);
                var e2 = At(r, o.Trail[i + 1]);
                var e3 = At(r, o.Trail[Mathf.Min(n - 1, i + 2)]);
                // For example, a 10 px span gives ceil(10/3) = 4 sub-steps, always kept within 1
                // to 8.
                int sub = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(e1, e2) / segs), 1, 8);
                for (int s = 1; s <= sub; s++)
                {
                    // The last sub-step uses e2 exactly, so the next span starts precisely at the
                    // trail point.
                    var pt = s == sub ? e2 : CatmullRom(e0, e1, e2, e3, s / (float)sub);
                    // The hands are tucked when they are more than 2 px past the ball toward the
                    // trailing side, which flips with Lefty.
                    bool tucked = o.Lefty ? pt.x > ball.x + thr : pt.x < ball.x - thr;
                    // The hot style needs the Flat topic, the Early case, hands below ball height
                    // plus a tenth of reach, and tucked hands.
                    bool hot = Topic == ReleaseTopic.Flat && Case == ReleaseCase.Early
                        && pt.y < ball.y + 0.1f * reach && tucked;
                    Seg(vh, prev, pt, hot ? lw * 2.2f : lw * 1.1f,
                        hot ? C(CoachUi.Warn, 0.95f * fade) : C(CoachUi.Accent, 0.55f * fade));
                    prev = pt;
                }
            }

            // The wrist outline while the release window is on.
            if (ph >= 0 && !frozen && ReleasePoses.InRelease(Case, ph, p))
                Poly(vh, r, o.Wrist, lw * 1.3f, C(Orange, 0.95f * fade));

            // The overlay version has no stick body; it draws a single hands-to-head segment.
            var hands = At(r, o.Hands);
            var head = At(r, o.Head);
            Seg(vh, hands, head, lw * 1.2f, C(CoachUi.Body, 0.9f * fade));
            Dot(vh, head, lw * 2.3f, C(Warn(), fade));
            Dot(vh, hands, lw * 1.5f, C(CoachUi.Sky, fade));
            Dot(vh, ball, lw * 1.5f, C(CoachUi.Body, 1f));

            if (frozen)
            {
                // The stamp outline uses the same 0.15 to 0.5 s fade-in as the stick-figure stamp.
                float alen = Mathf.Clamp01((fz - 0.15f) / 0.35f);
                // The stamp outline is drawn only when the overlay is marked Stamped.
                if (o.Stamped)
                    Poly(vh, r, o.Stamp, lw * 1.6f, C(Orange, alen));
                float co = Topic == ReleaseTopic.Speed ? 0.95f
                         : Case == ReleaseCase.Late ? 0.78f : 0.55f;
                // The arrow grows over 0.35 to 0.8 s, and its length is scaled by reach instead of
                // the design unit.
                float dz = Mathf.Clamp01((fz - 0.35f) / 0.45f);
                // For left-handers the arrow points the other way; Arrow handles a negative length
                // by the sign.
                float dir = o.Lefty ? -1f : 1f;
                if (dz > 0f)
                    Arrow(vh, ball + new Vector2(lw * 2f * dir, -lw * 2.4f),
                          co * reach * dz * dir, lw * 1.3f, C(CoachUi.Body, 0.95f));
                if (fz < 0.3f)
                    Ring(vh, ball, lw * (3f + 10f * fz), lw * 0.8f,
                         C(CoachUi.Body, 1f - fz / 0.3f), 24);
            }
        }

        /// <summary>
        /// Maps a 0-1 point into rect pixels; (0.5, 0) is the bottom centre.
        /// </summary>
        static Vector2 At(Rect r, Vector2 q)
        {
            return new Vector2(r.xMin + q.x * r.width, r.yMin + q.y * r.height);
        }

        /// <summary>
        /// Centripetal Catmull-Rom point between p1 and p2 at u (0-1).
        /// </summary>
        static Vector2 CatmullRom(Vector2 p0, Vector2 p1,
                                  Vector2 p2, Vector2 p3, float u)
        {
            // Knot spacing is the square root of each span's length. The 0.0001 floor keeps the
            // repeated end points made by the index clamp from causing a division by zero.
            float t0 = Mathf.Sqrt(Mathf.Max(0.0001f, Vector2.Distance(p0, p1)));
            float t1 = t0 + Mathf.Sqrt(Mathf.Max(0.0001f, Vector2.Distance(p1, p2)));
            float t2 = t1 + Mathf.Sqrt(Mathf.Max(0.0001f, Vector2.Distance(p2, p3)));
            // u moves only across the p1-to-p2 knot interval, so u = 0 returns p1 and u = 1
            // returns p2 through the nested interpolations.
            float t = Mathf.Lerp(t0, t1, u);
            var a1 = Vector2.LerpUnclamped(p0, p1, t / t0);
            var a2 = Vector2.LerpUnclamped(p1, p2, (t - t0) / (t1 - t0));
            var a3 = Vector2.LerpUnclamped(p2, p3, (t - t1) / (t2 - t1));
            var b1 = Vector2.LerpUnclamped(a1, a2, t / t1);
            var b2 = Vector2.LerpUnclamped(a2, a3, (t - t0) / (t2 - t0));
            return Vector2.LerpUnclamped(b1, b2, (t - t0) / (t1 - t0));
        }

        /// <summary>A closed outline through points in 0-1 rect space.</summary>
        static void Poly(VertexHelper vh, Rect r, Vector2[] pts, float width, Color col)
        {
            // Nearly transparent colors, null arrays and fewer than three points draw nothing.
            if (col.a <= 0.001f || pts == null || pts.Length < 3) return;
            // Starting from the last point makes the first segment close the outline.
            var prev = new Vector2(r.xMin + pts[pts.Length - 1].x * r.width,
                                   r.yMin + pts[pts.Length - 1].y * r.height);
            for (int i = 0; i < pts.Length; i++)
            {
                var pt = new Vector2(r.xMin + pts[i].x * r.width,
                                     r.yMin + pts[i].y * r.height);
                Seg(vh, prev, pt, width, col);
                prev = pt;
            }
        }

        // --- The trail ----------------------------------------------------

        /// <summary>
        /// The downswing trail up to the current point (phase 0), or the whole
        /// downswing plus the follow-through so far (phase 1). The stroke is
        /// thicker and in the warn color where it runs low and forward in the
        /// Flat/Early case.
        /// </summary>
        void DrawTrail(VertexHelper vh, Vector2 head, float s, float line,
                       int phase, float p, float fade)
        {
            Vector2 prev = Vector2.zero;
            bool have = false;
            // The ball sits at head.y - 140*s, so the hot floor is 14 design px above the ball
            // level.
            float floor = head.y - 140f * s + 14f * s;
            float imp = head.x;
            // In phase 0 the step count follows progress with a minimum of 2; p = 0.5 gives 72
            // steps covering d = 0 to 0.5. Any other phase draws the full 144-step downswing.
            int downSegs = phase == 0 ? Mathf.Max(2, Mathf.CeilToInt(144f * p)) : 144;
            for (int i = 0; i <= downSegs; i++)
            {
                float d = phase == 0 ? p * i / downSegs : i / 144f;
                float fx, fz;
                ReleasePoses.Down(Case, d, out fx, out fz);
                float lfx, lfz, ffx, ffz;
                ReleasePoses.Points(fx, fz, out lfx, out lfz, out ffx, out ffz);
                // The trail traces the second pair from Points, the same point the stick figure
                // draws as foot.
                var pt = head + new Vector2(ffx, ffz) * s;
                if (have)
                {
                    bool hot = Topic == ReleaseTopic.Flat && Case == ReleaseCase.Early
                        && pt.y < floor && pt.x < imp - 2f;
                    Seg(vh, prev, pt, hot ? line * 2.2f : line * 1.1f,
                        hot ? C(CoachUi.Warn, 0.95f * fade) : C(CoachUi.Accent, 0.55f * fade));
                }
                prev = pt;
                have = true;
            }
            // The follow-through continues from the last downswing point, fainter and never in the
            // hot style.
            if (phase == 1)
                for (int i = Mathf.Max(2, Mathf.CeilToInt(144f * p)), j = 1; j <= i; j++)
                {
                    // For example, p = 0.25 gives 36 steps, with f running from p/36 up to p.
                    float f = p * j / i;
                    float fx, fz;
                    ReleasePoses.Follow(Case, f, out fx, out fz);
                    float lfx, lfz, ffx, ffz;
                    ReleasePoses.Points(fx, fz, out lfx, out lfz, out ffx, out ffz);
                    var pt = head + new Vector2(ffx, ffz) * s;
                    Seg(vh, prev, pt, line * 1.1f, C(CoachUi.Accent, 0.35f * fade));
                    prev = pt;
                }
        }

        // --- Primitives ---------------------------------------------------

        static void Seg(VertexHelper vh, Vector2 a, Vector2 b, float width, Color c)
        {
            var d = b - a;
            // Segments shorter than 0.001 px are skipped, since their direction would normalize to
            // zero.
            if (d.sqrMagnitude < 1e-6f) return;
            // n is the half-width normal, and the quad a-n, a+n, b+n, b-n is split into two
            // triangles indexed from the count taken before adding.
            var n = new Vector2(-d.y, d.x).normalized * (width * 0.5f);
            int i = vh.currentVertCount;
            vh.AddVert(a - n, c, Vector2.zero); vh.AddVert(a + n, c, Vector2.zero);
            vh.AddVert(b + n, c, Vector2.zero); vh.AddVert(b - n, c, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }

        static void Ring(VertexHelper vh, Vector2 c, float r, float width,
                         Color col, int n)
        {
            if (col.a <= 0.001f) return;
            // Angle 0 is the bottom of the circle, and step n lands back there to close the ring;
            // with n = 4 the path goes bottom, right, top, left, bottom.
            var prev = c + new Vector2(0f, -r);
            for (int i = 1; i <= n; i++)
            {
                float a = Mathf.PI * 2f * i / n;
                var cur = c + new Vector2(Mathf.Sin(a) * r, -Mathf.Cos(a) * r);
                Seg(vh, prev, cur, width, col);
                prev = cur;
            }
        }

        static void Dot(VertexHelper vh, Vector2 c, float r, Color col)
        {
            if (col.a <= 0.001f) return;
            // 14 sectors use 15 rim vertices because the last one repeats the first to close the
            // fan.
            const int n = 14;
            int i0 = vh.currentVertCount;
            vh.AddVert(c, col, Vector2.zero);
            for (int i = 0; i <= n; i++)
            {
                float a = Mathf.PI * 2f * i / n;
                vh.AddVert(c + new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r), col, Vector2.zero);
                if (i > 0) vh.AddTriangle(i0, i0 + i, i0 + i + 1);
            }
        }

        static void Dashed(VertexHelper vh, Vector2 a, Vector2 b, float width,
                           Color c, float dash)
        {
            float len = Vector2.Distance(a, b);
            // The checks skip lines shorter than 1 px and stop a dash length of zero or less from
            // looping forever.
            if (len < 1f || dash <= 0f) return;
            var d = (b - a) / len;
            // Each dash is followed by an equal gap, and the last dash is clipped at the end
            // point.
            for (float u = 0f; u < len; u += dash * 2f)
                Seg(vh, a + d * u, a + d * Mathf.Min(len, u + dash), width, c);
        }

        static void Arrow(VertexHelper vh, Vector2 from, float len, float width, Color c)
        {
            // Arrows under 2 px are skipped. The shaft stops two widths short of the tip, and the
            // head is 4.5 widths long and 2.6 widths to each side, mirrored by the sign of the
            // length.
            if (Mathf.Abs(len) < 2f) return;
            float sg = Mathf.Sign(len);
            var tip = from + new Vector2(len, 0f);
            Seg(vh, from, tip - new Vector2(width * 2f * sg, 0f), width, c);
            int i = vh.currentVertCount;
            vh.AddVert(tip, c, Vector2.zero);
            vh.AddVert(tip + new Vector2(-width * 4.5f * sg, width * 2.6f), c, Vector2.zero);
            vh.AddVert(tip + new Vector2(-width * 4.5f * sg, -width * 2.6f), c, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
        }
    }
}
