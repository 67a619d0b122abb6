/*
 * Shows a coaching card for the last graded shot on one overlay that is built on first use and
 * kept by a static instance. Show creates that instance through Ensure. Fill then calls Build
 * again if the language changed, writes the texts and opens a starting tab through Select. Select
 * calls StopViews to stop every running video and animation, switches pages and starts the view
 * for the chosen tab; PlayCompare builds a new compare view each time it runs. Close, OpenLessons
 * and StartMission hide the card, the last two handing off to LessonHub, and Reopen shows the card
 * again with the stored result and tab.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 코칭 카드 (More → 구독자). 마지막으로 판정한 샷의 문제·증상·고치는 법·이번 스윙 값과,
    /// 항목에 맞는 화면(영상 / 비교 / 원리)을 한 장에 보여 준다. 아래 띠에서 레슨 목록으로 간다.
    /// </summary>
    public sealed class CoachCardPanel : MonoBehaviour
    {
        /// <summary>
        /// The one card, created by Ensure on the first Show. It stays null until then, and Reopen
        /// and IsOpen check for that.
        /// </summary>
        private static CoachCardPanel instance;

        /// <summary>
        /// Sizes passed to CoachUi. BODY_H and BAND_H size the sheet's two areas, and the CONTENT_,
        /// LEFT_ and MEDIA_ values place the left column and the media area inside the body.
        /// </summary>
        private const float BODY_H = 600f;
        private const float BAND_H = 126f;
        private const float CONTENT_X = 102f;
        private const float LEFT_W = 812f;
        private const float MEDIA_X = 954f;
        private const float MEDIA_W = 864f;
        private const float MEDIA_H = 486f;
        /// <summary>
        /// Tab buttons sit side by side from MEDIA_X, each TAB_W + TAB_GAP = 212 apart, so the
        /// third starts at 954 + 2 × 212 = 1378.
        /// </summary>
        private const float TAB_W = 200f, TAB_H = 56f, TAB_GAP = 12f;

        /// <summary>
        /// The values are also indices into tabs, pages and tabKeys in Build, so all three must
        /// stay in this order.
        /// </summary>
        private enum Tab { Video = 0, Compare = 1, Principle = 2 }

        private GameObject root;
        /// <summary>
        /// The language the current root was built in. Fill compares it with CoachTexts.Lang and
        /// builds the UI again when they differ.
        /// </summary>
        private int builtLang = -1;

        private Text title, problem, symptom, how, values, lessonLine, beginner;
        private Image valuesChip;
        private Button lessonButton;
        private readonly Image[] tabs = new Image[3];
        private readonly RectTransform[] pages = new RectTransform[3];
        private RectTransform compareBox;

        /// <summary>
        /// The inputs of the last card. Select and PlayCompare pass them to the views, and Reopen
        /// relies on result still being set after Close.
        /// </summary>
        private CoachResult result;
        private ShotInput shot;
        private CoachCriteria criteria;
        private Mission mission;
        private Tab tab;

        // ----------------------------------------------------------------- API

        /// <summary>카드를 연다. total = 최근 판정 수, same = 그중 같은 과실 수.</summary>
        public static void Show(CoachResult r, ShotInput s, CoachCriteria c, int total, int same)
        {
            // A null result leaves the card as it is, whether open or hidden.
            if (r == null) return;
            Ensure();
            instance.Fill(r, s, c, total, same);
        }

        /// <summary>레슨 목록에서 돌아올 때 마지막 카드를 다시 연다.</summary>
        public static void Reopen()
        {
            // Reopen only works after Show has filled a card; otherwise there is nothing to show.
            if (instance == null || instance.result == null || instance.root == null) return;
            instance.root.SetActive(true);
            // Selecting the stored tab starts its view again, because Close stopped it.
            instance.Select(instance.tab);
        }

        public static bool IsOpen
        {
            get { return instance != null && instance.root != null && instance.root.activeSelf; }
        }

        /// <summary>속도 단위: 거리 단위가 야드면 mph, 미터면 m/s.</summary>
        public static bool SpeedIsMph()
        {
            return DistanceUnits.IsYard;
        }

        /// <summary>
        /// 한 항목의 값 한 줄: 이름, 값(단위), 방향, 등급. 예: "Face angle  4.2° open · Bad".
        /// </summary>
        public static string ValuesLine(CoachResult r, ShotInput s, CoachCriteria c, string label)
        {
            // With no result the line is just the label, or empty when the label is null too.
            if (r == null) return label ?? string.Empty;
            var sb = new System.Text.StringBuilder(label ?? string.Empty);
            string value = Value(r.Item, s);
            if (!string.IsNullOrEmpty(value)) sb.Append("  ").Append(value);
            // Directions are only named for faults; the zone's Nice/Good carry no word.
            if (r.Dir != CoachDir.None && r.Dir != CoachDir.Nice && r.Dir != CoachDir.Good)
                sb.Append(' ').Append(CoachTexts.Ui("dir_" + r.Dir));
            // Grades other than these four, such as NoData, add no grade word.
            if (r.Grade == CoachGrade.Great || r.Grade == CoachGrade.Good
                || r.Grade == CoachGrade.Bad || r.Grade == CoachGrade.Alarm)
                sb.Append(" · ").Append(CoachTexts.Ui("grade_" + r.Grade));
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the shot has no usable number for the item, and ValuesLine then leaves
        /// out the value part. NaN always counts as missing; zero or less also counts as missing
        /// for speed, smash, tempo and distance. Angles are shown as magnitudes, and ValuesLine
        /// adds the direction word after them.
        /// </summary>
        private static string Value(CoachItem item, ShotInput s)
        {
            switch (item)
            {
                case CoachItem.HeadSpeed:
                {
                    if (float.IsNaN(s.HeadSpeedMph) || s.HeadSpeedMph <= 0f) return null;
                    bool mph = SpeedIsMph();
                    // 0.45 turns mph into m/s, as the lesson readouts do.
                    return (s.HeadSpeedMph * (mph ? 1f : 0.45f)).ToString("0.0") + (mph ? " mph" : " m/s");
                }
                case CoachItem.AngleGap:
                    return float.IsNaN(s.AngleGapDeg) ? null : Mathf.Abs(s.AngleGapDeg).ToString("0.0") + "°";
                case CoachItem.Smash:
                    return float.IsNaN(s.Smash) || s.Smash <= 0f ? null : s.Smash.ToString("0.00");
                case CoachItem.Face:
                    return float.IsNaN(s.FaceDeg) ? null : Mathf.Abs(s.FaceDeg).ToString("0.0") + "°";
                case CoachItem.Path:
                    return float.IsNaN(s.PathDeg) ? null : Mathf.Abs(s.PathDeg).ToString("0.0") + "°";
                case CoachItem.Tempo:
                    return float.IsNaN(s.Tempo) || s.Tempo <= 0f ? null : s.Tempo.ToString("0.0") + " : 1";
                case CoachItem.Distance:
                {
                    if (float.IsNaN(s.DistanceYd) || s.DistanceYd <= 0f) return null;
                    // The shot keeps yards; the card shows the player's own unit.
                    float v = DistanceUnits.IsYard ? s.DistanceYd : s.DistanceYd / DistanceUnits.YardsPerMeter;
                    return Mathf.RoundToInt(v) + " " + DistanceUnits.Label;
                }
                // Zone and any other item get no value.
                default:
                    return null;
            }
        }

        /// <summary>"prob_" 문장 키: 방향이 둘인 항목은 방향까지 붙는다.</summary>
        public static string ProblemKey(CoachResult r)
        {
            // Face, path, tempo and zone have one key per direction, formed as "prob_" plus the
            // item and direction names. Every other item has one key.
            switch (r.Item)
            {
                case CoachItem.Face:
                case CoachItem.Path:
                case CoachItem.Tempo:
                case CoachItem.Zone:
                    return "prob_" + r.Item + "_" + r.Dir;
                default:
                    return "prob_" + r.Item;
            }
        }

        // ----------------------------------------------------------------- build

        private static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("CoachCardPanel");
            // DontDestroyOnLoad keeps the card, with its last result, across scene loads.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<CoachCardPanel>();
        }

        private void Fill(CoachResult r, ShotInput s, CoachCriteria c, int total, int same)
        {
            // Rebuilt on a language change, like the lesson list.
            if (root != null && builtLang != CoachTexts.Lang)
            {
                root.SetActive(false);
                Destroy(root);
                root = null;
            }
            if (root == null) Build();
            // Views still playing from the previous card are stopped before the fields they read
            // are replaced.
            StopViews();

            result = r;
            shot = s;
            criteria = c;

            title.text = CoachTexts.Ui("probtitle_" + r.Item);
            // Counts are clamped so a history shorter than the repeat count cannot show over 100%.
            total = Mathf.Max(1, total);
            // The format receives total, same and the percentage as {0}, {1} and {2}. Example:
            // total 5 and same 2 gives 40; total 0 and same 0 become 1 of 1, which is 100; same 7
            // of total 5 becomes 5 of 5.
            same = Mathf.Clamp(same, 1, total);
            problem.text = string.Format(CoachTexts.Ui(ProblemKey(r)), total, same, Mathf.RoundToInt(same * 100f / total));
            symptom.text = string.IsNullOrEmpty(r.Symptom) ? string.Empty : CoachTexts.Phrase(r.Symptom);
            string fix = string.IsNullOrEmpty(r.HowToFix) ? string.Empty : CoachTexts.Phrase(r.HowToFix);
            // The second tip goes on its own line, with no leading line break when there is no
            // first fix.
            if (!string.IsNullOrEmpty(r.SecondTip))
                fix += (fix.Length > 0 ? "\n" : string.Empty) + CoachTexts.Phrase(r.SecondTip);
            how.text = fix;
            values.text = ValuesLine(r, s, c, CoachTexts.Ui("item_" + r.Item));
            valuesChip.color = CoachUi.GradeColor(r.Grade);

            // With no mission the row shows the "nolesson" text and its button is disabled, so
            // StartMission cannot be reached from it.
            mission = LessonCourse.ForCoach(r);
            lessonLine.text = mission != null
                ? mission.FullTitle + "\n" + CoachTexts.Ui("training")
                : CoachTexts.Ui("nolesson");
            lessonButton.interactable = mission != null;
            beginner.text = r.SuggestBeginner ? CoachTexts.Ui("beginner") : string.Empty;

            // The compare tab shows only for items that have a compare view.
            bool hasCompare = HasCompare(r.Item);
            tabs[(int)Tab.Compare].gameObject.SetActive(hasCompare);
            root.SetActive(true);
            // Items that have a compare view open on Compare; all other items open on Video.
            Select(hasCompare ? Tab.Compare : Tab.Video);
        }

        /// <summary>
        /// Lists the same items PlayCompare handles. Fill uses it to hide the compare tab, and
        /// Select uses it to turn Compare into Video.
        /// </summary>
        private static bool HasCompare(CoachItem item)
        {
            switch (item)
            {
                case CoachItem.Smash:
                case CoachItem.AngleGap:
                case CoachItem.Face:
                case CoachItem.Path:
                case CoachItem.Tempo:
                case CoachItem.HeadSpeed:
                case CoachItem.Distance:
                    return true;
                default:
                    return false;
            }
        }

        private void Build()
        {
            builtLang = CoachTexts.Lang;
            root = CoachUi.Overlay("CoachCardCanvas", 31400);
            // Parenting the overlay to this persistent object keeps it alive across scene loads as
            // well.
            root.transform.SetParent(transform, false);
            RectTransform body, band;
            var sheet = CoachUi.Sheet(root.transform, BODY_H, BAND_H, out body, out band);
            var pad = 24f;
            CoachUi.Header(sheet, Close);
            title = CoachUi.Label(sheet, "ProblemTitle", 124f, pad + 20f, 1200f, 56f, 36, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);

            // left column: problem, symptom, fix, this swing, lessons
            var left = CoachUi.Panel(body, "Coaching", CONTENT_X, 0f, LEFT_W, BODY_H, CoachUi.Card).transform;
            // y runs down the left column. Heading and Para move it on by their height plus a gap,
            // so the order of the calls below sets the layout.
            float y = 16f;
            Heading(left, "ProblemHead", ref y, "problem");
            problem = Para(left, "Problem", ref y, 64f, 26, CoachUi.Body);
            Heading(left, "SymptomHead", ref y, "symptom");
            symptom = Para(left, "Symptom", ref y, 64f, 26, CoachUi.Body);
            Heading(left, "HowHead", ref y, "howtofix");
            how = Para(left, "How", ref y, 112f, 26, CoachUi.Body);
            Heading(left, "ThisHead", ref y, "this");
            // A small coloured bar in front of the values line; Fill sets its colour from the
            // grade.
            valuesChip = CoachUi.Panel(left, "ValuesChip", 24f, y + 10f, 8f, 28f, CoachUi.Caption, 4f);
            valuesChip.raycastTarget = false;
            values = CoachUi.Label(left, "Values", 44f, y, LEFT_W - 68f, 48f, 28, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);
            y += 56f;
            Heading(left, "LessonsHead", ref y, "lessons");
            var row = CoachUi.Panel(left, "Lesson", 24f, y, LEFT_W - 48f, 72f, CoachUi.Stroke);
            lessonButton = row.gameObject.AddComponent<Button>();
            lessonButton.onClick.AddListener(StartMission);
            lessonLine = CoachUi.Label(row.transform, "Text", 16f, 4f, LEFT_W - 80f, 64f, 22, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);
            y += 80f;
            beginner = CoachUi.Label(left, "Beginner", 24f, y, LEFT_W - 48f, 32f, 22, CoachUi.Accent, FontStyle.Bold, TextAnchor.MiddleLeft);

            // right column: tabs over one media area
            string[] tabKeys = { "pic_video", "pic_compare", "pic_principle" };
            for (int i = 0; i < tabs.Length; i++)
            {
                // t is copied on each pass so that each tab's lambda selects its own tab. Without
                // the copy, every lambda would read the shared loop variable and see its final
                // value.
                var t = (Tab)i;
                var label = CoachUi.Button(body, "Tab" + t, MEDIA_X + i * (TAB_W + TAB_GAP), 0f, TAB_W, TAB_H,
                    CoachTexts.Ui(tabKeys[i]), CoachUi.Stroke, CoachUi.Body, () => Select(t), 26);
                // The Button helper returns the label; its parent's Image is the part that Select
                // recolours.
                tabs[i] = label.transform.parent.GetComponent<Image>();
                pages[i] = CoachUi.Box(body, "Page" + t, MEDIA_X, TAB_H + 16f, MEDIA_W, MEDIA_H);
                pages[i].gameObject.SetActive(false);
            }

            // bottom band: into the lessons
            var bandT = CoachUi.Panel(band, "Band", CONTENT_X, 0f, 1716f, BAND_H, CoachUi.Card).transform;
            CoachUi.LessonTag(bandT, "LessonTag", 24f, 18f, 118f, 44f, 22);
            CoachUi.Label(bandT, "Title", 160f, 12f, 900f, 52f, 32, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft)
                .text = CoachTexts.Ui("band_title");
            CoachUi.Label(bandT, "Sub", 24f, 68f, 1100f, 44f, 24, CoachUi.Caption, FontStyle.Normal, TextAnchor.MiddleLeft)
                .text = CoachTexts.Ui("band_sub");
            CoachUi.Button(bandT, "Open", 1316f, 28f, 376f, 72f, CoachTexts.Ui("band_button"), CoachUi.Primary, CoachUi.Body,
                OpenLessons, 30);

            // The UI is built hidden; Fill shows it once the texts are filled.
            root.SetActive(false);
        }

        private static void Heading(Transform parent, string name, ref float y, string key)
        {
            CoachUi.Label(parent, name, 24f, y, LEFT_W - 48f, 32f, 22, CoachUi.Accent, FontStyle.Bold, TextAnchor.MiddleLeft)
                .text = CoachTexts.Ui(key);
            // Each heading uses 34 units: a 32-unit label and a 2-unit gap.
            y += 34f;
        }

        private static Text Para(Transform parent, string name, ref float y, float h, int size, Color color)
        {
            var t = CoachUi.Label(parent, name, 24f, y, LEFT_W - 48f, h, size, color, FontStyle.Normal, TextAnchor.UpperLeft);
            // A paragraph moves y on by its own height plus a 6-unit gap.
            y += h + 6f;
            return t;
        }

        // ----------------------------------------------------------------- tabs & views

        private void Select(Tab t)
        {
            // Compare falls back to Video when the current item has no compare view, or when there
            // is no result yet.
            if (t == Tab.Compare && !HasCompare(result != null ? result.Item : CoachItem.None)) t = Tab.Video;
            StopViews();
            tab = t;
            for (int i = 0; i < pages.Length; i++)
            {
                bool on = i == (int)t;
                pages[i].gameObject.SetActive(on);
                tabs[i].color = on ? (Color)CoachUi.Primary : (Color)CoachUi.Stroke;
                var label = tabs[i].GetComponentInChildren<Text>();
                if (label != null) label.color = on ? CoachUi.OnPrimary : CoachUi.Body;
            }
            // With no result only the tab look changes and no view starts.
            if (result == null) return;
            switch (t)
            {
                case Tab.Video:
                    CoachVideo.Attach(pages[(int)Tab.Video], LessonCourse.CoachClips(result), CoachTexts.Ui("video_no_clip"));
                    break;
                case Tab.Compare:
                    PlayCompare();
                    break;
                case Tab.Principle:
                    PrincipleView.Attach(pages[(int)Tab.Principle]).Play();
                    break;
            }
        }

        /// <summary>항목마다 한 가지 비교 화면. 화면은 항목이 바뀔 때 새로 만든다.</summary>
        private void PlayCompare()
        {
            // The old compare view is destroyed rather than reused, so each item gets a new view
            // of its own type.
            if (compareBox != null) Destroy(compareBox.gameObject);
            compareBox = CoachUi.Stretch(pages[(int)Tab.Compare], "Compare" + result.Item);
            switch (result.Item)
            {
                case CoachItem.Smash:
                    SmashCompare.Attach(compareBox).Play(result, shot, criteria);
                    break;
                case CoachItem.AngleGap:
                    AngleGapCompare.Attach(compareBox).Play(result, shot, criteria);
                    break;
                case CoachItem.Face:
                case CoachItem.Path:
                    FacePathCompare.Attach(compareBox).Play(result, shot, criteria);
                    break;
                case CoachItem.Tempo:
                    // The tempo compare is the only one played without the criteria.
                    TempoCompare.Attach(compareBox).Play(result, shot);
                    break;
                case CoachItem.HeadSpeed:
                    // Speed is the normal release's topic; a short drive is the early release.
                    ReleaseTimingAnim.Attach(compareBox).Play(ReleaseTopic.Speed);
                    break;
                case CoachItem.Distance:
                    ReleaseTimingAnim.Attach(compareBox).Play(ReleaseTopic.Flat);
                    break;
            }
        }

        private void StopViews()
        {
            if (root == null) return;
            // Passing true also finds views on inactive pages, so views on tabs that are switched
            // off are stopped too.
            foreach (var v in root.GetComponentsInChildren<CoachVideo>(true)) v.Stop();
            foreach (var v in root.GetComponentsInChildren<PrincipleView>(true)) v.Stop();
            foreach (var v in root.GetComponentsInChildren<SmashCompare>(true)) v.Stop();
            foreach (var v in root.GetComponentsInChildren<AngleGapCompare>(true)) v.Stop();
            foreach (var v in root.GetComponentsInChildren<FacePathCompare>(true)) v.Stop();
            foreach (var v in root.GetComponentsInChildren<TempoCompare>(true)) v.Stop();
            foreach (var v in root.GetComponentsInChildren<ReleaseTimingAnim>(true)) v.Stop();
        }

        // ----------------------------------------------------------------- buttons

        private void Close()
        {
            StopViews();
            // Close keeps result and tab so that Reopen can restore the same card.
            if (root != null) root.SetActive(false);
        }

        /// <summary>띠 버튼: 카드를 닫고 레슨 목록으로. 목록을 닫으면 카드가 다시 열린다.</summary>
        private void OpenLessons()
        {
            Close();
            LessonHub.OpenListFromCoach();
        }

        /// <summary>추천 레슨 줄: 그 미션을 바로 시작한다.</summary>
        private void StartMission()
        {
            if (mission == null) return;
            // The card is closed first so its views stop before the mission begins.
            Close();
            LessonHub.StartMission(mission.Id);
        }
    }
}
