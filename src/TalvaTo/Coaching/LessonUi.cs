/*
 * LessonCelebrate builds a full-screen celebration card once, keeps static references to its
 * parts, and reuses it. Show rebuilds the card if the language changed, fills the title, counts,
 * progress bar and next-step line from lesson progress, then activates it and restarts the
 * animation. Both buttons hide the overlay before running the callback passed to Show.
 * CelebrateAnim lives on the same root, so it only ticks while the overlay is visible. Each frame
 * it scales the card and badge, and its Restart fires the confetti once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 수업 단계 "학습 완료" 순간의 축하 — 카드가 통 튀어나오고 뱃지가 펑 하고 피면서, 폭죽 오버레이가
    /// 그 위로 터진다.
    /// </summary>
    public static class LessonCelebrate
    {
        const float CARD_W = 1100f;
        const float CARD_H = 640f;
        /// <summary>
        /// This is the width of the full progress track. The bar is sized to a fraction of it.
        /// </summary>
        const float BAR_W  = 700f;

        static GameObject        root;
        static RectTransform     card;
        static RectTransform     badge;
        static Text              title;
        static Text              body;
        static Text              stats;
        static Text              progress;
        static Text              nextLine;
        static Image             bar;
        static RectTransform     goRt;
        static RectTransform     listRt;

        static Action onNext;
        static Action onList;
        static CelebrateAnim     anim;

        /// <summary>
        /// The overlay counts as open only when it has been built and is currently active.
        /// </summary>
        public static bool IsOpen { get { return root != null && root.activeSelf; } }

        public static void Show(int stage, Action next, Action list)
        {
            // Labels and button texts are fixed at build time, so a language change forces a
            // rebuild. The root is deactivated first because Destroy only takes effect at the end
            // of the frame.
            if (root != null && builtLang != CoachTexts.Lang)
            {
                root.SetActive(false);
                GameObject.Destroy(root);
                root = null;
            }
            if (root == null) Build();

            onNext = next;
            onList = list;

            int total   = LessonCourse.Order.Length;
            int doneCnt = LessonProgress.DoneCount();
            // The celebration becomes the all-stages version once the done count reaches the
            // number of lessons in the course order.
            bool graduate = doneCnt >= total;
            string sname  = CoachTexts.Ui("stage_" + stage);

            title.text = graduate ? CoachTexts.Ui("cele_all") : string.Format(CoachTexts.Ui("cele_title"), sname);

            // 단계의 미션 수를 세고, 판정이 있는 미션과 스윙 횟수 미션은 통과한 것을, 나머지는 끝낸 것을 센다.
            int n = 0, shown = 0, miss = 0;
            foreach (Mission m in LessonCourse.Missions)
            {
                if (m.Stage != stage) continue;
                n++;
                if (LessonJudge.Judged(m.Kind) || m.Kind == LessonKind.FollowCount) { if (LessonProgress.Passed(m.Id)) shown++; }
                else if (LessonProgress.Done(m.Id)) miss++;
            }
            body.text  = string.Format(CoachTexts.Ui("cele_body"), sname, n);
            stats.text = string.Format(CoachTexts.Ui("cele_stats"), shown, miss, LessonProgress.QuizScore(stage), LessonProgress.QuizTotal(stage));

            progress.text = string.Format(CoachTexts.Ui("progress"), doneCnt, total);
            // Max(1, total) avoids dividing by zero. For example, 5 of 10 done gives a bar 350
            // wide.
            bar.rectTransform.sizeDelta = new Vector2(BAR_W * Mathf.Clamp01((float)doneCnt / Mathf.Max(1, total)), bar.rectTransform.sizeDelta.y);

            // 다음에 가야 할 곳. 다음 단계가 있고 아직 끝나지 않았으면 거기로, 아니면 다음 미션이 속한 단계로.
            int to = stage + 1 < 3 && !LessonProgress.StageComplete(stage + 1)
                   ? stage + 1 : LessonProgress.StageOf(LessonProgress.NextUp() ?? "");
            // The Go button and the next line appear only when not graduating and the target stage
            // is non-negative.
            bool showNext = !graduate && to >= 0;
            nextLine.text             = graduate
                ? CoachTexts.Ui("cele_final")
                : showNext ? string.Format(CoachTexts.Ui("cele_next"), CoachTexts.Ui("stage_" + to), CoachTexts.Ui("stagesub_" + to)) : "";
            goRt.gameObject.SetActive(showNext);
            // With Go visible, List stays at x 640, where it was built. Without Go it moves to
            // 420, which centres the 260-wide button on the 1100-wide card.
            listRt.anchoredPosition = new Vector2(showNext ? CARD_H : 420f, listRt.anchoredPosition.y);

            root.SetActive(true);
            // The root must be active before Restart so the animation's Update runs.
            anim.Restart();
        }

        public static void Close()
        {
            // Close only hides the overlay. Its objects stay for the next Show.
            if (root != null) root.SetActive(false);
        }

        static void Build()
        {
            // The language is recorded so that Show can detect a change and rebuild.
            builtLang = CoachTexts.Lang;
            root = CoachUi.Overlay("LessonCelebrateCanvas", 32600);
            CoachUi.CoverAll(root.transform);

            GameObject dim = CoachUi.Stretch(root.transform, "Dim").gameObject;
            dim.AddComponent<Image>().color = CoachUi.Soft(CoachUi.Fill, 0.94f);

            Image c = CoachUi.Panel(root.transform, "Card", 0f, 0f, CARD_W, CARD_H, CoachUi.Card, -1f);
            CoachUi.Center(c.rectTransform);
            CoachUi.SetBorder(c, CoachUi.Soft(CoachUi.Primary, 0.6f));
            card = c.rectTransform;
            Transform t = card.transform;

            // A 132-wide badge at x 484 has its centre at 550, the middle of the 1100-wide card.
            Image mk = CoachUi.Pill(t, "Badge", 484f, 40f, 132f, 132f, CoachUi.Primary);
            mk.raycastTarget = false;
            badge = mk.rectTransform;
            // 크기를 키우는 동안 제자리에 있도록 피벗을 가운데로 두고, 위치는 그만큼 보정한다.
            Vector2 badgePos = badge.anchoredPosition + new Vector2(66f, -66f);
            badge.pivot = new Vector2(0.5f, 0.5f);
            badge.anchoredPosition = badgePos;
            CoachUi.Label(mk.transform, "Mark", 0f, 0f, 132f, 132f, 84, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter).text = "✓";

            title    = CoachUi.Label(t, "Title",    40f, 190f, CARD_W - 80f, 72f, 56, CoachUi.Accent,  FontStyle.Bold,   TextAnchor.MiddleCenter);
            body     = CoachUi.Label(t, "Body",     40f, 268f, CARD_W - 80f, 44f, 30, CoachUi.Body,    FontStyle.Bold,   TextAnchor.MiddleCenter);
            stats    = CoachUi.Label(t, "Stats",    40f, 316f, CARD_W - 80f, 38f, 25, CoachUi.Caption, FontStyle.Normal, TextAnchor.MiddleCenter);
            progress = CoachUi.Label(t, "Progress", 40f, 372f, CARD_W - 80f, 36f, 25, CoachUi.Body,    FontStyle.Bold,   TextAnchor.MiddleCenter);

            Image track = CoachUi.Panel(t, "Track", (CARD_W - BAR_W) * 0.5f, 414f, BAR_W, 10f, CoachUi.Stroke, 5f);
            track.raycastTarget = false;
            // The bar starts at width 0 and is resized on every Show. Both it and the track sit at
            // x 200, which centres the 700-wide track.
            bar = CoachUi.Panel(t, "Bar", (CARD_W - BAR_W) * 0.5f, 414f, 0f, 10f, CoachUi.Primary, 5f);
            bar.raycastTarget = false;

            nextLine = CoachUi.Label(t, "Next", 40f, 436f, CARD_W - 80f, 64f, 24, CoachUi.Caption, FontStyle.Normal, TextAnchor.MiddleCenter);

            // Each handler copies its callback, closes the overlay, then calls the copy, so a
            // callback that opens another screen or calls Show again starts from a closed overlay.
            // goRt keeps the parent of the returned object, and Show hides and moves that parent.
            goRt   = CoachUi.Button(t, "Go", 200f, 510f, 420f, 84f, CoachTexts.Ui("cele_go"),
                        CoachUi.Primary, CoachUi.OnPrimary, () => { var n = onNext; Close(); if (n != null) n(); }, 30).transform.parent as RectTransform;
            listRt = CoachUi.Button(t, "List", 640f, 510f, 260f, 84f, CoachTexts.Ui("to_list"),
                        CoachUi.Stroke, CoachUi.Body, () => { var l = onList; Close(); if (l != null) l(); }, 28).transform.parent as RectTransform;

            // Confetti is added after the card, so it draws on top. It ignores raycasts so the
            // buttons still receive clicks.
            GameObject rainGo = CoachUi.Stretch(root.transform, "Confetti").gameObject;
            rainGo.AddComponent<CanvasRenderer>();
            Confetti rain = rainGo.AddComponent<Confetti>();
            rain.raycastTarget = false;

            // Putting the animation on the root ties its Update to the overlay being visible.
            anim = root.AddComponent<CelebrateAnim>();
            anim.card    = card;
            anim.badge   = badge;
            anim.confetti = rain;
            // The overlay is built hidden, and only Show activates it.
            root.SetActive(false);
        }

        static int builtLang = -1;
    }

    /// <summary>카드가 통 튀어나오고(back-out) 뱃지가 펑 하고 피는 동안의 크기를 그리고, 시작할 때 폭죽을 한 번 터뜨린다.</summary>
    sealed class CelebrateAnim : MonoBehaviour
    {
        public RectTransform card;
        public RectTransform badge;
        public Confetti      confetti;
        float t;

        public void Restart()
        {
            t = 0f;
            Apply();
            if (confetti != null) confetti.Burst();
        }

        /// <summary>
        /// Unscaled time lets the animation play when the game is paused. Apply keeps running after
        /// the end and simply holds the final scales.
        /// </summary>
        void Update() { t += Time.unscaledDeltaTime; Apply(); }

        void Apply()
        {
            // The card pops in over 0.35 seconds.
            float p = Mathf.Clamp01(t / 0.35f);
            // This back-out curve gives s = 0 at p = 0 and s = 1 at p = 1, and overshoots in
            // between. At p = 0.7, s ≈ 1.049, so the card scale 0.85 + 0.15·s is about 1.007.
            float s = 1f + 2.2f * Mathf.Pow(p - 1f, 3f) + 1.2f * Mathf.Pow(p - 1f, 2f);
            float cs = Mathf.LerpUnclamped(0.85f, 1f, s);
            if (card != null) card.localScale = new Vector3(cs, cs, 1f);

            // The badge starts 0.15 seconds in and stays at scale 0 until then. It grows to 1.18
            // over the next 0.3 seconds, then settles to 1 by 0.65 seconds.
            float b = Mathf.Clamp01((t - 0.15f) / 0.5f);
            float bs = b <= 0f ? 0f : (b < 0.6f ? Mathf.Lerp(0f, 1.18f, b / 0.6f) : Mathf.Lerp(1.18f, 1f, (b - 0.6f) / 0.4f));
            if (badge != null) badge.localScale = new Vector3(bs, bs, 1f);
        }
    }
}
