/*
 * Draws one of three swing views as a UI mesh: a wrist circle around a ball point, a neck circle,
 * or a flattened spine ellipse, each with a stick figure, a live arm that follows the tracked roll
 * angle, the trail of the last swing and markers for earlier swings. SetSwing samples the shared
 * SwingCurve into fixed arrays. Before overwriting them, it moves the previous swing's peak-speed
 * point into a capped history. Update polls the SwingMapper each frame and marks the mesh dirty
 * only on a real change. OnPopulateMesh lays out the figure from the rect size, sets the path
 * shape the helpers read, and emits every shape as Segment quads and Dot fans.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


namespace TalvaTo.Coaching
{
    public sealed class SwingCircleView : MaskableGraphic
    {
        public CircleKind Kind;

        /// <summary>
        /// Converts to a float colour and replaces its alpha, so palette colours can be drawn
        /// faded; a defaults to fully opaque.
        /// </summary>
        static Color C(Color32 c, float a = 1f)
        { Color b = (Color)c; b.a = a; return b; }

        // angles are clamped to this limit, the live arrow included
        const float LIMIT = 200f;

        /// <summary>
        /// Steps per sampled swing; the arrays hold TRAIL_N + 1 samples so both the start and the
        /// end time are included.
        /// </summary>
        const int TRAIL_N = 240;
        /// <summary>
        /// At most this many past peak-speed markers are kept, and the oldest is dropped first.
        /// </summary>
        const int HISTORY_N = 6;

        static float Clamp(float a) { return Mathf.Clamp(a, -LIMIT, LIMIT); }

        /// <summary>
        /// Found lazily by Update; stays null until a SwingMapper exists in the scene.
        /// </summary>
        SwingMapper mapper;
        /// <summary>
        /// Unscaled time before which Update won't search for a mapper again.
        /// </summary>
        float nextFind;
        /// <summary>
        /// Live arm angle in degrees, already mirrored and clamped.
        /// </summary>
        float liveAngle;
        /// <summary>
        /// Clamped roll angle per sample; null while there is no current swing, which makes
        /// OnPopulateMesh skip the trail and key points.
        /// </summary>
        float[] trailAngles;
        /// <summary>
        /// Club speed per sample as a fraction of the swing's peak, from 0 to 1.
        /// </summary>
        float[] trailSpeeds;
        /// <summary>
        /// True when LessonJudge.ImpactSpeedRatio gave at least 0.98 for the current swing; it is
        /// copied into history together with the peak point.
        /// </summary>
        bool maxOk;
        /// <summary>
        /// Sample indices into the trail arrays, -1 while there is no swing; maxIndex also stays -1
        /// when every speed is zero.
        /// </summary>
        int topIndex = -1;
        int impactIndex = -1;
        int maxIndex = -1;
        /// <summary>
        /// Oldest entry sits at index 0, because SetSwing appends and trims from the front.
        /// </summary>
        readonly List<Past> history = new List<Past>();

        struct Past
        {
            public float Angle;
            public bool Ok;
        }

        /// <summary>
        /// Drops both the history and the current trail, unlike ClearCurrent, which keeps past
        /// swings.
        /// </summary>
        public void ClearSwing() { history.Clear(); ClearCurrent(); }

        void ClearCurrent()
        {
            trailAngles = trailSpeeds = null;
            topIndex = impactIndex = maxIndex = -1;
            SetVerticesDirty();
        }

        // the previous swing's peak-speed point joins the past swings, then the new swing is sampled
        public void SetSwing()
        {
            // Must run before the arrays are replaced below, while maxIndex and maxOk still
            // describe the previous swing; a previous swing with no peak adds nothing.
            if (trailAngles != null && maxIndex >= 0)
            {
                history.Add(new Past { Angle = trailAngles[maxIndex], Ok = maxOk });
                if (history.Count > HISTORY_N) history.RemoveAt(0);
            }
            SwingCurve sw = SwingCurve.instance;
            // Without two roll keys or a positive duration there is nothing to sample, so only the
            // current swing is cleared and history stays.
            if (sw == null || sw.rollAngles == null || sw.rollAngles.length < 2 || sw.totalTime <= 0f)
            { ClearCurrent(); return; }

            float total = sw.totalTime;
            trailAngles = new float[TRAIL_N + 1];
            trailSpeeds = new float[TRAIL_N + 1];
            float peak = 0f;
            maxIndex = -1;
            // Speeds need at least two keys as well; without them every speed stays 0 and no peak
            // dot is drawn.
            bool speeds = sw.clubVelocities != null && sw.clubVelocities.length > 1;
            for (int i = 0; i <= TRAIL_N; i++)
            {
                // Example: totalTime 1.2 s puts sample 60 at t = 0.3 s.
                float t = total * i / TRAIL_N;
                trailAngles[i] = Clamp(sw.rollAngles.Evaluate(t));
                trailSpeeds[i] = speeds ? Mathf.Max(0f, sw.clubVelocities.Evaluate(t)) : 0f;
                // The strict comparison keeps the earliest sample when the peak value repeats.
                if (trailSpeeds[i] > peak) { peak = trailSpeeds[i]; maxIndex = i; }
            }
            // Example: speeds 2, 8, 4 become 0.25, 1, 0.5, with maxIndex on the 8.
            if (peak > 0f) for (int i = 0; i <= TRAIL_N; i++) trailSpeeds[i] /= peak;   // 0..1 of peak
            else maxIndex = -1;

            // Times are rounded to the nearest sample and clamped into range; topTime 0.8 s of 1.2
            // s gives 0.8 / 1.2 * 240 = 160.
            topIndex = Mathf.Clamp(Mathf.RoundToInt(sw.topTime / total * TRAIL_N), 0, TRAIL_N);
            impactIndex = Mathf.Clamp(Mathf.RoundToInt(sw.ImpactTime / total * TRAIL_N), 0, TRAIL_N);

            maxOk = false;
            if (speeds)
            {
                // Keyframes are flattened into parallel time and value arrays for the judge; a NaN
                // result counts as not ok.
                Keyframe[] kf = sw.clubVelocities.keys;
                float[] kt = new float[kf.Length], kv = new float[kf.Length];
                for (int i = 0; i < kf.Length; i++) { kt[i] = kf[i].time; kv[i] = kf[i].value; }
                float r = LessonJudge.ImpactSpeedRatio(kt, kv, sw.ImpactTime);
                maxOk = !float.IsNaN(r) && r >= 0.98f;
            }
            SetVerticesDirty();
        }

        void Update()
        {
            // While no mapper exists, the search is throttled to once per second of unscaled time.
            if (mapper == null && Time.unscaledTime >= nextFind)
            { nextFind = Time.unscaledTime + 1f; mapper = FindFirstObjectByType<SwingMapper>(); }
            if (mapper == null) return;

            SwingCurve sw = SwingCurve.instance;
            // mirrored when the club hand is the other one
            float a = mapper.rollAngle;
            if (sw != null && !sw.clubHand) a = -a;
            a = Clamp(a);
            // Changes of 0.2 degrees or less are ignored, so tracking jitter doesn't rebuild the
            // mesh every frame.
            if (Mathf.Abs(a - liveAngle) > 0.2f) { liveAngle = a; SetVerticesDirty(); }
        }

        // ── geometry ────────────────────────────────────────────────────────────────
        Vector2 pivot;          // circle center: ball for the wrist, neck point for the neck, base for the spine
        float radius;           // circle radius; for the spine ellipse its horizontal axis
        float rx, ry;           // axes of the lying-down spine ellipse
        bool flat;

        /// <summary>
        /// Angle convention for every path here: 0 points straight down, 90 right, 180 up and -90
        /// left.
        /// </summary>
        static Vector2 Dir(float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(r), -Mathf.Cos(r));
        }

        /// <summary>
        /// pivot, radius, rx, ry and flat come from the last OnPopulateMesh pass. On the ellipse
        /// the y axis grows by grow * ry / rx so the offset keeps its shape; rx 30, ry 8.5 and grow
        /// 10 move the axes to 40 and about 11.3.
        /// </summary>
        Vector2 OnPath(float deg, float grow)
        {
            Vector2 d = Dir(deg);
            if (!flat) return pivot + d * (radius + grow);
            return pivot + new Vector2(d.x * (rx + grow), d.y * (ry + grow * ry / rx));
        }

        // the far half of the spine ellipse
        static bool Behind(float deg) { return Mathf.Cos(deg * Mathf.Deg2Rad) < 0f; }

        // ── drawing via the UI mesh helper ──
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // flat is set here before any drawing, because OnPath, Arc and the far-half fading all
            // read it during this pass.
            vh.Clear();
            Rect r = rectTransform.rect;
            bool wrist = Kind == CircleKind.Wrist;
            bool neck = Kind == CircleKind.Neck;
            flat = Kind == CircleKind.Spine;

            // bh and bw are the drawing's height and width in units of s, and s is the largest
            // scale that fits both; a wrist view 300 wide and 400 high gives min(400 / 0.64, 300 /
            // 0.5) = 600.
            float bh = neck ? 0.98f : flat ? 0.725f : 0.64f;
            float bw = neck ? 0.98f : flat ? 0.7f : 0.5f;
            float by = flat ? 0.135f : 0.05f;
            float s = Mathf.Min(r.height / bh, r.width / bw);
            float ox = r.center.x;
            // Centres the bh * s block vertically, then lifts the base by by * s inside it.
            float bot = r.yMin + (r.height - bh * s) * 0.5f + by * s;

            // Line width follows the rect height but never drops under 2 units.
            float w = Mathf.Max(2f, 0.009f * r.height);
            float R = 0.44f * s;
            float Rb = 0.24f * s;
            float seg = R - Rb;

            Vector2 Neck = new Vector2(ox, bot + R);
            Vector2 Ball = Neck + new Vector2(0f, -Rb);
            Vector2 Hip = Neck + new Vector2(0f, -0.21f * s);
            Vector2 LKnee = Neck + new Vector2(-0.075f * s, -0.012f * s);
            Vector2 RKnee = Neck + new Vector2(0.075f * s, -0.012f * s);
            Vector2 LFoot = new Vector2(ox - 0.075f * s, bot);
            Vector2 RFoot = new Vector2(ox + 0.075f * s, bot);
            Vector2 Head = Neck + new Vector2(0f, 0.075f * s);

            // The wrist circle has radius seg = 0.20s around Ball, so a hand drawn seg away from
            // Ball lands on the ring.
            if (wrist) { pivot = Ball; radius = seg; }
            else if (neck) { pivot = Neck; radius = R; }
            else
            {
                // the spine becomes an ellipse lying down at the base
                pivot = new Vector2(ox, bot);
                rx = 0.30f * s;
                ry = 0.085f * s;
                radius = rx;
            }

            // background ring
            for (int i = 1; i <= 96; i++)
                Segment(vh, OnPath(360f * (i - 1) / 96, 0f), OnPath(360f * i / 96, 0f), w * 0.8f, C(CoachUi.Line));

            // the swing just made: thin sky trail up to the top, then width and opacity by club speed
            if (trailAngles != null)
                for (int i = 1; i <= TRAIL_N; i++)
                {
                    // Samples after topIndex belong to the downswing. Width w * (1 + 3.2 v²) gives
                    // 4.2w at peak speed and 1.8w at half speed, and opacity runs from 0.25 to 1.
                    // The backswing part sits 3.5w inside the ring.
                    bool downswing = topIndex >= 0 && i > topIndex;
                    float v = trailSpeeds[i];
                    if (downswing) Arc(vh, trailAngles[i - 1], trailAngles[i], 0f, w * (1f + 3.2f * v * v), C(CoachUi.Accent, 0.25f + 0.75f * v));
                    else Arc(vh, trailAngles[i - 1], trailAngles[i], -w * 3.5f, w * 1.2f, C(CoachUi.Sky, 0.6f));
                }
            // body
            Color bone = C(CoachUi.Dim);
            // The figure is added after the trail, so it lies on top of it.
            Segment(vh, Neck, Hip, w, bone);
            Segment(vh, Hip, LFoot, w, bone);
            Segment(vh, Hip, RFoot, w, bone);
            Segment(vh, LKnee, RKnee, w, bone);

            Circle(vh, Head, 0.045f * s, w, bone, 32);
            // On the spine view a dashed line joins the neck to the ellipse base.
            if (flat) Dashed(vh, Neck, pivot, w * 1.1f, C(CoachUi.Sky, 0.8f), 0.02f * s);

            Vector2 LA = Dir(liveAngle);
            Vector2 elbow;
            Vector2 hand;
            // In the neck view the arm runs from the neck itself, so the hand at R sits on the
            // neck circle. Otherwise the elbow is fixed at Ball: the wrist hand moves seg along
            // LA, and the spine hand follows the ellipse.
            if (neck) { elbow = Neck + LA * Rb; hand = Neck + LA * R; }
            else
            {
                elbow = Ball;
                hand = wrist ? elbow + LA * seg : OnPath(liveAngle, 0f);
            }
            Segment(vh, LKnee, elbow, w, bone);
            Segment(vh, RKnee, elbow, w, bone);
            if (neck) Dashed(vh, Neck, elbow, w * 1.1f, C(CoachUi.Accent, 0.75f), 0.022f * s);
            // On the ellipse the arm drops to 55% opacity while it points into the far half.
            Segment(vh, elbow, hand, w * 1.5f, C(CoachUi.Body, flat && Behind(liveAngle) ? 0.55f : 1f));
            Dot(vh, hand, w * 2.6f, C(CoachUi.Body));

            // sky joints
            Dot(vh, Neck, neck ? w * 3.4f : flat ? w * 2.6f : w * 1.8f, C(CoachUi.Sky));
            Dot(vh, LKnee, w * 1.5f, C(CoachUi.Sky));
            Dot(vh, RKnee, w * 1.5f, C(CoachUi.Sky));
            Dot(vh, elbow, wrist ? w * 3.4f : w * 1.8f, C(CoachUi.Sky));
            if (flat) Dot(vh, pivot, w * 2.2f, C(CoachUi.Sky));

            // past swings outside the ring, the newest the strongest
            for (int k = 0; k < history.Count; k++)
            {
                // k = 0 is the oldest; with six entries opacity rises from 0.425 to 0.8, and a
                // single entry gets 0.8.
                float fade = 0.35f + 0.45f * (k + 1) / history.Count;
                // Markers sit 5w outside the ring, and the larger Card-coloured dot beneath each
                // one acts as its outline.
                Vector2 hp = OnPath(history[k].Angle, w * 5f);
                Dot(vh, hp, w * 2.4f, C(CoachUi.Card));
                Dot(vh, hp, w * 1.9f, C(history[k].Ok ? CoachUi.Accent : CoachUi.Gold, fade));
            }

            // key points of the swing just made: a tick at impact, a dot at peak speed
            if (trailAngles != null)
            {
                if (impactIndex >= 0)
                {
                    // u points from the impact point toward the pivot, so the 8w tick crosses the
                    // path toward the centre or, on the ellipse, toward the base.
                    Vector2 ip = OnPath(trailAngles[impactIndex], 0f);
                    Vector2 u = (pivot - ip).normalized;
                    Segment(vh, ip - u * w * 4f, ip + u * w * 4f, w * 1.2f, C(CoachUi.Body));
                }
                // Uses the same colour rule as the history markers, so this dot matches the marker
                // SetSwing adds for it on the next swing.
                if (maxIndex >= 0)
                {
                    Vector2 mp = OnPath(trailAngles[maxIndex], 0f);
                    Dot(vh, mp, w * 3.4f, C(CoachUi.Card));
                    Dot(vh, mp, w * 2.8f, C(maxOk ? CoachUi.Accent : CoachUi.Gold));
                }
            }
        }

        // stroked arc; on the flat ellipse the far half is faded
        void Arc(VertexHelper vh, float a0, float a1, float grow, float width, Color col)
        {
            // One segment per 3 degrees or less, and at least one; 0 to 7 degrees gives 3 steps of
            // about 2.33.
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(a1 - a0) / 3f));
            Vector2 prev = OnPath(a0, grow);
            for (int i = 1; i <= n; i++)
            {
                float a = Mathf.Lerp(a0, a1, (float)i / n);
                Vector2 cur = OnPath(a, grow);
                Color col2 = col;
                // Fading is decided at each step's midpoint, so a step that straddles the boundary
                // fades as a whole.
                if (flat && Behind(a - (a1 - a0) / (2f * n))) col2.a *= 0.45f;
                Segment(vh, prev, cur, width, col2);
                prev = cur;
            }
        }

        /// <summary>
        /// Emits a quad of the given width around the line from a to b; near-zero lengths are
        /// skipped because their normal can't be normalised.
        /// </summary>
        static void Segment(VertexHelper vh, Vector2 a, Vector2 b, float width, Color c)
        {
            Vector2 d = b - a;
            if (d.sqrMagnitude < 1e-6f) return;
            Vector2 n = new Vector2(-d.y, d.x).normalized * (width * 0.5f);
            int i = vh.currentVertCount;
            vh.AddVert(a - n, c, Vector2.zero);
            vh.AddVert(a + n, c, Vector2.zero);
            vh.AddVert(b + n, c, Vector2.zero);
            vh.AddVert(b - n, c, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        // dash:gap of 1:1
        static void Dashed(VertexHelper vh, Vector2 a, Vector2 b, float width, Color c, float dash)
        {
            float len = Vector2.Distance(a, b);
            // With dash <= 0 the loop below would never advance, and lines shorter than 1 unit are
            // not drawn.
            if (len < 1f || dash <= 0f) return;
            Vector2 u = (b - a) / len;
            // The last dash is cut at len, so it never passes b.
            for (float t = 0f; t < len; t += dash * 2f)
                Segment(vh, a + u * t, a + u * Mathf.Min(len, t + dash), width, c);
        }

        /// <summary>
        /// Starts at the bottom point and steps round in the same direction as Dir, using n
        /// straight segments.
        /// </summary>
        static void Circle(VertexHelper vh, Vector2 c, float r, float width, Color col, int n)
        {
            Vector2 prev = c + new Vector2(0f, -r);
            for (int i = 1; i <= n; i++)
            {
                float a = 2f * Mathf.PI * i / n;
                Vector2 cur = c + new Vector2(Mathf.Sin(a) * r, -Mathf.Cos(a) * r);
                Segment(vh, prev, cur, width, col);
                prev = cur;
            }
        }

        /// <summary>
        /// Builds a filled fan from a centre vertex and 17 rim vertices; the last rim vertex
        /// repeats the first, which closes the disc with 16 triangles.
        /// </summary>
        static void Dot(VertexHelper vh, Vector2 c, float r, Color col)
        {
            int start = vh.currentVertCount;
            vh.AddVert(c, col, Vector2.zero);
            for (int i = 0; i <= 16; i++)
            {
                float a = 2f * Mathf.PI * i / 16;
                vh.AddVert(c + new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r), col, Vector2.zero);
                if (i > 0) vh.AddTriangle(start, start + i, start + i + 1);
            }
        }
    }
}
