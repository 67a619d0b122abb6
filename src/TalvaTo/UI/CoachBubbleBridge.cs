/*
 * Carries text that an older panel displays over to a CoachBubble. Each frame Update rebuilds one
 * combined string from the configured Text sources, and a frame counter resets whenever that
 * string changes. Once the string has stayed the same for more than settleFrames frames, it is
 * passed to Say once. Build wraps each non-white source in a color tag, joins the sources with \n
 * and reports the highest-ranked kind among them. The old panel is made transparent through a
 * CanvasGroup, so its objects stay active.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.UI
{
    /// <summary>
    /// FSM 이 글자를 써 넣는 옛 패널을 그대로 두고(투명하게만 만든다), 거기 표시된 글자를 새 CoachBubble 로 옮긴다.
    /// <para>
    /// 매 프레임 등록된 Text 들을 읽어 한 덩이로 이어 붙이고, 내용이 settleFrames 동안 변하지 않으면 한 번 말풍선에 보낸다.
    /// 같은 내용은 다시 보내지 않는다.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public class CoachBubbleBridge : MonoBehaviour
    {
        [SerializeField] CoachBubble bubble;

        [Tooltip("옛 패널을 투명하게 만든다. 오브젝트는 살아있어서 FSM 후속 로직은 그대로 돈다")]
        [SerializeField] bool hideLegacyPanel = true;

        [Header("말풍선으로 보내지 않을 문구 (Lean 번역 키)")]
        [SerializeField] string[] muteTranslations;

        [Tooltip("표시 내용이 이 프레임 수만큼 안정되면 보낸다. 여러 Text 가 연속 프레임에 채워지는 것을 한 번으로 합친다")]
        [SerializeField] int settleFrames = 2;

        /// <summary>
        /// Text is joined in array order; a colored source after a plain one yields the layout that
        /// CoachBubble types with a pause before the second line.
        /// </summary>
        [SerializeField] Source[] sources;

        [System.Serializable]
        public class Source
        {
            public Text text;
            public CoachBubble.Kind kind;
            [Tooltip("연출 문구(Nice shot! 등)나 디버그처럼 말풍선으로 보내지 않을 것은 체크")]
            public bool ignore;
            /// <summary>
            /// White, with alpha ignored, adds no tag; any other color wraps the text in a color
            /// tag.
            /// </summary>
            public Color color = Color.white;
        }

        readonly StringBuilder sb = new StringBuilder();
        CanvasGroup legacyGroup;
        /// <summary>
        /// Last string Build returned, compared every frame to detect changes.
        /// </summary>
        string pending;
        string lastSent;
        /// <summary>
        /// Consecutive unchanged frames since pending last changed.
        /// </summary>
        int stable;

        void Awake()
        {
            if (!hideLegacyPanel)
            {
                return;
            }
            // Reuses an existing CanvasGroup or adds one; alpha 0 hides the panel and its children
            // without deactivating them.
            legacyGroup = GetComponent<CanvasGroup>();
            if (legacyGroup == null)
            {
                legacyGroup = gameObject.AddComponent<CanvasGroup>();
            }
            legacyGroup.alpha = 0f;
            legacyGroup.blocksRaycasts = false;
            legacyGroup.interactable = false;
        }

        void OnEnable()
        {
            // 켜질 때마다 다시 투명하게 하고 전송 상태를 초기화한다.
            if (hideLegacyPanel && legacyGroup != null)
            {
                legacyGroup.alpha = 0f;
            }
            pending = null;
            lastSent = null;
            stable = 0;
        }

        void Update()
        {
            if (bubble == null || sources == null)
            {
                return;
            }

            var txt = Build(out var kind);
            if (txt != pending)
            {
                pending = txt;
                stable = 0;
                return;
            }
            // Already sent or skipped for this content; stays idle until the text changes.
            if (stable > settleFrames)
            {
                return;
            }
            // Example with settleFrames 2: the change frame resets to 0, the next two unchanged
            // frames count 1 and 2, and the third reaches 3 and sends.
            stable += 1;
            if (stable <= settleFrames)
            {
                return;
            }

            // Empty content, or text equal to the last sent, is not sent, so A, then nothing, then
            // A again is not repeated.
            if (string.IsNullOrEmpty(pending) || pending == lastSent)
            {
                return;
            }
            lastSent = pending;
            bubble.Say(kind, pending);
        }

        /// <summary>켜진 소스들의 문구를 소스 색의 color 태그로 감싸 줄 단위로 이어 붙이고, 그중 가장 높은 등급을 kind 로 돌려준다.</summary>
        string Build(out CoachBubble.Kind kind)
        {
            kind = CoachBubble.Kind.Coaching;
            bool seen = false;
            sb.Length = 0;
            for (int i = 0; i < sources.Length; i++)
            {
                var src = sources[i];
                // Sources whose Text is inactive in the hierarchy are skipped, so hiding a line on
                // the panel removes it from the combined text.
                if (src == null || src.ignore || src.text == null || !src.text.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var shown = ReadFull(src.text);
                if (string.IsNullOrEmpty(shown))
                {
                    continue;
                }
                shown = shown.Trim();
                if (shown.Length == 0 || IsMuted(shown))
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                var color = ColorUtility.ToHtmlStringRGB(src.color);
                if (color == "FFFFFF")
                {
                    sb.Append(shown);
                }
                else
                {
                    sb.Append("<color=#").Append(color).Append('>').Append(shown).Append("</color>");
                }
                // The first included source sets the kind, and later ones replace it only with a
                // higher rank.
                if (!seen || Rank(src.kind) > Rank(kind))
                {
                    kind = src.kind;
                    seen = true;
                }
            }
            return sb.ToString();
        }

        bool IsMuted(string shown)
        {
            if (muteTranslations == null || muteTranslations.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < muteTranslations.Length; i++)
            {
                var key = muteTranslations[i];
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                var phrase = Lean.Localization.LeanLocalization.GetTranslationText(key, null, true);
                // Exact ordinal match after trimming both sides; a partial match is not muted.
                if (!string.IsNullOrEmpty(phrase) && string.Equals(phrase.Trim(), shown, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>타이핑 중인 Text 는 text 에 아직 일부만 들어 있어서, 전체 문구는 TypingAnimation 쪽에서 꺼낸다.</summary>
        static string ReadFull(Text t)
        {
            var typing = t.GetComponent<TypingAnimation>();
            if (typing != null)
            {
                var full = typing.FullText;
                if (!string.IsNullOrEmpty(full))
                {
                    return full;
                }
            }
            return t.text;
        }

        static int Rank(CoachBubble.Kind k)
        {
            // Warning 2, Info 1, Coaching 0; Build keeps the highest of these.
            return k == CoachBubble.Kind.Warning ? 2 : k == CoachBubble.Kind.Info ? 1 : 0;
        }
    }
}
