/*
 * Adds a lesson tile to the game's mode menu, then runs a three-column lesson list and an
 * in-lesson follow screen from one persistent singleton. Ensure creates the hub. Update polls for
 * the menu, lays the tile row out again each time the menu becomes visible, and drives the step
 * line while a lesson runs. The tile opens the list for subscribers, and a list row opens either a
 * quiz or Begin, which restores saved attempts and shows the follow canvas. Each shot arrives
 * through OnShot, is judged by LessonJudge, is stored in three index-aligned lists and saved, and
 * a modal follows a pass or a finished set. Both canvases are rebuilt when the text language
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>LESSON tile in driving range mode, plus the lesson list and the in-lesson panel.</summary>
    public sealed class LessonHub : MonoBehaviour
    {
        /// <summary>
        /// The single hub that Ensure creates. Every static entry point except OnShot calls Ensure
        /// first, so OnShot alone does nothing until something else has created the hub.
        /// </summary>
        private static LessonHub instance;

        /// <summary>
        /// The menu's "Mode" transform, found by name under UIManager in Update. While it is null,
        /// Update keeps searching for it.
        /// </summary>
        private Transform mode;
        /// <summary>
        /// The cloned lesson tile. LayoutEntry creates it the first time and reuses it on every
        /// later layout.
        /// </summary>
        private GameObject entry;
        /// <summary>
        /// Activity of the mode menu on the previous frame, so LayoutEntry runs only on the frame
        /// the menu turns from hidden to visible.
        /// </summary>
        private bool modeWasActive;
        /// <summary>
        /// Unscaled time of the next UIManager search, so the search by name runs at most once a
        /// second.
        /// </summary>
        private float nextFind;
        /// <summary>
        /// Root of the lesson list canvas. It is destroyed and rebuilt when the language changes.
        /// </summary>
        private GameObject listRoot;
        /// <summary>
        /// The "n of total" label under the list title. ShowList fills it from the "progress"
        /// format.
        /// </summary>
        private Text listProgress;

        /// <summary>
        /// The mission being followed. ExitLesson sets it to null, which also makes InLesson false.
        /// </summary>
        private Mission current;
        /// <summary>
        /// Counted swings of the current set. Begin seeds it from saved progress and Shot raises it
        /// for every reading that is not a skip.
        /// </summary>
        private int attempts;
        /// <summary>
        /// Successful swings of the current set, seeded and saved alongside attempts.
        /// </summary>
        private int successes;
        /// <summary>
        /// Skipped readings since Begin. It starts at zero on each entry and is only reported with
        /// the set, never saved.
        /// </summary>
        private int skips;
        /// <summary>
        /// One-based set number for the subtitle and count line: the saved set count plus one.
        /// </summary>
        private int setNo;
        /// <summary>
        /// Root of the follow canvas. Its activeSelf is part of InLesson, so hiding it ends the
        /// lesson as far as other code can tell.
        /// </summary>
        private GameObject followRoot;

        /// <summary>
        /// True only when a mission is loaded and its follow canvas is showing. A set mission whose
        /// canvas is hidden does not count.
        /// </summary>
        public static bool InLesson => instance != null && instance.current != null
            && instance.followRoot != null && instance.followRoot.activeSelf;
        /// <summary>
        /// Returns null outside a lesson, so callers can use it as a lesson test.
        /// </summary>
        public static string CurrentId => InLesson ? instance.current.Id : null;

        /// <summary>Most recent shot reading, and the threshold set in force when it was taken.</summary>
        public static ShotInput LastShot;
        /// <summary>
        /// Both of these are written outside this class. Metric, GoalNorm, SpeedTop, Line and the
        /// value panel read them, so they must describe the shot being handled before OnShot runs.
        /// </summary>
        public static CoachCriteria LastCriteria;

        /// <summary>
        /// Safe to call repeatedly: only the first call creates the object. That object survives
        /// scene loads, and curriculum migration runs once, when the hub is made.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null) { return; }
            var go = new GameObject("LessonHub");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<LessonHub>();
            LessonProgress.MigrateCurriculum();
        }

        /// <summary>
        /// Opens the list as a standalone sheet. Closing it then just hides it.
        /// </summary>
        public static void OpenList()
        {
            Ensure();
            instance.ShowList();
        }

        /// <summary>
        /// The flag makes CloseList reopen the coach card panel, returning the player to where they
        /// came from.
        /// </summary>
        public static void OpenListFromCoach()
        {
            Ensure();
            instance.listFromCoach = true;
            instance.ShowList();
        }

        /// <summary>
        /// Shows the stage celebration on demand. Its buttons behave exactly as after a stage
        /// finished inside a lesson.
        /// </summary>
        public static void Celebrate(int stage)
        {
            Ensure();
            instance.ShowCelebration(stage);
        }

        /// <summary>
        /// Entry for starting a mission by id from outside. Unknown ids are ignored inside Begin.
        /// </summary>
        public static void StartMission(string id)
        {
            Ensure();
            instance.Begin(id);
        }

        /// <summary>
        /// Does not create the hub, so shots taken before any lesson UI exists are dropped.
        /// </summary>
        public static void OnShot(CoachResult r)
        {
            if (instance != null) { instance.Shot(r); }
        }

        /// <summary>
        /// Per-frame driver: find the menu, re-lay the tile on the menu's rising edge, re-run the
        /// follow layout after a screen size change, update the step line, and advance the
        /// check-mark pop.
        /// </summary>
        private void Update()
        {
            if (mode == null && Time.unscaledTime >= nextFind)
            {
                // The next search is scheduled before the lookup, so a failed search waits a full
                // second before trying again.
                nextFind = Time.unscaledTime + 1f;
                var ui = GameObject.Find("UIManager");
                // A relative path below UIManager. If any part of it is missing, mode stays null
                // and the search repeats.
                if (ui != null) { mode = ui.transform.Find("Game/MainMenuUI/Mode"); }
            }
            if (mode != null)
            {
                var active = mode.gameObject.activeInHierarchy;
                // Laying the tile out only on the rising edge means the row is not pushed around
                // every frame while the menu is open.
                if (active && !modeWasActive) { LayoutEntry(); }
                // Updated whatever the state, so hiding the menu re-arms the next layout.
                modeWasActive = active;
            }
            // layoutScreen holds the size that ApplyLayout last used. Any difference, such as a
            // rotation or window resize, triggers a new layout for that size.
            if (InLesson && (Screen.width != layoutScreen.x || Screen.height != layoutScreen.y))
            {
                ApplyLayout();
            }
            // Runs only during a lesson, because it reads the follow canvas and the current
            // mission.
            if (InLesson) { UpdateStage(); }
            AnimateJustDone();
        }

        /// <summary>ranking controls hidden during a lesson — by CanvasGroup, not SetActive</summary>
        private static readonly string[] RankingPaths =
        {
            "Popup/NP Ui/DistanceRankingOpen",
            "AnalysisUI/CamPanel/DistanceRanking",
            "EffectUI (New) /CoinAni",
            "Popup/NP Ui/CamScreenOpenBtn",
            "Popup/NP Ui/AnalysisLoadPanelOpen",
        };

        /// <summary>
        /// LateUpdate runs after every Update, so while a lesson is open the ranking controls are
        /// hidden again each frame after other scripts have had their turn.
        /// </summary>
        private void LateUpdate()
        {
            if (InLesson) { HideRanking(true); }
        }

        /// <summary>clones the tunnel tile as the lesson entry and lays the row of mode tiles out again</summary>
        private void LayoutEntry()
        {
            // Without the tunnel tile there is nothing to clone or measure, so the method returns
            // and the row stays as it was.
            var tunnel = mode.Find("Tunnel Game");
            if (tunnel == null) { return; }
            // The clone is made once. Later calls only refresh the entry text and reposition the
            // row.
            if (entry == null)
            {
                // Parented to mode, so it sits in the same row container and inherits the tunnel
                // tile's look.
                entry = Instantiate(tunnel.gameObject, mode);
                entry.name = "LESSON (preview)";
                // Localizer components copied from the tunnel tile are removed so that the text
                // set below stays. The copied PlayMaker state machines are removed so that
                // clicking the clone runs only OnEntry.
                foreach (var l in entry.GetComponentsInChildren<Lean.Localization.LeanLocalizedText>(true))
                {
                    Destroy(l);
                }
                foreach (var fsm in entry.GetComponentsInChildren<PlayMakerFSM>(true))
                {
                    Destroy(fsm);
                }
                var btn = entry.GetComponent<Button>();
                // A new event object drops every listener copied from the tunnel tile, persistent
                // ones included, before OnEntry is added.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(OnEntry);

                // The copied icon is hidden rather than destroyed. A LessonIcon graphic takes its
                // place with identical anchors, pivot, position and size, placed just after it so
                // it draws in the same order.
                var icon = entry.transform.Find("Image");
                if (icon != null)
                {
                    icon.gameObject.SetActive(false);
                    var rt = (RectTransform)icon;
                    var art = new GameObject("LessonIcon", typeof(RectTransform));
                    art.transform.SetParent(entry.transform, false);
                    art.transform.SetSiblingIndex(icon.GetSiblingIndex() + 1);
                    var ci = (RectTransform)art.transform;
                    ci.anchorMin = rt.anchorMin;
                    ci.anchorMax = rt.anchorMax;
                    ci.pivot = rt.pivot;
                    ci.anchoredPosition = rt.anchoredPosition;
                    ci.sizeDelta = rt.sizeDelta;
                    art.AddComponent<CanvasRenderer>();
                    var g = art.AddComponent<LessonIcon>();
                    g.color = new Color32(0x27, 0x2E, 0x3E, 0xFF);
                    // Not a raycast target, so taps on the icon area still reach the tile's
                    // Button.
                    g.raycastTarget = false;
                }

                // Gold "PREMIUM" pill pinned to the tile's top-right corner, inset 6 units on each
                // side.
                var tag = CoachUi.Pill(entry.transform, "Premium", 0, 0, 120, 30, CoachUi.Gold);
                {
                    var rt = tag.rectTransform;
                    rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                    rt.pivot = new Vector2(1f, 1f);
                    rt.anchoredPosition = new Vector2(-6f, -6f);
                    var l = CoachUi.Label(tag.transform, "Text", 0, 0, 120, 30, 16, CoachUi.OnPrimary,
                        FontStyle.Bold, TextAnchor.MiddleCenter);
                    l.text = "PREMIUM";
                }
            }
            // entry text lives on the "Hole" child
            var hole = entry.transform.Find("Hole");
            // Runs on every layout, so the entry label picks up the current language each time the
            // menu is shown.
            if (hole != null)
            {
                var t = hole.GetComponent<Text>();
                if (t != null)
                {
                    t.text = CoachTexts.Ui("lesson_entry");
                }
            }
            // Tiles that are not found are left out. The lesson entry is always appended last, so
            // the list never ends up empty.
            var order = new[] { "DRIVING RANGE", "APPROACH", "Target Game", "Tunnel Game" };
            var all = new List<RectTransform>();
            foreach (var n in order)
            {
                var t = mode.Find(n);
                if (t != null) { all.Add((RectTransform)t); }
            }
            all.Add((RectTransform)entry.transform);
            // The first tile found sets the reference width and the left edge for the whole row.
            var first = all[0];
            const float scale = 0.84f;
            // Every tile is scaled to 84%. For example, a 300-unit-wide tile becomes 252 wide.
            float w = first.rect.width * scale;
            // Left edge of the first tile, unscaled, in mode's local space. With a centre pivot at
            // x=250 and width 300 this gives 250 − 150 = 100.
            float leftEdge = first.localPosition.x + (0.5f - first.pivot.x) * first.rect.width
                             - first.rect.width * 0.5f;
            float W = ((RectTransform)mode).rect.width;
            // Centre-to-centre spacing chosen so the last scaled tile ends 20 units inside mode's
            // right edge. For example, W=1800, leftEdge=100, w=252 and five tiles give
            // gap=(1800−20−100−252)/4=357, so the last centre is at 1654 and its right edge at
            // 1780.
            float gap = (W - 20f - leftEdge - w) / (all.Count - 1);
            const float rowY = 192f;                   // the row's measured centre
            for (int i = 0; i < all.Count; i++)
            {
                var rt = all[i];
                rt.localScale = new Vector3(scale, scale, 1f);
                // Target centre in world space. The fixed row height is converted through mode so
                // that every tile lines up on the same line.
                var target = mode.TransformPoint(new Vector3(leftEdge + w * 0.5f + gap * i, rowY, 0f));
                var cur = rt.TransformPoint(rt.rect.center);
                // Moving by the gap between the target and the rect's current world centre places
                // the tile correctly whatever its pivot.
                rt.position += target - cur;
            }
        }

        /// <summary>
        /// Clearing the flag here keeps a list opened from the tile from reopening the coach card
        /// panel on close. Non-subscribers get the subscribe prompt instead of the list.
        /// </summary>
        private void OnEntry()
        {
            listFromCoach = false;
            if (CoachPreview.AsSubscriber) { ShowList(); return; }
            PremiumSubscribePrompt.Open();
        }

        /// <summary>
        /// Fill of a finished row: the card colour moved 10% toward the primary colour.
        /// </summary>
        private static Color DoneFill => Color.Lerp(CoachUi.Card, CoachUi.Primary, 0.1f);

        private static Color DoneLine => CoachUi.Soft(CoachUi.Primary, 0.45f);

        // ---- lesson list ---------------------------------------------------------

        private int listLang = -1;
        /// <summary>
        /// Status text per item id. This and the row, check and bar maps below are filled by AddRow
        /// and cleared when the list is rebuilt.
        /// </summary>
        private readonly Dictionary<string, Text> listStatus = new Dictionary<string, Text>();
        private readonly Dictionary<string, Image> listMark = new Dictionary<string, Image>();
        private readonly Text[] stageCount = new Text[3];

        /// <summary>the ✓ chip on every finished row</summary>
        private readonly Dictionary<string, Image> listCheck = new Dictionary<string, Image>();

        /// <summary>thin completion bar over every unfinished row — how close each item is to done</summary>
        private readonly Dictionary<string, Image> listBar = new Dictionary<string, Image>();
        /// <summary>
        /// One fill bar per stage column, sized in ShowList from that stage's done count.
        /// </summary>
        private readonly Image[] stageBar = new Image[3];

        /// <summary>
        /// Ids whose check chip pops on this showing of the list. ShowList fills it and
        /// AnimateJustDone plays it.
        /// </summary>
        private readonly List<string> justDone = new List<string>();
        /// <summary>
        /// Unscaled start time of the pop, or −1 when no animation is running.
        /// </summary>
        private float justDoneAt = -1f;
        /// <summary>
        /// Width of each stage column and each stage bar. Rows use the same width.
        /// </summary>
        private const float LIST_COL_W = 552f;
        /// <summary>
        /// Row height. It is also reused as the height of the single-line value and step text.
        /// </summary>
        private const float LIST_ROW_H = 70f;
        private const float LIST_ROW_GAP = 8f;
        private const float STAGE_BAR_H = 4f;
        /// <summary>progress bar under the title — fills as items complete</summary>
        private const float PROGRESS_W = 600f;

        /// <summary>
        /// Fill of the whole-course bar, sized as a share of PROGRESS_W.
        /// </summary>
        private Image listProgressBar;

        private void ShowList()
        {
            // rebuild on a language change
            if (listRoot != null && listLang != CoachTexts.Lang)
            {
                // Destroy takes effect only at the end of the frame, so the old sheet is hidden
                // first so that it cannot show for that frame alongside the new one.
                listRoot.SetActive(false);
                Destroy(listRoot);
                listRoot = null;
                listStatus.Clear();
                listMark.Clear();
                listCheck.Clear();
                listBar.Clear();
            }
            // Covers both the first call and a rebuild after a language change.
            if (listRoot == null) { BuildList(); }
            var next = LessonProgress.NextUp();
            // any item finished since the sheet was last shown animates once
            var quiet = !PlayerPrefs.HasKey("Lesson_seenDone");
            // Ids that were done when the list was last shown, saved as a comma-joined string.
            var seen = new HashSet<string>(PlayerPrefs.GetString("Lesson_seenDone", "").Split(','));
            var doneNow = new List<string>();
            justDone.Clear();
            // Every course item is refreshed each time the list opens, so progress made inside a
            // lesson appears without rebuilding.
            foreach (var id in LessonCourse.Order)
            {
                var isNext = id == next;
                var done = LessonProgress.Done(id);
                listStatus[id].text = StatusText(id, isNext);
                // Done and next-up items share the accent colour; the rest use the caption colour.
                listStatus[id].color = done || isNext ? CoachUi.Accent : CoachUi.Caption;
                var mark = listMark[id];
                mark.color = done ? DoneFill : CoachUi.Card;
                // If a row is both next-up and done, the next-up primary border wins over the done
                // border.
                CoachUi.SetBorder(mark, isNext ? CoachUi.Primary : done ? DoneLine : CoachUi.Line);

                listCheck[id].gameObject.SetActive(done);
                // Reset in case an earlier pop was cut short while its scale was above 1.
                listCheck[id].rectTransform.localScale = Vector3.one;
                // in-progress fill on the not-yet-finished rows
                var doing = done ? 0f : Doing(id);
                // Width is 512 times the fraction: 3 of 5 swings gives a 307.2-unit bar. Finished
                // rows and rows at zero hide the bar.
                listBar[id].gameObject.SetActive(doing > 0f);
                listBar[id].rectTransform.sizeDelta = new Vector2(512f * doing, 5f);
                if (done)
                {
                    doneNow.Add(id);
                    // On the first showing ever (no saved key), done items are recorded but none
                    // of them pop.
                    if (!quiet && !seen.Contains(id)) { justDone.Add(id); }
                }
            }
            // The current done set replaces the saved one, so an item pops only on the first
            // showing after it becomes done.
            PlayerPrefs.SetString("Lesson_seenDone", string.Join(",", doneNow.ToArray()));
            justDoneAt = justDone.Count > 0 ? Time.unscaledTime : -1f;

            // per-stage count of finished items
            for (var s = 0; s < 3; s++)
            {
                // Stage text reads "q / need" until the stage is full, then switches to the done
                // label. Max(1, need) keeps an empty stage from dividing by zero. For example, 2
                // of 5 gives a bar of 552 × 0.4 = 220.8.
                var q = LessonProgress.DoneCount(s);
                var need = StageSize(s);
                var full = q >= need;
                stageCount[s].text = full ? CoachTexts.Ui("stage_done")
                    : q.ToString() + " / " + need.ToString();
                stageCount[s].color = full ? CoachUi.Accent : CoachUi.Body;
                stageBar[s].rectTransform.sizeDelta = new Vector2(
                    LIST_COL_W * Mathf.Clamp01((float)q / Mathf.Max(1, need)), 4f);
            }

            // whole-course progress + bar
            var tot = LessonCourse.Order.Length;
            // The course bar uses the same clamp. For example, 9 of 30 done gives 600 × 0.3 = 180
            // units.
            var doneCount = LessonProgress.DoneCount();
            listProgress.text = string.Format(CoachTexts.Ui("progress"), doneCount, tot);
            listProgressBar.rectTransform.sizeDelta = new Vector2(PROGRESS_W * Mathf.Clamp01(doneCount / (float)Mathf.Max(1, tot)), 6f);
            listRoot.SetActive(true);
        }

        /// <summary>fraction of a lesson's swings already counted. Quizzes have no bar.</summary>
        private static float Doing(string id)
        {
            // Quizzes have no swing count, so they show no bar.
            if (LessonCourse.IsQuiz(id)) { return 0f; }
            var m = LessonCourse.Find(id);
            if (m == null) { return 0f; }
            // Saved attempts over the mission's swing count, clamped. For example, 7 attempts on a
            // 5-swing mission gives 1 rather than 1.4.
            return Mathf.Clamp01(LessonProgress.Attempts(id) / (float)Mathf.Max(1, m.Swings));
        }

        /// <summary>the ✓ on a freshly-finished item pops once</summary>
        private void AnimateJustDone()
        {
            // Runs only while a pop is pending and the list is on screen.
            if (justDoneAt < 0f || listRoot == null || !listRoot.activeInHierarchy) { return; }
            // t runs from 0 to 1 over 0.9 seconds of unscaled time.
            var t = (Time.unscaledTime - justDoneAt) / 0.9f;
            // |sin(2πt)| gives two bumps that shrink by (1−t). At t=0.25 the bump is 0.75, so the
            // chip scales to 1.375. From t=1 on the bump is 0, which restores scale 1 and the
            // plain done fill.
            var bump = t >= 1f ? 0f : Mathf.Abs(Mathf.Sin(t * Mathf.PI * 2f)) * (1f - t);
            foreach (var id in justDone)
            {
                if (listCheck.TryGetValue(id, out var c))
                {
                    c.rectTransform.localScale = Vector3.one * (1f + 0.5f * bump);
                }
                if (listMark.TryGetValue(id, out var mk))
                {
                    mk.color = Color.Lerp(DoneFill, CoachUi.Soft(CoachUi.Primary, 0.55f), bump);
                }
            }
            // The final frame has already written the resting values, so turning the timer off
            // leaves the rows settled.
            if (t >= 1f) { justDoneAt = -1f; }
        }

        private static int StageSize(int stage)
        {
            // Stage sizes come from LessonProgress, so the column counts follow its grouping of
            // items.
            return LessonProgress.StageSize(stage);
        }

        /// <summary>a stage was just completed — celebrate once</summary>
        private bool TryCelebrate()
        {
            // A negative stage means no stage was just finished. The return value tells callers to
            // skip their own result modal when a celebration has opened.
            var stage = LessonProgress.TakeJustCompletedStage();
            if (stage < 0) { return false; }
            ShowCelebration(stage);
            return true;
        }

        private void ShowCelebration(int stage)
        {
            // The primary action continues with the next stage. For the last stage this passes 3,
            // which StartStage resolves through NextUp. The other action closes everything and
            // returns to the list.
            LessonCelebrate.Show(stage, () => StartStage(stage + 1), () => { LeaveAll(); ShowList(); });
        }

        /// <summary>closes the quiz and the running lesson before a celebration opens</summary>
        private void LeaveAll()
        {
            // Closes the quiz and any open lesson. The canvas test also catches a follow screen
            // left active without a mission.
            if (QuizPanel.IsOpen) { QuizPanel.Close(); }
            if (current != null || (followRoot != null && followRoot.activeSelf)) { ExitLesson(); }
        }

        /// <summary>opens the stage's first unfinished item, else the next item of the course</summary>
        private void StartStage(int stage)
        {
            // Clears any quiz or lesson first, so the item opens on a clean screen.
            LeaveAll();
            string first = null;
            // Only stages 0 to 2 are searched. A higher stage, or a stage with nothing left, falls
            // back to the course's next-up item, and if there is none to the list.
            if (stage < 3)
            {
                foreach (var id in LessonCourse.Order)
                {
                    if (LessonProgress.StageOf(id) == stage && !LessonProgress.Done(id))
                    {
                        first = id;
                        break;
                    }
                }
            }
            if (first == null) { first = LessonProgress.NextUp(); }
            if (first == null) { ShowList(); return; }
            OpenItem(first);
        }

        /// <summary>
        /// Builds the row's status line from saved progress alone, so it is correct even for items
        /// never opened in this session.
        /// </summary>
        private static string StatusText(string id, bool isNext)
        {
            // A done quiz shows its total and score through the "st_quiz_done" format. An
            // unfinished quiz is either next-up or new.
            if (LessonCourse.IsQuiz(id))
            {
                var q = LessonCourse.QuizStage(id);
                return LessonProgress.Done(id)
                    ? string.Format(CoachTexts.Ui("st_quiz_done"), LessonProgress.QuizTotal(q), LessonProgress.QuizScore(q))
                    : CoachTexts.Ui(isNext ? "st_next" : "st_new");
            }
            var m = LessonCourse.Find(id);
            if (m == null) { return CoachTexts.Ui("st_new"); }
            if (LessonProgress.Done(id))
            {
                // Judged kinds and follow-count lessons read as "passed"; other done kinds read as
                // "done".
                return CoachTexts.Ui(LessonJudge.Judged(m.Kind) || m.Kind == LessonKind.FollowCount
                    ? "st_passed" : "st_done");
            }
            var began = LessonProgress.Attempts(id);
            if (began > 0)
            {
                // The count is capped at the swing count. For example, 7 saved attempts on a
                // 5-swing mission shows 5 of 5.
                return string.Format(CoachTexts.Ui("st_doing"), Mathf.Min(began, m.Swings), m.Swings);
            }
            return CoachTexts.Ui(isNext ? "st_next" : "st_new");
        }

        /// <summary>
        /// Builds the whole sheet once per language, hidden. ShowList fills the texts and bars each
        /// time it opens.
        /// </summary>
        private void BuildList()
        {
            // Recorded so ShowList can tell when the texts need a rebuild.
            listLang = CoachTexts.Lang;
            // Shares its sort order with the follow canvas. The two are never meant to be visible
            // together, since opening one hides the other.
            listRoot = CoachUi.Overlay("LessonListCanvas", 31500);
            listRoot.transform.SetParent(transform, false);
            CoachUi.CoverAll(listRoot.transform);
            var bg = CoachUi.Stretch(listRoot.transform, "Background").gameObject.AddComponent<Image>();
            bg.color = CoachUi.Fill;
            var sheet = bg.transform;

            var pad = 24f;
            CoachUi.Header(sheet, CloseList);
            CoachUi.Label(sheet, "Title", 124f, pad + 20f, 400f, 56f, 40, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft)
                .text = CoachTexts.Ui("lesson_entry");
            listProgress = CoachUi.Label(sheet, "Progress", 520f, pad + 26f, PROGRESS_W, 44f, 28, CoachUi.Caption,
                FontStyle.Bold, TextAnchor.MiddleLeft);
            CoachUi.Panel(sheet, "ProgressTrack", 520f, pad + 72f, PROGRESS_W, 6f, CoachUi.Stroke, 3f).raycastTarget = false;
            listProgressBar = CoachUi.Panel(sheet, "ProgressBar", 520f, pad + 72f, 0f, 6f, CoachUi.Primary, 3f);
            listProgressBar.raycastTarget = false;

            // three stage columns side by side
            var colW = LIST_COL_W;
            // Columns start at CONTENT_X and step 552 + 30, so their left edges are at 102, 684
            // and 1266.
            var gap = 30f;
            var left = CONTENT_X;

            for (var s = 0; s < 3; s++)
            {
                var colX = left + s * (colW + gap);
                // The stage heading leaves the last 150 units of the column for the right-aligned
                // count label.
                CoachUi.Label(sheet, "Stage" + s, colX, pad + 124f, colW - 150f, 44f, 32, CoachUi.Accent, FontStyle.Bold, TextAnchor.UpperLeft)
                    .text = CoachTexts.Ui("stage_" + s);
                stageCount[s] = CoachUi.Label(sheet, "StageCount" + s, colX + colW - 150f,
                    pad + 126f, 150f, 40f, 26, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleRight);
                CoachUi.Panel(sheet, "StageTrack" + s, colX, pad + 165f, colW, STAGE_BAR_H, CoachUi.Stroke,
                    STAGE_BAR_H / 2f).raycastTarget = false;
                stageBar[s] = CoachUi.Panel(sheet, "StageBar" + s, colX, pad + 165f, 0f, STAGE_BAR_H,
                    CoachUi.Primary, STAGE_BAR_H / 2f);
                stageBar[s].raycastTarget = false;
                CoachUi.Label(sheet, "StageSub" + s, colX, pad + 170f, colW, 32f, 22, CoachUi.Caption, FontStyle.Normal, TextAnchor.UpperLeft)
                    .text = CoachTexts.Ui("stagesub_" + s);

                // Rows start below the stage header block. AddRow moves y down one row pitch per
                // item.
                var y = pad + 210f;
                // Each stage column opens with its quiz row, labelled with that stage's question
                // count.
                AddRow(sheet, LessonCourse.QuizId(s), colX, ref y, colW, string.Format(CoachTexts.Ui("quiz_row"), LessonCourse.Quizzes[s].Length));
                // Missions keep LessonCourse.Missions order within a column. The row number comes
                // from the mission's own Order, not from its position in the list.
                foreach (var m in LessonCourse.Missions)
                {
                    if (m.Stage != s) { continue; }
                    AddRow(sheet, m.Id, colX, ref y, colW, m.Order.ToString() + ". " + m.Title);
                }
            }

            // The sheet is built hidden; ShowList activates it after the values are filled.
            listRoot.SetActive(false);
        }

        /// <summary>
        /// Hides the sheet rather than destroying it, so reopening is quick.
        /// </summary>
        private void CloseList()
        {
            listRoot.SetActive(false);
            // The flag is copied and cleared before reopening the coach panel, so it takes effect
            // only once.
            var fc = listFromCoach;
            listFromCoach = false;
            if (fc) { CoachCardPanel.Reopen(); }
        }

        /// <summary>every row is identical: title + status line + done chip + progress line</summary>
        private void AddRow(Transform sheet, string id, float x, ref float y, float w, string label)
        {
            // The row's card Image doubles as its status mark: ShowList and AnimateJustDone
            // recolour it and give it a border.
            var row = CoachUi.Panel(sheet, "Row" + id, x, y, w, LIST_ROW_H, CoachUi.Card);
            listMark[id] = row;
            // The lambda captures this row's id, so each row opens its own item.
            row.gameObject.AddComponent<Button>().onClick.AddListener(() => OpenItem(id));
            var title = CoachUi.Label(row.transform, "Title", 20f, 6f, w - 100f, 34f, 25, CoachUi.Body, FontStyle.Bold, TextAnchor.UpperLeft);
            title.text = label;
            // long labels shrink to fit the row on one line
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            while (title.fontSize > 18 && title.preferredWidth > w - 100f) { title.fontSize--; }
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            listStatus[id] = CoachUi.Label(row.transform, "Status", 20f, 38f,
                w - 100f, 26f, 21, CoachUi.Caption, FontStyle.Normal, TextAnchor.UpperLeft);

            // The chip is created from its top-left corner. Its pivot is then moved to the centre
            // and its position shifted by half its 44-unit size, so the pop scales the chip about
            // its middle and it stays in place.
            var chip = CoachUi.Pill(row.transform, "Check", w - 64f, 13f, 44f, 44f, CoachUi.Primary);
            chip.raycastTarget = false;
            var chipRt = chip.rectTransform;
            var centre = chipRt.anchoredPosition + new Vector2(22f, -22f);
            chipRt.pivot = new Vector2(0.5f, 0.5f);
            chipRt.anchoredPosition = centre;
            CoachUi.Label(chip.transform, "Mark", 0f, 0f, 44f, 44f, 26, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter)
                .text = "✓";
            // Hidden until ShowList marks the item done.
            chip.gameObject.SetActive(false);
            listCheck[id] = chip;
            // Progress line along the row's bottom edge, starting at zero width. ShowList sets its
            // width up to 512.
            var bar = CoachUi.Panel(row.transform, "Doing", 20f, 62f,
                0f, 5f, CoachUi.Sky, 2.5f);
            bar.raycastTarget = false;
            bar.gameObject.SetActive(false);
            listBar[id] = bar;

            // Row pitch is 70 + 8 = 78 units, so the fourth row of a column starts 234 units below
            // the first.
            y += LIST_ROW_H + LIST_ROW_GAP;
        }

        /// <summary>
        /// The list is hidden before either a quiz or a lesson opens on top of it.
        /// </summary>
        private void OpenItem(string id)
        {
            if (listRoot != null) { listRoot.SetActive(false); }
            if (LessonCourse.IsQuiz(id)) { QuizPanel.Open(LessonCourse.QuizStage(id)); return; }
            Begin(id);
        }

        // ---- in-lesson follow UI ---------------------------------------------

        private void Begin(string id)
        {
            // Unknown ids are ignored and the screen is left unchanged.
            var m = LessonCourse.Find(id);
            if (m == null) { return; }
            if (QuizPanel.IsOpen) { QuizPanel.Close(); }
            if (listRoot != null) { listRoot.SetActive(false); }
            current = m;
            // Recorded as the last opened item in saved progress.
            LessonProgress.Last = id;
            // Restores the saved set, so leaving and returning mid-set keeps earlier swings
            // counted.
            attempts = LessonProgress.Attempts(id);
            successes = LessonProgress.Successes(id);
            skips = 0;
            // a finished set starts over
            if (attempts >= m.Swings || LessonJudge.Judged(m.Kind) && successes >= 1)
            {
                // A set that reached its swing count, or a judged set that already has a success
                // (&& binds before ||), starts again from 0/0, and that reset is saved too.
                attempts = successes = 0;
                LessonProgress.SaveSet(id, 0, 0);
            }
            // Read after any reset, so the label shows the set about to be played.
            setNo = LessonProgress.Sets(id) + 1;
            marks.Clear();
            metrics.Clear();
            rawMetrics.Clear();
            // Restored attempts get placeholder entries so marks, metrics and rawMetrics stay
            // index-aligned with attempts. Earlier swings then draw as recorded bars with no
            // value, and they are left out of the trend.
            for (var i = 0; i < attempts; i++)
            {
                marks.Add(LessonOutcome.NoJudge);
                metrics.Add(float.NaN);
                rawMetrics.Add(float.NaN);
            }
            // Switches the game into driving range mode before the follow screen opens.
            EnterDrivingRange();
            // A canvas built in another language is destroyed and rebuilt, as the list is.
            if (followRoot != null && followLang != CoachTexts.Lang)
            {
                followRoot.SetActive(false);
                Destroy(followRoot);
                followRoot = null;
            }
            if (followRoot == null) { BuildFollow(); }
            // A modal left over from the previous lesson must not cover the new one. The canvas is
            // enabled again in case the tutorial had turned it off.
            if (modal != null) { modal.SetActive(false); }
            if (followCanvas != null) { followCanvas.enabled = true; }
            tutorialShown = false;
            followRoot.SetActive(true);
            fTitle.text = m.FullTitle;
            fTitle.fontSize = 32;
            fTitle.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The title starts at 32 points and shrinks one point at a time, down to 24, while its
            // single-line width exceeds the title rect.
            while (fTitle.fontSize > 24 && fTitle.preferredWidth > fTitle.rectTransform.rect.width) { fTitle.fontSize--; }
            fTitle.horizontalOverflow = HorizontalWrapMode.Wrap;
            fCircle.ClearSwing();
            if (fFull != null) { fFull.SetActive(false); }
            modalAutoAt = 0f;
            // Must run before BuildParas: it sets ruleText, which BuildParas appends to the strip.
            RefreshFollow(null, float.NaN);
            BuildParas();
            // −1 matches no arm stage, so the next UpdateStage sees a change and paints the step
            // line right away.
            shownStage = (ArmStage)(-1);
            stickyUntil = 0f;
            stepHoldUntil = 0f;
            stepPending = false;
            // Items with nothing to swing show the watch prompt now, because UpdateStage stops
            // before painting steps for them.
            if (NoSwing()) { ShowWatchStep(); }
            // The explanation picture is drawn mirrored or not according to the player's
            // handedness.
            if (m.Pic != ExplainPic.None) { fPic.Show(m.Pic, Lefty); }
            else { fPic.Hide(); }
            AttachLeft();
        }

        /// <summary>the left box plays either the lesson's animation or its video clips</summary>
        private void AttachLeft()
        {
            // Exactly one of the video box and the animation box is active at a time.
            var anim = current.Anim;
            fVideo.gameObject.SetActive(!anim);
            fAnimBox.gameObject.SetActive(anim);
            if (anim)
            {
                // Removing the handler before adding it means repeated calls, after each tutorial
                // close or replay, do not stack subscriptions, so OnWatched fires once per play.
                fAnim.Finished -= OnWatched;
                fAnim.Finished += OnWatched;
                fAnim.Play(Lefty);
                return;
            }
            // The animation is stopped even when hidden, so it stops playing when the video takes
            // over.
            fAnim.Stop();
            // Only the Overall lesson passes a closing note to the video. Other kinds pass null.
            var video = CoachVideo.Attach(fVideo, current.Clips,
                current.Kind == LessonKind.Overall ? CoachTexts.Ui("final_note") : null);
            video.Finished -= OnWatched;
            video.Finished += OnWatched;
        }

        /// <summary>
        /// Read on every use, so a handedness change applies to the next play or text lookup.
        /// </summary>
        private static bool Lefty => TalvaTo.HighSpeedCapture.SwingHandedness.IsLefty;

        /// <summary>the lesson's task text, in its left-handed version where one exists</summary>
        private string TaskText()
        {
            // The left-handed key is used only when CoachTexts returns something other than the
            // key itself, which the code treats as "this text exists".
            var key = "task_" + current.Id;
            if (Lefty && CoachTexts.Ui(key + "_left") != key + "_left") { key += "_left"; }
            return CoachTexts.Ui(key);
        }

        private void EnterDrivingRange()
        {
            // If the PlayMaker global int "mode" already equals 2, nothing is done. Otherwise the
            // menu's DRIVING RANGE button is invoked as if tapped.
            var globals = PlayMakerGlobals.Instance;
            var fsmMode = globals != null ? globals.Variables.FindFsmInt("mode") : null;
            if (fsmMode != null && fsmMode.Value == 2) { return; }
            if (mode == null) { return; }
            var range = mode.Find("DRIVING RANGE");
            var btn = range != null ? range.GetComponent<Button>() : null;
            if (btn != null) { btn.onClick.Invoke(); }
        }

        private void UpdateStage()
        {
            // Returns before the follow canvas has been built.
            if (fStepText == null || current == null) { return; }
            // Modal countdown and strip cycling run every lesson frame, watch-only items included.
            TickModalAuto();
            TickMission();
            var tutorial = SwingArmStatus.TutorialOpen;
            // When the swing tutorial opens, the follow canvas is hidden and playback stops. When
            // it closes, AttachLeft starts the left box again.
            if (tutorial != tutorialShown && followCanvas != null)
            {
                tutorialShown = tutorial;
                followCanvas.enabled = !tutorial;
                if (tutorial)
                {
                    var video = fVideo.GetComponent<CoachVideo>();
                    if (video != null) { video.Stop(); }
                    if (fAnim != null) { fAnim.Stop(); }
                }
                else
                {
                    AttachLeft();
                }
            }
            // Items with nothing to swing keep their watch prompt and never show arm stages.
            if (NoSwing()) { return; }
            ArmRetry retry;
            // A Retry reading is kept for RETRY_SHOW seconds: any Idle or Busy reading in that
            // window is shown as the stored Retry and reason. For example, a retry at t=10 is
            // still shown for an idle reading at t=14, but not at t=18.1. Any other stage ends the
            // window at once.
            var st = SwingArmStatus.Read(out retry);
            if (st == ArmStage.Retry)
            {
                stickyRetry = retry;
                stickyUntil = Time.unscaledTime + RETRY_SHOW;
            }
            else if (st == ArmStage.Idle || st == ArmStage.Busy)
            {
                if (Time.unscaledTime < stickyUntil)
                {
                    st = ArmStage.Retry;
                    retry = stickyRetry;
                }
            }
            else
            {
                stickyUntil = 0f;
            }
            var armed = SwingArmStatus.ButtonArmed;
            // The step line is repainted only when the shown stage, the retry reason or the
            // button's armed state changes.
            var changed = st != shownStage || retry != shownRetry || armed != shownArmed;
            shownStage = st;
            shownRetry = retry;
            shownArmed = armed;
            // While a shot result holds the line, changes are not painted but are remembered
            // through stepPending, so the newest stage is drawn once the hold ends.
            if (Time.unscaledTime < stepHoldUntil)
            {
                if (changed) { stepPending = true; }
                return;
            }
            if (!changed && !stepPending) { return; }
            stepPending = false;
            StageStep(st, retry, armed);
        }

        /// <summary>
        /// Set only by OpenListFromCoach and read once by CloseList.
        /// </summary>
        private bool listFromCoach;
        /// <summary>
        /// Language the follow canvas was built in. −1 never matches, so the first Begin builds it.
        /// </summary>
        private int followLang = -1;
        /// <summary>
        /// Outcome of each counted swing in order, plus NoJudge placeholders for swings restored by
        /// Begin. metrics and rawMetrics keep the same indices.
        /// </summary>
        private readonly List<LessonOutcome> marks = new List<LessonOutcome>();
        /// <summary>
        /// Each swing's value on the 0 to 1 bar scale, NaN when it has none.
        /// </summary>
        private readonly List<float> metrics = new List<float>();
        /// <summary>
        /// Each swing's value in display units, used for the trend and for the best distance sent
        /// in ReportSet.
        /// </summary>
        private readonly List<float> rawMetrics = new List<float>();
        /// <summary>
        /// Last stage painted on the step line.
        /// </summary>
        private ArmStage shownStage = (ArmStage)(-1);
        /// <summary>
        /// Sentences cycled in the mission strip.
        /// </summary>
        private readonly List<string> paras = new List<string>();
        /// <summary>
        /// Rule sentence for the current lesson, set in RefreshFollow. It is the last strip entry
        /// and the goal text for most kinds.
        /// </summary>
        private string ruleText = "";
        /// <summary>
        /// Seconds a retry reason stays visible over later Idle or Busy readings.
        /// </summary>
        private const float RETRY_SHOW = 8f;

        /// <summary>how long a shot result holds the step line before the next status may replace it</summary>
        private const float RESULT_HOLD = 4f;
        /// <summary>
        /// Seconds before a result modal presses its primary button by itself.
        /// </summary>
        private const float AUTO_NEXT = 4f;

        /// <summary>
        /// Bounds, in seconds, on how long one strip sentence stays before the next.
        /// </summary>
        private const float PARA_MIN = 4f;
        private const float PARA_MAX = 9f;
        private int paraIndex;
        private float paraNextAt;
        /// <summary>
        /// Number of swing bars in the band. A mission with more swings shows bars only for the
        /// first ten.
        /// </summary>
        private const int MAX_SWINGS = 10;
        private readonly Image[] fDots = new Image[MAX_SWINGS];
        /// <summary>
        /// CanvasGroups that HideRanking found and is using to hide the ranking controls.
        /// </summary>
        private readonly List<CanvasGroup> hidden = new List<CanvasGroup>();

        /// <summary>
        /// Height of the bottom status band.
        /// </summary>
        private const float BAND_H = 126f;
        private const float TALL_MIN = 1000f;        // below this the lesson body itself is smaller
        private const float STRIP_H = 96f;           // the mission strip's height

        /// <summary>how far the lesson body lifts off the screen bottom</summary>
        private const float STRIP_LIFT = 40f;
        /// <summary>
        /// Vertical offset and height of the step pill in the band. Together they also size
        /// multi-line value text in LayoutPanel.
        /// </summary>
        private const float STEP_Y = 54f;
        private const float STEP_H = 62f;

        /// <summary>a watch-only item without a view has no swing to follow</summary>
        private bool NoSwing()
        {
            // Only a watch-only item with no view counts. A watch-only item with a view still
            // follows arm stages.
            return current.Kind == LessonKind.WatchOnly && current.View == ViewKind.None;
        }

        /// <summary>
        /// These three views draw the swing circle; Avatar and None do not.
        /// </summary>
        private bool IsCircle()
        {
            return current.View == ViewKind.Wrist || current.View == ViewKind.Neck
                || current.View == ViewKind.Spine;
        }

        /// <summary>
        /// Maps each arm stage to a pill label, a step sentence and a pill colour. Every case
        /// passes hold 0, so a status line never blocks the next one; only shot results hold.
        /// </summary>
        private void StageStep(ArmStage st, ArmRetry retry, bool armed)
        {
            switch (st)
            {
                case ArmStage.NoClub:
                    ShowStep(CoachTexts.Ui("step_noclub_label"), CoachTexts.Ui("arm_noclub"), CoachUi.Warn, 0f);
                    break;
                case ArmStage.Ready:
                case ArmStage.Address:
                    ShowStep(CoachTexts.Ui("step_hold_label"), CoachTexts.Ui("step_hold"), CoachUi.Sky, 0f);
                    break;
                case ArmStage.Starting:
                case ArmStage.Swing:
                    // The "go" text is chosen by the view's enum name, so each view has its own
                    // instruction.
                    ShowStep(CoachTexts.Ui("step_go_label"), CoachTexts.Ui("follow_" + current.View), CoachUi.Primary, 0f);
                    break;
                case ArmStage.Shot:
                    ShowStep("", CoachTexts.Ui("arm_shot"), CoachUi.Stroke, 0f);
                    break;
                case ArmStage.Retry:
                    // headline the reason for the retry
                    ShowStep(CoachTexts.Ui("step_fail_label"),
                        CoachTexts.Ui("step_why_" + retry) + "  ·  " + CoachTexts.Ui(armed ? "step_again_press" : "arm_busy"),
                        CoachUi.Warn, 0f);
                    break;
                case ArmStage.Busy:
                    ShowStep("", CoachTexts.Ui("arm_busy"), CoachUi.Stroke, 0f);
                    break;
                case ArmStage.Guide:
                    ShowStep("", CoachTexts.Ui("step_guide"), CoachUi.Stroke, 0f);
                    break;
                default:
                    ShowStep(CoachTexts.Ui("step_idle_label"), CoachTexts.Ui("step_idle"), CoachUi.Body, 0f);
                    break;
            }
        }

        /// <summary>a no-swing item's job is watching, not swinging</summary>
        private void ShowWatchStep()
        {
            // Once the item is done, the prompt turns into the watched line in the primary colour.
            var done = LessonProgress.Done(current.Id);
            ShowStep(CoachTexts.Ui("step_watch_label"), CoachTexts.Ui(done ? "watched_line" : "step_watch"),
                done ? CoachUi.Primary : CoachUi.Accent, 0f);
        }

        /// <summary>
        /// With an empty label the pill is hidden, and the sentence starts at the band's left
        /// margin in the dimmer caption colour.
        /// </summary>
        private void ShowStep(string label, string text, Color pill, float hold)
        {
            if (fStepText == null) { return; }
            var labeled = !string.IsNullOrEmpty(label);
            fStepPill.gameObject.SetActive(labeled);
            var textX = 24f;
            if (labeled)
            {
                fStepLabel.text = label;
                fStepPill.color = pill;
                // the pill is measured to its label
                var pillW = Mathf.Ceil(fStepLabel.preferredWidth) + 48f;
                // The pill is as wide as its label plus 48 units of padding. For example, a
                // 120-unit label gives a 168 pill, and the sentence then starts at 24 + 168 + 20 =
                // 212.
                Place(fStepPill.rectTransform, 24f, STEP_Y, pillW, STEP_H);
                Place(fStepLabel.rectTransform, 0f, 0f, pillW, STEP_H);
                textX += pillW + 20f;
            }
            fStepText.text = text;
            fStepText.color = labeled ? CoachUi.Body : CoachUi.Caption;
            // The sentence takes the remaining band width and shrinks from 44 to 24 points to fit
            // its height.
            Place(fStepText.rectTransform, textX, 50f, CONTENT_W - 24f - textX, LIST_ROW_H);
            Fit(fStepText, 44, 24);
            // A positive hold blocks stage repaints until that time; zero clears any hold in
            // force.
            stepHoldUntil = hold > 0f ? Time.unscaledTime + hold : 0f;
        }

        /// <summary>
        /// An empty first part leaves only the second, so no separator dangles in front of it.
        /// </summary>
        private static string Join(string a, string b) { return string.IsNullOrEmpty(a) ? b : a + "   ·   " + b; }

        /// <summary>the mission strip cycles through the task's sentences and the rule</summary>
        private void BuildParas()
        {
            // Explain lessons show their task text in the panel instead, so their strip holds only
            // the rule.
            paras.Clear();
            if (!current.Explain)
            {
                // Splits after a CJK full stop, exclamation or question mark (taking any following
                // spaces), or after an ASCII . ! ? only when whitespace follows, so "1.5" stays in
                // one piece. The lookbehinds keep each mark with its sentence. Blank pieces are
                // dropped.
                foreach (var s in Regex.Split(TaskText(), "(?<=[。！？])\\s*|(?<=[.!?])\\s+"))
                {
                    if (s.Trim().Length > 0) { paras.Add(s.Trim()); }
                }
            }
            if (ruleText.Length > 0) { paras.Add(ruleText); }
            // Starts at the first sentence each time the lesson opens.
            paraIndex = 0;
            ShowPara();
        }

        private void ShowPara()
        {
            // Nothing to show before the canvas exists or while the strip is empty.
            if (fMissionText == null || paras.Count == 0) { return; }
            var s = paras[paraIndex];
            fMissionText.text = s;
            Fit(fMissionText, 34, 22);
            // The page label appears only when there is more than one sentence to cycle.
            fMissionPage.text = paras.Count > 1
                ? (paraIndex + 1).ToString() + " / " + paras.Count.ToString()
                : "";
            // Display time is 2.5 s plus 0.09 s per character, clamped to 4 to 9 s. For example,
            // 20 characters stay 4.3 s, while 100 characters would give 11.5 s and are capped at
            // 9.
            paraNextAt = Time.unscaledTime + Mathf.Clamp(2.5f + s.Length * 0.09f, PARA_MIN, PARA_MAX);
        }

        private void TickMission()
        {
            // A single sentence never cycles.
            if (paras.Count < 2 || Time.unscaledTime < paraNextAt) { return; }
            if (fFull != null && fFull.activeSelf) { return; }   // a full read pauses the cycle
            // Wraps to the first sentence after the rule. After a pause for the full sheet,
            // paraNextAt is already past, so the strip moves on the first frame after the sheet
            // closes.
            paraIndex = (paraIndex + 1) % paras.Count;
            ShowPara();
        }

        /// <summary>the whole mission+rule text in one page</summary>
        private void ShowFull()
        {
            // Builds one rich-text page: task, rule, the swing order for swing items, the view
            // legend under the panel's current view label, and the graph note when there is one.
            if (fFull == null || current == null) { return; }
            var body = new System.Text.StringBuilder();
            body.Append("<b>").Append(CoachTexts.Ui("full_task")).Append("</b>\n").Append(TaskText());
            body.Append("\n\n<b>").Append(CoachTexts.Ui("full_rule")).Append("</b>\n").Append(ruleText);
            if (!NoSwing())
            {
                body.Append("\n\n<b>").Append(CoachTexts.Ui("full_order")).Append("</b>\n")
                    .Append(CoachTexts.Ui("full_order_text"));
            }
            var legend = IsCircle() ? CoachTexts.Ui("circle_legend")
                : current.View == ViewKind.Avatar ? CoachTexts.Ui("avatar_note") : "";
            if (legend.Length > 0) { body.Append("\n\n<b>").Append(fVizLabel.text).Append("</b>\n").Append(legend); }
            if (fNote.text.Length > 0) { body.Append("\n\n").Append(fNote.text); }
            fFullTitle.text = current.FullTitle;
            fFullBody.text = body.ToString();
            fFull.SetActive(true);
            // Fitted after activation, shrinking from 32 toward 20 until the body fits the box
            // height.
            Fit(fFullBody, 32, 20);
        }

        // ---- modal in-sheet ----------------------------------------------------

        private GameObject modal;
        /// <summary>
        /// Modal widgets and callbacks are assigned once in BuildFollow and refilled by each
        /// ShowModal.
        /// </summary>
        private Text modalTitle;
        private Text modalBody;
        private Text modalPrimary;
        private Text modalSecondary;
        private Action modalPrimaryAction;
        private Action modalSecondaryAction;
        /// <summary>
        /// Unscaled time when the primary button presses itself, or 0 for no countdown.
        /// </summary>
        private float modalAutoAt;
        /// <summary>
        /// Primary label without the countdown, so the seconds can be appended again each frame.
        /// </summary>
        private string modalPrimaryBase;

        /// <summary>counts the primary button down and presses it when the time runs out</summary>
        private void TickModalAuto()
        {
            // A modal closed by one of its buttons cancels the countdown, so it cannot fire later.
            if (modalAutoAt <= 0f || modal == null) { return; }
            if (!modal.activeSelf) { modalAutoAt = 0f; return; }
            var left = modalAutoAt - Time.unscaledTime;
            if (left > 0f)
            {
                // Shows the seconds left, rounded up: 2.1 s left reads "(3)".
                modalPrimary.text = modalPrimaryBase + "  (" + Mathf.CeilToInt(left).ToString() + ")";
                return;
            }
            // The countdown is cleared and the modal hidden before the action runs, so an action
            // that opens another modal is not hidden straight after.
            modalAutoAt = 0f;
            modal.SetActive(false);
            if (modalPrimaryAction != null) { modalPrimaryAction(); }
        }

        /// <summary>shrinks the font until the text fits its rect's height</summary>
        private static void Fit(Text t, int max, int min)
        {
            // Starts at max and steps down 2 points while the text is taller than its rect. It
            // stops at min even if the text still overflows.
            t.fontSize = max;
            var h = t.rectTransform.rect.height;
            while (t.fontSize > min && t.preferredHeight > h) { t.fontSize -= 2; }
        }

        /// <summary>
        /// Resets step, modal and strip state, stops media, hides the canvas and shows the ranking
        /// controls again. Progress is not saved here; Shot saves it after every counted swing.
        /// </summary>
        private void ExitLesson()
        {
            if (followCanvas != null) { followCanvas.enabled = true; }
            tutorialShown = false;
            shownStage = (ArmStage)(-1);
            stickyUntil = 0f;
            stepHoldUntil = 0f;
            stepPending = false;
            modalAutoAt = 0f;
            paras.Clear();
            if (fFull != null) { fFull.SetActive(false); }
            if (fAnim != null) { fAnim.Stop(); }
            if (fPic != null) { fPic.Hide(); }
            if (followRoot != null) { followRoot.SetActive(false); }
            if (fVideo != null)
            {
                var video = fVideo.GetComponent<CoachVideo>();
                if (video != null) { video.Stop(); }
            }
            HideRanking(false);
            // Cleared last, so the steps above can still test what was running. Clearing it turns
            // InLesson false.
            current = null;
        }

        private void GoNext()
        {
            // The next id is read before ExitLesson, which clears current. After the last item
            // there is no next id and the list opens.
            var next = current != null ? LessonCourse.NextAfter(current.Id) : null;
            ExitLesson();
            if (next == null) { ShowList(); return; }
            if (LessonCourse.IsQuiz(next)) { QuizPanel.Open(LessonCourse.QuizStage(next)); return; }
            Begin(next);
        }

        /// <summary>a watch-only item is done once its video or animation has played through</summary>
        private void OnWatched()
        {
            // Only watch-only items complete by playing through; other kinds ignore the event.
            if (!InLesson || current == null || current.Kind != LessonKind.WatchOnly) { return; }
            // A play that ends while the tutorial hides the canvas does not count.
            if (followCanvas != null && !followCanvas.enabled) { return; }
            // A replay that ends while a result modal is open is ignored, so the modal is not
            // stacked.
            if (modal != null && modal.activeSelf) { return; }
            LessonProgress.MarkDone(current.Id);
            CoachServerSync.LessonWatch(current.Id);
            RefreshFollow(null, float.NaN);
            if (NoSwing()) { ShowWatchStep(); }
            // A finished stage shows the celebration instead of the watched modal.
            if (TryCelebrate()) { return; }
            // Moves on to the next item after AUTO_NEXT seconds unless the player chooses to watch
            // again.
            ShowModal(CoachTexts.Ui("watched_title"), CoachTexts.Ui("watched_body"), CoachTexts.Ui("next_item"), GoNext,
                CoachTexts.Ui("watch_again"), () => Begin(current.Id), AUTO_NEXT);
        }

        private void Shot(CoachResult r)
        {
            // Ignored outside a lesson, while a modal or celebration is open, or without a result.
            if (!InLesson || current == null || r == null) { return; }
            if (modal != null && modal.activeSelf) { return; }
            if (LessonCelebrate.IsOpen) { return; }
            // The circle records the swing before the watch-only check, so watch items that have a
            // circle view still draw swings.
            if (fCircle.gameObject.activeInHierarchy) { fCircle.SetSwing(); }
            if (current.Kind == LessonKind.WatchOnly) { return; }
            var ratio = float.NaN;
            // The speed curve is read only for the max-speed lesson; other kinds judge with ratio
            // NaN.
            if (current.Kind == LessonKind.MaxSpeedAtImpact) { ratio = ReadSpeedCurve(); }
            var outcome = LessonJudge.Evaluate(current.Kind, r, ratio, LessonShot(), current.Target, DistanceUnits.IsYard);
            // A skipped reading is not counted. It raises skips, hides the outcome chip, holds a
            // skip message for RESULT_HOLD seconds and marks the line pending so the live stage
            // returns afterwards.
            if (outcome == LessonOutcome.Skip)
            {
                skips++;
                RefreshFollow(r, ratio);
                fOutcomeChip.gameObject.SetActive(false);
                ShowStep(CoachTexts.Ui("step_skip_label"), CoachTexts.Ui("step_skip"), CoachUi.Caption, RESULT_HOLD);
                stepPending = true;
                return;
            }
            attempts++;
            if (outcome == LessonOutcome.Success) { successes++; }
            // The outcome and both metric values are added together, keeping the three lists
            // index-aligned with attempts.
            marks.Add(outcome);
            float raw, norm;
            Metric(current.Kind, ratio, current.Target, LessonShot(), out raw, out norm);
            metrics.Add(norm);
            rawMetrics.Add(raw);
            // Saved after every counted swing, so leaving mid-set keeps the count.
            LessonProgress.SaveSet(current.Id, attempts, successes);
            RefreshFollow(r, ratio);
            var judged = LessonJudge.Judged(current.Kind);
            var count = string.Format(CoachTexts.Ui("step_count"), attempts, current.Swings);
            // Read after RefreshFollow, because for most kinds it reuses the big value text that
            // RefreshFollow just wrote.
            var value = ResultValue();
            // A follow-count lesson shows every counted swing as OK. A Fail shows the goal beside
            // the value. Any other outcome is shown as recorded.
            if (outcome == LessonOutcome.Success || current.Kind == LessonKind.FollowCount)
            {
                ShowStep(CoachTexts.Ui("step_ok_label"), Join(value, count), CoachUi.Primary, RESULT_HOLD);
            }
            else if (outcome == LessonOutcome.Fail)
            {
                ShowStep(CoachTexts.Ui("step_fail_label"), Join(value, GoalText()), CoachUi.Warn, RESULT_HOLD);
            }
            else
            {
                ShowStep(CoachTexts.Ui("step_rec_label"), Join(value, count), CoachUi.Sky, RESULT_HOLD);
            }
            stepPending = true;
            // A judged lesson passes at its first success. For example, on a 5-swing set a success
            // on swing 3 ends the set after 3 attempts.
            if (judged && successes >= 1)
            {
                LessonProgress.FinishSet(current.Id, successes, true, false);
                ReportSet(true, true);
                if (TryCelebrate()) { return; }
                ShowModal(CoachTexts.Ui("pass_title"), string.Format(CoachTexts.Ui("pass_body"), attempts, successes),
                    CoachTexts.Ui("next_item"), GoNext, CoachTexts.Ui("one_more_set"), () => Begin(current.Id), AUTO_NEXT);
                return;
            }
            // Reaching the swing count ends the set: a judged lesson without a success offers
            // Again or the list, with no countdown. Otherwise follow-count lessons pass and other
            // kinds end as values only, and both auto-advance.
            if (attempts >= current.Swings)
            {
                if (judged)
                {
                    LessonProgress.FinishSet(current.Id, successes, false, false);
                    ReportSet(false, false);
                    ShowModal(CoachTexts.Ui("set_end_title"), string.Format(CoachTexts.Ui("set_end_body"), successes, current.Swings),
                        CoachTexts.Ui("again"), () => Begin(current.Id),
                        CoachTexts.Ui("to_list"), () => { ExitLesson(); ShowList(); });
                    return;
                }
                var passed = current.Kind == LessonKind.FollowCount;
                LessonProgress.FinishSet(current.Id, successes, passed, true);
                ReportSet(passed, true);
                if (TryCelebrate()) { return; }
                var follow = current.Kind == LessonKind.FollowCount;
                ShowModal(CoachTexts.Ui(follow ? "follow_pass_title" : "set_end_title"),
                    string.Format(CoachTexts.Ui(follow ? "set_end_follow" : "set_end_values"), current.Swings),
                    CoachTexts.Ui("next_item"), GoNext, CoachTexts.Ui("again"), () => Begin(current.Id), AUTO_NEXT);
            }
        }

        /// <summary>sends the finished set to the server; the best distance goes in metres</summary>
        private void ReportSet(bool passed, bool done)
        {
            // Failures are caught and logged, so a sync error does not stop the result modal from
            // opening.
            try
            {
                var best = float.NaN;
                // Only distance lessons send a best value: the largest non-NaN raw distance, in
                // on-screen yards, times 0.9144 to give metres. It stays NaN when no swing had a
                // distance.
                if (current.Kind == LessonKind.DistanceTarget)
                {
                    foreach (var v in rawMetrics)
                    {
                        if (!float.IsNaN(v) && (float.IsNaN(best) || v > best)) { best = v; }
                    }
                    if (!float.IsNaN(best)) { best *= 0.9144f; }
                }
                var record = SwingRecord.instance;
                CoachServerSync.LessonSet(current.Id, attempts, successes, skips, passed, done, best,
                    record != null ? record.gameClub : null);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LessonHub] ReportSet: " + e.Message);
            }
        }

        /// <summary>reads the club speed curve, draws it and returns the impact speed ratio</summary>
        private float ReadSpeedCurve()
        {
            // Fewer than two keys means no usable curve: the graph clears and the ratio is NaN.
            var curve = SwingCurve.instance;
            if (curve == null || curve.clubVelocities == null || curve.clubVelocities.length < 2)
            {
                if (fGraph != null) { fGraph.Clear(); }
                return float.NaN;
            }
            // Keyframe times and values are copied into parallel arrays for both the graph and the
            // ratio.
            var keys = curve.clubVelocities.keys;
            var times = new float[keys.Length];
            var values = new float[keys.Length];
            for (var i = 0; i < keys.Length; i++)
            {
                times[i] = keys[i].time;
                values[i] = keys[i].value;
            }
            var impact = curve.ImpactTime;
            if (fGraph != null) { fGraph.SetCurve(times, values, impact, 0.98f); }
            return LessonJudge.ImpactSpeedRatio(times, values, impact);
        }

        /// <summary>
        /// Fills the follow panel for the current mission and optional result r. It also sets
        /// ruleText, positions the swing bars and goal line, then calls ApplyLayout.
        /// </summary>
        private void RefreshFollow(CoachResult r, float ratio)
        {
            if (followRoot == null || current == null) { return; }
            var watch = current.Kind == LessonKind.WatchOnly;
            var judged = LessonJudge.Judged(current.Kind);
            var done = LessonProgress.Done(current.Id);
            fSub.text = CoachTexts.Ui("stagesub_" + current.Stage) + "   ·   " + (watch ? CoachTexts.Ui("watch_sub")
                : string.Format(CoachTexts.Ui("set_n"), setNo) + "   ·   " + CoachTexts.Ui("driver"));
            // The format gets three arguments: the number 98, the swing count and the target text.
            // Extra arguments are ignored by string.Format, so each rule key uses only the ones it
            // needs.
            ruleText = string.Format(CoachTexts.Ui(current.Explain ? "rule_Explain" : "rule_" + current.Kind),
                98, current.Swings, TargetText());
            var isMaxSpeed = current.Kind == LessonKind.MaxSpeedAtImpact;
            fGraphGo.SetActive(isMaxSpeed);
            fNote.text = isMaxSpeed ? string.Format(CoachTexts.Ui("graph_legend"), 98) : "";
            var hasViz = current.View != ViewKind.None;
            var circle = IsCircle();
            fViz.gameObject.SetActive(hasViz);
            // Any view other than Neck or Spine uses the Wrist circle. The circle is only shown
            // for the three circle views.
            fCircle.Kind = current.View == ViewKind.Neck ? CircleKind.Neck
                : current.View == ViewKind.Spine ? CircleKind.Spine
                : CircleKind.Wrist;
            fCircle.gameObject.SetActive(circle);
            if (circle) { fCircle.SetVerticesDirty(); }
            fAvatarArea.gameObject.SetActive(current.View == ViewKind.Avatar);
            fVizLabel.text = hasViz ? CoachTexts.Ui("view_" + current.View)
                : CoachTexts.Ui(current.Explain ? "explain_title" : watch ? "watch_sub" : "measured");
            fExplainText.text = current.Explain ? TaskText() : "";
            fMeasured.text = CoachTexts.Ui(current.Kind == LessonKind.FollowCount ? "follow_measured" : "measured");
            fVizKey.text = circle ? CoachTexts.Ui("circle_key")
                : current.View == ViewKind.Avatar ? CoachTexts.Ui("avatar_note") : "";
            if (watch)
            {
                fValueBig.text = "";
                fValueLine.text = CoachTexts.Ui(done ? "watched_line" : "watch_hint");
                fOutcomeChip.gameObject.SetActive(false);
            }
            else if (r == null && current.Kind != LessonKind.FollowCount)
            {
                fValueBig.text = "";
                fValueLine.text = CoachTexts.Ui("measured_wait");
                fOutcome.text = "";
                fOutcomeChip.gameObject.SetActive(false);
                if (fGraph != null) { fGraph.Clear(); }
            }
            else
            {
                // Values are taken from LastShot; r supplies only the grades for the value lines.
                var s = LastShot;
                switch (current.Kind)
                {
                    case LessonKind.MaxSpeedAtImpact:
                        // The ratio is shown as a percentage: 0.934 reads "93%", and NaN reads
                        // "-".
                        fValueBig.text = float.IsNaN(ratio) ? "-" : Mathf.RoundToInt(ratio * 100f).ToString() + "%";
                        fValueLine.text = string.Format(CoachTexts.Ui("maxspeed_line"), 98);
                        break;
                    case LessonKind.HeadSpeed:
                        fValueBig.text = Speed(s);
                        fValueLine.text = Line(r, CoachItem.HeadSpeed);
                        break;
                    case LessonKind.SmashAndGap:
                        fValueBig.text = s.Smash.ToString("0.00") + "   ·   " + Mathf.Abs(s.AngleGapDeg).ToString("0.0") + "°";
                        fValueLine.text = Line(r, CoachItem.Smash) + "\n" + Line(r, CoachItem.AngleGap);
                        break;
                    case LessonKind.Face:
                        // The format always shows a sign: 1.25 reads "+1.3°" and zero reads
                        // "0.0°".
                        fValueBig.text = s.FaceDeg.ToString("+0.0;-0.0;0.0") + "°";
                        fValueLine.text = Line(r, CoachItem.Face);
                        break;
                    case LessonKind.PathFaceValues:
                        fValueBig.text = CoachTexts.Ui("short_Path") + " " + s.PathDeg.ToString("+0.0;-0.0;0.0") + "°\n"
                            + CoachTexts.Ui("short_Face") + " " + s.FaceDeg.ToString("+0.0;-0.0;0.0") + "°";
                        fValueLine.text = Line(r, CoachItem.Path) + "\n" + Line(r, CoachItem.Face);
                        break;
                    case LessonKind.Overall:
                        fValueBig.text = Speed(s) + "\n" + CoachTexts.Ui("short_Face") + " " + s.FaceDeg.ToString("+0.0;-0.0;0.0") + "°\n"
                            + CoachTexts.Ui("short_Path") + " " + s.PathDeg.ToString("+0.0;-0.0;0.0") + "°";
                        fValueLine.text = Line(r, CoachItem.HeadSpeed) + "\n" + Line(r, CoachItem.Face) + "\n" + Line(r, CoachItem.Path);
                        break;
                    case LessonKind.FollowCount:
                        fValueBig.text = attempts.ToString() + " / " + current.Swings.ToString();
                        fValueLine.text = string.Format(CoachTexts.Ui("follow_count_line"), current.Swings);
                        break;
                    case LessonKind.DistanceTarget:
                        fValueBig.text = Speed(s);
                        fValueLine.text = string.Format(CoachTexts.Ui("dist_line"), DistText(LessonShot().DistanceYd), TargetText());
                        break;
                    case LessonKind.PathFaceWithin:
                        fValueBig.text = CoachTexts.Ui("short_Path") + " " + s.PathDeg.ToString("+0.0;-0.0;0.0") + "°\n"
                            + CoachTexts.Ui("short_Face") + " " + s.FaceDeg.ToString("+0.0;-0.0;0.0") + "°";
                        fValueLine.text = string.Format(CoachTexts.Ui("pf_goal_line"), FaceMinusPathText(s), TargetText());
                        break;
                }
                // Only a Success or Fail last mark shows the chip. Restored placeholders, other
                // outcomes and an empty list hide it.
                var last = marks.Count > 0 ? marks[marks.Count - 1] : LessonOutcome.Skip;
                fOutcomeChip.gameObject.SetActive(last == LessonOutcome.Success || last == LessonOutcome.Fail);
                fOutcomeChip.color = last == LessonOutcome.Success ? CoachUi.Primary : CoachUi.Warn;
                fOutcome.text = last == LessonOutcome.Success ? CoachTexts.Ui("success") : CoachTexts.Ui("fail");
            }
            fTrend.text = TrendText();
            // Runs after the value texts are set, because LayoutPanel sizes boxes by their line
            // count.
            ApplyLayout();
            if (watch)
            {
                fCount.text = CoachTexts.Ui("watch_count");
                fRemain.text = done ? CoachTexts.Ui("st_done") : "";
            }
            else
            {
                // Shows set number, attempts and swing count through the "count_values" format.
                fCount.text = string.Format(CoachTexts.Ui("count_values"), setNo, attempts, current.Swings);
                fRemain.text = judged ? CoachTexts.Ui("remain_once") : "";
            }
            var goal = GoalNorm();
            fGoal.gameObject.SetActive(!watch && goal >= 0f);
            // The goal line spans one bar pitch per swing: 5 swings gives 5 × 72 = 360 units.
            fGoal.rectTransform.sizeDelta = new Vector2(current.Swings * BAR_STEP, fGoal.rectTransform.sizeDelta.y);
            if (goal >= 0f)
            {
                // The line sits one unit above the top of a bar at the goal value. For example,
                // goal 0.5 gives 46 − (4 + 18) − 1 = 23.
                CoachUi.SetTop(fGoal.rectTransform, BAR_BOTTOM - (BAR_MIN + BAR_RANGE * goal) - 1f, 2f);
            }
            for (var i = 0; i < fDots.Length; i++)
            {
                var on = !watch && i < current.Swings;
                fDots[i].gameObject.SetActive(on);
                if (on)
                {
                    var has = i < marks.Count;
                    var v = has && i < metrics.Count && !float.IsNaN(metrics[i]) ? metrics[i] : -1f;
                    // Bar height: 6 for swings not yet taken, 10 for a swing with no metric,
                    // otherwise 4 + 36 × value. A full bar (1.0) rises 40 units up to the band top
                    // at 6.
                    var barH = !has ? 6f : v < 0f ? 10f : BAR_MIN + BAR_RANGE * v;
                    CoachUi.SetTop(fDots[i].rectTransform, BAR_BOTTOM - barH, barH);
                    Color col = CoachUi.Idle;
                    if (has)
                    {
                        // Bars are coloured by outcome: success, fail, recorded with a value, or
                        // recorded without one.
                        col = marks[i] == LessonOutcome.Success ? CoachUi.Primary
                            : marks[i] == LessonOutcome.Fail ? CoachUi.Warn
                            : v >= 0f ? (Color)CoachUi.Sky : CoachUi.Caption;
                    }
                    fDots[i].color = col;
                }
            }
        }

        // ---- bar band geometry ------------------------------------------------
        private const float BAR_BOTTOM = 46f;
        /// <summary>
        /// Bars grow upward from BAR_BOTTOM: BAR_MIN is the height at value 0 and BAR_RANGE the
        /// extra height at value 1.
        /// </summary>
        private const float BAR_MIN = 4f;
        private const float BAR_RANGE = 36f;
        private const float BAR_STEP = 72f;     // bar pitch (56+16)

        /// <summary>
        /// A distance bar is full at 1.4 times the target, so a bar exactly at the target is about
        /// 71% high.
        /// </summary>
        private const float DIST_TOP = 1.4f;    // distance scale top, as a multiple of the target
        private const float PF_TOP = 8f;        // |face−path| 0~8°

        /// <summary>
        /// Horizontal extent of the body content in canvas units, from 102 to 1818.
        /// </summary>
        private const float CONTENT_X = 102f;
        private const float CONTENT_W = 1716f;
        private const float GAP = 18f;
        /// <summary>
        /// Height of the video and panel row on short screens, and the smallest video height on
        /// tall ones.
        /// </summary>
        private const float WIDE_BODY = 486f;

        /// <summary>
        /// Chooses between a side-by-side and a stacked layout from the height a 1920-wide canvas
        /// would have, then lays out the panel inside it.
        /// </summary>
        private void ApplyLayout()
        {
            if (followRoot == null || current == null || fBody == null) { return; }
            layoutScreen = new Vector2Int(Screen.width, Screen.height);
            // Height left for the body after fixed deductions of 120, 150 and the lift. On
            // 1920×1080 this gives 1080 − 120 − 150 − 40 = 770.
            var L = (Screen.width > 0 ? 1920f * Screen.height / Screen.width : 1080f)
                - 120f - 150f - STRIP_LIFT;
            // For 770, scroll = floor(770 − 96 − 18) = 656, and wide = min(486, 656) = 486.
            var scroll = Mathf.Floor(L - STRIP_H - GAP);
            var wide = Mathf.Min(WIDE_BODY, scroll);
            // Headroom applies only below TALL_MIN. For 770 it is 656 − 486 = 170, so lift =
            // min(40, 95) = 40, which raises the body 20 units.
            var headroom = L < TALL_MIN ? Mathf.Max(0f, scroll - wide) : 0f;
            var lift = Mathf.Min(STRIP_LIFT, headroom * 0.5f + 10f);
            fBody.anchoredPosition = new Vector2(fBody.anchoredPosition.x, lift * 0.5f);
            // Top of the video row, below the 96-unit strip plus a gap: 114 plus the lift.
            var myBody = 114f + lift;
            // At 1080p the video is 864×486 at x=102 and the panel is 834 wide at x=984, matching
            // the positions BuildFollow creates.
            if (L < TALL_MIN)
            {
                // short screens: video left, panel right
                var videoH = wide;
                var videoW = Mathf.Round(videoH * 16f / 9f);
                SetBodyHeight(myBody + videoH);
                Place(fVideo, CONTENT_X, myBody, videoW, videoH);
                Place(fAnimBox, CONTENT_X, myBody, videoW, videoH);
                Place(fPanel, CONTENT_X + videoW + GAP, myBody, CONTENT_W - videoW - GAP, videoH);
            }
            else
            {
                // tall screens: video centred on top, panel below at full width
                SetBodyHeight(myBody + scroll);
                // On tall screens the video takes 55% of the height left after the gap, between
                // 486 and 640 high. For example, 1920×2560 gives 2118 × 0.55 ≈ 1165, capped to
                // 640, so the video is 1138×640, centred, with the panel filling the rest below.
                var vH = Mathf.Round(Mathf.Clamp((scroll - GAP) * 0.55f, WIDE_BODY, 640f));
                var vW = Mathf.Round(vH * 16f / 9f);
                Place(fVideo, CONTENT_X + Mathf.Round((CONTENT_W - vW) * 0.5f), myBody, vW, vH);
                Place(fAnimBox, CONTENT_X + Mathf.Round((CONTENT_W - vW) * 0.5f), myBody, vW, vH);
                Place(fPanel, CONTENT_X, myBody + vH + GAP, CONTENT_W, scroll - vH - GAP);
            }
            // The panel's final size drives the inner layout.
            LayoutPanel(fPanel.sizeDelta.x, fPanel.sizeDelta.y);
        }

        /// <summary>
        /// Places the panel's children for a panel of w × h. Explain lessons get a picture beside
        /// text; other kinds get a value column with an optional square view on the right.
        /// </summary>
        private void LayoutPanel(float w, float h)
        {
            var explain = current.Explain;
            fPicBox.gameObject.SetActive(explain && current.Pic != ExplainPic.None);
            fExplainText.gameObject.SetActive(explain);
            fValueBig.gameObject.SetActive(!explain);
            fValueLine.gameObject.SetActive(!explain);

            if (explain)
            {
                fMeasured.gameObject.SetActive(false);
                fDivider.gameObject.SetActive(false);
                fVizKey.gameObject.SetActive(false);
                Place(fVizLabel.rectTransform, 20f, 12f, w - 40f, 60f);
                Fit(fVizLabel, 30, 22);
                const float top = 80f;
                var bodyH = h - 16f - top;
                var textX = 20f;
                if (current.Pic != ExplainPic.None)
                {
                    // The picture takes half of the width left after the three 20-unit margins,
                    // and the text fills the rest.
                    var picW = Mathf.Floor((w - 60f) * 0.5f);
                    Place(fPicBox, 20f, top, picW, bodyH);
                    textX = 20f + picW + 20f;
                }
                Place(fExplainText.rectTransform, textX, top, w - 20f - textX, bodyH);
                Fit(fExplainText, 34, 20);
                return;
            }
            var hasViz = current.View != ViewKind.None;
            var isMaxSpeed = current.Kind == LessonKind.MaxSpeedAtImpact;
            var watch = current.Kind == LessonKind.WatchOnly;
            var showMeasured = hasViz && !watch;
            const float y0 = 80f;
            var bottom = h - 16f;
            var vizSide = 0f;
            var vizKey = fVizKey.text.Length > 0;
            if (hasViz)
            {
                var keyH = vizKey ? 56f : 0f;
                // The view is a square no taller than the space above the key and no wider than
                // 52% of the inner width. For 834×486 with a key: min(470 − 80 − 56, 774 × 0.52) =
                // 334, so it starts at x=480.
                vizSide = Mathf.Floor(Mathf.Min(bottom - y0 - keyH, (w - 60f) * 0.52f));
                var sideX0 = w - 20f - vizSide;
                Place(fViz, sideX0, y0, vizSide, vizSide);
                Place(fVizKey.rectTransform, sideX0 - 10f, y0 + vizSide + 4f, vizSide + 20f, keyH - 4f);
                if (vizKey) { Fit(fVizKey, 22, 16); }
                Place(fDivider.rectTransform, sideX0 - 21f, y0, 2f, bottom - y0);
            }
            fVizKey.gameObject.SetActive(hasViz && vizKey);
            fDivider.gameObject.SetActive(hasViz);
            // The value column is what remains left of the divider: 834 − 60 − 334 = 440 in that
            // case.
            var colW = hasViz ? w - 60f - vizSide : w - 40f;
            var y = y0;

            fMeasured.gameObject.SetActive(showMeasured);
            // With a measured header row, the outcome chip sits at the end of that row. Otherwise
            // the view label is shortened by 150 so the chip fits at the panel's top right.
            if (showMeasured)
            {
                Place(fVizLabel.rectTransform, 20f, 12f, w - 40f, 60f);
                Place(fMeasured.rectTransform, 20f, y0, colW - 140f, 40f);
                Place(fOutcomeChip.rectTransform, 20f + colW - 130f, y0, 130f, 40f);
                y += 52f;
            }
            else
            {
                Place(fVizLabel.rectTransform, 20f, 12f, w - 40f - 150f, 60f);
                Place(fOutcomeChip.rectTransform, w - 20f - 130f, 22f, 130f, 40f);
            }
            Fit(fVizLabel, 30, 22);

            // Watch items show only the hint line, filling the column.
            if (watch)
            {
                Place(fValueLine.rectTransform, 20f, y, colW, bottom - y);
                Fit(fValueLine, 30, 20);
                return;
            }
            // Multi-line values get 54 units per line plus 8 (two lines give 116). A single line
            // gets 100 for SmashAndGap and 70 otherwise, and empty text gets no height.
            var valLines = fValueBig.text.Split('\n').Length;
            var bigH = fValueBig.text.Length == 0 ? 0f
                : valLines > 1 ? valLines * STEP_Y + 8f
                : current.Kind == LessonKind.SmashAndGap ? 100f : LIST_ROW_H;
            Place(fValueBig.rectTransform, 20f, y, colW, bigH);
            if (bigH > 0f)
            {
                Fit(fValueBig, ValueFont(current.Kind), 22);
                y += bigH + 6f;
            }
            var foot = bottom;
            // The trend line is pinned to the bottom, and everything above it ends 36 units
            // higher.
            if (fTrend.text.Length > 0)
            {
                Place(fTrend.rectTransform, 20f, bottom - 30f, colW, 30f);
                Fit(fTrend, 22, 16);
                foot -= 36f;
            }
            // The max-speed layout puts a short value line, then the graph filling the space down
            // to the note, at least 50 high.
            if (isMaxSpeed)
            {
                Place(fValueLine.rectTransform, 20f, y, colW, 58f);
                Fit(fValueLine, 22, 16);
                y += STEP_H;
                Place(fNote.rectTransform, 20f, foot - 26f, colW, 26f);
                Place(fGraphRt, 20f, y, colW, Mathf.Max(50f, foot - 32f - y));
                return;
            }
            // Other kinds let the value line fill the column down to the foot, at least 40 high.
            Place(fValueLine.rectTransform, 20f, y, colW, Mathf.Max(40f, foot - y));
            Fit(fValueLine, 26, 16);
        }

        private void SetBodyHeight(float h)
        {
            // Only the height changes; the body keeps its width.
            fBody.sizeDelta = new Vector2(fBody.sizeDelta.x, h);
        }

        /// <summary>places a rect by its top-left offset and size</summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // The y offset is measured downward, so it is negated for anchoredPosition. This
            // assumes the rect is anchored at its parent's top-left.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>maps a swing reading onto this lesson's 0~1 bar scale</summary>
        private static void Metric(LessonKind kind, float ratio, float target, ShotInput s,
            out float raw, out float norm)
        {
            // NaN in both outputs means no value for this swing: its bar is drawn 10 high and it
            // is left out of the trend.
            raw = norm = float.NaN;
            switch (kind)
            {
                case LessonKind.MaxSpeedAtImpact:
                    if (!float.IsNaN(ratio))
                    {
                        // For example, a ratio of 0.85 gives raw 85 and norm (0.85 − 0.7)/0.3 =
                        // 0.5.
                        raw = ratio * 100f;
                        norm = N(ratio, 0.7f, 1f);
                    }
                    break;
                case LessonKind.HeadSpeed:
                case LessonKind.Overall:
                    if (s.HeadSpeedMph > 0f) { raw = s.HeadSpeedMph; norm = N(s.HeadSpeedMph, 0f, SpeedTop()); }
                    break;
                case LessonKind.Face:
                    // Face and path use the absolute angle, so a smaller bar is better. The bar is
                    // full at 1.3 times the alarm angle, with a floor of 5°.
                    raw = Mathf.Abs(s.FaceDeg);
                    norm = N(raw, 0f, AngleTop(LastCriteria.FaceAlarm));
                    break;
                case LessonKind.PathFaceValues:
                    raw = Mathf.Abs(s.PathDeg);
                    norm = N(raw, 0f, AngleTop(LastCriteria.PathAlarm));
                    break;
                case LessonKind.SmashAndGap:
                    // Smash is scaled from 1.0 to 1.6: 1.3 maps to 0.5.
                    if (s.Smash > 0f) { raw = s.Smash; norm = N(s.Smash, 1f, 1.6f); }
                    break;
                case LessonKind.FollowCount:
                    // Every counted follow swing fills its bar. raw stays NaN, so follow swings
                    // never enter the trend.
                    norm = 1f;
                    break;
                case LessonKind.DistanceTarget:
                    if (!float.IsNaN(s.DistanceYd) && s.DistanceYd > 0f)
                    {
                        raw = s.DistanceYd;
                        // For example, a 200-yard target makes the bar full at 280, so 210 yards
                        // maps to 0.75.
                        norm = N(raw, 0f, target * DIST_TOP);
                    }
                    break;
                case LessonKind.PathFaceWithin:
                    // The gap between face and path, as an absolute angle, on a 0 to 8° scale.
                    raw = Mathf.Abs(LessonJudge.FaceMinusPath(s));
                    norm = N(raw, 0f, PF_TOP);
                    break;
            }
        }

        /// <summary>the goal line in this kind's 0~1 scale; -1 = no goal line here</summary>
        private float GoalNorm()
        {
            // Uses the same scales as Metric, so the goal line lines up with the bars. It returns
            // −1 when the criteria have no positive threshold.
            var c = LastCriteria;
            switch (current.Kind)
            {
                case LessonKind.MaxSpeedAtImpact:
                    // 0.98 on the 0.7 to 1 scale gives about 0.93 of the bar height.
                    return N(0.98f, 0.7f, 1f);
                case LessonKind.HeadSpeed:
                case LessonKind.Overall:
                    return c.SpeedGood > 0f ? N(c.SpeedGood, 0f, SpeedTop()) : -1f;
                case LessonKind.Face:
                    return c.FaceGood > 0f ? N(c.FaceGood, 0f, AngleTop(c.FaceAlarm)) : -1f;
                case LessonKind.PathFaceValues:
                    return c.PathGood > 0f ? N(c.PathGood, 0f, AngleTop(c.PathAlarm)) : -1f;
                case LessonKind.SmashAndGap:
                    return c.SmashGood > 0f ? N(c.SmashGood, 1f, 1.6f) : -1f;
                case LessonKind.DistanceTarget:
                    return current.Target > 0f ? N(current.Target, 0f, current.Target * DIST_TOP) : -1f;
                case LessonKind.PathFaceWithin:
                    // The within-target goal line is always drawn. A 2° target sits at 0.25 of the
                    // bar height.
                    return N(current.Target, 0f, PF_TOP);
                default:
                    return -1f;
            }
        }

        /// <summary>
        /// Starting font size for the big value; Fit shrinks it to no less than 22.
        /// </summary>
        private static int ValueFont(LessonKind kind)
        {
            switch (kind)
            {
                case LessonKind.Overall: return 38;          // three lines
                case LessonKind.PathFaceValues:
                case LessonKind.PathFaceWithin: return 44;
                case LessonKind.SmashAndGap: return 44;
                default: return 56;
            }
        }

        private static float SpeedTop()
        {
            // The speed bar is full at 15% above the "great" speed, at least 60 mph: a "great" of
            // 100 gives 115.
            return Mathf.Max(LastCriteria.SpeedGreat * 1.15f, 60f);
        }

        private static float AngleTop(float alarm)
        {
            // For example, an alarm of 6° makes the bar full at 7.8°, and anything under 3.85°
            // falls back to 5°.
            return Mathf.Max(alarm * 1.3f, 5f);
        }

        private static float N(float v, float lo, float hi)
        {
            // Returns 0 when the range is empty, reversed or NaN, because !(hi > lo) is true in
            // all three cases.
            if (!(hi > lo)) { return 0f; }
            return Mathf.Clamp01((v - lo) / (hi - lo));
        }

        /// <summary>running trend as words: the first three readings vs the last three; "" until six</summary>
        private string TrendText()
        {
            // Needs six readings with values, so the first three and the last three never overlap.
            var samples = new List<float>();
            foreach (var v in rawMetrics) { if (!float.IsNaN(v)) { samples.Add(v); } }
            if (samples.Count < 6 || current == null) { return ""; }
            // For example, readings 90, 92, 91, …, 97, 98, 99 give head 91 and tail 98, a rise of
            // 7.
            var head = (samples[0] + samples[1] + samples[2]) / 3f;
            var tail = (samples[samples.Count - 1] + samples[samples.Count - 2] + samples[samples.Count - 3]) / 3f;
            // angle lessons improve downwards
            var up = current.Kind == LessonKind.Face || current.Kind == LessonKind.PathFaceValues
                || current.Kind == LessonKind.PathFaceWithin ? tail < head : tail > head;
            // Both averages are shown in the lesson's own unit, followed by the up or down word.
            return string.Format(CoachTexts.Ui("trend_line"), Unit(head), Unit(tail),
                CoachTexts.Ui(up ? "trend_up" : "trend_down"));
        }

        /// <summary>same unit the lesson's own value line uses</summary>
        private string Unit(float v)
        {
            // The speed factor of 0.45 converts mph to approximate m/s.
            switch (current.Kind)
            {
                case LessonKind.MaxSpeedAtImpact: return Mathf.RoundToInt(v).ToString() + "%";
                case LessonKind.HeadSpeed:
                case LessonKind.Overall:
                    {
                        var mph = CoachCardPanel.SpeedIsMph();
                        return (v * (mph ? 1f : 0.45f)).ToString("0.0") + (mph ? " mph" : " m/s");
                    }
                case LessonKind.SmashAndGap: return v.ToString("0.00");
                case LessonKind.DistanceTarget: return DistText(v);
                default: return v.ToString("0.0") + "°";
            }
        }

        /// <summary>
        /// Formats the shot's head speed with one decimal in mph or approximate m/s, following the
        /// coach card setting.
        /// </summary>
        private static string Speed(ShotInput s)
        {
            var mph = CoachCardPanel.SpeedIsMph();
            return (s.HeadSpeedMph * (mph ? 1f : 0.45f)).ToString("0.0") + (mph ? " mph" : " m/s");
        }

        /// <summary>the last shot with its distance in on-screen yards</summary>
        private static ShotInput LessonShot()
        {
            // Returns the last shot with its distance converted by LessonJudge.ScreenYards for the
            // current unit setting. Judging, metrics and distance texts all use this version.
            var s = LastShot;
            s.DistanceYd = LessonJudge.ScreenYards(s.DistanceYd, DistanceUnits.IsYard);
            return s;
        }

        /// <summary>
        /// Signed face-minus-path angle with one decimal.
        /// </summary>
        private static string FaceMinusPathText(ShotInput s)
        {
            return LessonJudge.FaceMinusPath(s).ToString("+0.0;-0.0;0.0") + "°";
        }

        private static string DistText(float yd)
        {
            // NaN or non-positive distances read as "-".
            if (float.IsNaN(yd) || yd <= 0f) { return "-"; }
            return LessonJudge.ToUserDistance(yd, DistanceUnits.IsYard).ToString("0.0") + " " + DistanceUnits.Label;
        }

        private string TargetText()
        {
            if (current == null) { return ""; }
            if (current.Kind == LessonKind.DistanceTarget)
            {
                var yard = DistanceUnits.IsYard;
                var d = LessonJudge.ToUserDistance(current.Target, yard);
                return (yard ? d.ToString("0") : d.ToString("0.0")) + " " + DistanceUnits.Label;
            }
            if (current.Kind == LessonKind.PathFaceWithin)
            {
                return "±" + current.Target.ToString("0.#") + "°";
            }
            return "";
        }

        /// <summary>
        /// For most kinds this reuses the big value text on one line, so it must run after
        /// RefreshFollow has filled that text for the current shot.
        /// </summary>
        private string ResultValue()
        {
            if (current.Kind == LessonKind.DistanceTarget)
            {
                return string.Format(CoachTexts.Ui("dist_value"), DistText(LessonShot().DistanceYd));
            }
            if (current.Kind == LessonKind.FollowCount) { return ""; }
            if (current.Kind == LessonKind.PathFaceWithin)
            {
                return string.Format(CoachTexts.Ui("pf_diff"), FaceMinusPathText(LastShot));
            }
            return fValueBig.text.Replace("\n", "   ·   ");
        }

        /// <summary>
        /// Distance and within-target lessons show a short goal; other kinds show the full rule
        /// sentence.
        /// </summary>
        private string GoalText()
        {
            if (current.Kind == LessonKind.DistanceTarget)
            {
                return string.Format(CoachTexts.Ui("goal_dist"), TargetText());
            }
            if (current.Kind == LessonKind.PathFaceWithin)
            {
                return string.Format(CoachTexts.Ui("goal_pf"), TargetText());
            }
            return ruleText;
        }

        /// <summary>copy of <paramref name="r"/> but READ as <paramref name="item"/></summary>
        private static CoachResult Fake(CoachResult r, CoachItem item)
        {
            // Builds a result that carries only this item's grade and direction, so the card
            // formats a line for that one item.
            var g = r.Get(item);
            return new CoachResult { Item = item, Grade = g.Grade, Dir = g.Dir };
        }

        /// <summary>the line the main card shows for this item</summary>
        private static string Line(CoachResult r, CoachItem item)
        {
            // Formats with the card's own ValuesLine and the item's localized name, so lesson
            // lines read the same as on the main card.
            return CoachCardPanel.ValuesLine(Fake(r, item), LastShot, LastCriteria, CoachTexts.Ui("item_" + item));
        }

        /// <summary>
        /// Builds the follow canvas once per language: header, mission strip, video and animation
        /// boxes, values panel, status band, full-text sheet and modal. The positions match
        /// ApplyLayout's 1080p result, and ApplyLayout moves them for other screens.
        /// </summary>
        private void BuildFollow()
        {
            followLang = CoachTexts.Lang;
            followRoot = CoachUi.Overlay("LessonFollowCanvas", 31500);
            followRoot.transform.SetParent(transform, false);
            RectTransform body, band;
            var sheet = CoachUi.Sheet(followRoot.transform, WIDE_BODY, BAND_H, out body, out band);
            var pad = 24f;
            // The header's close control calls LeaveLesson, which ends the lesson and returns to
            // the list.
            CoachUi.Header(sheet, LeaveLesson);
            CoachUi.LessonTag(sheet, "LessonTag", 124f, pad + 26f, 118f, 44f, 22);
            fTitle = CoachUi.Label(sheet, "Title", 256f, pad + 20f, 820f, 56f, 32, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);
            fSub = CoachUi.Label(sheet, "Sub", 1080f, pad + 26f, 610f, 44f, 26, CoachUi.Caption, FontStyle.Bold, TextAnchor.MiddleLeft);
            fBody = body;

            // mission strip
            var mission = CoachUi.Panel(body, "Mission", CONTENT_X, 0f, CONTENT_W, STRIP_H, CoachUi.Card).transform;
            CoachUi.Label(mission, "Label", 24f, 12f, 170f, 40f, 26, CoachUi.Accent, FontStyle.Bold, TextAnchor.MiddleLeft)
                .text = CoachTexts.Ui("task_label");
            fMissionPage = CoachUi.Label(mission, "Page", 24f, 52f, 170f, 32f, 22, CoachUi.Caption, FontStyle.Bold, TextAnchor.MiddleLeft);
            fMissionText = CoachUi.Label(mission, "Text", 204f, 6f, 1214f, 84f, 34, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);
            CoachUi.Button(mission, "Full", 1442f, 18f, 250f, 60f, CoachTexts.Ui("full_btn"), CoachUi.Stroke, CoachUi.Body, ShowFull, 26);

            // video / animation box
            fVideo = CoachUi.Box(body, "Video", CONTENT_X, 114f, 864f, WIDE_BODY);
            fAnimBox = CoachUi.Box(body, "Anim", CONTENT_X, 114f, 864f, WIDE_BODY);
            // The animation box gets its PathFaceExplain player here; AttachLeft plays or stops
            // it.
            fAnim = PathFaceExplain.Attach(fAnimBox);
            fAnimBox.gameObject.SetActive(false);

            // values panel
            var panel = CoachUi.Panel(body, "Panel", 984f, 114f, 834f, WIDE_BODY, CoachUi.Card);
            fPanel = panel.rectTransform;
            var p = panel.transform;
            fVizLabel = CoachUi.Label(p, "Name", 20f, 12f, 794f, 60f, 30, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);
            fMeasured = CoachUi.Label(p, "Measured", 20f, 80f, 240f, 40f, 22, CoachUi.Caption, FontStyle.Bold, TextAnchor.MiddleLeft);
            fMeasured.text = CoachTexts.Ui("measured");
            fOutcomeChip = CoachUi.Pill(p, "OutcomeChip", 270f, 80f, 130f, 40f, CoachUi.Primary);
            fOutcome = CoachUi.Label(fOutcomeChip.transform, "Text", 0f, 0f, 130f, 40f, 22, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            fValueBig = CoachUi.Label(p, "Big", 20f, 132f, 380f, LIST_ROW_H, 56, CoachUi.Body, FontStyle.Bold, TextAnchor.UpperLeft);
            fValueLine = CoachUi.Label(p, "Line", 20f, 208f, 380f, 120f, 26, CoachUi.Caption, FontStyle.Normal, TextAnchor.UpperLeft);
            fGraphRt = CoachUi.Box(p, "Graph", 20f, 330f, 380f, 90f);
            fGraphGo = fGraphRt.gameObject;
            fGraphGo.AddComponent<CanvasRenderer>();
            // The speed graph is its own drawn component; ReadSpeedCurve feeds it and
            // RefreshFollow clears it.
            fGraph = fGraphGo.AddComponent<SpeedGraph>();
            fNote = CoachUi.Label(p, "Note", 20f, 424f, 380f, 26f, 18, CoachUi.Dim, FontStyle.Normal, TextAnchor.UpperLeft);
            fTrend = CoachUi.Label(p, "Trend", 20f, 440f, 380f, 30f, 22, CoachUi.Body, FontStyle.Normal, TextAnchor.UpperLeft);
            fDivider = CoachUi.Panel(p, "Divider", 410f, 80f, 2f, 390f, CoachUi.Line, 0f);
            fViz = CoachUi.Box(p, "Viz", 440f, 80f, 354f, 354f);
            var circleGo = CoachUi.Stretch(fViz, "Circle").gameObject;
            circleGo.AddComponent<CanvasRenderer>();
            // A circle view stretched over the view box; its kind is chosen in RefreshFollow.
            fCircle = circleGo.AddComponent<SwingCircleView>();
            fCircle.raycastTarget = false;
            fAvatarArea = CoachUi.Stretch(fViz, "Avatar");
            // The avatar area shares the view box with the circle, and only one of them is shown
            // at a time.
            AvatarView.Attach(fAvatarArea);
            fVizKey = CoachUi.Label(p, "Key", 430f, 438f, 374f, 52f, 22, CoachUi.Caption, FontStyle.Bold, TextAnchor.UpperCenter);
            fPicBox = CoachUi.Box(p, "Pic", 20f, 80f, 400f, 390f);
            fPic = LessonExplainPic.Attach(fPicBox);
            fExplainText = CoachUi.Label(p, "Explain", 440f, 80f, 374f, 390f, 34, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);

            // status band: count, swing bars, goal line, step line
            var bandT = CoachUi.Panel(band, "Band", CONTENT_X, 0f, CONTENT_W, BAND_H, CoachUi.Card).transform;
            fCount = CoachUi.Label(bandT, "Count", 24f, 6f, 520f, 40f, 26, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);
            for (var i = 0; i < fDots.Length; i++)
            {
                // Bars sit at x = 560 + i × 72, each 56 wide with a 16-unit gap; RefreshFollow
                // sets their heights.
                fDots[i] = CoachUi.Panel(bandT, "Bar" + i, 560f + i * BAR_STEP, 40f, 56f, 6f, CoachUi.Idle, 6f);
            }
            fGoal = CoachUi.Panel(bandT, "Goal", 552f, 26f, 216f, 2f, CoachUi.Soft(CoachUi.Accent, 0.6f), 0f);
            fRemain = CoachUi.Label(bandT, "Remain", 1340f, 6f, 352f, 40f, 26, CoachUi.Accent, FontStyle.Bold, TextAnchor.MiddleRight);
            fStepPill = CoachUi.Pill(bandT, "StepPill", 24f, STEP_Y, 200f, STEP_H, CoachUi.Accent);
            fStepPill.raycastTarget = false;
            fStepLabel = CoachUi.Label(fStepPill.transform, "Text", 0f, 0f, 200f, STEP_H, 30, CoachUi.OnPrimary, FontStyle.Bold, TextAnchor.MiddleCenter);
            // Overflow lets the label's preferredWidth measure one line, which ShowStep uses to
            // size the pill.
            fStepLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            fStepText = CoachUi.Label(bandT, "Step", 244f, 50f, 1448f, LIST_ROW_H, 44, CoachUi.Body, FontStyle.Bold, TextAnchor.MiddleLeft);
            // The canvas component is kept so the tutorial can hide the screen without
            // deactivating it.
            followCanvas = followRoot.GetComponent<Canvas>();
            shownStage = (ArmStage)(-1);

            // full-text sheet
            fFull = CoachUi.Stretch(followRoot.transform, "FullText").gameObject;
            // A 70% black backdrop behind the full-text box covers the lesson while it is read.
            fFull.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);
            var fullBox = CoachUi.Panel(fFull.transform, "Box", 0f, 0f, 1400f, 780f, CoachUi.Card);
            CoachUi.Center(fullBox.rectTransform);
            fFullTitle = CoachUi.Label(fullBox.transform, "Title", 50f, 30f, 1300f, 60f, 38, CoachUi.Accent, FontStyle.Bold, TextAnchor.MiddleLeft);
            fFullBody = CoachUi.Label(fullBox.transform, "Body", 50f, 104f, 1300f, 540f, 32, CoachUi.Body, FontStyle.Normal, TextAnchor.UpperLeft);
            CoachUi.Button(fullBox.transform, "Close", 1090f, 670f, 260f, 80f, CoachTexts.Ui("full_close"), CoachUi.Primary, CoachUi.Body,
                () => fFull.SetActive(false), 30);
            fFull.SetActive(false);

            // modal
            modal = CoachUi.Stretch(followRoot.transform, "Modal").gameObject;
            // Each button hides the modal before running its action, so an action that opens
            // another modal leaves it showing.
            modal.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            var modalBox = CoachUi.Panel(modal.transform, "Box", 0f, 0f, 800f, 420f, CoachUi.Card);
            CoachUi.Center(modalBox.rectTransform);
            var mt = modalBox.transform;
            modalTitle = CoachUi.Label(mt, "Title", 40f, 36f, 720f, 60f, 44, CoachUi.Accent, FontStyle.Bold, TextAnchor.MiddleCenter);
            modalBody = CoachUi.Label(mt, "Body", 40f, 110f, 720f, 150f, 28, CoachUi.Body, FontStyle.Normal, TextAnchor.UpperCenter);
            modalPrimary = CoachUi.Button(mt, "Primary", 60f, 300f, 330f, 80f, "", CoachUi.Primary, CoachUi.Body, () =>
            {
                modal.SetActive(false);
                if (modalPrimaryAction != null) { modalPrimaryAction(); }
            }, 28);
            modalSecondary = CoachUi.Button(mt, "Secondary", 410f, 300f, 330f, 80f, "", CoachUi.Stroke, CoachUi.Body, () =>
            {
                modal.SetActive(false);
                if (modalSecondaryAction != null) { modalSecondaryAction(); }
            }, 28);
            modal.SetActive(false);
            // Built hidden; Begin activates it once the texts are set.
            followRoot.SetActive(false);
        }

        /// <summary>
        /// Leaving by the header always lands on the list, whichever way the lesson was opened.
        /// </summary>
        private void LeaveLesson()
        {
            ExitLesson();
            ShowList();
        }

        /// <summary>
        /// autoSecs of 0 means no countdown. The base primary label is kept so TickModalAuto can
        /// add the seconds left to it.
        /// </summary>
        private void ShowModal(string title, string body, string primary, Action onPrimary, string secondary,
            Action onSecondary, float autoSecs = 0f)
        {
            modalTitle.text = title;
            modalBody.text = body;
            modalPrimary.text = primary;
            modalPrimaryBase = primary;
            modalAutoAt = autoSecs > 0f ? Time.unscaledTime + autoSecs : 0f;
            modalSecondary.text = secondary;
            modalPrimaryAction = onPrimary;
            modalSecondaryAction = onSecondary;
            modal.SetActive(true);
        }

        /// <summary>
        /// The first hide finds each ranking path under UIManager and gives it a CanvasGroup if it
        /// has none. Later calls only reapply alpha, raycast blocking and interactivity.
        /// </summary>
        private void HideRanking(bool hide)
        {
            if (hide && hidden.Count == 0)
            {
                var ui = GameObject.Find("UIManager");
                // If UIManager is not found, nothing is hidden yet; LateUpdate tries again next
                // frame.
                if (ui == null) { return; }
                foreach (var path in RankingPaths)
                {
                    var t = ui.transform.Find(path);
                    if (t == null) { continue; }
                    var cg = t.GetComponent<CanvasGroup>();
                    if (cg == null) { cg = t.gameObject.AddComponent<CanvasGroup>(); }
                    hidden.Add(cg);
                }
            }
            foreach (var cg in hidden)
            {
                // Groups destroyed with their objects are skipped.
                if (cg == null) { continue; }
                cg.alpha = hide ? 0f : 1f;
                cg.blocksRaycasts = !hide;
                cg.interactable = !hide;
            }
            // After unhiding, the list is emptied so the next lesson looks the paths up again.
            if (!hide) { hidden.Clear(); }
        }

        /// <summary>
        /// Retry reason and armed state last painted on the step line, compared in UpdateStage to
        /// detect a change.
        /// </summary>
        private ArmRetry shownRetry;
        /// <summary>
        /// Reason of the last Retry reading, shown again while later Idle or Busy readings fall in
        /// the sticky window.
        /// </summary>
        private ArmRetry stickyRetry;
        private bool shownArmed;

        /// <summary>the follow canvas is hidden while the swing tutorial is open</summary>
        private bool tutorialShown;

        /// <summary>
        /// Set to now plus RETRY_SHOW on each Retry reading and cleared by any reading other than
        /// Idle or Busy.
        /// </summary>
        private float stickyUntil;                      // a retry reason holds until here
        private Image fOutcomeChip;

        private Image fGoal;
        private Image fDivider;
        private RectTransform fViz;
        private RectTransform fAvatarArea;
        private SwingCircleView fCircle;
        private Text fVizLabel;
        private Text fVizKey;
        private Text fMeasured;
        private RectTransform fPicBox;
        private RectTransform fAnimBox;
        private LessonExplainPic fPic;
        private Text fExplainText;
        private PathFaceExplain fAnim;
        private RectTransform fVideo;
        private RectTransform fBody;
        private RectTransform fPanel;
        private RectTransform fGraphRt;
        private Text fOutcome;
        private Text fNote;
        private Text fCount;
        private Text fRemain;
        private Text fTrend;
        private Text fMissionText;
        private Text fMissionPage;
        private Image fStepPill;
        private Text fStepLabel;
        private Text fStepText;
        /// <summary>
        /// End of a shot result's hold on the step line; 0 when nothing is held.
        /// </summary>
        private float stepHoldUntil;
        /// <summary>
        /// Set when a change arrives during a hold or after a result, so the live stage is painted
        /// once the hold ends.
        /// </summary>
        private bool stepPending;
        private GameObject fFull;
        private SpeedGraph fGraph;

        private GameObject fGraphGo;
        private Text fFullTitle;
        private Text fFullBody;
        private Text fTitle;
        private Text fSub;
        private Text fValueBig;
        private Text fValueLine;

        private Canvas followCanvas;
        /// <summary>
        /// Screen size used by the last ApplyLayout; Update compares it with the current size.
        /// </summary>
        private Vector2Int layoutScreen;
    }
}
