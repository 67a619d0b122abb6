/*
 * Creates and manages a runtime "OK" button under an iOS panel. Ensure builds the button, or
 * reuses an existing one, borrowing sprite and font from a styled button found under the other
 * panel's root, and sets a label chosen by the current language. SetReady stores a per-button gate
 * keyed by the button's instance id and recolors it. The click listener reads that gate: when not
 * ready it only calls OnBlocked, otherwise it hides the panel. Ensure must run before SetReady,
 * because SetReady finds the button by name.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using Lean.Localization;

/// <summary>
/// iOS DeviceCheckPopup 하단에 "확인" 버튼을 런타임 생성한다.
///
/// 인증 전(Ready=false)에는 팝업을 닫는 대신 차단 콜백(OnBlocked)을 호출한다.
/// </summary>
public static class IosDeviceCheckConfirm
{
    /// <summary>
    /// Both Ensure and SetReady look up the button by this child name, so every lookup depends on
    /// it.
    /// </summary>
    private const string NAME = "IosCheckConfirm";
    private const string STYLE_BUTTON      = "Popup/NP Ui/Profile/Info/Info/Logout";
    private const string STYLE_BUTTON_TEXT = "Popup/NP Ui/Profile/Info/Info/Logout/Text";
    private static readonly Vector2 POS  = new Vector2(0f, -268f);
    private static readonly Vector2 SIZE = new Vector2(244f, 68f);

    /// <summary>
    /// Indexed by Lang(): 0 is the fallback, 1 is Korean and 2 is Japanese.
    /// </summary>
    private static readonly string[] T_OK = { "OK", "확인", "確認" };

    // 준비됨: 민트 풀채움 + 네이비 글자, 미준비: 반투명 민트
    private static readonly Color32 READY_BG   = new Color32(158, 255, 0, 255);
    private static readonly Color32 READY_TEXT = new Color32(27, 34, 48, 255);
    private static readonly Color32 DIM_BG   = new Color32(158, 255, 0, 60);
    private static readonly Color32 DIM_TEXT = new Color32(158, 255, 0, 130);

    /// <summary>
    /// 확인 버튼의 인증 준비 상태를 설정한다.
    /// ready=false: 누르면 팝업을 닫지 않고 onBlocked만 호출.
    /// </summary>
    public static void SetReady(GameObject host, bool ready, UnityAction onBlocked)
    {
        // If Ensure has not created the button yet, this returns without recording any state.
        var t = host != null ? host.transform.Find(NAME) : null;
        if (t == null) return;
        int id = t.gameObject.GetInstanceID();
        Gate g;
        // The key is the button's instance id, the same id the click listener captured in Build,
        // so state set here is what the listener reads at click time.
        if (!_gates.TryGetValue(id, out g))
        {
            g = new Gate();
            _gates[id] = g;
        }
        g.Ready = ready;
        g.OnBlocked = onBlocked;

        var img = t.GetComponent<Image>();
        var txt = t.GetComponentInChildren<Text>(true);
        if (img != null) img.color = ready ? (Color)READY_BG : DIM_BG;
        if (txt != null) txt.color = ready ? (Color)READY_TEXT : DIM_TEXT;
    }

    private sealed class Gate
    {
        public bool Ready = true;
        public UnityAction OnBlocked;
    }
    /// <summary>
    /// Shared by SetReady and every click listener; a button with no entry behaves as ready and
    /// closes the panel.
    /// </summary>
    private static readonly Dictionary<int, Gate> _gates = new Dictionary<int, Gate>();

    private static T FindComp<T>(Transform root, string path) where T : Component
    {
        var t = root != null ? root.Find(path) : null;
        return t != null ? t.GetComponent<T>() : null;
    }

    /// <summary>
    /// Tries the live language first, then the saved preference; exceptions are swallowed, and any
    /// other code, including null or empty, maps to 0.
    /// </summary>
    private static int Lang()
    {
        string code = null;
        try { code = LeanLocalization.currentLanguage; } catch (System.Exception) { }
        if (string.IsNullOrEmpty(code)) try { code = PlayerPrefs.GetString("LeanLocalization.CurrentLanguage", ""); } catch (System.Exception) { }
        if (code == "Korean") return 1;
        if (code == "Japanese") return 2;
        return 0;
    }

    public static void Ensure(GameObject iosPanel, GameObject panel)
    {
        Ensure(iosPanel, panel, POS);
    }

    public static void Ensure(GameObject iosPanel, GameObject panel, Vector2 pos)
    {
        if (iosPanel == null || panel == null) return;

        // 기존 버튼이 있으면 재사용하고, 글자가 없으면 지우고 다시 만든다
        var existing = iosPanel.transform.Find(NAME);
        // A button without a Text child is destroyed and rebuilt rather than patched.
        var label = existing != null ? existing.GetComponentInChildren<Text>(true) : null;
        if (label == null)
        {
            if (existing != null) Object.Destroy(existing.gameObject);
            label = Build(iosPanel, panel, pos);
        }
        // The label is reassigned on every call, so calling Ensure again picks up a language
        // change.
        if (label != null) label.text = T_OK[Lang()];
    }

    private static Text Build(GameObject iosPanel, GameObject panel, Vector2 pos)
    {
        // Style sources are searched from the root of the panel's hierarchy; if they are not
        // found, the sprite stays default and the built-in font is used.
        var root = panel.transform.root;
        var src = FindComp<Image>(root, STYLE_BUTTON);
        var src2 = FindComp<Text>(root, STYLE_BUTTON_TEXT);

        var go = new GameObject(NAME, typeof(RectTransform));
        go.layer = iosPanel.layer;
        var rt = (RectTransform)go.transform;
        rt.SetParent(iosPanel.transform, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = SIZE;
        rt.anchoredPosition = pos;

        var img = go.AddComponent<Image>();
        img.color = READY_BG;    // 기본은 준비 상태 색, SetReady가 상태에 맞게 전환
        if (src != null) { img.sprite = src.sprite; img.type = src.type; }

        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        // Captured so the listener can find this button's gate without holding a reference to the
        // Gate object.
        int gid = go.GetInstanceID();
        btn.onClick.AddListener(() =>
        {
            Gate g;
            if (_gates.TryGetValue(gid, out g) && !g.Ready)
            {
                // 인증 전: 차단 콜백만 (팝업은 열려 있음)
                if (g.OnBlocked != null) g.OnBlocked();
                return;
            }
            // Hides the panel passed to Ensure, not iosPanel, which is only the button's parent.
            panel.SetActive(false);
        });

        var tgo = new GameObject("Text", typeof(RectTransform)) { layer = iosPanel.layer };
        var trt = (RectTransform)tgo.transform;
        trt.SetParent(rt, false);
        trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 0.5f);
        trt.sizeDelta = new Vector2(224f, 56f);

        var txt = tgo.AddComponent<Text>();
        txt.font = src2 != null ? src2.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        txt.fontSize = 28;
        txt.alignment = TextAnchor.MiddleCenter;
        txt.color = READY_TEXT;  // 버튼 배경과 정합
        // Keeps the label from taking raycasts, so clicks on it still reach the Image that drives
        // the Button.
        txt.raycastTarget = false;
        return txt;
    }
}
