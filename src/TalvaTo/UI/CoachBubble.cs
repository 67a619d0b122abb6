/*
 * Shows coach messages one after another in a HUD speech bubble. Say splits text into chunks that
 * fit the bubble's maximum size and queues them, with warnings placed ahead of waiting messages.
 * It then starts the Pump coroutine, which hands each chunk to Speak in turn. Speak colors and
 * labels the bubble, picks a width with Solve and Tighten, and scales the bubble in. It types the
 * visible characters while skipping rich-text tags and growing the height, holds for a time based
 * on length, then fades out. All animation runs on unscaled time, and the running coroutine handle
 * alone marks that the queue is being drained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.UI
{
    /// <summary>
    /// HUD 오른쪽 굵은 글씨 자리의 가이드/코치 말풍선.
    /// 한 줄 텍스트 덮어쓰기 대신 문장 단위 큐, 타이핑 등장, 타입별 색상, 말풍선 breathing, 스케일 등장/퇴장으로 보여 준다.
    /// 호출부는 Say* 만 부르면 되고, 다음 말은 현재 말이 끝난 뒤 이어진다.
    /// </summary>
    [DisallowMultipleComponent]
    public class CoachBubble : MonoBehaviour
    {
        /// <summary>
        /// Selects the bubble's color and label. Warning also shakes the bubble and jumps the
        /// queue, and only Coaching gets the pause before a prescription line.
        /// </summary>
        public enum Kind { Coaching, Info, Warning }

        // 타입별 색
        static readonly Color COACH = new Color32(158, 255, 0, 255);
        static readonly Color INFO = new Color32(154, 163, 178, 255);
        static readonly Color WARN = new Color32(255, 122, 122, 255);

        /// <summary>끄면 Solve 가 고른 폭을 더 좁히지 않는다.</summary>
        public static bool TightWidth = true;

        [Header("참조")]
        [SerializeField] RectTransform bubble;
        /// <summary>
        /// Dips down and back while text types; its start position is captured once and restored on
        /// hide.
        /// </summary>
        [SerializeField] RectTransform bot;
        [SerializeField] Image strip;
        [SerializeField] Image frame;
        [SerializeField] Image tail;
        [SerializeField] Text label;
        [SerializeField] Text message;
        /// <summary>
        /// Its alpha alone shows and hides the bubble; blocksRaycasts is kept false in both states.
        /// </summary>
        [SerializeField] CanvasGroup group;

        [Header("코치 아이콘 (선택)")]
        [Tooltip("Club Connection/Robot — 우상단 블루투스 아이콘 위를 덮는 코치봇 이미지")]
        [SerializeField] GameObject botIcon;
        [Tooltip("AiRobotOBJ — 3D 로봇 + 카메라. 켜져 있어야 AiRobotRender 텍스처가 갱신된다(살살 움직이는 애니메이션)")]
        [SerializeField] GameObject botRig;
        [Tooltip("말하는 동안 코치 아이콘을 켠다. 말이 끝나면 '원래 상태로 되돌린다' — 이미 켜져 있었다면 그대로 둔다")]
        [SerializeField] bool takeOverIcon = true;

        [Header("옵션")]
        [Tooltip("끄면 타이핑 없이 한 번에 표시한다")]
        [SerializeField] bool typewriter = true;

        /// <summary>
        /// One queued chunk; a long Say call becomes several Msg entries of the same kind.
        /// </summary>
        struct Msg { public Kind kind; public string text; }

        readonly Queue<Msg> queue = new Queue<Msg>();
        Coroutine running;
        /// <summary>
        /// Anchored position that Shake offsets from, captured on the first CaptureHome.
        /// </summary>
        Vector2 bubbleHome;
        Vector3 botHome;
        bool homeCaptured;
        /// <summary>
        /// Width chosen for the current message; PreferredHeight measures the partly typed text at
        /// this width so height changes match the final layout.
        /// </summary>
        float solvedWidth;
        /// <summary>
        /// Whether the icon and rig were already active before IconOn, so IconRestore only turns
        /// off what it turned on itself.
        /// </summary>
        bool iconWasOn;
        bool rigWasOn;
        /// <summary>
        /// True between IconOn and IconRestore, so back-to-back messages do not re-read an active
        /// state that the bubble itself set.
        /// </summary>
        bool iconTaken;

        /// <summary>Say 에 들어온 원문마다(덩이로 쪼개기 전) 한 번씩 알린다.</summary>
        public static event Action<Kind, string> Said;

        /// <summary>
        /// True from the first queued Say until Pump drains the queue, including the fade-out of
        /// the last chunk.
        /// </summary>
        public bool Speaking => running != null;

        void Awake()
        {
            // Home positions are captured before Hide so Hide can reset the bot to them.
            CaptureHome();
            Hide();
        }

        void OnEnable()
        {
            // Resumes chunks left in the queue when the component was disabled mid-speech; the
            // chunk being spoken then was already dequeued and is not replayed.
            if (running == null && queue.Count > 0)
            {
                running = StartCoroutine(Pump());
            }
        }

        void OnDisable()
        {
            // Pump is stopped without reaching its end (deactivation stops it anyway), so its
            // cleanup runs here and OnEnable resumes the remaining queue.
            if (running != null)
            {
                StopCoroutine(running);
                running = null;
            }
            IconRestore();
            Hide();
        }

        // ---- 공개 API ----

        /// <summary>말풍선 최대 크기에 들어가는 덩이로 나눠 큐잉한다. 덩이가 넘치면 줄(\n)과 문장 경계에서 끊는다.</summary>
        public void Say(Kind kind, string text)
        {
            // Null or empty text is dropped without raising Said or starting the pump.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (Said != null)
            {
                // Listener exceptions are swallowed so a throwing subscriber cannot stop the text
                // from being queued.
                try { Said(kind, text); } catch (Exception) { }
            }
            // Pagination happens at queue time with the current font settings, and each chunk
            // later gets its own width and timing.
            var parts = Paginate(text);
            // 경고는 이미 나가는 말의 뒤를 기다리고, 큐의 나머지 말 앞으로 들어간다.
            if (kind == Kind.Warning)
            {
                // Example: while A is speaking with B and C waiting, a two-chunk warning W1, W2
                // leaves the queue as W1, W2, B, C. A was already dequeued and finishes first.
                var rest = new List<Msg>(queue);
                queue.Clear();
                foreach (var part in parts)
                {
                    queue.Enqueue(new Msg { kind = kind, text = part });
                }
                foreach (var msg in rest)
                {
                    queue.Enqueue(msg);
                }
            }
            else
            {
                foreach (var part in parts)
                {
                    queue.Enqueue(new Msg { kind = kind, text = part });
                }
            }
            // Only one Pump runs at a time; later Say calls just extend the queue it is draining.
            if (running == null)
            {
                running = StartCoroutine(Pump());
            }
        }

        public void SayCoaching(string text)
        {
            Say(Kind.Coaching, text);
        }

        public void SayInfo(string text)
        {
            Say(Kind.Info, text);
        }

        public void SayWarning(string text)
        {
            Say(Kind.Warning, text);
        }

        /// <summary>대기 중인 말 비우고 현재 말도 즉시 숨김.</summary>
        public void Clear()
        {
            // Pending chunks are dropped before stopping Pump so OnEnable has nothing to resume.
            queue.Clear();
            if (running != null)
            {
                StopCoroutine(running);
                running = null;
            }
            IconRestore();
            Hide();
        }

        // ---- 내부 ----

        void CaptureHome()
        {
            // Captures once only, so a shake or bounce in progress is never saved as the new home.
            if (homeCaptured)
            {
                return;
            }
            if (bubble != null)
            {
                bubbleHome = bubble.anchoredPosition;
            }
            if (bot != null)
            {
                botHome = bot.localPosition;
            }
            homeCaptured = true;
        }

        void Hide()
        {
            if (group != null)
            {
                // Scale and bot position are reset as well, and the bot reset waits until a home
                // has been captured.
                group.alpha = 0f;
                group.blocksRaycasts = false;
            }
            if (bubble != null)
            {
                bubble.localScale = Vector3.one;
            }
            if (bot != null && homeCaptured)
            {
                bot.localPosition = botHome;
            }
        }

        IEnumerator Pump()
        {
            // Re-checks the queue after each chunk, so chunks added while speaking play in the
            // same run.
            while (queue.Count > 0)
            {
                var msg = queue.Dequeue();
                yield return Speak(msg);
            }
            // Reached only when the queue is empty, so the icon stays on across back-to-back
            // chunks.
            IconRestore();
            running = null;
        }

        IEnumerator Speak(Msg msg)
        {
            CaptureHome();

            Apply(msg.kind);
            IconOn();
            // 문장마다 들어가는 폭을 고른 뒤, 줄 수가 같은 한 더 좁힌다.
            var box = Tighten(msg.text, Solve(msg.text));
            solvedWidth = box.x;
            // The width is fixed for the whole chunk. Height starts at MIN_HEIGHT and, with
            // typewriter on, grows through SetHeight as characters appear.
            bubble.sizeDelta = new Vector2(solvedWidth, MIN_HEIGHT);
            message.text = typewriter ? string.Empty : msg.text;
            LayoutRebuilder.ForceRebuildLayoutImmediate(bubble);
            // Without typewriter the full text is already set, so the solved height is applied at
            // once.
            SetHeight(typewriter ? MIN_HEIGHT : box.y, true);

            if (group != null)
            {
                group.alpha = 1f;
                group.blocksRaycasts = false;
            }

            // Scales 0.86 → 1.04 → 1 over 0.22 s before any text is typed.
            yield return Scale(START_SCALE, OVERSHOOT, 1f, IN_DURATION);

            if (msg.kind == Kind.Warning)
            {
                // Shake is started, not awaited, so it runs alongside typing.
                StartCoroutine(Shake());
            }

            int visible = VisibleLength(msg.text);
            // The prescription split applies only to Coaching with typewriter on; every other case
            // types in one pass.
            int warnStart = msg.kind == Kind.Coaching && typewriter ? PrescriptionStart(msg.text) : -1;
            if (warnStart > 0)
            {
                // 판단 → 숨 → 처방. 보이는 글자 수로 재므로 태그는 시간 예산에서 빠진다.
                var head = msg.text.Substring(0, warnStart);
                int headVisible = VisibleLength(head);
                // Example: a 9-character head types in 9 × 0.015 = 0.135 s, capped at 0.7 s.
                yield return Type(head, Mathf.Min(TYPE_MAX, headVisible * TYPE_PER_CHAR), 0);
                yield return Breathe(PRESCRIPTION_DELAY);
                int warnVisible = visible - headVisible;
                // Types the whole text again, starting after headVisible visible characters, so
                // the head is not retyped and the remainder gets its own time budget.
                yield return Type(msg.text, Mathf.Min(TYPE_MAX, warnVisible * TYPE_PER_CHAR), headVisible);
            }
            else
            {
                // Example: 30 visible characters type in 0.45 s; 60 would need 0.9 s and are
                // capped at 0.7 s.
                float typeDuration = Mathf.Min(TYPE_MAX, visible * TYPE_PER_CHAR);
                yield return Type(msg.text, typeDuration);
            }

            // Clears the breathing scale and the bounce offset before the still hold.
            ResetBreathe();
            // Example: 30 visible characters hold 2.4 + 30 × 0.06 = 4.2 s; 50 would give 5.4 s and
            // are capped at 5 s.
            yield return new WaitForSecondsRealtime(Mathf.Min(HOLD_MAX, HOLD_BASE + visible * HOLD_PER_CHAR));

            // FadeOut ends with Hide, leaving alpha 0 and scale 1 for the next chunk's setup.
            yield return FadeOut();
        }

        // 코치 아이콘 '덮어쓰기' — 꺼져 있던 것을 켜서 말하는 동안만 보여 준다.
        // 이미 켜져 있던 것은 건드리지 않고, iconTaken 으로 켜기/되돌리기 짝이 어긋나지 않게 한다.
        void IconOn()
        {
            if (!takeOverIcon || iconTaken)
            {
                return;
            }
            iconTaken = true;
            if (botIcon != null)
            {
                // Records the prior state before changing it, so IconRestore leaves already-active
                // objects alone.
                iconWasOn = botIcon.activeSelf;
                if (!iconWasOn)
                {
                    botIcon.SetActive(true);
                }
            }
            if (botRig != null)
            {
                rigWasOn = botRig.activeSelf;
                if (!rigWasOn)
                {
                    botRig.SetActive(true);
                }
            }
        }

        void IconRestore()
        {
            // Without a matching IconOn there is nothing to undo, so the calls from Pump, Clear
            // and OnDisable do nothing when repeated.
            if (!iconTaken)
            {
                return;
            }
            iconTaken = false;
            if (botIcon != null && !iconWasOn)
            {
                botIcon.SetActive(false);
            }
            if (botRig != null && !rigWasOn)
            {
                botRig.SetActive(false);
            }
        }

        void Apply(Kind kind)
        {
            // Any kind other than Warning or Info gets the coaching color and label.
            var color = kind == Kind.Warning ? WARN : kind == Kind.Info ? INFO : COACH;
            if (strip != null)
            {
                strip.color = color;
            }
            if (label != null)
            {
                label.color = color;
                label.text = kind == Kind.Warning ? "WARNING" : kind == Kind.Info ? "INFO" : "COACHING";
            }
        }

        /// <summary>
        /// 최대 폭에서 MAX_HEIGHT 를 넘는 말은 넘치기 직전에 덩이를 끊고, 각 덩이를 따로 연출한다.
        /// </summary>
        List<string> Paginate(string text)
        {
            var parts = new List<string>();
            // Without a Text to measure with, the text is kept as one chunk.
            if (message == null)
            {
                parts.Add(text);
                return parts;
            }
            // Text that fits at MAX_WIDTH within MAX_HEIGHT stays whole, with its original line
            // breaks.
            if (Fits(text))
            {
                parts.Add(text);
                return parts;
            }

            // 줄과 문장 단위로 이어 붙이다가 높이가 넘치면 새 덩이를 시작한다.
            var lines = text.Split(new[] { '\n' });
            var current = new StringBuilder();
            foreach (var line in lines)
            {
                foreach (var sentence in SplitSentences(line))
                {
                    // Sentences are joined with \n, so two sentences that shared one input line
                    // end up on separate lines within a chunk.
                    var candidate = current.Length > 0 ? current + "\n" + sentence : sentence;
                    if (Fits(candidate))
                    {
                        current.Length = 0;
                        current.Append(candidate);
                        continue;
                    }
                    // Closes the chunk built so far and starts a new one with this sentence. A
                    // single sentence taller than MAX_HEIGHT still becomes its own chunk and is
                    // not split further.
                    if (current.Length > 0)
                    {
                        parts.Add(current.ToString());
                        current.Length = 0;
                    }
                    current.Append(sentence);
                }
            }
            if (current.Length > 0)
            {
                parts.Add(current.ToString());
            }
            // Keeps at least one chunk when every sentence came out empty.
            if (parts.Count == 0)
            {
                parts.Add(text);
            }
            return parts;
        }

        // 문장 끝 부호 뒤가 공백이거나 줄 끝일 때만 끊는다 — "55.5 yds" 같은 소수점은 쪼개지 않는다.
        static List<string> SplitSentences(string s)
        {
            // Example: 'Carry 55.5 yds. Aim left!' gives 'Carry 55.5 yds.' and 'Aim left!',
            // because the first '.' is followed by '5', not whitespace.
            var parts = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                var ch = s[i];
                current.Append(ch);
                bool atBoundary = i + 1 >= s.Length || char.IsWhiteSpace(s[i + 1]);
                if ((ch == '.' || ch == '!' || ch == '?') && atBoundary)
                {
                    parts.Add(current.ToString().Trim());
                    current.Length = 0;
                }
            }
            if (current.Length > 0)
            {
                parts.Add(current.ToString().Trim());
            }
            // Drops pieces that were only whitespace; if none remain, the untrimmed input is
            // returned as one piece.
            parts.RemoveAll(string.IsNullOrEmpty);
            if (parts.Count == 0)
            {
                parts.Add(s);
            }
            return parts;
        }

        /// <summary>bubbleWidth 폭 말풍선(좌우 여백 제외) 안에서 str 의 선호 높이.</summary>
        float TextHeightAt(string str, float bubbleWidth)
        {
            if (message == null || string.IsNullOrEmpty(str))
            {
                return 0f;
            }
            // Subtracts the padding on both sides, 72 in total, and never lets the wrap width fall
            // below 1.
            float fallback = Mathf.Max(1f, bubbleWidth - PAD_X * 2f);
            var settings = message.GetGenerationSettings(new Vector2(fallback, 0f));
            // Generator heights are in pixels, so dividing by pixelsPerUnit gives units comparable
            // to the bubble's sizeDelta.
            return message.cachedTextGeneratorForLayout.GetPreferredHeight(str, settings) / message.pixelsPerUnit;
        }

        float BubbleHeight(float textHeight)
        {
            // Everything in the bubble except the text is MIN_HEIGHT minus one text line at 1.4 ×
            // font size. Example: font size 32 gives 136 − 44.8 = 91.2 added to the text height,
            // and with no Text the same 44.8 is assumed.
            float fixedHeight = MIN_HEIGHT - (message != null ? message.fontSize * 1.4f : 44.8f);
            return textHeight + Mathf.Max(0f, fixedHeight);
        }

        /// <summary>MIN_WIDTH..MAX_WIDTH 를 WIDTH_STEP 간격으로 훑어, MAX_HEIGHT 에 들어가고 외톨이 줄이 없는 첫 폭을 고른다.
        /// 외톨이 없는 폭이 없으면 들어가는 첫 폭을, 그것도 없으면 최대 크기를 쓴다.</summary>
        Vector2 Solve(string str)
        {
            // Zero marks that no fitting width has been found yet.
            var fallback = Vector2.zero;
            // Tries 960, 1024, … 1408, eight widths in all, narrowest first, so the narrowest
            // acceptable width wins.
            for (float w = MIN_WIDTH; w <= MAX_WIDTH; w += WIDTH_STEP)
            {
                float height = BubbleHeight(TextHeightAt(str, w));
                if (height > MAX_HEIGHT)
                {
                    continue;
                }
                // Heights below MIN_HEIGHT are raised to it; only the upper limit rejects a width.
                var candidate = new Vector2(w, Mathf.Max(MIN_HEIGHT, height));
                if (!HasOrphanLine(str, w))
                {
                    return candidate;
                }
                if (fallback == Vector2.zero)
                {
                    fallback = candidate;
                }
            }
            // 외톨이가 남아도, 높이가 안 넘는 너비가 있으면 그것을 쓴다.
            return fallback != Vector2.zero ? fallback : new Vector2(MAX_WIDTH, MAX_HEIGHT);
        }

        // ---- 폭 좁히기: 줄 수가 늘거나 외톨이 줄이 생기기 직전까지 TIGHT_STEP 씩 좁힌다 ----

        /// <summary>Solve 결과에서 높이는 그대로 두고 말풍선 폭만 좁힌다.</summary>
        Vector2 Tighten(string str, Vector2 box)
        {
            // TightWidth is static, so switching it affects every bubble.
            if (!TightWidth || message == null || string.IsNullOrEmpty(str))
            {
                return box;
            }
            // The height at the solved width is the baseline line count; the 0.5 tolerance below
            // absorbs rounding.
            float height = TextHeightAt(str, box.x);
            var chosen = box.x;
            // Example: from 1024 it tries 1008, 992, … in 16-unit steps, stopping before the first
            // width that adds a line or leaves an orphan, or at 420. Only the width changes, and
            // box.y is returned as solved.
            for (float w = box.x - TIGHT_STEP; w >= TIGHT_MIN; w -= TIGHT_STEP)
            {
                if (TextHeightAt(str, w) > height + 0.5f || HasOrphanLine(str, w))
                {
                    break;
                }
                chosen = w;
            }
            return new Vector2(chosen, box.y);
        }

        /// <summary>두 번째 줄부터, 자동 줄바꿈으로 생긴 줄 중 보이는 글자가 1~2자뿐인 줄이 있으면 true — \n 뒤에서 시작한 줄은 제외.</summary>
        bool HasOrphanLine(string str, float bubbleWidth)
        {
            if (message == null || string.IsNullOrEmpty(str))
            {
                return false;
            }
            float fallback = Mathf.Max(1f, bubbleWidth - PAD_X * 2f);
            var settings = message.GetGenerationSettings(new Vector2(fallback, 0f));
            var gen = message.cachedTextGeneratorForLayout;
            // Fills the shared layout generator with the same settings as TextHeightAt, so the
            // line breaks match the measured height.
            gen.Populate(str, settings);
            var lines = gen.lines;
            if (lines == null || lines.Count < 2)
            {
                return false;
            }
            // The first line is skipped, since wrapping cannot leave it dangling.
            for (int i = 1; i < lines.Count; i++)
            {
                int start = lines[i].startCharIdx;
                int end = i + 1 < lines.Count ? lines[i + 1].startCharIdx : str.Length;
                // 강제 줄바꿈(\n)으로 끊긴 줄은 낱말 끝이 아니니 제외.
                if (start <= 0 || start > str.Length || str[start - 1] == '\n')
                {
                    continue;
                }
                // Counts non-whitespace characters up to the next line's start. Example: a wrapped
                // last line 'on.' counts 3 and is not an orphan, while 'it' counts 2 and is.
                int visible = 0;
                for (int c = start; c < end && c < str.Length; c++)
                {
                    if (!char.IsWhiteSpace(str[c]))
                    {
                        visible++;
                    }
                }
                if (visible > 0 && visible <= 2)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Measures at MAX_WIDTH, the widest width Solve tries, so pagination gives each chunk the
        /// most room it can get.
        /// </summary>
        bool Fits(string candidate)
        {
            return BubbleHeight(TextHeightAt(candidate, MAX_WIDTH)) <= MAX_HEIGHT;
        }

        /// <summary>현재 표시 중인 text 의 말풍선 높이를 고정된 폭(solvedWidth)에서 잰다. MIN_HEIGHT..MAX_HEIGHT 로 자른다.</summary>
        float PreferredHeight()
        {
            if (message == null)
            {
                return MIN_HEIGHT;
            }
            // Falls back to MIN_WIDTH before any message has been solved.
            float width = solvedWidth > 0f ? solvedWidth : MIN_WIDTH;
            return Mathf.Clamp(BubbleHeight(TextHeightAt(message.text, width)), MIN_HEIGHT, MAX_HEIGHT);
        }

        /// <summary>instant면 지정값을 바로 쓰고, 아니면 HEIGHT_TWEEN초 동안 EaseOut으로 바꾼다.</summary>
        void SetHeight(float h, bool instant)
        {
            if (bubble == null)
            {
                return;
            }
            if (instant)
            {
                bubble.sizeDelta = new Vector2(bubble.sizeDelta.x, h);
                return;
            }
            // Each tween reads its start height when it begins, so a new target continues from
            // wherever the height currently is.
            StartCoroutine(TweenHeight(h));
        }

        IEnumerator TweenHeight(float target)
        {
            float from = bubble.sizeDelta.y;
            if (Mathf.Approximately(from, target))
            {
                yield break;
            }
            float elapsed = 0f;
            while (elapsed < HEIGHT_TWEEN)
            {
                // Example: halfway through the 0.14 s tween, EaseOut(0.5) = 0.75, so three
                // quarters of the change is applied.
                elapsed += Time.unscaledDeltaTime;
                float k = EaseOut(Mathf.Clamp01(elapsed / HEIGHT_TWEEN));
                bubble.sizeDelta = new Vector2(bubble.sizeDelta.x, Mathf.Lerp(from, target, k));
                yield return null;
            }
            bubble.sizeDelta = new Vector2(bubble.sizeDelta.x, target);
        }

        /// <summary>
        /// "판단 줄\n처방 줄" 형태에서 처방 줄이 시작되는 index(없으면 -1).
        /// 처방 줄은 <color> 태그로 시작하고, 판단 줄은 태그가 없고 비어 있지 않아야 한다.
        /// </summary>
        static int PrescriptionStart(string text)
        {
            // Example: 'Too fast.\n<color=#FFCC00>Slow down</color>' returns 9, the index of the
            // \n. CoachBubbleBridge builds this shape when a plain source is followed by a colored
            // one.
            if (string.IsNullOrEmpty(text))
            {
                return -1;
            }
            var idx = text.IndexOf("\n<color=", StringComparison.Ordinal);
            // An index of 0 would mean an empty head, so it is rejected along with no match.
            if (idx <= 0)
            {
                return -1;
            }
            var head = text.Substring(0, idx);
            // A head containing any tag, or only whitespace, disables the split.
            if (head.IndexOf('<') >= 0 || head.Trim().Length == 0)
            {
                return -1;
            }
            return idx;
        }

        IEnumerator Type(string full, float duration, int startVisible = 0)
        {
            // Instant path: the full text is set, the height eases to its measured value, and a
            // 0.2 s breathe stands in for typing.
            if (!typewriter || duration <= 0f)
            {
                message.text = full;
                SetHeight(PreferredHeight(), false);
                yield return Breathe(0.2f);
                yield break;
            }
            var cuts = VisibleCuts(full, out var closers);
            int total = cuts.Length;
            // Text made only of tags has no visible characters and is shown at once.
            if (total == 0)
            {
                message.text = full;
                yield break;
            }
            int start = Mathf.Clamp(startVisible, 0, total);
            // Spreads the duration over the characters still to type. Example: 40 visible,
            // starting at 10, over 0.45 s gives 0.015 s each.
            float perChar = duration / Mathf.Max(1, total - start);
            float elapsed = 0f;
            int shown = start;
            float lastHeight = bubble.sizeDelta.y;
            while (shown < total)
            {
                elapsed += Time.unscaledDeltaTime;
                // Derived from total elapsed time, so a long frame reveals several characters at
                // once instead of falling behind.
                int next = Mathf.Min(total, start + Mathf.CeilToInt(elapsed / perChar));
                if (next > shown)
                {
                    shown = next;
                    // Cuts right after the shown-th visible character and appends closers for tags
                    // still open there, so partial text keeps its color.
                    message.text = full.Substring(0, cuts[shown - 1]) + closers[shown - 1];
                    // Re-measures at the solved width and starts a tween only when the height
                    // changes, which happens when a new line wraps in.
                    float want = PreferredHeight();
                    if (!Mathf.Approximately(want, lastHeight))
                    {
                        lastHeight = want;
                        SetHeight(want, false);
                    }
                }
                ApplyBreathe(elapsed);
                ApplyBotBounce(elapsed);
                yield return null;
            }
            // Sets the exact full string, including closing tags that follow the last visible
            // character.
            message.text = full;
        }

        // ---- rich-text 인식 타이핑: 태그는 건너뛰고 보이는 글자만 센다 ----
        // 타이핑 중에도 열린 태그를 닫아 주어 색이 유지된다.

        /// <summary>
        /// 보이는 글자 i개를 찍을 때 보여 줄 내용 = full[..cuts[i-1]] + closers[i-1] (열린 태그를 닫는 꼬리).
        /// full이 비어 있으면 0개.
        /// </summary>
        static int[] VisibleCuts(string full, out string[] closers)
        {
            // Example: '<color=#F00>Hi</color>' gives cuts [13, 14] and closers ['</color>',
            // '</color>'], so one character shows as '<color=#F00>H</color>'.
            if (string.IsNullOrEmpty(full))
            {
                closers = new string[0];
                return new int[0];
            }
            var cuts = new List<int>(full.Length);
            var shown = new List<string>(full.Length);
            var open = new List<string>(4);
            var closeTags = string.Empty;
            int i = 0;
            while (i < full.Length)
            {
                if (full[i] == '<')
                {
                    // A '<' with no later '>' is treated as a visible character.
                    int close = full.IndexOf('>', i);
                    if (close >= 0)
                    {
                        TrackTag(full.Substring(i + 1, close - i - 1), open);
                        closeTags = BuildClosers(open);
                        i = close + 1;
                        continue;
                    }
                }
                // Every non-tag character, including spaces and \n, counts as visible.
                i += 1;
                cuts.Add(i);
                shown.Add(closeTags);
            }
            closers = shown.ToArray();
            return cuts.ToArray();
        }

        /// <summary>태그 제외 보이는 글자 수 — 타이핑/표시 시간 예산 계산용.</summary>
        static int VisibleLength(string full)
        {
            // Counts the same characters that VisibleCuts makes cuts for, so the time budgets and
            // the typed positions agree.
            if (string.IsNullOrEmpty(full))
            {
                return 0;
            }
            int count = 0;
            int i = 0;
            while (i < full.Length)
            {
                if (full[i] == '<')
                {
                    int close = full.IndexOf('>', i);
                    if (close >= 0)
                    {
                        i = close + 1;
                        continue;
                    }
                }
                i += 1;
                count += 1;
            }
            return count;
        }

        /// <summary>
        /// Ends a tag name at a space or '=', so 'color=#F00' opens 'color'.
        /// </summary>
        static readonly char[] TAG_NAME_END = { ' ', '=' };

        /// <summary>
        /// A closing tag removes the most recent open tag of that name, and a closer with no match
        /// is ignored; any other tag body is pushed by its name.
        /// </summary>
        static void TrackTag(string body, List<string> open)
        {
            if (string.IsNullOrEmpty(body))
            {
                return;
            }
            if (body[0] == '/')
            {
                var name = body.Substring(1).Trim();
                int idx = open.LastIndexOf(name);
                if (idx >= 0)
                {
                    open.RemoveAt(idx);
                }
                return;
            }
            var end = body.IndexOfAny(TAG_NAME_END);
            open.Add((end >= 0 ? body.Substring(0, end) : body).Trim());
        }

        /// <summary>
        /// Closes tags in reverse order of opening; open [color, b] gives
        /// '&lt;/b&gt;&lt;/color&gt;'.
        /// </summary>
        static string BuildClosers(List<string> open)
        {
            if (open.Count == 0)
            {
                return string.Empty;
            }
            var sb = new StringBuilder(open.Count * 10);
            for (int k = open.Count - 1; k >= 0; k--)
            {
                sb.Append("</").Append(open[k]).Append('>');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Waits the given seconds while animating the breathing and the bounce; the phase restarts
        /// at zero on each call.
        /// </summary>
        IEnumerator Breathe(float seconds)
        {
            float elapsed = 0f;
            while (elapsed < seconds)
            {
                elapsed += Time.unscaledDeltaTime;
                ApplyBreathe(elapsed);
                ApplyBotBounce(elapsed);
                yield return null;
            }
        }

        void ApplyBreathe(float t)
        {
            if (bubble == null)
            {
                return;
            }
            // Only the vertical scale moves, 1 ± 0.015 over a 0.52 s cycle.
            float k = Mathf.Sin(t / BREATHE_PERIOD * Mathf.PI * 2f) * BREATHE_AMP;
            bubble.localScale = new Vector3(1f, 1f + k, 1f);
        }

        void ApplyBotBounce(float t)
        {
            if (bot == null)
            {
                return;
            }
            // Uses only the positive half of the sine, so the bot dips up to 5 units down and
            // rests at home for the other half of each cycle.
            float phase = Mathf.Sin(t / BREATHE_PERIOD * Mathf.PI * 2f);
            bot.localPosition = botHome + new Vector3(0f, -BOT_BOUNCE * Mathf.Max(0f, phase), 0f);
        }

        void ResetBreathe()
        {
            if (bubble != null)
            {
                bubble.localScale = Vector3.one;
            }
            if (bot != null)
            {
                bot.localPosition = botHome;
            }
        }

        /// <summary>
        /// Goes from → peak in the first 62% of the duration and peak → to in the remaining 38%,
        /// each eased out. With Speak's values it reaches 1.04 at about 0.136 s and settles to 1 at
        /// 0.22 s.
        /// </summary>
        IEnumerator Scale(float from, float peak, float to, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(elapsed / duration);
                float v = p < 0.62f
                    ? Mathf.Lerp(from, peak, EaseOut(p / 0.62f))
                    : Mathf.Lerp(peak, to, EaseOut((p - 0.62f) / 0.38f));
                bubble.localScale = new Vector3(v, v, 1f);
                yield return null;
            }
            // Also sets the end value when the duration is zero or less and the loop never runs.
            bubble.localScale = new Vector3(to, to, 1f);
        }

        /// <summary>
        /// Two sine cycles of 0.18 s each, 0.36 s in all, move the bubble up to 5 units left and
        /// right of its home, then put it back at home.
        /// </summary>
        IEnumerator Shake()
        {
            var total = SHAKE_DURATION * SHAKE_CYCLES;
            float elapsed = 0f;
            while (elapsed < total)
            {
                elapsed += Time.unscaledDeltaTime;
                float x = Mathf.Sin(elapsed / SHAKE_DURATION * Mathf.PI * 2f) * SHAKE_AMOUNT;
                bubble.anchoredPosition = bubbleHome + new Vector2(x, 0f);
                yield return null;
            }
            bubble.anchoredPosition = bubbleHome;
        }

        IEnumerator FadeOut()
        {
            float elapsed = 0f;
            // Fades from the current alpha, not from 1, while the scale shrinks from 1 to 0.93
            // over 0.18 s.
            float a0 = group != null ? group.alpha : 1f;
            while (elapsed < OUT_DURATION)
            {
                elapsed += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(elapsed / OUT_DURATION);
                float v = Mathf.Lerp(1f, OUT_SCALE, p);
                bubble.localScale = new Vector3(v, v, 1f);
                if (group != null)
                {
                    group.alpha = Mathf.Lerp(a0, 0f, p);
                }
                yield return null;
            }
            Hide();
        }

        /// <summary>
        /// Quadratic ease-out, 1 − (1 − k)², with the input clamped to 0..1.
        /// </summary>
        static float EaseOut(float k)
        {
            k = Mathf.Clamp01(k);
            return 1f - (1f - k) * (1f - k);
        }

        /// <summary>
        /// Sizes are in the bubble's sizeDelta units, and the durations below are seconds of
        /// unscaled time.
        /// </summary>
        const float MIN_WIDTH = 960f;
        const float MAX_WIDTH = 1408f;
        // Solve 가 폭을 훑는 간격.
        const float WIDTH_STEP = 64f;
        const float PAD_X = 36f;
        // 이 글자 수 이하만 남은 줄을 외톨이로 본다.
        const int ORPHAN_MAX = 2;
        const float MIN_HEIGHT = 136f;
        const float MAX_HEIGHT = 376f;
        const float IN_DURATION = 0.22f;
        const float OVERSHOOT = 1.04f;
        const float START_SCALE = 0.86f;
        const float TYPE_PER_CHAR = 0.015f;
        const float TYPE_MAX = 0.7f;
        const float BREATHE_PERIOD = 0.52f;
        const float BREATHE_AMP = 0.015f;
        const float BOT_BOUNCE = 5f;
        const float HOLD_BASE = 2.4f;
        const float HOLD_PER_CHAR = 0.06f;
        const float HOLD_MAX = 5f;
        /// <summary>
        /// Pause between the head and the prescription line in Coaching messages.
        /// </summary>
        const float PRESCRIPTION_DELAY = 0.5f;
        const float OUT_DURATION = 0.18f;
        const float OUT_SCALE = 0.93f;
        const float SHAKE_AMOUNT = 5f;
        const float SHAKE_DURATION = 0.18f;
        const int SHAKE_CYCLES = 2;
        const float HEIGHT_TWEEN = 0.14f;
        // Tighten 이 좁힐 수 있는 가장 작은 폭.
        const float TIGHT_MIN = 420f;
        // Tighten 이 한 번에 좁히는 폭.
        const float TIGHT_STEP = WIDTH_STEP / 4f;
    }
}
