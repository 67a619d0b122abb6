/*
 * Shows a short notice, in the current language, that a feature needs an internet connection.
 * ShowNeedData builds the overlay on first use, fills in the text, sets a hide time and activates
 * it, and Update deactivates it once that time passes.
 */
using UnityEngine;
using UnityEngine.UI;

// Features that need the server: tells the player that a data connection is needed.
// The notice is a small overlay that hides itself after a few seconds.
public class OfflineFeatureNotice : MonoBehaviour
{
    private const float SHOW_SECONDS = 3f;
    /// <summary>
    /// Indexed by ShowNeedData: 0 English, 1 Korean, 2 Japanese, each with one {0} for the feature
    /// name.
    /// </summary>
    private static readonly string[] T_FMT = { "{0} needs an internet connection.", "{0}에는 인터넷 연결이 필요합니다.", "{0}にはインターネット接続が必要です。" };

    private static OfflineFeatureNotice _instance;
    private Text _text;
    private float _hideAt;

    public static bool NoDataConnection
    {
        get { return Application.internetReachability == NetworkReachability.NotReachable; }
    }

    public static void ShowNeedData(string feature)
    {
        if (_instance == null) Build();
        string lang = Lean.Localization.LeanLocalization.currentLanguage;
        // Any other language falls back to English (index 0).
        int i = lang == "Korean" ? 1 : (lang == "Japanese" ? 2 : 0);
        _instance._text.text = string.Format(T_FMT[i], feature);
        // Unscaled time, so the notice still hides while Time.timeScale is 0; a call while it is
        // shown restarts the 3 seconds.
        _instance._hideAt = Time.unscaledTime + SHOW_SECONDS;
        _instance.gameObject.SetActive(true);
    }

    private void Update()
    {
        // An inactive object gets no Update, so this check runs only while the notice is visible.
        if (Time.unscaledTime >= _hideAt) gameObject.SetActive(false);
    }

    private static void Build()
    {
        GameObject go = new GameObject("OfflineFeatureNotice", typeof(RectTransform));
        DontDestroyOnLoad(go);
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 950;
        go.AddComponent<CanvasScaler>();
        GameObject box = new GameObject("Box", typeof(RectTransform));
        box.transform.SetParent(go.transform, false);
        RectTransform rt = box.GetComponent<RectTransform>();
        // Both anchors at one point, horizontally centred and 15% up, so sizeDelta is the box's
        // full 900×80 size.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.15f);
        rt.sizeDelta = new Vector2(900f, 80f);
        box.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
        GameObject label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(box.transform, false);
        RectTransform lrt = label.GetComponent<RectTransform>();
        lrt.anchorMin = Vector2.zero;
        lrt.anchorMax = Vector2.one;
        lrt.sizeDelta = Vector2.zero;
        Text t = label.AddComponent<Text>();
        t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        t.fontSize = 30;
        t.alignment = TextAnchor.MiddleCenter;
        t.color = Color.white;
        // The component sits on the canvas root, so SetActive on it shows or hides the whole
        // overlay.
        _instance = go.AddComponent<OfflineFeatureNotice>();
        _instance._text = t;
    }
}
