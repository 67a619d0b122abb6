/*
 * Mirrors a legacy window onto a Dialog by polling. Each Update compares
 * legacyWindow.activeInHierarchy with the shown flag, opening the Dialog when the window turns on
 * and closing it when it turns off. The legacy object stays active and is only made transparent
 * and unclickable through a CanvasGroup. Open builds the text from translation keys, fixed
 * overrides and the legacy Text components, and routes the Dialog's buttons to the legacy buttons'
 * onClick.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.UI
{
    /// <summary>
    /// 기존 창(옛 GameObject)이 켜질 때 새 Dialog 가 뜨도록 연결한다.
    /// 옛 창은 지우지 않으므로 FSM·Find 가 참조하는 것이 그대로 산다.
    /// </summary>
    [DisallowMultipleComponent]
    public class DialogBridge : MonoBehaviour
    {
        [Header("연결")]
        [SerializeField] private Dialog dialog;

        [Tooltip("FSM 이 켜고 끄는 옛 창. 이게 켜지면 Dialog 를 띄운다")]
        [SerializeField] private GameObject legacyWindow;

        [Header("문구를 가져올 곳 (비우면 아래 고정값을 쓴다)")]
        [SerializeField] private Text titleSource;
        [SerializeField] private Text bodySource;

        [Header("덮어쓸 문구 (비우면 옛 것을 그대로)")]
        [SerializeField] private string titleOverride = "";
        [SerializeField] private string bodyOverride = "";
        [SerializeField] private string primaryLabelOverride = "";
        [SerializeField] private string secondaryLabelOverride = "";
        [SerializeField] private string caption = "";

        [Header("Lean 번역 키로 덮어쓰기 (위 고정 문자열보다 우선)")]
        [SerializeField] private string bodyPhrase = "";
        [SerializeField] private string primaryLabelPhrase = "";
        [SerializeField] private string secondaryLabelPhrase = "";

        [Tooltip("옛 창을 시각적으로 감춘다. 끄면 옛 창과 Dialog 가 같이 보인다 (비교용)")]
        [SerializeField] private bool hideLegacy = true;

        [Header("버튼 — 누르면 이 버튼의 onClick 을 그대로 호출한다")]
        [SerializeField] private Button primarySource;
        [Tooltip("없으면 확인 버튼 하나짜리로 뜬다")]
        [SerializeField] private Button secondarySource;

        [Header("규격")]
        [SerializeField] private Dialog.Size size;

        [Header("창 안에서 따로 켜지는 오류 문구 (없으면 비워둔다)")]
        [Tooltip("이게 켜지면 본문을 아래 글로 바꾼다. 회원탈퇴 실패 안내처럼 창 내부에서 켜지는 것")]
        [SerializeField] private GameObject errorWatch;
        [SerializeField] private Text errorSource;

        [Header("되돌릴 수 없는 동작 — 한 번 더 묻기")]
        [SerializeField] private bool confirmTwice = false;

        [Tooltip("2차 본문의 Lean 번역 키")]
        [SerializeField] private string confirmBodyPhrase = "";

        [Tooltip("2차 확인 버튼 라벨의 Lean 번역 키 (비우면 1차와 같은 라벨)")]
        [SerializeField] private string confirmPrimaryPhrase = "";

        /// <summary>
        /// errorShown keeps the last errorWatch state, so the body is rewritten only when that
        /// state flips.
        /// </summary>
        bool shown;
        bool errorShown;
        int step; // 0=1차, 1=2차

        void Update()
        {
            if (dialog == null || legacyWindow == null) return;
            bool now = legacyWindow.activeInHierarchy;

            if (now && !shown)
            {
                // Each fresh opening starts again at the first confirmation step and forgets any
                // earlier error state.
                shown = true; errorShown = false; step = 0;
                SetLegacyVisible(false);
                Open();
            }
            else if (!now && shown)
            {
                shown = false; errorShown = false;
                SetLegacyVisible(true);
                dialog.Close();
            }

            // The error text is used only while errorWatch is active and errorSource has non-empty
            // text. Otherwise the body returns to bodyPhrase's translation, else bodyOverride or
            // bodySource text.
            if (shown && errorWatch != null)
            {
                bool errNow = errorWatch.activeInHierarchy;
                if (errNow != errorShown)
                {
                    errorShown = errNow;
                    string normal = Translate(bodyPhrase);
                    if (string.IsNullOrEmpty(normal)) normal = Pick(bodyOverride, bodySource);
                    dialog.SetBody(errNow && errorSource != null && !string.IsNullOrEmpty(errorSource.text)
                        ? errorSource.text : normal);
                }
            }
        }

        void OnDisable()
        {
            // Without this, disabling the bridge while open would leave the legacy window
            // transparent and unclickable.
            if (shown) { shown = false; SetLegacyVisible(true); if (dialog != null) dialog.Close(); }
        }

        void Open()
        {
            // Title precedence is titleOverride, then the translated LeanLocalizedText key on
            // titleSource, then titleSource.text. Body follows the same order, with bodyPhrase's
            // translation above all of them.
            string title = Pick(titleOverride, titleSource);
            string body = Pick(bodyOverride, bodySource);

            if (string.IsNullOrEmpty(titleOverride)) { string lt = LocalizedOf(titleSource); if (!string.IsNullOrEmpty(lt)) title = lt; }
            if (string.IsNullOrEmpty(bodyOverride)) { string lb = LocalizedOf(bodySource); if (!string.IsNullOrEmpty(lb)) body = lb; }

            string primary = Pick(primaryLabelOverride, LabelOf(primarySource));
            string secondary = Pick(secondaryLabelOverride, LabelOf(secondarySource));

            string phraseBody = Translate(bodyPhrase);
            if (!string.IsNullOrEmpty(phraseBody)) body = phraseBody;
            string phrasePrimary = Translate(primaryLabelPhrase);
            if (!string.IsNullOrEmpty(phrasePrimary)) primary = phrasePrimary;
            string phraseSecondary = Translate(secondaryLabelPhrase);
            if (!string.IsNullOrEmpty(phraseSecondary)) secondary = phraseSecondary;

            Button primary0 = primarySource, secondary0 = secondarySource;

            // On the second step, non-empty confirmBodyPhrase or confirmPrimaryPhrase translations
            // replace the body or primary label. Empty keys keep the first-step text.
            if (confirmTwice && step == 1)
            {
                string b2 = Translate(confirmBodyPhrase);
                if (!string.IsNullOrEmpty(b2)) body = b2;
                string p2 = Translate(confirmPrimaryPhrase);
                if (!string.IsNullOrEmpty(p2)) primary = p2;
            }

            // With confirmTwice, the first press only sets step to 1 and re-runs Open to show the
            // second-step text. The legacy primary button fires on the press made at step 1, or
            // directly when confirmTwice is off.
            Action a1 = confirmTwice && step == 0
                ? () => { step = 1; Open(); }
                : (Action)(() => Fire(primary0));

            // Two buttons are shown only when a secondary source exists and its label resolved to
            // non-empty text.
            if (secondary0 != null && !string.IsNullOrEmpty(secondary))
                dialog.Show(title, body, primary, a1, secondary, () => Fire(secondary0), NullIfEmpty(caption), size);
            else
                dialog.Show(title, body, primary, a1, NullIfEmpty(caption), size);
        }

        static string Translate(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            // Any exception from the lookup becomes "", which callers treat as no translation and
            // fall back.
            try { return Lean.Localization.LeanLocalization.GetTranslationText(key, null, true); }
            catch { return ""; }
        }

        static string LocalizedOf(Text src)
        {
            if (src == null) return "";
            // Only a LeanLocalizedText on the same object is used, and its key is translated in
            // place of the Text's content.
            var l = src.GetComponent<Lean.Localization.LeanLocalizedText>();
            return l != null ? Translate(l.TranslationName) : "";
        }

        static void Fire(Button b) { if (b != null) b.onClick.Invoke(); }

        void SetLegacyVisible(bool visible)
        {
            if (!hideLegacy || legacyWindow == null) return;
            if (legacyGroup == null)
            {
                legacyGroup = legacyWindow.GetComponent<CanvasGroup>();
                if (legacyGroup == null) legacyGroup = legacyWindow.AddComponent<CanvasGroup>();
            }
            legacyGroup.alpha = visible ? 1f : 0f;
            // Alpha alone would leave the invisible window catching taps, so raycasts and
            // interaction switch with it.
            legacyGroup.blocksRaycasts = visible;
            legacyGroup.interactable = visible;
        }

        CanvasGroup legacyGroup;

        static Text LabelOf(Button b) { return b != null ? b.GetComponentInChildren<Text>(true) : null; }

        static string Pick(string over, Text src)
        {
            // Example: over "" and src.text "OK" gives "OK". When both are missing the result is
            // "" rather than null.
            if (!string.IsNullOrEmpty(over)) return over;
            return src != null && src.text != null ? src.text : string.Empty;
        }

        static string NullIfEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }
    }
}
