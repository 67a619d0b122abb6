/*
 * Shows a multiple-choice quiz for one lesson stage in a bottom sheet that is built once and
 * rebuilt when the text language changes. Open loads the stage's items and resets the counters.
 * ShowQuestion shuffles the current item's choices into up to four slots. Choose grades a click
 * through that shuffle and records the first try. Next either advances or, after the last item,
 * saves and syncs the score and switches to the completion view. All state is static, so only one
 * quiz runs at a time, and the progress dots are recolored from the first-try record after each
 * step.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    // 단계 퀴즈 화면. 객관식 문항, 정답 표시 후 다음.
    //  - 보기는 화면을 누르기 쉽도록 세로로 쌓고, 설명은 그 아래
    //  - 선지는 문제마다 섞어 순서로 답을 짐작하지 못하게 함
    //  - 레슨 화면을 가리지 않고 아래에 시트로 올림
    public static class QuizPanel
    {
        /// <summary>
        /// Sized for four choice rows plus an 8-unit gap and the 52-unit result chip: 190 + 4 × 124
        /// + 8 + 52 = 746.
        /// </summary>
        const float BODY_H = CHOICE_TOP + MAX_CHOICES * (CHOICE_H + CHOICE_GAP) + 8f + 52f;   // 제목~보기+결과 영역
        const float BAND_H = 110f;              // 진행 점+버튼 영역
        const float CHOICE_X = 260f;
        const float CHOICE_W = 1400f;
        const float CHOICE_H = 104f;
        const float CHOICE_TOP = 190f;
        const float CHOICE_GAP = 20f;
        const int MAX_CHOICES = 4;              // 슬롯 4개 고정(초과 보기는 무시)

        static GameObject root;
        /// <summary>
        /// When true, a wrong pick disables only that choice and the player keeps trying, but the
        /// score still counts only the first pick of each question.
        /// </summary>
        public static bool RetryUntilCorrect = false;
        static Image[] choiceBg = new Image[MAX_CHOICES];
        static Text[] choiceText = new Text[MAX_CHOICES];
        static Text title, counter, question, feedbackText, explain, doneTitle, doneBody, nextLabel, hint;
        static Image[] dots = new Image[0];
        static Image feedbackChip;
        static GameObject questionGroup, doneGroup;
        static GameObject nextGo;
        static Transform band;
        /// <summary>
        /// Holds the CoachTexts.Lang used by Build, so Open can tell when labels baked in at build
        /// time, such as the Start, List and Next buttons, are in an outdated language.
        /// </summary>
        static int builtLang = -1;
        static readonly System.Random rng = new System.Random();

        static int stage, index, score;
        static QuizItem[] items;
        static int[] shown;                     // 현재 문제 보기의 원래 번호(섞인 결과)
        static bool answered;
        static int[] firstTry;                  // 0=미답, 1=한 번에 맞춤, 2=틀림

        public static bool IsOpen => root != null && root.activeSelf;

        public static void Open(int stageIndex)
        {
            // Destroy takes effect later, so the root is hidden first to vanish at once, then
            // nulled so that Build runs again below.
            if (root != null && builtLang != CoachTexts.Lang)
            {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
                root = null;
            }
            if (root == null) Build();
            stage = stageIndex;
            items = LessonCourse.Quizzes[stage];
            index = 0;
            score = 0;
            // A fresh first-try record each time the quiz opens, so the score and dot colors never
            // carry over from an earlier attempt.
            firstTry = new int[items.Length];
            LessonProgress.Last = LessonCourse.QuizId(stage);

            title.text = string.Format(CoachTexts.Ui("quiz_title"), CoachTexts.Ui("stage_" + stage));
            hint.text = CoachTexts.Ui("quiz_hint");
            // This must come after items is assigned, because the dot count is taken from
            // items.Length.
            BuildDots();
            questionGroup.SetActive(true);
            doneGroup.SetActive(false);
            ShowQuestion();
            root.SetActive(true);
        }

        public static void Close()
        {
            if (root != null) root.SetActive(false);
        }

        static void ShowQuestion()
        {
            var q = items[index];
            answered = false;
            counter.text = (index + 1) + " / " + items.Length;
            question.text = q.Text(q.Question);

            // 보기 순서 섞기: shown[slot] = 해당 보기의 원래 번호
            int n = Mathf.Min(q.Choices.Length, MAX_CHOICES);   // 슬롯에 다 못 담는 보기는 버림
            shown = new int[n];
            // This is a Fisher–Yates shuffle: for n = 3, i = 2 swaps with a random j in 0..2, then
            // i = 1 swaps with j in 0..1, so each of the six orders is equally likely.
            for (int i = 0; i < n; i++) shown[i] = i;
            for (int i = n - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (shown[i], shown[j]) = (shown[j], shown[i]);
            }
            // All four slots are visited so that slots left over from an earlier question with
            // more choices are hidden.
            for (int slot = 0; slot < MAX_CHOICES; slot++)
            {
                bool used = slot < n;
                choiceBg[slot].gameObject.SetActive(used);
                if (!used) continue;
                // Color, border and clickability are reset because Choose and Mark changed them on
                // the previous question.
                choiceBg[slot].color = CoachUi.Card;
                CoachUi.SetBorder(choiceBg[slot], CoachUi.Line);
                choiceBg[slot].GetComponent<Button>().interactable = true;
                // The circled number follows the slot and the text follows shown[slot], so labels
                // read ①..④ in screen order whatever the shuffle.
                choiceText[slot].text = Circled(slot) + "  " + q.Text(q.Choices[shown[slot]]);
            }
            // 결과 표시는 보기 수에 맞춰 항상 보기 아래에 둔다
            float resultY = CHOICE_TOP + n * (CHOICE_H + CHOICE_GAP) + 6f;
            // For example, with two choices resultY = 190 + 2 × 124 + 6 = 444, so the chip sits
            // just under the second row.
            CoachUi.SetTop(feedbackChip.rectTransform, resultY, 52f);
            // The explanation fills whatever height is left in the body. With 4 choices resultY is
            // 692, leaving 746 - 694 = 52, and fewer choices leave more room.
            CoachUi.SetTop(explain.rectTransform, resultY + 2f, BODY_H - (resultY + 2f));
            feedbackChip.gameObject.SetActive(false);
            explain.text = "";
            nextGo.SetActive(false);
            RefreshDots();
        }

        /// <summary>
        /// Any index from 3 upward gets ④; callers pass only slots 0 to 3.
        /// </summary>
        static string Circled(int i) { switch (i) { case 0: return "①"; case 1: return "②"; case 2: return "③"; default: return "④"; } }

        static void Choose(int slot)
        {
            // With retries off, the first pick locks the question. With retries on, further picks
            // are accepted, and each wrong button is disabled as it is chosen.
            if (answered && !RetryUntilCorrect) return;
            var q = items[index];
            // shown maps the clicked slot back to the choice's original index, which is the
            // numbering q.Correct uses.
            bool right = shown[slot] == q.Correct;
            // Only the first pick sets firstTry and can raise the score; a later correct pick in
            // retry mode adds nothing.
            if (firstTry[index] == 0)
            {
                firstTry[index] = right ? 1 : 2;
                if (right) score++;
            }
            answered = true;
            // 정답 보기와 고른 오답 보기를 표시
            for (int i = 0; i < shown.Length; i++)
            {
                // In retry mode a wrong pick leaves the correct slot unmarked. Earlier wrong marks
                // stay until ShowQuestion resets the slots.
                if (shown[i] == q.Correct) { if (right || !RetryUntilCorrect) Mark(i, CoachUi.Primary); }
                else if (i == slot) Mark(i, CoachUi.Warn);
            }
            feedbackChip.gameObject.SetActive(true);
            feedbackChip.color = right ? CoachUi.Primary : CoachUi.Warn;
            feedbackText.text = CoachTexts.Ui(right ? "quiz_correct" : "quiz_wrong");
            // 오답일 때는 정답 보기를 바로 알려주고 이유를 이어서 보여준다
            if (right)
                explain.text = q.Explain != null ? q.Text(q.Explain) : "";
            else
                explain.text = string.Format(CoachTexts.Ui("quiz_answer_is"), q.Text(q.Choices[q.Correct]))
                             + (q.Explain != null ? "\n" + q.Text(q.Explain) : "");
            // Next appears only once the question is settled: after a right pick, or after any
            // pick when retries are off.
            if (right || !RetryUntilCorrect)
            {
                for (int i = 0; i < shown.Length; i++) choiceBg[i].GetComponent<Button>().interactable = false;
                // The last question shows the result label instead of next, using the same index +
                // 1 < items.Length test that Next uses to decide.
                nextLabel.text = CoachTexts.Ui(index + 1 < items.Length ? "quiz_next" : "quiz_result");
                nextGo.SetActive(true);
            }
            else
            {
                // Only the chosen wrong slot is disabled, so repeated wrong picks narrow the
                // remaining options.
                choiceBg[slot].GetComponent<Button>().interactable = false;
            }
            RefreshDots();
        }

        static void Mark(int slot, Color32 c)
        {
            // Marked slots get a faint fill of the color at 0.16 strength with a full-strength
            // border.
            choiceBg[slot].color = CoachUi.Soft(c, 0.16f);
            CoachUi.SetBorder(choiceBg[slot], c);
        }

        static void Next()
        {
            if (index + 1 < items.Length)
            {
                index++;
                ShowQuestion();
                return;
            }
            // The score counts first-try hits only; for example, three of five right on the first
            // pick saves 3 out of 5.
            LessonProgress.SaveQuiz(stage, score, items.Length);
            CoachServerSync.LessonQuiz(stage, score, items.Length);
            questionGroup.SetActive(false);
            doneGroup.SetActive(true);
            // A negative result means no stage was just finished, so there is nothing to
            // celebrate.
            int finished = LessonProgress.TakeJustCompletedStage();
            if (finished >= 0) LessonHub.Celebrate(finished);   // 단계를 막 마쳤으면 축하 연출
            nextGo.SetActive(false);
            counter.text = "";
            hint.text = "";
            doneTitle.text = string.Format(CoachTexts.Ui("quiz_done_title"), CoachTexts.Ui("stage_" + stage));
            doneBody.text = string.Format(CoachTexts.Ui("quiz_done_body"), items.Length, score);
            // The done view is active now, so no dot keeps the current-question highlight.
            RefreshDots();
        }

        // 단계의 첫 미션으로 이어 간다. 미션이 없으면 목록으로
        static void StartMissions()
        {
            Close();
            var first = LessonCourse.FirstMission(stage);
            if (first != null) LessonHub.StartMission(first.Id);
            else LessonHub.OpenList();
        }

        static void ToList()
        {
            Close();
            LessonHub.OpenList();
        }

        // 문제 수만큼 점을 만들고 힌트를 점 오른쪽으로 옮긴다.
        static void BuildDots()
        {
            // Dots from the previous quiz are removed first; dots starts as an empty array, so the
            // first call removes nothing.
            if (dots != null) foreach (var d in dots) if (d != null) UnityEngine.Object.Destroy(d.gameObject);
            dots = new Image[items.Length];
            for (int i = 0; i < dots.Length; i++)
                dots[i] = CoachUi.Pill(band, "Dot" + i, 24 + i * 52, 35f, 40f, 40f, CoachUi.Idle);

            CoachUi.SetTop(hint.rectTransform, 33f, 44f);
            var h = hint.rectTransform;
            // The hint is moved past the last dot; with five dots, x = 24 + 5 × 52 + 16 = 300.
            h.anchoredPosition = new Vector2(24 + dots.Length * 52 + 16, h.anchoredPosition.y);
        }

        static void RefreshDots()
        {
            for (int i = 0; i < dots.Length; i++)
            {
                // A first-try result outranks the current-question highlight, so an answered
                // question keeps its green or warning color.
                Color c = CoachUi.Idle;
                if (firstTry[i] == 1) c = CoachUi.Primary;
                else if (firstTry[i] == 2) c = CoachUi.Warn;
                else if (i == index && !doneGroup.activeSelf) c = CoachUi.Body;
                dots[i].color = c;
            }
        }

        static void Build()
        {
            builtLang = CoachTexts.Lang;
            root = CoachUi.Overlay("LessonQuizCanvas", 31600);
            Transform sheet = CoachUi.Sheet(root.transform, BODY_H, BAND_H, out RectTransform body, out RectTransform bottom);

            float pad = 24f;
            CoachUi.Header(sheet, ToList);
            CoachUi.LessonTag(sheet, "LessonTag", 124f, pad + 26f, 118f, 44f, 22);
            title = CoachUi.Label(sheet, "Title", 256f, pad + 20f, 900f, 56f, 36, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);
            counter = CoachUi.Label(sheet, "Counter", 1370f, pad + 26f, 300f, 44f, 30, CoachUi.Accent, FontStyle.Bold, TextAnchor.MiddleRight);

            // 문제 화면
            questionGroup = CoachUi.Stretch(body, "Question").gameObject;
            var q = questionGroup.transform;
            question = CoachUi.Label(q, "Text", 160f, 0f, 1600f, 170f, 44, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleCenter);
            for (int i = 0; i < MAX_CHOICES; i++)
            {
                // The loop variable is copied so each click handler captures its own slot index
                // rather than the final value of i.
                int slot = i;
                var t = CoachUi.Button(q, "Choice" + i, CHOICE_X, CHOICE_TOP + i * (CHOICE_H + CHOICE_GAP),
                                      CHOICE_W, CHOICE_H, "", CoachUi.Card, CoachUi.Body,
                                      () => Choose(slot), 32);
                t.fontStyle = FontStyle.Normal;
                choiceText[i] = t;
                // The helper returns the button's Text; the Image and Button sit on its parent
                // object.
                choiceBg[i] = t.transform.parent.GetComponent<Image>();
                // With no transition, Unity's state tints do not alter the colors set by
                // ShowQuestion and Mark.
                choiceBg[i].GetComponent<Button>().transition = Selectable.Transition.None;
            }
            // The chip and explanation are placed at y = 0 here; ShowQuestion moves them under the
            // last visible choice for each question.
            feedbackChip = CoachUi.Pill(q, "Result", CHOICE_X, 0f, 220f, 52f, CoachUi.Primary);
            feedbackText = CoachUi.Label(feedbackChip.transform, "Text", 0f, 0f, 220f, 52f, 28, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            explain = CoachUi.Label(q, "Explain", 500f, 0f, 1160f, 160f, 28, CoachUi.Body, FontStyle.Normal, TextAnchor.UpperLeft);

            // 마무리 화면
            doneGroup = CoachUi.Stretch(body, "Done").gameObject;
            var d = doneGroup.transform;
            doneTitle = CoachUi.Label(d, "Title", 160f, BAND_H, 1600f, 70f, 52, CoachUi.Accent, FontStyle.Bold, TextAnchor.MiddleCenter);
            doneBody = CoachUi.Label(d, "Body", 160f, 200f, 1600f, 60f, 34, CoachUi.Body, FontStyle.Normal, TextAnchor.MiddleCenter);
            CoachUi.Button(d, "Start", 600f, 320f, 350f, 90f, CoachTexts.Ui("quiz_start_missions"),
                           CoachUi.Primary, CoachUi.Body, StartMissions, 32);
            CoachUi.Button(d, "List", 970f, 320f, 350f, 90f, CoachTexts.Ui("to_list"),
                           CoachUi.Stroke, CoachUi.Body, ToList, 32);
            // The done view starts hidden; Open and Next switch between it and the question view.
            doneGroup.SetActive(false);

            band = CoachUi.Panel(bottom, "Band", 102f, 0f, 1716f, BAND_H, CoachUi.Card, -1f).transform;

            // 진행 점은 퀴즈 열릴 때 문제 수만큼 만든다
            hint = CoachUi.Label(band, "Hint", 24f, 33f, 1000f, 44f, 24, CoachUi.Caption, FontStyle.Normal, TextAnchor.MiddleLeft);
            // Open sets the hint again and Next clears it, so this is only the initial text.
            hint.text = CoachTexts.Ui("quiz_hint");

            nextLabel = CoachUi.Button(band, "Next", 1392f, 22f, 300f, 66f,
                                       CoachTexts.Ui("quiz_next"), CoachUi.Primary, CoachUi.Body, Next, 30);
            // The Next button's object is kept so it can be hidden until an answer is settled.
            nextGo = nextLabel.transform.parent.gameObject;

            // The sheet is built hidden; Open shows it after filling in the first question.
            root.SetActive(false);
        }
    }
}
