using UnityEngine;
using UnityEngine.UI;

// Tells a non-subscriber that the feature or course belongs to the premium subscription.
// Built once on its own DontDestroyOnLoad overlay canvas; Open shows it again with the texts of the
// current language, the button closes it.
public static class PremiumSubscribePrompt
{
    /// <summary>
    /// All three arrays are indexed by Lang(), so each language needs an entry at the same index in
    /// every array.
    /// </summary>
    private static readonly string[] T_TITLE = { "Premium", "프리미엄", "プレミアム" };
    private static readonly string[] T_MSG   = { "This is part of the premium subscription.\nSubscribe to premium to use it.",
                                                 "프리미엄 구독에 포함된 기능입니다.\n프리미엄을 구독하면 사용할 수 있습니다.",
                                                 "プレミアムサブスクリプションの機能です。\nご利用にはプレミアムへの登録が必要です。" };
    private static readonly string[] T_OK    = { "OK", "확인", "OK" };

    private static GameObject _root;
    private static Text _title, _msg, _ok;

    public static void Open()
    {
        // Build runs only when there is no root yet, which also covers a root destroyed from
        // outside. It then recreates all three label references.
        if (_root == null) Build();
        // The texts are set on every Open, so a language switch since the last Open shows without
        // a rebuild.
        int lang = Lang();
        _title.text = T_TITLE[lang];
        _msg.text = T_MSG[lang];
        _ok.text = T_OK[lang];
        _root.SetActive(true);
    }

    private static void Close()
    {
        if (_root != null) _root.SetActive(false);
    }

    // 0 = English, 1 = Korean, 2 = Japanese (Lean's current language).
    private static int Lang()
    {
        string name = Lean.Localization.LeanLocalization.currentLanguage;
        if (name == "Korean") return 1;
        if (name == "Japanese") return 2;
        // Any other name, including null, falls back to English.
        return 0;
    }

    private static void Build()
    {
        _root = new GameObject("PremiumSubscribePrompt", typeof(RectTransform));
        Object.DontDestroyOnLoad(_root);
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 900;
        _root.AddComponent<CanvasScaler>();
        _root.AddComponent<GraphicRaycaster>();

        // Full-screen dim (anchors 0 to 1, zero size). Its Image takes the clicks meant for
        // whatever lies behind the prompt.
        RectTransform dim = Rect("Dim", _root.transform, Vector2.zero, Vector2.one, Vector2.zero);
        dim.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
        RectTransform card = Rect("Card", dim, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(720f, 360f));
        card.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.95f);

        _title = Label("Title", card, new Vector2(0f, 120f), new Vector2(660f, 60f), 40);
        _msg = Label("Message", card, new Vector2(0f, 10f), new Vector2(660f, 140f), 28);
        RectTransform btn = Rect("OkButton", card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(260f, 70f));
        btn.anchoredPosition = new Vector2(0f, -120f);
        btn.gameObject.AddComponent<Image>().color = new Color32(158, 255, 0, 255);
        btn.gameObject.AddComponent<Button>().onClick.AddListener(Close);
        _ok = Label("Text", btn, Vector2.zero, new Vector2(260f, 70f), 30);
        _ok.color = new Color(0.08f, 0.08f, 0.08f, 1f);
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        // false keeps the local anchors and size as set rather than adjusting them for the parent.
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = min;
        rt.anchorMax = max;
        rt.sizeDelta = size;
        return rt;
    }

    private static Text Label(string name, Transform parent, Vector2 pos, Vector2 size, int fontSize)
    {
        RectTransform rt = Rect(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), size);
        rt.anchoredPosition = pos;
        Text t = rt.gameObject.AddComponent<Text>();
        t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        t.fontSize = fontSize;
        t.alignment = TextAnchor.MiddleCenter;
        t.color = Color.white;
        return t;
    }
}
