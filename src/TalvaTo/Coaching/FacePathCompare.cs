/*
 * Shows a side-by-side coaching panel: the left panel draws this shot's face or path angle, and
 * the right one draws the same graph at the 0° target. Play builds the UI once, picks the Face or
 * Path pair of FacePathView graphs, and fills the chips, step pills and sentence. Restart then
 * resets the timeline. Update advances an unscaled clock and starts the typer after a short hold.
 * Once the typer reports its mark, Update loops the target graph's slide, and after the sentence
 * ends and HOLD_AFTER passes it restarts the sequence at the next cycle boundary. Tapping the area
 * also restarts it, and disabling stops it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 스윙 좌우 비교 패널 — 왼쪽은 이번 샷, 오른쪽은 목표의 Face·Path 그래프.
    /// 노랑 막대(Face)·빨강 선(Path)을 같은 비율로 나란히 보여준다.
    /// </summary>
    public sealed class FacePathCompare : MonoBehaviour
    {
        // 스윙 영역 안에서의 고정 좌표
        const float W = 864f, H = 486f;
        const float PANEL_W = 426f, PANEL_TOP = 44f, PANEL_H = 356f;
        const float BOTTOM_TOP = 408f;

        // 움직임
        const float HOLD_BEFORE = 0.6f;
        const float HOLD_AFTER = 3f;
        const float SLIDE_CM = 4f;
        const float SWEEP = 1.1f;
        const float HOLD_END = 0.35f;
        const float FADE = 0.25f;
        const float WAIT_START = 0.2f;
        /// <summary>
        /// One slide loop lasts 1.1 + 0.35 + 0.25 + 0.2 + 0.25 = 2.15 seconds: sweep, hold at the
        /// far end, fade out, fade back in at the start, then wait there.
        /// </summary>
        const float CYCLE = SWEEP + HOLD_END + FADE + WAIT_START + FADE;

        const float WEDGE_IDLE = 0.14f, WEDGE_HIT = 0.36f;

        /// <summary>
        /// Set first thing in Build; Play and Update check it so the UI is created only once.
        /// </summary>
        bool built;

        FacePathView faceNow, faceGoal, pathNow, pathGoal;
        Image nowChip, goalChip;
        Text nowText, goalText, goodText;
        Text stepCaption;
        Text typeText;
        Image[] stepPills;
        Text[] stepTexts;
        CoachTyper typer;

        /// <summary>
        /// Reuses a component already on the area, so repeated calls never stack a second panel.
        /// </summary>
        public static FacePathCompare Attach(RectTransform area)
        {
            var existing = area.GetComponent<FacePathCompare>();
            return existing != null ? existing : area.gameObject.AddComponent<FacePathCompare>();
        }

        // ---- 상태 ----
        bool isFace;
        float deg;
        int step;
        string sentence;

        // ---- 진행 ----
        float clock, slideStart = -1f, typedEnd = -1f;
        bool playing, typed;

        // ---------------------------------------------------------------
        // 데이터 주입
        // ---------------------------------------------------------------
        public void Play(CoachResult r, ShotInput s, CoachCriteria c)
        {
            // The UI is built lazily on the first Play, and later calls reuse the same objects.
            if (!built) Build();

            isFace = r.Item == CoachItem.Face;
            deg = isFace ? s.FaceDeg : s.PathDeg;
            // Path shots use step 0, which matches no pill, so none is marked current; face steps
            // outside 1..3 are clamped, e.g. 5 becomes 3.
            step = isFace ? Mathf.Clamp(r.FaceStep, 1, 3) : 0;

            // Face·Path 중 해당 항목의 그래프만 보인다
            SetActive(faceNow, isFace); SetActive(faceGoal, isFace);
            SetActive(pathNow, !isFace); SetActive(pathGoal, !isFace);
            faceNow.SetMirror(s.MirrorView); faceGoal.SetMirror(s.MirrorView);
            pathNow.SetMirror(s.MirrorView); pathGoal.SetMirror(s.MirrorView);

            // 이번 샷 각도 칩 (Path는 방향도 함께)
            string tilt = isFace ? "" : (deg >= 0f ? "  In-to-Out" : "  Out-to-In");
            // The format gives nonzero angles an explicit sign and prints zero as 0.0, e.g. 2.34
            // shows as +2.3° and -1.26 as -1.3°.
            nowText.text = string.Format("{0} {1:+0.0;-0.0;0.0}°{2}", CoachTexts.Ui("this"), deg, tilt);
            FitPill(nowChip, nowText, 0f);
            nowChip.color = CoachUi.GradeColor(r.Grade);

            goalText.text = CoachTexts.Ui("cmp_target");
            // The goal chip is left-aligned with the right panel, which starts PANEL_W + 12 units
            // across.
            FitPill(goalChip, goalText, PANEL_W + 12f);

            goodText.text = string.Empty;
            var gr = goodText.rectTransform;
            // Places the empty good label 12 units right of the goal chip after FitPill has
            // resized it, so the label follows the chip's text width.
            gr.anchoredPosition = new Vector2(goalChip.rectTransform.anchoredPosition.x + goalChip.rectTransform.sizeDelta.x + 12f, gr.anchoredPosition.y);

            stepCaption.gameObject.SetActive(isFace);
            for (int i = 0; i < 3; i++)
            {
                stepPills[i].gameObject.SetActive(isFace);
                // Pills before the current step get dim text, the current one is filled with the
                // primary colour, and later ones keep the caption colour; e.g. step 2 gives done,
                // current, upcoming.
                bool current = (i + 1) == step;
                bool done = (i + 1) < step;
                stepPills[i].color = current ? CoachUi.Primary : CoachUi.Stroke;
                stepTexts[i].color = current ? CoachUi.OnPrimary : (done ? CoachUi.Dim : CoachUi.Caption);
            }

            sentence = isFace
                ? CoachTexts.Phrase(r.Dir == CoachDir.Open ? "Open_Coach" : "Close_Coach")
                : CoachTexts.Phrase("PathAIComment");

            // Restart must come last because it reads isFace and deg, which are set above.
            Restart();
        }

        public void Stop()
        {
            playing = false;
            if (typer != null) typer.Stop();
        }

        /// <summary>
        /// Resets the timeline: this shot's graph shows the measured angle at rest, and the target
        /// graph sits at 0° parked at -SLIDE_CM, where the sweep starts.
        /// </summary>
        void Restart()
        {
            clock = 0f; slideStart = -1f; typedEnd = -1f; typed = false; playing = true;
            Now().SetAngle(deg);
            Now().SetSlide(0f, 1f);
            Goal().SetAngle(0f);
            Goal().SetSlide(-SLIDE_CM, 1f);
            typeText.text = string.Empty;
            typer.Stop();
        }

        FacePathView Now() { return isFace ? faceNow : pathNow; }
        FacePathView Goal() { return isFace ? faceGoal : pathGoal; }

        // ---------------------------------------------------------------
        // 재생
        // ---------------------------------------------------------------
        void Update()
        {
            // Unscaled time keeps the animation running even when Time.timeScale is zero.
            if (!playing || !built) return;
            clock += Time.unscaledDeltaTime;

            if (!typed && clock >= HOLD_BEFORE)
            {
                typer.Play(sentence, 0.05f, 1.2f, HOLD_AFTER);
                typed = true;
            }
            // The slide loop waits for the typer's mark, not for the sentence to end; typedEnd
            // only gates the restart below.
            if (typed && slideStart < 0f && typer.MarkReached) slideStart = clock;
            if (typed && typedEnd < 0f && typer.Done) typedEnd = clock;

            if (slideStart < 0f) return;

            // 목표 그래프의 슬라이드 루프
            float t = clock - slideStart;
            // Splits the elapsed slide time into whole cycles plus the time within the current
            // cycle, e.g. t = 5.0 s gives 2 cycles and ct = 0.7 s.
            int cycles = Mathf.FloorToInt(t / CYCLE);
            float ct = t - cycles * CYCLE;

            // A ct below one frame's delta means this is the first frame of a new cycle, and
            // cycles > 0 skips the very first sweep. Restarts therefore happen only on a cycle
            // boundary, after the text has finished and stayed for HOLD_AFTER seconds.
            if (ct < Time.unscaledDeltaTime + 0.0001f && cycles > 0 && typedEnd >= 0f && clock - typedEnd > HOLD_AFTER)
            {
                // 문장이 끝나고 HOLD_AFTER가 지난 뒤 새 주기가 시작되면 처음부터 다시 재생한다
                Restart();
                return;
            }

            float pos;
            float alpha = 1f;
            // A half cosine moves pos from -4 cm at ct = 0 to +4 cm at ct = 1.1 s, passing 0 at
            // 0.55 s. After the hold, the graph fades out at +4 cm, fades back in at -4 cm, then
            // waits there until the cycle ends.
            if (ct < SWEEP) pos = -SLIDE_CM * Mathf.Cos(Mathf.PI * (ct / SWEEP)); // 가속 후 감속
            else if (ct < SWEEP + HOLD_END) pos = SLIDE_CM;
            else if (ct < SWEEP + HOLD_END + FADE) { pos = SLIDE_CM; alpha = 1f - (ct - SWEEP - HOLD_END) / FADE; }
            else if (ct < SWEEP + HOLD_END + FADE + FADE) { pos = -SLIDE_CM; alpha = (ct - SWEEP - HOLD_END - FADE) / FADE; }
            else pos = -SLIDE_CM;

            Goal().SetSlide(pos, alpha);
        }

        // ---------------------------------------------------------------
        // 화면 구성
        // ---------------------------------------------------------------
        void Build()
        {
            built = true;
            // A transparent Image gives the area a raycast target, so the Button below receives
            // taps anywhere on it; components that already exist are kept.
            if (GetComponent<Image>() == null)
            {
                var bg = gameObject.AddComponent<Image>();
                bg.color = new Color(0, 0, 0, 0);
            }
            if (GetComponent<Button>() == null)
            {
                var btn = gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                // Tapping replays the timeline from the start.
                btn.onClick.AddListener(() => { if (built) Restart(); });
            }

            nowChip = CoachUi.Pill(transform, "NowChip", 0f, 0f, 200f, 36f, CoachUi.Gold);
            // Chips, panels and pills turn raycastTarget off, so taps pass through to the area's
            // Button.
            nowChip.raycastTarget = false;
            nowText = CoachUi.Label(nowChip.transform, "Text", 0f, 0f, 200f, 36f, 20, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            goalChip = CoachUi.Pill(transform, "GoalChip", PANEL_W + 12f, 0f, 200f, 36f, CoachUi.Primary);
            goalChip.raycastTarget = false;
            goalText = CoachUi.Label(goalChip.transform, "Text", 0f, 0f, 200f, 36f, 20, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            goodText = CoachUi.Label(transform, "Good", 656f, 0f, 200f, 36f, 18, CoachUi.Caption, FontStyle.Normal, TextAnchor.MiddleLeft);

            var lp = Panel("Now", 0f);
            var rp = Panel("Goal", PANEL_W + 12f);

            // The face pair and the path pair each share one centre and scale, so the two panels
            // line up exactly.
            const float SZ = 0.92f;
            const float BALL_Y = -39f;
            faceNow = FacePathView.Build(lp, true, SZ, new Vector2(-34f, BALL_Y) * SZ, true);
            faceGoal = FacePathView.Build(rp, true, SZ, new Vector2(-34f, BALL_Y) * SZ, true);
            pathNow = FacePathView.Build(lp, false, SZ, new Vector2(-35f, BALL_Y + 5f) * SZ, true);
            pathGoal = FacePathView.Build(rp, false, SZ, new Vector2(-35f, BALL_Y + 5f) * SZ, true);

            // 3단계 진행 표시
            stepCaption = CoachUi.Label(transform, "StepCaption", 0f, BOTTOM_TOP, PANEL_W, 26f, 18, CoachUi.Caption, FontStyle.Bold, TextAnchor.MiddleLeft);
            stepCaption.text = CoachTexts.Ui("fs_caption");
            stepPills = new Image[3];
            stepTexts = new Text[3];
            // (426 - 16) / 3 ≈ 136.7 units per pill.
            float pillW = (PANEL_W - 16f) / 3f; // 패널 너비를 간격 8 두 개로 3등분
            for (int i = 0; i < 3; i++)
            {
                stepPills[i] = CoachUi.Pill(transform, "Step" + (i + 1), i * (pillW + 8f), BOTTOM_TOP + 32f, pillW, 38f, CoachUi.Stroke);
                stepPills[i].raycastTarget = false;
                stepTexts[i] = CoachUi.Label(stepPills[i].transform, "Text", 0f, 0f, pillW, 38f, 18, CoachUi.Caption, FontStyle.Bold, TextAnchor.MiddleCenter);
                stepTexts[i].text = CoachTexts.Ui("fs_" + (i + 1));
            }

            typeText = CoachUi.Label(transform, "Typing", PANEL_W + 12f, BOTTOM_TOP, PANEL_W, 78f, 20, CoachUi.Body, FontStyle.Bold, TextAnchor.UpperLeft);
            typeText.supportRichText = true;
            // The typer writes the coaching sentence into this label; Update polls its MarkReached
            // and Done flags.
            typer = CoachTyper.On(typeText); // 공용 타이핑 강조기
        }

        RectTransform Panel(string name, float x)
        {
            // Each panel is a black rounded box whose RectMask2D clips the sliding graphs; the
            // zero-size child returned at its centre is the origin the graphs are built around.
            var img = CoachUi.Panel(transform, name, x, PANEL_TOP, PANEL_W, PANEL_H, Color.black, 14f);
            img.raycastTarget = false;
            img.gameObject.AddComponent<RectMask2D>(); // 패널 밖은 잘라낸다
            // 공·클럽의 기준 중심 — 가운데
            var center = new GameObject("Center", typeof(RectTransform)).transform as RectTransform;
            center.SetParent(img.transform, false);
            center.pivot = center.anchorMax = center.anchorMin = new Vector2(0.5f, 0.5f);
            center.anchoredPosition = Vector2.zero;
            center.sizeDelta = Vector2.zero;
            return center;
        }

        static void FitPill(Image pill, Text t, float x)
        {
            // Width is the text's preferred width rounded up, plus 16 units of padding per side,
            // e.g. 120.3 becomes 121 + 32 = 153. The text rect is resized to match so the text
            // stays centred.
            float w = Mathf.Ceil(t.preferredWidth) + 32f;
            pill.rectTransform.sizeDelta = new Vector2(w, pill.rectTransform.sizeDelta.y);
            pill.rectTransform.anchoredPosition = new Vector2(x, pill.rectTransform.anchoredPosition.y);
            t.rectTransform.sizeDelta = new Vector2(w, t.rectTransform.sizeDelta.y);
        }

        static void SetActive(FacePathView v, bool on)
        {
            // Skips views that don't exist.
            if (v != null) v.gameObject.SetActive(on);
        }

        /// <summary>
        /// Disabling halts playback and the typer; Play or a tap must be called again to resume.
        /// </summary>
        void OnDisable() { Stop(); }
    }
}
