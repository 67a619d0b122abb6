/*
 * A persistent component, hidden in the hierarchy, polls the calibration page for its two result
 * panels. When one of them turns active, the panel is made invisible and non-interactive through a
 * CanvasGroup, and the shared Dialog opens with a localized title, body and Close button. The
 * Dialog's title alignment and primary button placement are centered through reflection. The
 * original values are saved once and restored shortly after a panel closes, but only when both
 * panels are closed. Lost references are searched for again at most once per second.
 */
using System.Reflection;
using Lean.Localization;
using TalvaTo.UI;
using UnityEngine;
using UnityEngine.UI;

// Calibartion End/Error 패널이 켜지면 기존 패널을 보이지 않게 하고 공용 Dialog 로 결과를 보여준다.
// Dialog 의 제목과 버튼은 가운데로 배치하고, 닫힌 뒤에는 원래 배치로 되돌린다.
[DefaultExecutionOrder(10000)]
public class CalibrationResultPanelFit : MonoBehaviour
{
    /// <summary>
    /// Checked at the top of Update. When it is false, the component stops watching panels and
    /// stops running scheduled restores, and leaves any current layout as it is.
    /// </summary>
    public static bool Enabled = true;          // 테스트 토글
    const string PAGE = "Game/MainMenuUI/SettingUI/Background/Setting_Calibration";
    const string DIALOG = "DialogCanvas/Dialog";

    /// <summary>
    /// Per-panel record. path is the child name under PAGE, success selects the title and body, t
    /// and group cache lookups, and shown is the last seen active state, used to detect
    /// transitions.
    /// </summary>
    class Panel
    {
        public string path;
        public bool success;
        public Transform t;
        public bool shown;
        public CanvasGroup group;
    }
    readonly Panel _end = new Panel { path = "Calibartion End", success = true };
    readonly Panel _err = new Panel { path = "Calibartion Error", success = false };

    /// <summary>
    /// Stops Boot from creating a second instance if it runs again.
    /// </summary>
    static CalibrationResultPanelFit _inst;
    Transform _ui;
    Dialog _dialog;
    float _nextFind;

    // 가운데 배치 전의 제목 정렬·버튼 배치를 저장해 두었다가 되돌린다.
    UnityEngine.UI.Text _title;
    RectTransform _btn;
    /// <summary>
    /// True while original values are stored. It stops a second CenterLayout call from saving
    /// already-centered values as the originals.
    /// </summary>
    bool _saved;
    TextAnchor _titleAlign;
    Vector2 _btnMin, _btnMax, _btnPivot, _btnPos;
    /// <summary>
    /// A negative value means no restore is pending. CenterLayout sets it back to -1, so a panel
    /// that reopens within the 0.25s cancels the restore.
    /// </summary>
    float _restoreAt = -1f;             // 배치 되돌림 예정 시각

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if (_inst != null) { return; }
        GameObject go = new GameObject("CalibrationResultPanelFit");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideInHierarchy;
        _inst = go.AddComponent<CalibrationResultPanelFit>();
    }

    void Update()
    {
        if (!Enabled) { return; }

        // 예약 시각이 지났고 두 패널이 모두 닫혀 있으면 원래 배치로 되돌린다.
        if (_restoreAt > 0f && Time.unscaledTime >= _restoreAt && !_end.shown && !_err.shown)
        {
            RestoreLayout();
        }

        // Watch dereferences all three references, so it only runs after Find has filled them in.
        if (_end.t == null || _err.t == null || _dialog == null)
        {
            if (Time.unscaledTime < _nextFind) { return; }
            _nextFind = Time.unscaledTime + 1f;   // 씬 재진입으로 참조가 깨지면 다시 찾는다
            if (!Find()) { return; }
        }
        Watch(_end);
        Watch(_err);
    }

    bool Find()
    {
        GameObject ui = GameObject.Find("UIManager");
        if (ui == null) { return false; }
        _ui = ui.transform;
        Transform page = _ui.Find(PAGE);
        Transform dialog = _ui.Find(DIALOG);
        if (page == null || dialog == null) { return false; }
        _end.t = page.Find(_end.path);
        _err.t = page.Find(_err.path);
        _dialog = dialog.GetComponent<Dialog>();
        return _end.t != null && _err.t != null && _dialog != null;
    }

    void Watch(Panel p)
    {
        // activeInHierarchy also reads false when the page or any parent is hidden, and that
        // counts as the panel closing.
        bool on = p.t.gameObject.activeInHierarchy;
        // Acts only on changes, so the Dialog opens once per activation rather than every frame.
        if (on && !p.shown)
        {
            p.shown = true;
            SetLegacyVisible(p, false);   // 기존 팝업은 값 읽기 용도로만 둔다
            Open(p);
        }
        else if (!on && p.shown)
        {
            p.shown = false;
            SetLegacyVisible(p, true);
            // 열려 있는 Dialog 를 닫고 배치 되돌림을 예약한다
            if (_dialog.IsOpen) { _dialog.Close(); }
            RestoreLayoutSoon();
        }
    }

    void Open(Panel p)
    {
        // 성공 제목은 Success_end 번역 키를 우선 사용
        string title = p.success
            ? Phrase("Success_end", L("캘리브레이션 성공", "Calibration successful", "キャリブレーション成功"))
            : L("캘리브레이션 실패", "Calibration failed", "キャリブレーション失敗");
        string body = p.success
            ? L("클럽 수평 보정값을 저장했습니다.", "Your club's level correction has been saved.", "クラブの水平補正を保存しました。")
            : Message(p.t);
        Transform close = p.t.Find("CloseButton");
        // The Close callback schedules the restore, then clicks the panel's own CloseButton so its
        // existing handlers run. Without that button, it deactivates the panel directly.
        _dialog.Show(title, body, L("닫기", "Close", "閉じる"), () =>
        {
            RestoreLayoutSoon();
            Button cb = close != null ? close.GetComponent<Button>() : null;
            if (cb != null) { cb.onClick.Invoke(); }
            else { p.t.gameObject.SetActive(false); }
        }, null, Dialog.Size.Standard);

        CenterLayout();
    }

    void CenterLayout()
    {
        try
        {
            // titleText and primary are private Dialog fields. If either is missing, the method
            // returns without changing anything.
            const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
            System.Type type = typeof(Dialog);
            _title = type.GetField("titleText", F)?.GetValue(_dialog) as UnityEngine.UI.Text;
            Button primary = type.GetField("primary", F)?.GetValue(_dialog) as Button;
            _btn = primary != null ? primary.transform as RectTransform : null;
            if (_title == null || _btn == null) { return; }

            if (!_saved)
            {
                _titleAlign = _title.alignment;
                _btnMin = _btn.anchorMin;
                _btnMax = _btn.anchorMax;
                _btnPivot = _btn.pivot;
                _btnPos = _btn.anchoredPosition;
                _saved = true;
            }
            _restoreAt = -1f;

            _title.alignment = TextAnchor.MiddleCenter;
            // Both x anchors collapse to 0.5 and the x position becomes 0, which puts the button's
            // pivot at the horizontal center. The y values are taken from the saved originals.
            _btn.anchorMin = new Vector2(0.5f, _btnMin.y);
            _btn.anchorMax = new Vector2(0.5f, _btnMax.y);
            _btn.pivot = new Vector2(0.5f, _btnPivot.y);
            _btn.anchoredPosition = new Vector2(0f, _btnPos.y);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[CalibrationResultPanelFit] center: " + e.Message);
        }
    }

    // 0.25초 뒤 배치를 되돌리도록 예약한다
    void RestoreLayoutSoon()
    {
        _restoreAt = Time.unscaledTime + 0.25f;
    }

    void RestoreLayout()
    {
        _restoreAt = -1f;
        if (!_saved || _title == null || _btn == null) { return; }
        _title.alignment = _titleAlign;
        _btn.anchorMin = _btnMin;
        _btn.anchorMax = _btnMax;
        _btn.pivot = _btnPivot;
        _btn.anchoredPosition = _btnPos;
        // Clearing the flag lets the next CenterLayout save fresh originals.
        _saved = false;
    }

    // 본문 = 패널 안의 활성 텍스트 중 닫기 버튼이 아닌 첫 번째 것(번역이 있으면 번역문)
    static string Message(Transform panel)
    {
        // Scans only direct children, in order. The first active non-CloseButton child that has a
        // Text component supplies the body.
        foreach (Transform ch in panel)
        {
            if (!ch.gameObject.activeSelf || ch.name == "CloseButton") { continue; }
            UnityEngine.UI.Text tx = ch.GetComponent<UnityEngine.UI.Text>();
            if (tx == null) { continue; }

            string key = ch.GetComponent<Lean.Localization.LeanLocalizedText>() != null
                       ? Phrase(ch.GetComponent<Lean.Localization.LeanLocalizedText>().TranslationName, null)
                       : null;
            if (string.IsNullOrEmpty(key)) { key = tx.text; }
            // Example: "'Error\r\n'" trims to "Error\r\n" after the quotes are removed, then
            // becomes "Error\n" once the CR is stripped.
            return (key ?? "").Trim().Trim('\'').Replace("\r", "");
        }
        return "";
    }

    // 오브젝트를 끄지 않고 CanvasGroup 으로 보이기·입력만 막는다.
    void SetLegacyVisible(Panel p, bool visible)
    {
        // Reuses an existing CanvasGroup or adds one. Either way, it is cached on the Panel.
        if (p.group == null)
        {
            p.group = p.t.GetComponent<CanvasGroup>();
            if (p.group == null) { p.group = p.t.gameObject.AddComponent<CanvasGroup>(); }
        }
        p.group.alpha = visible ? 1f : 0f;
        p.group.blocksRaycasts = visible;
        p.group.interactable = visible;
    }

    static string Phrase(string key, string fallback)
    {
        try
        {
            // Any exception or empty result falls through to the fallback, which may be null.
            string text = Lean.Localization.LeanLocalization.GetTranslationText(key, null, true);
            if (!string.IsNullOrEmpty(text)) { return text; }
        }
        catch { }
        return fallback;
    }

    static string L(string ko, string en, string ja)
    {
        // Only "Korean" and "Japanese" are recognized. Any other value, or a failed read, gives
        // English.
        string lang = "";
        try { lang = Lean.Localization.LeanLocalization.CurrentLanguage; } catch { }
        if (lang == "Korean") { return ko; }
        if (lang == "Japanese") { return ja; }
        return en;
    }
}
