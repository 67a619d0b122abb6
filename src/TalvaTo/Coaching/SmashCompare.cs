using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


namespace TalvaTo.Coaching
{
    /// <summary>
    /// The shot's smash factor against the sweet-spot target. The goal ring
    /// travels from the shot's own offset back to the centre while its number
    /// counts to the target. The motion repeats, and a typed sentence plays
    /// under the two pictures.
    ///
    /// Rhythm (seconds, per 2.95 cycle): 0.9 travel -> 0.35 hit pulse ->
    /// 0.8 hold -> 0.25 fade out -> 0.25 fade in at the offset -> rest.
    /// The sentence starts after 0.6 s and the travel starts once the typer
    /// reaches its mark. The loop restarts 3 s after the sentence is done.
    /// </summary>
    public sealed class SmashCompare : MonoBehaviour
    {
        bool built;
        SmashPic now, goal;
        Image nowChip, goalChip;
        Text nowText, goalText, goodText, typeText;
        CoachTyper typer;
        float smash;        // this shot's smash factor
        Vector2 rel;        // this shot's own offset as a ring position
        string sentence;
        /// <summary>
        /// HOLD_BEFORE delays the sentence; HOLD_AFTER is how long after the sentence ends the loop
        /// restarts.
        /// </summary>
        const float HOLD_BEFORE = 0.6f, HOLD_AFTER = 3f;
        /// <summary>
        /// The phases add to 2.45 s, so each 2.95 s cycle ends with 0.5 s at rest at the offset.
        /// </summary>
        const float MOVE = 0.9f, HIT = 0.35f, HOLD_END = 0.8f, FADE = 0.25f,
                    WAIT = 0.4f, CYCLE = 2.95f;
        public const float SWEET = 1.5f;    // the target smash factor the goal ring counts to
        float clock, slideStart, typedEnd;
        bool playing, typed;

        public static SmashCompare Attach(RectTransform area)
        {
            var c = area.GetComponent<SmashCompare>();
            if (c == null) c = area.gameObject.AddComponent<SmashCompare>();
            return c;
        }

        // Where the shot's own ring rests. It is centred when the factor reaches
        // the sweet spot. Otherwise it is offset by how far the factor falls
        // short, on the side the angle gap gives. The gap also shifts it
        // vertically, and a NaN gap means no vertical shift.
        const float ScaleK = 36f, RestING = 1.568f;

        public static Vector2 RingRel(float smash, float gap)
        {
            float y = float.IsNaN(gap) ? 0f : -gap * 4.2f;
            // Factors of 1.495 and up, which round to 1.50, or NaN, put the ring at centre
            // horizontally, keeping only the gap's vertical shift.
            if (float.IsNaN(smash) || smash >= 1.495f) return new Vector2(0f, y); // sweet spot, no offset shown
            // Shortfall from 1.568 times 36 px; a factor of 1.40 gives 6.05 px.
            float off = Mathf.Max(0f, (RestING - smash) * ScaleK);
            float fan = gap < 0f ? -off : off;
            const float X = 70f, Y = 60f;
            // Both axes are clamped around a -30 bias then moved back by 30, so the ring stays
            // within -40..100 by x and -30..90 by y before the gap shift.
            return new Vector2(
                Mathf.Clamp(fan * 0.8f - 30f, -X, X) + 30f,
                Mathf.Clamp(-fan - 30f, -Y, Y) + 30f + y);
        }

        public void Play(CoachResult r, ShotInput s, CoachCriteria c)
        {
            if (!built) Build();
            smash = s.Smash;
            rel = RingRel(s.Smash, s.AngleGapDeg);
            now.SetMirror(s.MirrorView);
            goal.SetMirror(s.MirrorView);
            nowText.text = string.Format("{0} {1:0.00}", CoachTexts.Ui("this"), s.Smash);
            CompareKit.FitChip(nowChip, nowText, 0f);
            nowChip.color = CoachUi.GradeColor(r.Grade);
            goalText.text = CoachTexts.Ui("cmp_smash_target");
            // The width of the goal chip places the Good label 12 px after it.
            float w = CompareKit.FitChip(goalChip, goalText, 438f);
            goodText.text = string.Empty;
            goodText.rectTransform.anchoredPosition = new Vector2(w + 12f, goodText.rectTransform.anchoredPosition.y);
            sentence = CoachTexts.Phrase("SmashFactorAIComment");
            Restart();
        }

        public void Stop()
        {
            playing = false;
            if (typer != null) typer.Stop();
        }

        void Restart()
        {
            clock = 0f; slideStart = -1f; typedEnd = -1f; typed = false; playing = true;
            // Both rings start at the shot's offset and value; only the goal ring later travels.
            now.Set(rel, 1f, 1f, smash);           // this one rests where the shot is
            goal.Set(rel, 1f, 1f, smash);
            typeText.text = string.Empty;
            typer.Stop();
        }

        void Update()
        {
            if (!playing || !built) return;
            clock += Time.unscaledDeltaTime;
            if (!typed && clock >= HOLD_BEFORE)
            {
                // The closing bracket marks where the travel starts.
                typer.Play(sentence, 0.04f, 1.6f, 4f, new[] { "]", "】" });
                typed = true;
            }
            // The slide clock starts on the first frame the typer reports its mark; until then
            // only typing advances.
            if (typed && slideStart < 0f && typer.MarkReached) slideStart = clock;
            if (typed && typedEnd < 0f && typer.Done) typedEnd = clock;
            if (slideStart < 0f) return;
            float a = clock - slideStart;
            int k = Mathf.FloorToInt(a / CYCLE);
            float u = a - k * CYCLE;
            // A restart only happens on the first frame of a new cycle after the first, and only 3
            // s after typing ends, so a loop is never cut mid-travel.
            if (u < Time.unscaledDeltaTime + 0.0001f && k > 0 && typedEnd >= 0f && clock - typedEnd > HOLD_AFTER)
            {
                Restart();
                return;
            }
            // Position / alpha / scale envelopes, to the target value.
            float p;
            float alpha = 1f, scale = 1f;
            if (u < MOVE)
            {
                p = Mathf.SmoothStep(0f, 1f, u / MOVE);
            }
            else if (u < MOVE + HIT)
            {
                p = 1f;
                // A sine bump up to 1.15 times size across the hit pulse, back to 1 at its end.
                scale = 1f + 0.15f * Mathf.Sin(Mathf.PI * (u - MOVE) / HIT);
            }
            else if (u < MOVE + HIT + HOLD_END)
            {
                p = 1f;
            }
            else if (u < MOVE + HIT + HOLD_END + FADE)
            {
                p = 1f;
                alpha = 1f - (u - MOVE - HIT - HOLD_END) / FADE;
            }
            else if (u < MOVE + HIT + HOLD_END + FADE * 2f)
            {
                // During fade in the ring is already back at the offset, so the jump back is
                // hidden at zero alpha.
                p = 0f;
                alpha = (u - MOVE - HIT - HOLD_END - FADE) / FADE;
            }
            else
            {
                p = 0f;
            }
            // The number counts from the shot's factor to 1.50 along with the position.
            goal.Set(Vector2.Lerp(rel, Vector2.zero, p), alpha, scale, Mathf.Lerp(smash, SWEET, p));
        }

        void Build()
        {
            built = true;
            // A tap restarts only while playing, so a stopped view stays stopped.
            CompareKit.TapToRestart(gameObject, () => { if (built && playing) Restart(); });
            nowChip = CompareKit.Chip(transform, "NowChip", 0f, CoachUi.Gold, out nowText);
            goalChip = CompareKit.Chip(transform, "GoalChip", 438f, CoachUi.Primary, out goalText);
            goodText = CoachUi.Label(transform, "Good", 668f, 0f, 200f, 36f, 18, CoachUi.Caption,
                                     FontStyle.Normal, TextAnchor.MiddleLeft);
            var left = CompareKit.Panel(transform, "Now", 0f, 44f, 426f, 356f);
            var right = CompareKit.Panel(transform, "Goal", 438f, 44f, 426f, 356f);
            now = SmashPic.Build(left);
            goal = SmashPic.Build(right);
            typeText = CoachUi.Label(transform, "Typing", 0f, 412f, 864f, 74f, 20, CoachUi.Body,
                                     FontStyle.Bold, TextAnchor.UpperLeft);
            typeText.supportRichText = true;
            typer = CoachTyper.On(typeText);
        }

        void OnDisable() { Stop(); }
    }

    /// <summary>
    /// One smash-factor picture: crosshair lines, the analysis view's club art,
    /// a ring for the ball and the factor's number.
    /// </summary>
    internal sealed class SmashPic
    {
        const string CLUB = "AnalysisUI/Detailed Information/BigScreen_SmashFactor/Image/Club (2)";
        static readonly Vector2 HLINE_POS = new Vector2(-2.7f, 0f);
        static readonly Vector2 HLINE = new Vector2(754.1f, 3f), VLINE = new Vector2(3f, 180f);
        static readonly Vector2 CLUB_POS = new Vector2(30.3f, 45.9f), CLUB_BOX = new Vector2(288.4f, 314.8f);
        const float SCALE = 1f;
        static readonly Vector2 HEAD_AT = new Vector2(-30f, -58f);
        static readonly Vector2 RING = new Vector2(76f, 76f);
        static readonly Color RING_COL = new Color(0.34901962f, 0.47058827f, 0.47450984f, 1f);
        static readonly Color NUM_COL = new Color(0.9882353f, 0.7058824f, 0.08627451f, 1f);
        RectTransform ring, mirror;
        Image ringImg;
        Text num;

        // Mirrors the club and ring side to side; the number never mirrors.
        public void SetMirror(bool on) { mirror.localScale = new Vector3(on ? -1f : 1f, 1f, 1f); }

        public static SmashPic Build(RectTransform panelCenter)
        {
            var o = new SmashPic();
            var card = CompareKit.Rect(panelCenter, "SmashPic", HEAD_AT, Vector2.zero);
            card.localScale = new Vector3(SCALE, SCALE, 1f);
            var clubSp = CompareKit.AnalysisSprite(CLUB);
            // The ball art is taken from the analysis view's hierarchy if it is
            // there; otherwise the ring keeps a plain color.
            Sprite ballSp = null;
            // Looked up once at build time; a later change to that hierarchy is not picked up.
            var ui = GameObject.Find("UIManager");
            var active = ui != null ? ui.transform.Find(CLUB) : null;
            if (active != null)
                foreach (Transform c in active)
                    if (c.name == "Ball" && c.gameObject.activeSelf && c.childCount > 0)
                    { var im = c.GetChild(0).GetComponent<Image>(); if (im != null) ballSp = im.sprite; break; }
            CompareKit.Img(card, "HLine", HLINE_POS, HLINE, Color.white, null, false);
            CompareKit.Img(card, "VLine", Vector2.zero, VLINE, Color.white, null, false);
            o.mirror = CompareKit.Rect(card, "Mirror", Vector2.zero, Vector2.zero);
            if (clubSp != null)
                CompareKit.Img(o.mirror, "Club", CLUB_POS, CLUB_BOX, Color.white, clubSp, true);
            o.ringImg = CompareKit.Img(o.mirror, "Ring", Vector2.zero, RING, RING_COL, ballSp, false);
            // Without ball art the plain ring is shown at 0.9 alpha; Set later overwrites alpha
            // each frame.
            if (ballSp == null)
                o.ringImg.color = new Color(RING_COL.r, RING_COL.g, RING_COL.b, 0.9f);
            o.ring = o.ringImg.rectTransform;
            CompareKit.Txt(panelCenter, "Label", new Vector2(-195f, 164f),
                             new Vector2(200f, 24f), new Vector2(0f, 1f),
                             17, Color.white, FontStyle.Bold, TextAnchor.UpperLeft).text = "Smash Factor";
            o.num = CompareKit.Txt(panelCenter, "Number", new Vector2(-197f, 140f),
                                     new Vector2(200f, 50f), new Vector2(0f, 1f),
                                     40, NUM_COL, FontStyle.Bold, TextAnchor.UpperLeft);
            return o;
        }

        /// <summary>rel = ring position in design px; NaN value = no factor available.</summary>
        public void Set(Vector2 rel, float alpha, float scale, float value)
        {
            ring.anchoredPosition = rel;
            ring.localScale = new Vector3(scale, scale, 1f);
            var c = ringImg.color; c.a = alpha; ringImg.color = c;
            num.text = float.IsNaN(value) ? "-" : value.ToString("0.00");
        }
    }
}
