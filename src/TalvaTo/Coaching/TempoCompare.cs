/*
 * Fills and animates the tempo page. Play writes the dial fills, the four value texts and the two
 * lesson texts, then Restart rewinds a small stage machine that Update advances in unscaled time.
 * Stage 0 waits HOLD_BEFORE, stage 1 types the left body and stage 2 the right one. Stage 3 is
 * idle and is reached by Stop, by OnDisable and by the end of typing. Build runs once, on the
 * first Play, and creates every object the other methods use, so Restart depends on it having run,
 * and Update returns early until then.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    // Tempo page of the coaching report: a ratio dial with the backswing / downswing times, and two
    // lesson texts typed out one after the other.
    public sealed class TempoCompare : MonoBehaviour
    {
        const float PIC_H = 318f;                 // picture block above the texts
        const float TEXT_TOP = 330f;              // title top edge
        /// <summary>
        /// If CompareKit.AnalysisSprite finds no sprite at this path, the ring and both fills are
        /// left out, and Play skips the fill updates.
        /// </summary>
        const string RING = "AnalysisUI/Detailed Information/BigScreen_Tempo/RhythmTempo/Panel/Total/Fill Area/Fill";
        const float RING_ROT = 12.2f;             // local rotation of the ring
        const float ARC = 0.75f;                  // 270 degrees
        /// <summary>
        /// The positions below are panel coordinates shifted by subtracting C; Label does this
        /// itself, while the other calls do it at the call site.
        /// </summary>
        static readonly Vector2 C = new Vector2(78.4f, 48.8f);              // crop origin on the panel
        static readonly Vector2 RING_AT = new Vector2(79.5f, 48.82f);
        static readonly Vector2 RING_BOX = new Vector2(271.35f, 274.35f);
        static readonly Vector2 TOTAL_AT = new Vector2(78.82f, 27.81f);
        /// <summary>
        /// LEFT_X is the left edge of the left column and RIGHT_X the right edge of the right
        /// column, matching the pivots used with them.
        /// </summary>
        const float LEFT_X = -298.4f, RIGHT_X = 455.2f;
        const float SCALE = 1.05f;

        // Back / Down fill tints, divider line and title colour
        static readonly Color ORANGE = new Color(1f, 0.37473336f, 0.023584902f, 200f / 255f);
        static readonly Color GREEN = new Color(0.3921569f, 0.96470594f, 0.3921569f, 200f / 255f);
        static readonly Color32 LINE = new Color32(39, 46, 62, 255);
        static readonly Color32 TITLE = new Color32(170, 240, 170, 255);
        /// <summary>
        /// Seconds of unscaled time before the left text starts typing.
        /// </summary>
        const float HOLD_BEFORE = 0.5f;

        bool built;
        Image orange, green;
        Text backVal, downVal, totalVal, ratioVal;
        Text titleL, titleR, bodyL, bodyR;
        CoachTyper typeL, typeR;
        /// <summary>
        /// Cleaned lesson texts, held until their typer starts.
        /// </summary>
        string textL, textR;
        float clock;
        /// <summary>
        /// 0 waiting, 1 typing left, 2 typing right, 3 idle.
        /// </summary>
        int stage;

        /// <summary>
        /// Reuses a component already on the area, so repeated calls never add a second one.
        /// </summary>
        public static TempoCompare Attach(RectTransform area)
        {
            TempoCompare t = area.GetComponent<TempoCompare>();
            if (t == null) t = area.gameObject.AddComponent<TempoCompare>();
            return t;
        }

        public void Play(CoachResult r, ShotInput s)
        {
            if (!built) Build();
            float back = s.BackswingSec, down = s.DownswingSec;
            // Both times must be positive; otherwise the dial falls back to the ratio and the time
            // fields show "-".
            bool split = back > 0f && down > 0f;
            // no backswing split (tempo-only entry) still fills the dial, from the ratio itself
            float frac = split ? back / (back + down) : (s.Tempo > 0f ? s.Tempo / (s.Tempo + 1f) : 0f);
            // Orange fills clockwise and green counterclockwise from the same origin, with green
            // taking the whole remainder, so the two meet where the backswing share ends; a share
            // of 0.75 gives 0.5625 orange and 0.4375 green.
            if (orange != null) orange.fillAmount = ARC * frac;
            if (green != null) green.fillAmount = 1f - ARC * frac;
            backVal.text = split ? string.Format("{0:f2} sec", back) : "-";
            downVal.text = split ? string.Format("{0:f2} sec", down) : "-";
            totalVal.text = split ? string.Format("{0:f2} sec", back + down) : "-";
            // Gives 3.00 for the example above, read against the fixed "1" shown beneath it.
            ratioVal.text = split ? (back / down).ToString("0.00") : (s.Tempo > 0f ? s.Tempo.ToString("0.00") : "-");
            titleL.text = CoachTexts.Phrase("Standard Tempo_tittle");
            titleR.text = CoachTexts.Phrase("Ideal Ratio_tittle");
            textL = Clean(CoachTexts.Phrase("Standard Tempo"));
            textR = Clean(CoachTexts.Phrase("Ideal Ratio"));
            Restart();
        }

        /// <summary>
        /// Strips carriage returns and outer whitespace; null becomes empty.
        /// </summary>
        static string Clean(string s) { return string.IsNullOrEmpty(s) ? string.Empty : s.Replace("\r", "").Trim(); }

        public void Stop()
        {
            // Stage 3 halts Update. The typers are null-checked because OnDisable can call this
            // before Build has created them.
            stage = 3;
            if (typeL != null) typeL.Stop();
            if (typeR != null) typeR.Stop();
        }

        void Restart()
        {
            // Clears both bodies and stops both typers so a replay starts from empty text; the
            // titles keep their text.
            clock = 0f;
            stage = 0;
            bodyL.text = string.Empty;
            bodyR.text = string.Empty;
            typeL.Stop();
            typeR.Stop();
        }

        void Update()
        {
            // Each branch returns, so at most one stage change happens per frame.
            if (!built || stage >= 3) return;
            clock += Time.unscaledDeltaTime;
            if (stage == 0 && clock >= HOLD_BEFORE) { typeL.Play(textL, 0.04f, 1.2f, 2.6f); stage = 1; return; }
            if (stage == 1 && typeL.Done) { typeR.Play(textR, 0.04f, 1f, 2.2f); stage = 2; return; }
            if (stage == 2 && typeR.Done) { stage = 3; return; }
        }

        void Build()
        {
            built = true;
            // a tap replays the reveal with empty texts
            CompareKit.TapToRestart(gameObject, () => { if (built) Restart(); });

            // picture: the ring with the backswing (orange) and downswing (green) fills
            RectTransform pic = CompareKit.Rect(CompareKit.Panel(transform, "Tempo", 0f, 0f, 864f, PIC_H), "TempoPic", Vector2.zero, Vector2.zero);
            // The scale applies to everything under pic, including the ring and value texts, but
            // not to the lesson slots parented directly to this transform.
            pic.localScale = new Vector3(SCALE, SCALE, 1f);
            RectTransform dish = CompareKit.Rect(pic, "Ring", RING_AT - C, RING_BOX);
            // The fills are children of the rotated ring, so their fill origin turns with it.
            dish.localRotation = Quaternion.Euler(0f, 0f, RING_ROT);
            Sprite s = CompareKit.AnalysisSprite(RING);
            if (s != null)
            {
                CompareKit.Img(dish, "Track", Vector2.zero, RING_BOX, Color.white, s, false);   // whole arc
                orange = Filled(dish, "Back", s, ORANGE, true);
                green = Filled(dish, "Down", s, GREEN, false);
            }
            // total on top of the ring
            totalVal = CompareKit.Txt(pic, "Total", TOTAL_AT - C, new Vector2(200f, 40f), new Vector2(0.5f, 0.5f), 27, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            // left: backswing and downswing times
            Label(pic, "BackLabel", new Vector2(LEFT_X, 121f), new Vector2(0f, 0.5f), TextAnchor.MiddleLeft, "Backswing");
            backVal = CompareKit.Txt(pic, "BackVal", new Vector2(LEFT_X, 91f) - C, new Vector2(240f, 50f), new Vector2(0f, 0.5f), 36, Color.white, FontStyle.Bold, TextAnchor.MiddleLeft);
            Label(pic, "DownLabel", new Vector2(LEFT_X, 32.14f), new Vector2(0f, 0.5f), TextAnchor.MiddleLeft, "Downswing");
            downVal = CompareKit.Txt(pic, "DownVal", new Vector2(LEFT_X, 3.14f) - C, new Vector2(240f, 50f), new Vector2(0f, 0.5f), 36, Color.white, FontStyle.Bold, TextAnchor.MiddleLeft);
            CompareKit.Img(pic, "LineL", new Vector2(-205.4f, -61f) - C, new Vector2(186f, 1.5f), LINE, null, false);
            // right: the ratio, right-aligned
            Label(pic, "RatioBackLabel", new Vector2(RIGHT_X, 121f), new Vector2(1f, 0.5f), TextAnchor.MiddleRight, "Backswing");
            ratioVal = CompareKit.Txt(pic, "Ratio", new Vector2(RIGHT_X, 88f) - C, new Vector2(160f, 50f), new Vector2(1f, 0.5f), 36, Color.white, FontStyle.Bold, TextAnchor.MiddleRight);
            Label(pic, "RatioDownLabel", new Vector2(RIGHT_X, 32.14f), new Vector2(1f, 0.5f), TextAnchor.MiddleRight, "Downswing");
            // the downswing side of the ratio is always 1
            CompareKit.Txt(pic, "One", new Vector2(RIGHT_X, 1f) - C, new Vector2(60f, 50f), new Vector2(1f, 0.5f), 32, Color.white, FontStyle.Bold, TextAnchor.MiddleRight).text = "1";
            CompareKit.Img(pic, "LineR", new Vector2(361.5f, -60.5f) - C, new Vector2(187.4f, 1.5f), LINE, null, false);

            // the two lesson slots: bold titles, normal body text, 426 wide slots
            float w = 426f;
            // The left slot starts at x 4 and the right at 442, each 418 wide, which leaves a
            // margin inside the 426 slot.
            titleL = CoachUi.Label(transform, "TitleL", 4f, TEXT_TOP, w - 8f, 30f, 22, TITLE, FontStyle.Bold, TextAnchor.UpperLeft);
            bodyL = CoachUi.Label(transform, "BodyL", 4f, 364f, w - 8f, 122f, 19, CoachUi.Body, FontStyle.Normal, TextAnchor.UpperLeft);
            titleR = CoachUi.Label(transform, "TitleR", 442f, TEXT_TOP, w - 8f, 30f, 22, TITLE, FontStyle.Bold, TextAnchor.UpperLeft);
            bodyR = CoachUi.Label(transform, "BodyR", 442f, 364f, w - 8f, 122f, 19, CoachUi.Body, FontStyle.Normal, TextAnchor.UpperLeft);
            bodyL.lineSpacing = 1.15f;
            bodyR.lineSpacing = 1.15f;
            // These typers write into the body texts, and Update starts them in turn.
            typeL = CoachTyper.On(bodyL);
            typeR = CoachTyper.On(bodyR);
        }

        /// <summary>
        /// Sets up a Radial360 fill from origin 0, which is the bottom for this fill method; it
        /// starts empty until Play sets the amount.
        /// </summary>
        static Image Filled(Transform parent, string name, Sprite spr, Color col, bool clockwise)
        {
            Image f = CompareKit.Img(parent, name, Vector2.zero, RING_BOX, col, spr, false);
            f.type = Image.Type.Filled;
            f.fillMethod = Image.FillMethod.Radial360;
            f.fillOrigin = 0;
            f.fillClockwise = clockwise;
            f.fillAmount = 0f;
            return f;
        }

        /// <summary>
        /// Subtracts C itself, so callers pass panel coordinates.
        /// </summary>
        static void Label(Transform root, string name, Vector2 at, Vector2 pivot, TextAnchor align, string text)
        {
            Text t = CompareKit.Txt(root, name, at - C, new Vector2(200f, 26f), pivot, 16, Color.white, FontStyle.Normal, align);
            t.text = text;
        }

        /// <summary>
        /// Leaving the page halts the typing, and Play or a tap starts the reveal again.
        /// </summary>
        void OnDisable() { Stop(); }
    }
}
