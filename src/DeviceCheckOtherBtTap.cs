/*
 * Patches the device-check UI at runtime through static helpers. Each helper first looks up by
 * name the objects it would create, so repeated calls change nothing. EnsureTap and EnsureGear
 * attach click handlers, ShowIosHint and HideIosHint swap the panel's OtherBt Notice for a
 * localized hint, and StyleClose redraws the close button over a generated circle sprite. State
 * persists across calls in static fields: _shownKind records which hint is showing and _circle
 * caches the sprite. DistanceCurve, in the same file, maps a YAcc value to a distance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TalvaTo;

// 기기 확인 창 UI 를 코드로 보강하는 도우미.
// 1. 그래픽에 터치용 Button 을 달거나, 템플릿을 복제해 톱니 버튼을 주입한다.
// 2. OtherBt Notice 자리에 언어별 안내 문구(HINT)를 띄우거나 숨긴다.
// 3. 닫기 버튼을 원형 배경 + X 두 줄로 다시 그린다.
public static class DeviceCheckOtherBtTap
{
    private const string HINT = "OtherBtTapHint";                    // OtherBt Notice 대신 보여 주는 안내 텍스트 오브젝트 이름
    public const int HINT_OTHER_BT = 0;                              // 설정에서 기기 연결 해제 안내
    public const int HINT_BT_ON = 1;                                 // 설정에서 블루투스 켜기 안내
    public const int HINT_FIX_X = 2;                                 // X 항목부터 해결 안내
    public const string GEAR_OTHER_BT = "OtherBt Setting button";
    public const string GEAR_BT = "Bluetooth Setting button";
    private const string CLOSE = "Image";                            // 닫기 버튼 오브젝트 이름
    private const string CLOSE_BG = "CloseDarkBg";
    private const float CLOSE_LIFT = 12f;
    private static Sprite _circle;
    /// <summary>
    /// -1 means no hint is showing, so every kind passed to HideIosHint fails the match and nothing
    /// changes.
    /// </summary>
    private static int _shownKind = -1;

    /// <summary>
    /// Rows are indexed by the HINT_ constants and columns by Lang(), so every row needs exactly
    /// three entries, in English, Korean, Japanese order.
    /// </summary>
    private static readonly string[][] T_IOS_HINT = new string[][]
    {
        new string[] { "Settings > Bluetooth > tap (i) next to the device > Disconnect",
                       "설정 > Bluetooth > 기기 옆 (i) > '연결 해제' 를 눌러 주세요",
                       "設定 > Bluetooth > デバイスの (i) > 「接続解除」をタップしてください" },
        new string[] { "Settings > Bluetooth > turn Bluetooth on",
                       "설정 > Bluetooth 를 켜 주세요",
                       "設定 > Bluetooth をオンにしてください" },
        new string[] { "Please fix the items marked X first. Tap the gear next to each.",
                       "X 표시된 항목을 먼저 해결해 주세요. 옆의 톱니를 누르세요.",
                       "Xの項目を先に解決してください。横の歯車をタップしてください。" },
    };

    // 그래픽에 Button 이 없으면 달아서 탭 핸들러를 연결한다
    public static void EnsureTap(Graphic target, UnityAction onTap)
    {
        // An existing Button means the handler was already attached, so a repeat call adds no
        // second listener. raycastTarget is forced on because the Button only gets clicks that the
        // graphic receives.
        if (target == null || target.GetComponent<Button>() != null) return;
        target.raycastTarget = true;
        Button button = target.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        button.targetGraphic = target;
        button.onClick.AddListener(onTap);
    }

    // 템플릿을 복제해 parent 아래에 톱니 버튼을 한 번만 만든다(기존 클릭 리스너는 새 이벤트로 교체)
    public static void EnsureGear(string gearName, RectTransform template, Transform parent, Vector2 pos, UnityAction onTap)
    {
        if (template == null || parent == null || parent.Find(gearName) != null) return;
        GameObject gear = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        gear.name = gearName;
        gear.SetActive(true);
        ((RectTransform)gear.transform).anchoredPosition = pos;
        Button button = gear.GetComponent<Button>();
        if (button == null) button = gear.AddComponent<Button>();
        // A fresh event drops the listeners cloned from the template, so the gear runs only onTap.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onTap);
    }

    // 지금 보이는 안내가 kind 일 때만 숨기고 원래 OtherBt Notice 를 되살린다
    public static void HideIosHint(GameObject iosPanel, int kind)
    {
        // Checking the kind lets a caller hide its own hint without removing a different hint that
        // another caller showed later.
        if (iosPanel == null || _shownKind != kind) return;
        _shownKind = -1;
        Transform hint = iosPanel.transform.Find(HINT);
        Transform notice = iosPanel.transform.Find("OtherBt Notice");
        if (hint != null) hint.gameObject.SetActive(false);
        if (notice != null) notice.gameObject.SetActive(true);
    }

    // OtherBt Notice 와 같은 자리/글꼴로 안내 텍스트를 만들고(없을 때만) kind 문구를 보여 준다
    public static void ShowIosHint(GameObject iosPanel, int kind)
    {
        if (iosPanel == null || kind < 0 || kind >= T_IOS_HINT.Length) return;
        Transform notice = iosPanel.transform.Find("OtherBt Notice");
        Transform hint = iosPanel.transform.Find(HINT);
        Text noticeText = notice != null ? notice.GetComponent<Text>() : null;
        Text ht = hint != null ? hint.GetComponent<Text>() : null;

        if (ht == null)
        {
            GameObject go = new GameObject(HINT, typeof(RectTransform)) { layer = iosPanel.layer };
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(iosPanel.transform, false);
            RectTransform noticeRt = notice as RectTransform;
            // Copying the notice's anchors, size and position puts the hint exactly in its place.
            // The literal values are used only when the notice is missing.
            rt.anchorMin = noticeRt != null ? noticeRt.anchorMin : new Vector2(0.5f, 0.5f);
            rt.anchorMax = noticeRt != null ? noticeRt.anchorMax : new Vector2(0.5f, 0.5f);
            rt.sizeDelta = noticeRt != null ? noticeRt.sizeDelta : new Vector2(740f, 64f);
            rt.anchoredPosition = noticeRt != null ? noticeRt.anchoredPosition : new Vector2(2f, -130f);
            ht = go.AddComponent<Text>();
            ht.font = noticeText != null ? noticeText.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            ht.fontSize = noticeText != null ? noticeText.fontSize : 24;
            ht.alignment = noticeText != null ? noticeText.alignment : TextAnchor.UpperCenter;
            ht.horizontalOverflow = HorizontalWrapMode.Wrap;
            ht.verticalOverflow = VerticalWrapMode.Overflow;
            ht.color = new Color32(0x9E, 0xFF, 0x00, 0xFF);
            ht.raycastTarget = false;
        }

        ht.text = T_IOS_HINT[kind][Lang()];
        _shownKind = kind;
        ht.gameObject.SetActive(true);
        if (notice != null) notice.gameObject.SetActive(false);
    }

    // 닫기 버튼 이미지를 투명하게 하고 살짝 올린 뒤, 어두운 원형 배경과 X 두 줄을 자식으로 단다(한 번만)
    public static void StyleClose(GameObject panel)
    {
        RectTransform close = panel != null ? panel.transform.Find(CLOSE) as RectTransform : null;
        // The background child also marks the button as already styled, so a second call returns
        // here instead of lifting the button another 12 units.
        if (close == null || close.Find(CLOSE_BG) != null) return;
        Image image = close.GetComponent<Image>();
        if (image == null || close.GetComponent<Button>() == null) return;

        // Only the alpha drops to zero and raycastTarget is untouched, so the invisible image
        // stays the click surface while the new children provide the look.
        image.color = new Color(1f, 1f, 1f, 0f);
        close.anchoredPosition += new Vector2(0f, CLOSE_LIFT);

        Image bg = NewChild(close, CLOSE_BG, close.rect.size, 0f).gameObject.AddComponent<Image>();
        bg.sprite = Circle();
        bg.color = new Color32(0x3A, 0x45, 0x5A, 0xFF);
        bg.raycastTarget = false;

        // For a 60-unit-wide button each stroke is 25.2 by 3 units. Rotating one by 45 and the
        // other by -45 degrees crosses them into an X, which is drawn over the background because
        // the strokes are later siblings.
        float lineLength = close.rect.width * 0.42f;
        for (int i = 0; i < 2; i++)
        {
            Image line = NewChild(close, i == 0 ? "CloseX1" : "CloseX2", new Vector2(lineLength, 3f), i == 0 ? 45f : -45f).gameObject.AddComponent<Image>();
            line.color = Color.white;
            line.raycastTarget = false;
        }
    }

    private static RectTransform NewChild(RectTransform parent, string childName, Vector2 size, float angle)
    {
        RectTransform child = (RectTransform)new GameObject(childName, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform;
        child.SetParent(parent, false);
        Vector2 center = new Vector2(0.5f, 0.5f);
        child.anchorMax = center;
        child.anchorMin = center;
        child.sizeDelta = size;
        child.anchoredPosition = Vector2.zero;
        child.localEulerAngles = new Vector3(0f, 0f, angle);
        return child;
    }

    // 64x64 흰 원(가장자리 부드럽게) 스프라이트를 한 번만 만들어 재사용
    private static Sprite Circle()
    {
        if (_circle != null) return _circle;
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Color32[] pixels = new Color32[64 * 64];
        // Pixel centres sit at whole indices 0 to 63, so 31.5 is the true middle. Alpha is 255 up
        // to a distance of 30.5, 127 at 31 and 0 from 31.5 on, which gives a one-pixel soft edge.
        // A corner pixel, about 44.5 away, is fully clear.
        float center = 31.5f;
        float radius = 31f;
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                byte alpha = (byte)(Mathf.Clamp01(radius - dist + 0.5f) * 255f);
                pixels[y * 64 + x] = new Color32(255, 255, 255, alpha);
            }
        }
        tex.SetPixels32(pixels);
        // No mipmaps are built and the CPU-side pixel copy is released, so the texture cannot be
        // read back afterwards.
        tex.Apply(false, true);
        _circle = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        return _circle;
    }

    private static int Lang()
    {
        // 0 영 / 1 한 / 2 일 — T_IOS_HINT 의 열 순서
        string lang = null;
        try { lang = Lean.Localization.LeanLocalization.currentLanguage; } catch (Exception) { }
        if (string.IsNullOrEmpty(lang)) { try { lang = PlayerPrefs.GetString("LeanLocalization.CurrentLanguage", ""); } catch (Exception) { } }
        // Lean's current language wins, and the saved PlayerPrefs value is read only when that is
        // empty. Errors from either lookup are swallowed, and anything other than Korean or
        // Japanese selects English.
        return lang == "Korean" ? 1 : (lang == "Japanese" ? 2 : 0);
    }
}

public class DistanceCurve : MonoBehaviour
{
    // x 축은 YAcc, y 축은 distance
    public AnimationCurve YDistance;
    public float distance;

    /// <summary>
    /// The result goes into the public distance field rather than being returned, so callers read
    /// distance after the call. A YAcc outside the curve's keys follows the curve's wrap modes.
    /// </summary>
    public void ExpectDistance(float YAcc)
    {
        // YAcc 를 커브에 대입해 거리 계산
        distance = YDistance.Evaluate(YAcc);
    }
}
