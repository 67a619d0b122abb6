/*
 * Runs one modal card. A Show overload writes the title, body, caption and button labels, sizes
 * the card, stores the callbacks and fades the card in. A button press clears both callbacks and
 * starts the fade-out before the chosen callback runs. A single coroutine slot holds the running
 * fade, so a new fade stops the old one. A hidden dialog stays active, at alpha 0 and ignoring
 * input.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.UI
{
    // 모든 확인 창·알림의 틀.
    [DisallowMultipleComponent]
    public class Dialog : MonoBehaviour
    {
        public enum Size
        {
            Standard,   // 783×653 — 텍스트 458 Medium 기준
            Wide        // 1536×744 — 텍스트 725 Large · 티칭
        }

        // ---- 치수 (OriginalGame/_Working/UI/DESIGN_SPEC.md#다이얼로그·모달의-틀) ----
        static readonly Vector2 SIZE_STANDARD = new Vector2(783f, 653f);
        static readonly Vector2 SIZE_WIDE     = new Vector2(1536f, 744f);
        // FitToContent 가 카드를 키우다 화면을 벗어나지 않게 할 파레트. 돋보이게 설계된 크기와는 다른 한계다.
        static readonly Vector2 MAX_CARD      = new Vector2(1536f, 900f);
        const float PAD_X        = 58f;     // 본문 좌우 40 + 줄 폭 약간 여유

        const float CHROME_H    = 320f;     // 위 160 + 아래 52 + 행간들
        const float CAPTION_H   = 44f;
        const float TOP_WITH_TITLE = 144f;  // 160 - TITLE_BLOCK 16
        const float TOP_NO_TITLE   = 72f;   // 와인드업처럼 큰 제목 칸 없이 바로 시작
        /// <summary>
        /// This fixed height is added below the body. With a title, no caption and an empty body,
        /// 144 + 172 = 316, which MIN_CARD_H lifts to 360.
        /// </summary>
        const float BOTTOM_CHROME  = 172f;
        const float MIN_CARD_H     = 360f;  // 본문이 비어도 이 이하로는 안 줄인다

        // ---- 참조 ----
        [Header("참조")]
        [SerializeField] RectTransform card;
        [SerializeField] Image         dim;
        [SerializeField] Text          titleText;
        [SerializeField] Text          bodyText;
        [SerializeField] Text          captionText;
        [SerializeField] Button        primary;
        [SerializeField] Text          primaryLabel;
        [SerializeField] Button        secondary;
        [SerializeField] Text          secondaryLabel;
        /// <summary>
        /// Its alpha is both the fade value and the flag IsOpen reads. raycasts and interactable
        /// decide whether clicks land.
        /// </summary>
        [SerializeField] CanvasGroup   group;

        [Header("콘텐츠 슬롯")]
        [Tooltip("상품 이미지·금액 표시·선택 UI 를 담는 자리. 제목과 버튼 사이를 채운다")]
        [SerializeField] RectTransform content;

        // ---- 런타임 ----
        Action onPrimary;
        Action onSecondary;
        /// <summary>
        /// Holds the running fade or null. It is stopped before another fade starts, so two fades
        /// never fight over alpha and scale.
        /// </summary>
        Coroutine anim;

        // ---- 라이프사이클 ----
        void Awake()
        {
            // Listeners are added only here. HideImmediate then leaves the object active but
            // transparent and click-through.
            if (primary != null)   primary.onClick.AddListener(OnPrimary);
            if (secondary != null) secondary.onClick.AddListener(OnSecondary);
            HideImmediate();
        }

        // ================================================================
        //  표시
        // ================================================================

        /// <summary>확인 한 개짜리. 취소는 없다 (설계: 진행 모달 · 연결 확인 · 리셋 완료).</summary>
        public void Show(string title, string body, string okLabel,
                         Action ok = null, string caption = null,
                         Size size = Size.Standard)
        {
            // A null label hides the secondary button. Clearing onSecondary drops any callback
            // left over from an earlier Show.
            Build(title, body, caption, size);
            SetButton(primary, primaryLabel, okLabel, true);
            SetButton(secondary, secondaryLabel, null, false);
            onPrimary = ok;
            onSecondary = null;
            Open();
        }

        /// <summary>확인 · 취소 두 개짜리.</summary>
        public void Show(string title, string body, string okLabel, Action ok,
                         string cancelLabel, Action cancel,
                         string caption = null, Size size = Size.Standard)
        {
            Build(title, body, caption, size);
            SetButton(primary, primaryLabel, okLabel, true);
            // The cancel button appears only when cancelLabel is non-empty.
            SetButton(secondary, secondaryLabel, cancelLabel, true);
            onPrimary = ok;
            onSecondary = cancel;
            Open();
        }

        /// <summary>본문은 보여준 뒤에 정해지는 창. 상품 이미지·촬영 정보처럼 비동기로 채우는 것.</summary>
        public RectTransform ContentArea => content;

        // 본문이 비어 있던 자리가 쓰임새대로 쓰이게 되면 카드를 콘텐츠에 맞춘다.
        public void FitToContent(RectTransform inner)
        {
            // Centres inner in the slot without keeping its world position, then replaces
            // FitHeight's size. The card gets 58 added on each side and 320 in height, clamped
            // between the standard size and MAX_CARD. A 400×200 inner gives 783×653; a 1000×500
            // inner gives 1116×820, whichever Size was used.
            if (content == null || inner == null || card == null) return;
            inner.SetParent(content, false);
            inner.anchorMin = inner.anchorMax = new Vector2(0.5f, 0.5f);
            inner.pivot = new Vector2(0.5f, 0.5f);
            inner.anchoredPosition = Vector2.zero;
            float w = Mathf.Clamp(inner.rect.width + PAD_X * 2f, SIZE_STANDARD.x, MAX_CARD.x);
            float h = Mathf.Clamp(inner.rect.height + CHROME_H, SIZE_STANDARD.y, MAX_CARD.y);
            card.sizeDelta = new Vector2(w, h);
        }

        // 카드를 정해진 크기로만 만들 게 아니다. 기준정보 미등록처럼 할 말이 짧은 다이얼로그가
        // 783×653 에 담기면 위아래가 멀어 "입력하고 등록해 주세요" 가 공중에 떠 보인다.
        void FitHeight(string title, string body, string caption, Vector2 full)
        {
            // The width stays at the preset. The height is measured and clamped between MIN_CARD_H
            // and the preset, so the card can only shrink. Standard with a title and a 120-unit
            // body gives 144 + 120 + 172 = 436.
            if (card == null || bodyText == null) return;

            float top = string.IsNullOrEmpty(title) ? TOP_NO_TITLE : TOP_WITH_TITLE;
            float cap = string.IsNullOrEmpty(caption) ? 0f : CAPTION_H;

            // 본문 줄 수를 재서 카드를 거기에 맞춘다.
            float textH = 0f;
            if (!string.IsNullOrEmpty(body))
            {
                // The body is laid out at the card width minus both pads. Pixel height is divided
                // by pixelsPerUnit, which is guarded against zero.
                float innerW = Mathf.Max(1f, full.x - PAD_X * 2f);
                var g = bodyText.GetGenerationSettings(new Vector2(innerW, 0f));
                textH = bodyText.cachedTextGeneratorForLayout.GetPreferredHeight(body, g)
                        / Mathf.Max(0.0001f, bodyText.pixelsPerUnit);
            }

            float wantH = top + textH + cap + BOTTOM_CHROME;
            card.sizeDelta = new Vector2(full.x, Mathf.Clamp(wantH, MIN_CARD_H, full.y));
        }

        public void SetBody(string body)
        {
            // Replaces the text only; the card keeps its current height.
            if (bodyText != null) bodyText.text = body ?? string.Empty;
        }

        /// <summary>페이드 아웃 후 꺼진다.</summary>
        public void Close()
        {
            // A coroutine cannot start on an inactive or disabled component, so that case hides at
            // once.
            if (!isActiveAndEnabled) { HideImmediate(); return; }
            if (anim != null) StopCoroutine(anim);
            anim = StartCoroutine(FadeOut());
        }

        /// <summary>
        /// Stays true through the fade-out, and is false right after Open until the first fade-in
        /// step.
        /// </summary>
        public bool IsOpen => group != null && group.alpha > 0f;

        // ================================================================
        //  내부
        // ================================================================

        void Build(string title, string body, string caption, Size size)
        {
            // Resetting to the full preset keeps an earlier shrink from carrying over.
            Vector2 full = (size == Size.Wide) ? SIZE_WIDE : SIZE_STANDARD;

            if (card != null) card.sizeDelta = full;

            if (titleText != null)
            {
                bool hasTitle = !string.IsNullOrEmpty(title);
                titleText.gameObject.SetActive(hasTitle);
                titleText.text = hasTitle ? title : string.Empty;
            }

            if (bodyText != null) bodyText.text = body ?? string.Empty;

            if (captionText != null)
            {
                bool hasCap = !string.IsNullOrEmpty(caption);
                captionText.gameObject.SetActive(hasCap);
                captionText.text = hasCap ? caption : string.Empty;
            }

            FitHeight(title, body, caption, full);
        }

        static void SetButton(Button b, Text label, string text, bool on)
        {
            if (b == null) return;
            // A button shows only when it is on and has a label. A button that is off keeps its
            // old label text.
            b.gameObject.SetActive(on && !string.IsNullOrEmpty(text));
            if (label != null && on) label.text = text;
        }

        void Open()
        {
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            if (group != null)
            {
                group.alpha = 0f;
                group.blocksRaycasts = true;
                group.interactable = true;
            }
            if (anim != null) StopCoroutine(anim);
            anim = StartCoroutine(FadeIn());
        }

        // 버튼을 누르는 순간부터 창은 이미 받는 쪽의 것이 아니다.
        void OnPrimary()
        {
            // Callbacks are cleared and the fade-out started before the callback runs. A callback
            // that calls Show therefore keeps its new callbacks, and its Open stops this fade-out.
            Action cb = onPrimary;
            onPrimary = null;
            onSecondary = null;
            Close();
            cb?.Invoke();
        }

        void OnSecondary()
        {
            Action cb = onSecondary;
            onPrimary = null;
            onSecondary = null;
            Close();
            cb?.Invoke();
        }

        void HideImmediate()
        {
            if (group != null)
            {
                group.alpha = 0f;
                group.blocksRaycasts = false;
                group.interactable = false;
            }
            // A stopped fade-in can leave the scale between 0.96 and 1.
            if (card != null) card.localScale = Vector3.one;
        }

        // 96%에서 정위치로 올라오며 150ms 페이드인, 120ms 페이드아웃.
        const float IN_DURATION  = 0.15f;
        const float OUT_DURATION = 0.12f;
        const float START_SCALE  = 0.96f;

        IEnumerator FadeIn()
        {
            // Unscaled time keeps the fade running while Time.timeScale is 0. With 1 − (1 − u)²,
            // halfway gives alpha 0.75 and scale 0.99. The final values are then set exactly.
            float t = 0f;
            while (t < IN_DURATION)
            {
                t += Time.unscaledDeltaTime;
                float u = Mathf.Clamp01(t / IN_DURATION);
                float e = 1f - (1f - u) * (1f - u);       // ease-out
                if (card != null)
                {
                    float s = Mathf.Lerp(START_SCALE, 1f, e);
                    card.localScale = new Vector3(s, s, 1f);
                }
                if (group != null) group.alpha = e;
                yield return null;
            }
            if (card != null) card.localScale = Vector3.one;
            if (group != null) group.alpha = 1f;
            anim = null;
        }

        IEnumerator FadeOut()
        {
            // Input is cut first so a second press cannot land. The linear fade starts from the
            // current alpha, so a close during fade-in continues from there.
            if (group != null)
            {
                group.blocksRaycasts = false;
                group.interactable = false;
            }
            float t = 0f;
            float a0 = group != null ? group.alpha : 1f;
            while (t < OUT_DURATION)
            {
                t += Time.unscaledDeltaTime;
                float u = Mathf.Clamp01(t / OUT_DURATION);
                if (group != null) group.alpha = Mathf.Lerp(a0, 0f, u);
                yield return null;
            }
            anim = null;
            HideImmediate();
        }
    }
}
