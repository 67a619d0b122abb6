/*
 * Replaces the soft keyboard for digit-only input with a keypad built at runtime. OnEnable makes
 * the target InputField non-interactable and builds the panel once under the root canvas: ten
 * digit keys, a backspace key and a submit key. OnDisable hides the panel and restores the field.
 * OnDestroy removes the panel, which lives outside this object's hierarchy. Digit and backspace
 * keys edit target.text directly, and the submit key invokes submitButton's onClick.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.UI
{
    /// <summary>
    /// 숫자 키패드. 숫자만 들어가는 입력칸에서 소프트 키보드 대신 쓴다.
    /// 문자를 받는 칸(이메일·비밀번호 등)에는 붙이지 않는다.
    /// </summary>
    [DisallowMultipleComponent]
    public class NumericKeypad : MonoBehaviour
    {
        [Header("연결")]
        [Tooltip("값을 넣을 입력칸")]
        [SerializeField] private InputField target;

        [Tooltip("체크 키를 누르면 이 버튼을 누른 것과 같게 한다(인증요청·인증 등). 비워도 된다")]
        [SerializeField] private Button submitButton;

        [Header("배치 — 화면 아래 (6열 2줄)")]
        [Tooltip("화면 아래에서 띄울 거리")]
        [SerializeField] private float bottomMargin = 28f;
        [Tooltip("좌우 최소 여백. 화면이 좁으면 키를 이 여백에 맞춰 줄인다")]
        [SerializeField] private float sideMargin = 40f;

        [Tooltip("키 하나의 크기")]
        [SerializeField] private Vector2 keySize = new Vector2(100f, 88f);
        [SerializeField] private float gap = 18f;
        [Tooltip("숫자 열과 ⌫·✓ 열 사이에 더 주는 간격")]
        [SerializeField] private float actionGap = 20f;
        [Tooltip("⌫·✓ 키의 가로 폭 (숫자 키보다 넓게)")]
        [SerializeField] private float actionKeyWidth = 150f;

        const int COLS = 6;
        const int ROWS = 2;

        static readonly Color FILL = new Color32(0x27, 0x2e, 0x3e, 0xdc);
        static readonly Color STROKE = new Color32(0x3a, 0x45, 0x5a, 0xff);
        static readonly Color KEY = new Color32(0x3a, 0x45, 0x5a, 0xff);
        static readonly Color KEY_TXT = new Color32(0xff, 0xff, 0xff, 0xff);
        static readonly Color BACKSP = new Color32(0x2f, 0x37, 0x49, 0xff);
        static readonly Color SUB = new Color32(0x9a, 0xa3, 0xb2, 0xff);
        static readonly Color PRIMARY = new Color32(0x34, 0xb9, 0x72, 0xff);

        // === 앱 기본 창과 같은 둥근 모서리 ===
        // 9-슬라이스라 어떤 크기로 줄여도 모서리가 안 부서진다.
        [Header("모양 — 앱 기본 창과 같은 둥근 모서리")]
        [Tooltip("판·키에 쓰는 9-슬라이스 둥근 스프라이트(유니티 내장 UISprite). 비우면 예전처럼 각진 사각형")]
        [SerializeField] private Sprite roundSprite;
        const float PANEL_CORNER = 0.45f;
        const float KEY_CORNER = 0.7f;

        RectTransform panel;
        bool wasInteractable;
        Selectable.Transition wasTransition;
        bool patched;

        void OnEnable()
        {
            // 입력칸이 포커스를 받아 소프트 키보드를 띄우지 않도록 막는다.
            PatchTarget();
            if (panel == null) Build();
            if (panel != null) panel.gameObject.SetActive(true);
        }

        void OnDisable()
        {
            if (panel != null) panel.gameObject.SetActive(false);
            RestoreTarget();
        }

        void OnDestroy()
        {
            // The panel is parented under the root canvas, not this object, so without this it
            // would outlive the component.
            if (panel != null) Destroy(panel.gameObject);
        }

        void PatchTarget()
        {
            // The patched guard stops a second enable from recording the already-disabled state as
            // the original to restore.
            if (target == null || patched) return;
            wasInteractable = target.interactable;
            wasTransition = target.transition;
            target.transition = Selectable.Transition.None;
            // Non-interactable stops focus and the soft keyboard. Transition None keeps the field
            // from switching to its disabled look.
            target.interactable = false;
            patched = true;
        }

        void RestoreTarget()
        {
            if (target == null || !patched) return;
            target.interactable = wasInteractable;
            target.transition = wasTransition;
            patched = false;
        }

        // === 입력 ===

        void Type(string digit)
        {
            if (target == null) return;
            string cur = target.text ?? "";
            // A characterLimit of 0 means no limit. With a limit of 6, "12345" becomes "123456"
            // and further digits are dropped.
            if (target.characterLimit > 0 && cur.Length >= target.characterLimit) return;
            target.text = cur + digit;
        }

        void Backspace()
        {
            if (target == null) return;
            string cur = target.text;
            if (string.IsNullOrEmpty(cur)) return;
            // Removes only the last character; empty or null text is left as it is.
            target.text = cur.Substring(0, cur.Length - 1);
        }

        void Submit()
        {
            // Without submitButton the check key does nothing.
            if (submitButton != null) submitButton.onClick.Invoke();
        }

        // === 생성 ===

        void Build()
        {
            // 글꼴은 입력칸의 것을 먼저 쓰고, 없으면 화면의 다른 Text 글꼴, 그것도 없으면 내장 글꼴을 쓴다.
            Font keyFont = null;
            if (target != null && target.textComponent != null) keyFont = target.textComponent.font;
            if (keyFont == null)
            {
                var any = Object.FindObjectOfType<Text>();
                if (any != null) keyFont = any.font;
            }
            if (keyFont == null) keyFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Transform root = transform;
            Canvas canvas = GetComponentInParent<Canvas>();
            // The panel goes under the root canvas so this object's parents don't lay it out or
            // clip it. With no canvas it falls back to this transform.
            if (canvas != null) root = canvas.rootCanvas != null ? canvas.rootCanvas.transform : canvas.transform;

            // 설계 좌표를 전부 s 배 해 캔버스 폭에 맞춘다. 들어맞지 않을 때만 줄인다.
            const float KEY_PAD = 20f; // 키 안쪽 여백(좌우 각각)
            var rt = root as RectTransform;
            // A root without a RectTransform is treated as 1920 units wide.
            float canvasW = rt != null ? rt.rect.width : 1920f;

            float avail = canvasW - sideMargin * 2f;
            float designW = keySize.x * 5f + actionKeyWidth + gap * 5f + actionGap + KEY_PAD * 2f;
            // The scale only ever shrinks. With the defaults, designW = 5·100 + 150 + 5·18 + 20 +
            // 2·20 = 800. On a 1920-wide canvas avail is 1840, so s = 1; on a 720-wide one avail
            // is 640, so s = 0.8 for every key, gap and padding.
            float s = (designW > avail && designW > 1f) ? (avail / designW) : 1f;

            float kw = keySize.x * s, kh = keySize.y * s, g = gap * s;
            float pad = KEY_PAD * s, agap = actionGap * s, awid = actionKeyWidth * s;
            // panelW excludes padding. At s = 1 it is 760 and panelH is 2·88 + 18 = 194, and the
            // panel rect adds pad on each side for 800 by 234.
            float panelW = kw * 5f + awid + g * 5f + agap;
            float panelH = kh * 2f + g * 1f;

            panel = NewRect(root, "Keypad", new Vector2(panelW + pad * 2f, panelH + pad * 2f));
            // Bottom-centre anchor and pivot make bottomMargin the lift of the panel's bottom edge
            // above the canvas bottom.
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0f);
            panel.pivot = new Vector2(0.5f, 0f);
            panel.anchoredPosition = new Vector2(0f, bottomMargin);
            panel.localScale = Vector3.one;

            AddImage(panel, STROKE, PANEL_CORNER);
            // 같은 부모 안에서 맨 앞에 그린다.
            panel.SetAsLastSibling();

            var border = NewRect(panel, "KeypadBorder", Vector2.zero);
            border.anchorMin = Vector2.zero; border.anchorMax = Vector2.one;
            // The fill is inset 3 units on each side over the panel's stroke colour and drawn
            // behind the keys, so only a 3-unit rim shows.
            border.offsetMin = new Vector2(3, 3); border.offsetMax = new Vector2(-3, -3);
            AddImage(border, FILL, PANEL_CORNER);
            border.SetAsFirstSibling();

            string[] labels = { "1", "2", "3", "4", "5", "⌫", "6", "7", "8", "9", "0", "✓" };
            // Key positions are relative to the panel centre, so the key area starts at -panelW/2.
            float left = -panelW * 0.5f;

            for (int i = 0; i < labels.Length; i++)
            {
                // Twelve labels fill two rows of six. Indices 5 and 11 fall in the last column and
                // become the wider backspace and submit keys.
                int col = i % COLS, row = i / COLS;
                bool action = (col == COLS - 1);
                float cw = action ? awid : kw;
                // Example at s = 1: "1" centres at -380 + 50 = -330, and the action keys at -380 +
                // 5·118 + 20 + 75 = 305, so their right edge meets +380.
                float cx = action
                    ? left + (kw + g) * 5f + agap + awid * 0.5f
                    : left + (kw + g) * col + kw * 0.5f;
                // At s = 1, row 0 sits at +53 and row 1 at -53, half of kh + g either side of the
                // centre.
                float cy = (0.5f - row) * (kh + g);
                string label = labels[i];
                Color bg = label == "✓" ? PRIMARY : label == "⌫" ? BACKSP : KEY;
                MakeKey(panel, label, keyFont, new Vector2(cx, cy), new Vector2(cw, kh), bg, label);
            }
        }

        void MakeKey(RectTransform parent, string name, Font font, Vector2 pos, Vector2 size, Color bg, string label)
        {
            var key = NewRect(parent, "Key_" + name, size);
            key.anchorMin = key.anchorMax = new Vector2(0.5f, 0.5f);
            key.pivot = new Vector2(0.5f, 0.5f);
            key.anchoredPosition = pos;
            AddImage(key, bg, KEY_CORNER);

            var btn = key.gameObject.AddComponent<Button>();
            var cb = btn.colors;
            cb.highlightedColor = new Color(1, 1, 1, 0.10f) + bg;
            cb.pressedColor = bg * 0.82f;
            cb.fadeDuration = 0.06f;
            btn.colors = cb;

            // The listener is chosen by label: ✓ submits, ⌫ deletes, and any other label types
            // itself.
            string cap = label;
            if (cap == "✓") btn.onClick.AddListener(Submit);
            else if (cap == "⌫") btn.onClick.AddListener(Backspace);
            else btn.onClick.AddListener(() => Type(cap));

            var txtGo = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            txtGo.transform.SetParent(key, false);
            var trt = txtGo.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            var t = txtGo.GetComponent<Text>();
            t.font = font;
            // Font size follows key height: 88 · 0.52 = 45.76, rounded to 46 at s = 1.
            t.fontSize = Mathf.RoundToInt(size.y * 0.52f);
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = label == "⌫" ? SUB : KEY_TXT;
            t.text = label;
            t.raycastTarget = false;
        }

        static RectTransform NewRect(Transform parent, string name, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// 둥근 모서리 스프라이트를 쓰면 그것으로 그린다(9-슬라이스).
        /// 스프라이트가 없으면 예전처럼 단색 사각형.
        /// </summary>
        void AddImage(RectTransform rt, Color c, float cornerMul)
        {
            var go = rt.gameObject;
            if (go.GetComponent<CanvasRenderer>() == null) go.AddComponent<CanvasRenderer>();
            var img = go.AddComponent<Image>();
            img.color = c;
            if (roundSprite != null)
            {
                img.sprite = roundSprite;
                img.type = Image.Type.Sliced;
                // A lower pixelsPerUnitMultiplier draws the sliced corners larger, so the panel's
                // 0.45 rounds more than the keys' 0.7. Without roundSprite the Image stays a plain
                // rectangle.
                img.pixelsPerUnitMultiplier = cornerMul;
            }
        }

    }
}
