/*
 * Hooks a PlayMaker state machine found under the UI hierarchy and replaces its coaching output
 * with results from the local coach rules. A persistent singleton is created after scene load and
 * polls once a second until TryHook finds the FSM. It then reacts to state changes: the initialize
 * state resets the run, the check-in state judges the shot and records history, and either the
 * text state rewrites the FSM's sentence or the no-error state writes and speaks one directly,
 * each showing the More button. runActive limits the sentence steps to one per run, and static
 * properties expose the last result, sentence and ending.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 스윙 코칭 미리보기.
    ///
    /// SwingCoaching FSM 의 상태 전환을 따라가며 "Chek In" 에서 샷을 코치 규칙으로 판정하고,
    /// "Text On" 에서는 FSM 이 쓴 문장을 판정한 문장으로 바꾸며, "No Error" 에서는
    /// 판정한 문장을 직접 말풍선에 쓰고 TTS 로 읽는다.
    ///
    /// 켜고 끄는 것은 PlayerPrefs "CoachPreview"(0=끔) 와 원격 스위치.
    /// </summary>
    public sealed partial class CoachPreview : MonoBehaviour
    {
        // ----------------------------------------------------------------- toggle
        public const string PrefKey = "CoachPreview";
        public const string PrefAsSubscriber = "CoachPreviewAsSubscriber";

        /// <summary>
        /// Used whenever PlayerPrefs holds no value for PrefKey.
        /// </summary>
        private const int DefaultOn = 1;   // 기본: 켬 (PlayerPrefs 에 아무 값도 없을 때)

        public static bool IsOn
        {
            // Both the local preference and the remote switch must allow it: a stored 0 or a
            // remote off turns the preview off.
            get { return PlayerPrefs.GetInt(PrefKey, DefaultOn) == 1 && !CoachRemoteSwitch.Off; }
        }

        /// <summary>
        /// Subscriber state comes from PremiumGate, not from the PrefAsSubscriber key.
        /// </summary>
        public static bool AsSubscriber { get { return PremiumGate.SubscriberActive; } }

        private static CoachPreview instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // The remote check starts only when the preview is locally enabled. It completes
            // asynchronously, so IsOn below still reads the value stored by an earlier refresh.
            if (PlayerPrefs.GetInt(PrefKey, DefaultOn) == 1) CoachRemoteSwitch.Refresh();
            // Because this runs once at startup, a switch that changes later takes effect only on
            // the next launch.
            if (!IsOn || instance != null) return;
            GameObject go = new GameObject("CoachPreview");
            // Survives scene loads so the hook and the shot history persist.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<CoachPreview>();
            LessonHub.Ensure();
        }

        // ----------------------------------------------------------------- state

        private readonly CoachJudge judge = new CoachJudge(null);

        /// <summary>
        /// Next unscaled time at which Update may search for the FSM again.
        /// </summary>
        private float nextFind;

        private void Update()
        {
            // Retries TryHook at most once a second until the FSM is found; e.g. a search at 5.2s
            // schedules the next try for 6.2s.
            if (coachFsm == null && Time.unscaledTime >= nextFind)
            {
                nextFind = Time.unscaledTime + 1f;
                TryHook();
            }
            // Updates the More button's visibility every frame once the button has been built.
            if (moreRoot != null) UpdateMore();
        }

        /// <summary>
        /// Set in the initialize state and cleared after the first sentence step, so Text On and No
        /// Error in the same run never both write a sentence.
        /// </summary>
        private bool runActive;   // 타구 1회

        // ----------------------------------------------------------------- status API
        public static CoachResult LastJudged
        {
            // Null when no instance exists or the current run has not been judged.
            get { return instance == null ? null : instance.last; }
        }

        /// <summary>마지막 런에서 코드가 말풍선에 쓴 문장. 없으면 null.</summary>
        public static string LastSpoken { get; private set; }

        /// <summary>마지막 런의 결말: "Text" / "Silent" / "Nice" / "Good".</summary>
        public static string LastEnding { get; private set; }

        // ----------------------------------------------------------------- shot history

        /// <summary>최근 판정 기록 (최대 HISTORY 개).</summary>
        private readonly List<CoachResult> history = new List<CoachResult>();
        private const int HISTORY = 20;

        // ----------------------------------------------------------------- More button
        private GameObject moreRoot;
        private RectTransform moreRect;
        private CanvasGroup moreGroup;
        private Text moreText;
        private bool moreWanted;
        /// <summary>
        /// Unscaled time after which the button hides even if it is still wanted.
        /// </summary>
        private float moreUntil;

        /// <summary>CoachBubble(있으면)의 그룹/위치. 말풍선이 사라지면 함께 사라진다.</summary>
        private TalvaTo.UI.CoachBubble bubbleComp;
        private RectTransform bubbleRect;
        private CanvasGroup bubbleGroup;
        private Canvas bubbleCanvas;
        /// <summary>
        /// Limits FindBubble lookups to once a second while no bubble has been found.
        /// </summary>
        private float nextBubbleFind;

        private void UpdateMore()
        {
            FindBubble();
            // The button is shown only inside its time window, and then it follows the bubble's
            // visibility.
            bool visible = moreWanted && Time.unscaledTime < moreUntil;
            float alpha = 1f;
            if (visible && bubbleRect != null)
            {
                // Alpha follows the bubble group's fade, and an inactive bubble gives 0, which
                // hides the button. If no bubble rect was found, alpha stays 1 and the button
                // keeps its own position.
                alpha = bubbleComp.isActiveAndEnabled && bubbleRect.gameObject.activeInHierarchy
                    ? (bubbleGroup != null ? bubbleGroup.alpha : 1f) : 0f;
                if (alpha > 0.01f) PlaceUnderBubble();
            }
            bool show = visible && alpha > 0.01f;
            // Calls SetActive only when the state changes, not on every frame.
            if (moreRoot.activeSelf != show) moreRoot.SetActive(show);
            if (show && moreGroup != null)
            {
                moreGroup.alpha = alpha;
                // The button is clickable only above half opacity; e.g. at alpha 0.3 it is visible
                // but does not catch taps.
                moreGroup.interactable = moreGroup.blocksRaycasts = alpha > 0.5f;
            }
        }

        private void FindBubble()
        {
            // Once a bubble component is found, the lookup stops for good, even if its fields
            // could not be read.
            if (bubbleComp != null || Time.unscaledTime < nextBubbleFind) return;
            nextBubbleFind = Time.unscaledTime + 1f;
            // Inactive objects are included so a hidden bubble is found too.
            bubbleComp = UnityEngine.Object.FindFirstObjectByType<TalvaTo.UI.CoachBubble>(
                FindObjectsInactive.Include);
            if (bubbleComp == null) return;
            Type t = typeof(TalvaTo.UI.CoachBubble);
            BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
            // The bubble's rect and group are private fields read by reflection; if a field is
            // absent, the matching value stays null.
            FieldInfo bf = t.GetField("bubble", f), gf = t.GetField("group", f);
            bubbleRect = bf != null ? bf.GetValue(bubbleComp) as RectTransform : null;
            bubbleGroup = gf != null ? gf.GetValue(bubbleComp) as CanvasGroup : null;
            // The bubble's canvas tells PlaceUnderBubble which camera to use when converting world
            // corners to screen points.
            bubbleCanvas = bubbleRect != null ? bubbleRect.GetComponentInParent<Canvas>() : null;
        }

        /// <summary>
        /// Buffer reused by GetWorldCorners so no array is allocated each frame.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// More 를 말풍선 바로 아래에 둔다. 말풍선 위치가 바뀔 수 있으므로 매번 읽는다.
        /// </summary>
        private void PlaceUnderBubble()
        {
            // Unity fills the corners as bottom-left, top-left, top-right, bottom-right, so index
            // 3 is the bottom-right corner.
            bubbleRect.GetWorldCorners(corners);
            // Overlay canvases convert with a null camera; other render modes use the canvas's
            // worldCamera.
            Vector2 sp = RectTransformUtility.WorldToScreenPoint(
                bubbleCanvas != null && bubbleCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? bubbleCanvas.worldCamera : null,
                corners[3]);   // 말풍선 아래쪽 모서리
            Vector2 local;
            // A null camera fits the More canvas because it is a screen-space overlay. If the
            // conversion fails, the previous position is kept.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    moreRoot.transform as RectTransform, sp, null, out local)) return;
            // With center anchors, anchoredPosition is measured from the canvas center, the same
            // origin as the converted local point.
            moreRect.anchorMin = moreRect.anchorMax = new Vector2(0.5f, 0.5f);
            moreRect.pivot = new Vector2(1f, 1f);              // 말풍선 오른쪽 아래 모서리에 버튼 오른쪽 위를 맞춘다
            moreRect.anchoredPosition = local;
        }

        private void OnDestroy()
        {
            if (coachFsm != null && coachFsm.Fsm != null)
            {
                // Unsubscribes so the FSM stops calling this component after it is destroyed.
                coachFsm.Fsm.StateChanged -= OnStateEntered;
            }
        }

        // ----------------------------------------------------------------- wiring

        private const string AiBotPath = "Game/MainMenuUI/Top Panel/SettingPanel/AiBot";

        /// <summary>
        /// Null until TryHook succeeds; Update keeps searching while it is null.
        /// </summary>
        private PlayMakerFSM coachFsm;
        private FsmString speakText;
        private GameObject textPanel;
        private Text answerText;
        private TypingAnimation howTyping;
        private PlayMakerFSM panelTimer;
        private TTSManager tts;
        /// <summary>
        /// Result for the current run; null before Chek In, or when the judge inputs could not be
        /// collected.
        /// </summary>
        private CoachResult last;

        /// <summary>마지막으로 판정한 샷과 기준 (More 카드에 쓴다).</summary>
        private ShotInput lastShot;
        private CoachCriteria lastCriteria;

        private void TryHook()
        {
            GameObject uiManager = GameObject.Find("UIManager");
            // Each missing link returns quietly, and Update retries a second later.
            if (uiManager == null) return;

            Transform aiBot = uiManager.transform.Find(AiBotPath);
            if (aiBot == null) return;

            // 코치 FSM 은 이름(SwingCoaching)으로 고른다.
            PlayMakerFSM fsm = null;
            foreach (PlayMakerFSM f in aiBot.GetComponents<PlayMakerFSM>())
                if (f != null && f.FsmName == "SwingCoaching") { fsm = f; break; }
            if (fsm == null || fsm.Fsm == null) return;

            // 텍스트 패널과 그 안의 답/해결 텍스트, 패널 타이머 FSM.
            Transform output = aiBot.Find("TextPanel");
            // The panel parts are optional: a missing child leaves its field null, and the writes
            // that use it are skipped.
            if (output != null)
            {
                textPanel = output.gameObject;
                Transform a = output.Find("AiText_answer");
                if (a != null) answerText = a.GetComponent<Text>();
                Transform h = output.Find("AiText_how");
                if (h != null) howTyping = h.GetComponent<TypingAnimation>();
                foreach (PlayMakerFSM f in output.GetComponents<PlayMakerFSM>())
                    if (f != null && f.FsmName == "Deactivate Timer") { panelTimer = f; break; }
            }

            speakText = fsm.FsmVariables.FindFsmString("SpeakText");

            // coachFsm is set only after the FSM is confirmed, so a failed attempt leaves it null
            // and the search continues.
            coachFsm = fsm;
            coachFsm.Fsm.StateChanged += OnStateEntered;
        }

        // ----------------------------------------------------------------- run

        private void OnStateEntered(FsmState state)
        {
            try
            {
                // State names are matched exactly as written, and all other states are ignored.
                switch (state.Name)
                {
                    case "gameobject Initialize":
                        // Start of a new run: clears the previous result and outputs and hides
                        // More.
                        runActive = true;
                        last = null;
                        LastSpoken = null;
                        LastEnding = null;
                        moreWanted = false;
                        if (moreRoot != null) moreRoot.SetActive(false);
                        break;
                    case "Chek In":
                        if (runActive) Judge();
                        break;
                    case "Text On":
                        if (runActive) ReplaceLegacySpeech();
                        // Clearing runActive sends a later No Error in the same run to the Silent
                        // branch instead of speaking again.
                        runActive = false;
                        break;
                    case "No Error":
                        // If a sentence step already ran, its ending is kept; otherwise, a run
                        // with no ending yet is marked Silent.
                        if (runActive) SpeakDirect();
                        else if (LastEnding == null) LastEnding = "Silent";
                        runActive = false;
                        break;
                    case "Nice Shot":
                    case "Good Shot":
                        LastEnding = state.Name == "Nice Shot" ? "Nice" : "Good";
                        runActive = false;
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception ends the run so later states do not act on a half-finished step;
                // only the message is logged.
                runActive = false;
                Debug.LogWarning("[CoachPreview] " + state.Name + ": " + e.Message);
            }
        }

        private void Judge()
        {
            // Cleared first so a failed collection cannot leave the result of an earlier shot.
            last = null;
            ShotInput shot;
            CoachCriteria criteria;
            string reason;
            if (!CoachJudgeInputs.TryCollect(coachFsm, out shot, out criteria, out reason)) return;
            lastShot = shot;
            lastCriteria = criteria;
            last = judge.Judge(shot, criteria);
            // Sync errors are logged and do not stop the history and lesson updates that follow.
            try
            {
                // Club and lesson id are passed as null when unavailable.
                CoachServerSync.CoachShot(last, shot,
                    SwingRecord.instance != null ? SwingRecord.instance.gameClub : null,
                    LessonHub.InLesson ? LessonHub.CurrentId : null);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CoachPreview] sync: " + e.Message);
            }
            history.Add(last);
            // Keeps at most HISTORY entries by dropping the oldest; e.g. the 21st add removes
            // index 0.
            if (history.Count > HISTORY) history.RemoveAt(0);
            LessonHub.LastShot = shot;
            LessonHub.LastCriteria = criteria;
            LessonHub.OnShot(last);
        }

        /// <summary>최근 기록에서 같은 과실(방향 포함)이 나온 횟수.</summary>
        private int RecentSame(CoachResult r)
        {
            // Zone results match only other zone results with the same direction. Every other item
            // counts a shot whose grade for that item is Bad or higher, and face, path and tempo
            // must also match the direction. Judge already added the current result, so it counts
            // too; e.g. two earlier face faults in the same direction plus this one give 3.
            int count = 0;
            foreach (CoachResult h in history)
            {
                if (h == null) continue;
                if (r.Item == CoachItem.Zone)
                {
                    if (h.Item == CoachItem.Zone && h.Dir == r.Dir) count++;
                }
                else
                {
                    ItemGrade g = h.Get(r.Item);
                    bool directional = r.Item == CoachItem.Face || r.Item == CoachItem.Path || r.Item == CoachItem.Tempo;
                    if (g.Grade >= CoachGrade.Bad && (!directional || g.Dir == r.Dir)) count++;
                }
            }
            return count;
        }

        private void ReplaceLegacySpeech()
        {
            // During a lesson this runs even without a result.
            if (last == null && !LessonHub.InLesson) return;
            string symptom, how;
            // In a lesson, null is passed, so both texts come back empty and the FSM's sentence is
            // blanked.
            Compose(LessonHub.InLesson ? null : last, out symptom, out how);
            // Overwriting the FSM variable replaces the sentence the FSM would use; null becomes
            // an empty string.
            if (speakText != null) speakText.Value = symptom ?? string.Empty;
            if (answerText != null) answerText.text = symptom ?? string.Empty;
            SetHow(how ?? string.Empty);
            LastSpoken = string.IsNullOrEmpty(symptom) ? null : symptom;
            LastEnding = LastSpoken != null ? "Text" : "Silent";
            if (!string.IsNullOrEmpty(symptom)) ShowMore();
        }

        private void SpeakDirect()
        {
            // Lessons never get a direct sentence.
            if (LessonHub.InLesson) return;
            string symptom, how;
            Compose(last, out symptom, out how);
            LastSpoken = string.IsNullOrEmpty(symptom) ? null : symptom;
            LastEnding = LastSpoken != null ? "Text" : "Silent";
            // A silent run stops here and leaves the panel untouched.
            if (string.IsNullOrEmpty(symptom)) return;

            if (answerText != null)
            {
                answerText.gameObject.SetActive(true);
                answerText.text = symptom;
            }
            if (howTyping != null) howTyping.gameObject.SetActive(true);
            SetHow(how ?? string.Empty);
            if (textPanel != null) textPanel.SetActive(true);
            // Sends "reset" to the panel's "Deactivate Timer" FSM when the panel is shown.
            if (panelTimer != null) panelTimer.SendEvent("reset");

            // The TTSManager is looked up once and cached after it is found.
            if (tts == null) tts = UnityEngine.Object.FindFirstObjectByType<TTSManager>();
            if (tts != null) tts.Speak(symptom);
            ShowMore();
        }

        private void SetHow(string text)
        {
            if (howTyping == null) return;
            // Clearing scenarios first makes the new text replace earlier lines instead of
            // appending to them.
            howTyping.scenarios.Clear();
            howTyping.AddText(text);
        }

        private static void Compose(CoachResult r, out string symptom, out string how)
        {
            symptom = null;
            how = null;
            // No result or no symptom leaves both outputs null, which the callers treat as silent.
            if (r == null || string.IsNullOrEmpty(r.Symptom)) return;
            symptom = CoachTexts.Phrase(r.Symptom);
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(r.HowToFix)) sb.Append(CoachTexts.Phrase(r.HowToFix));
            if (!string.IsNullOrEmpty(r.LessonHint))
            {
                // The fix and the lesson hint go on separate lines; a hint alone is written
                // without a leading newline.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(CoachTexts.Ui(r.LessonHint));
            }
            how = sb.ToString();
        }
    }
}
