/*
 * Adds a second way out of the club connection popup: it finds the popup's close button under the
 * UIManager object, takes over its click, and adds its own Exit button that calls the same
 * handler. Update polls every frame. Until the close button, its Button and its PlayMaker proxy
 * are all found, it retries the scene search about once a second. After that it keeps the Exit
 * label, the close icon and the listener swap in step with the popup's visibility. A close
 * requested while the first screen is active shows a prompt on its own overlay canvas, and both
 * prompt choices end by running the popup's original close.
 */
using UnityEngine;
using UnityEngine.UI;

// Adds an "Exit" button to the club connection panel and, when the panel is
// closed while the first screen is shown, opens a localized prompt offering
// to buy a club or to leave. Runs on its own DontDestroyOnLoad object.

public class FirstConnectExitPrompt : MonoBehaviour
{
    private const string CONNECT_UI      = "Popup/ConnectUI";
    private const string PANEL           = "Popup/ConnectUI/Connect_bg";
    private const string CLOSE           = "Popup/ConnectUI/Connect_bg/CloseButton";
    private const string FIRST_SCREEN    = "Popup/HaveClubUI";
    private const string STYLE_CARD      = "Popup/NP Ui/Profile/Info";
    private const string STYLE_TITLE     = "Popup/NP Ui/Profile/Info/Title(Temp)";
    private const string STYLE_BUTTON    = "Popup/NP Ui/Profile/Info/Info/Logout";
    private const string STYLE_BUTTON_TEXT = "Popup/NP Ui/Profile/Info/Info/Logout/Text";
    private const string LINK_KR = "https://talvato.biz/buy_kr";
    private const string LINK_EN = "https://talvato.biz/buy";
    private const string LINK_JP = "https://talvato.biz/buy_jp";
    /// <summary>
    /// Every text table has exactly three entries, so any value Lang() returns (0 to 2) is a valid
    /// index.
    /// </summary>
    private static readonly string[] T_EXIT    = { "Exit", "나가기", "退出" };
    private static readonly string[] T_TITLE   = { "Don't have a club yet?",
                                                   "아직 클럽이 없으신가요?", "クラブをお持ちでない方へ" };
    private static readonly string[] T_MSG     = { "Meet TALVATO AIX,\nthe best personal AI golf swing trainer.",
                                                   "최고의 개인 AI 골프 스윙 연습도구\nTALVATO AIX 를 만나 보세요.",
                                                   "最高のパーソナルAIゴルフスイング練習ツール\nTALVATO AIX をご覧ください。" };
    private static readonly string[] T_BUY     = { "Buy now", "구매하러 가기", "購入する" };
    private static readonly string[] T_LATER   = { "Maybe later", "나중에 하기", "あとで" };

    /// <summary>
    /// Set by Bootstrap so that a second call creates no second object.
    /// </summary>
    private static FirstConnectExitPrompt _instance;
    private Transform _uiRoot, _panel;
    private GameObject _connectUi, _firstScreen;
    private Button _btn;
    private Image _xIcon;
    /// <summary>
    /// _native is a delegate over the proxy's OnClick, built by reflection, and _wrapper points at
    /// OnCloseClick. Both are kept so the same delegates can be removed, added and invoked later.
    /// </summary>
    private UnityEngine.Events.UnityAction _native, _wrapper;
    /// <summary>
    /// _wrapped records that the listener swap is done; _wasOpen holds the popup's visibility from
    /// the previous frame so the open transition is handled once.
    /// </summary>
    private bool _wrapped, _wasOpen;
    private int _activeFrames;
    /// <summary>
    /// Unscaled time before which TryBuild does not search again.
    /// </summary>
    private float _nextFind;
    private GameObject _exitGo;
    private Text _exitText;
    private GameObject _promptRoot;
    private Text _titleText, _msgText, _buyText, _laterText;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        if (_instance != null) return;
        var go = new GameObject("FirstConnectExitPrompt");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<FirstConnectExitPrompt>();
    }

    private void Update()
    {
        // A null _btn means the button was never found or was destroyed with its scene (Unity's
        // overloaded null check). The wrapping state then belongs to a gone button, so it is reset
        // before searching again.
        if (_btn == null) { _wrapped = false; _activeFrames = 0; if (!TryBuild()) return; }
        // While the popup is hidden, clear the open flag and frame count and close any prompt left
        // open, so the next opening runs the setup below again.
        if (!_connectUi.activeInHierarchy) { _wasOpen = false; _activeFrames = 0; if (_promptRoot != null && _promptRoot.activeSelf) Hide(); return; }
        // The Exit button is created lazily, on the first frame the popup is visible, under the
        // panel found by TryBuild.
        if (_exitGo == null) BuildExitButton();
        // On each hidden-to-visible transition the label is relocalized and the close button's
        // icon image is turned off.
        if (!_wasOpen)
        {
            _wasOpen = true;
            _exitText.text = T_EXIT[Lang()];
            if (_xIcon != null) _xIcon.enabled = false;
        }
        // Swap the close button's native listener for ours once the button
        // has been active for two frames.
        if (!_wrapped)
        {
            // Removing _native finds a listener only if it has the same target and method, since
            // delegates compare that way. _wrapped is cleared only when _btn is lost, so the swap
            // happens once per found button.
            if (_btn.gameObject.activeInHierarchy && ++_activeFrames >= 2) { _btn.onClick.RemoveListener(_native); _btn.onClick.AddListener(_wrapper); _wrapped = true; }
            else if (!_btn.gameObject.activeInHierarchy) _activeFrames = 0;    // re-arm on re-show
        }
        // A prompt stays up only while the first screen is active; if that screen goes away, the
        // prompt hides without running the close.
        if (_promptRoot != null && _promptRoot.activeSelf && !FromFirstScreen()) Hide();
    }

    // Retries about once a second until the UI hierarchy exists.
    private bool TryBuild()
    {
        // Unscaled time keeps the one-second throttle running even when the time scale is zero.
        if (Time.unscaledTime < _nextFind) return false;
        _nextFind = Time.unscaledTime + 1f;
        var uiRoot = GameObject.Find("UIManager");
        if (uiRoot == null) return false;
        _uiRoot = uiRoot.transform;
        var connectUi = _uiRoot.Find(CONNECT_UI);
        var close = _uiRoot.Find(CLOSE);
        // _uiRoot and _panel are assigned before the checks below, so a failed attempt can leave
        // them set; success is signalled only by _btn, which is assigned last.
        _panel = _uiRoot.Find(PANEL);
        // The first screen is optional: when it is missing, FromFirstScreen is false and every
        // close goes straight to the native handler.
        var firstScreen = _uiRoot.Find(FIRST_SCREEN);
        if (connectUi == null || close == null || _panel == null) return false;
        var proxy = close.GetComponent<PlayMakerUGuiComponentProxy>();
        // OnClick is looked up whether public or not, then bound below to this proxy instance as a
        // parameterless UnityAction.
        var onClickMethod = typeof(PlayMakerUGuiComponentProxy).GetMethod("OnClick",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Instance);
        var btn = close.GetComponent<Button>();
        if (btn == null || proxy == null || onClickMethod == null) return false;   // scene rewrite moved things
        _connectUi = connectUi.gameObject;
        _firstScreen = firstScreen != null ? firstScreen.gameObject : null;
        var iconTr = close.Find("Image");
        _xIcon = iconTr != null ? iconTr.GetComponent<Image>() : null;
        _native = (UnityEngine.Events.UnityAction)System.Delegate.CreateDelegate(
            typeof(UnityEngine.Events.UnityAction), proxy, onClickMethod);
        _wrapper = OnCloseClick;
        _btn = btn;
        return true;
    }

    private bool FromFirstScreen() { return _firstScreen != null && _firstScreen.activeInHierarchy; }

    /// <summary>
    /// Shared handler for the wrapped close button and the Exit button.
    /// </summary>
    private void OnCloseClick()
    {
        // Outside the first screen the native close runs unchanged.
        if (!FromFirstScreen()) { if (_native != null) _native(); return; }
        Show();
    }

    private void Leave()
    {
        // Common end for both prompt buttons: the prompt is hidden first, then the original close
        // runs.
        Hide();
        if (_native != null) _native();
    }

    private void Buy()
    {
        // Any exception from opening the link is swallowed so that Leave still runs and the popup
        // closes.
        try
        {
            // Prefer the scene's own link object; otherwise open the localized page.
            hyperLink linkCarrier = _uiRoot != null
                ? _uiRoot.GetComponentInChildren<hyperLink>(true) : null;
            // The search includes inactive children and uses the first match.
            if (linkCarrier != null) linkCarrier.goSite();
            else Application.OpenURL(Lang() == 2 ? LINK_JP : (Lang() == 1 ? LINK_KR : LINK_EN));
        }
        catch (System.Exception)
        {
        }
        Leave();
    }

    // 0 = English, 1 = Korean, 2 = Japanese, from Lean's current language or
    // its PlayerPrefs key.
    private static int Lang()
    {
        string name = null;
        try { name = Lean.Localization.LeanLocalization.currentLanguage; }
        catch (System.Exception) { /* Lean not initialized - fall through to PlayerPrefs */ }
        // PlayerPrefs is read only when Lean gives null or empty, with an empty default so a
        // missing key ends at 0.
        if (string.IsNullOrEmpty(name))
        {
            try { name = PlayerPrefs.GetString("LeanLocalization.CurrentLanguage", ""); }
            catch (System.Exception) { name = ""; }
        }
        // Example: "Japanese" yields 2, selecting each table's third entry; an empty name or any
        // other name yields 0.
        if (name == "Korean") return 1;
        if (name == "Japanese") return 2;
        return 0;
    }

    private void Show()
    {
        // The prompt is built on first use, and its texts are set again on every show so a
        // language change since the build is picked up.
        if (_promptRoot == null) BuildPrompt();
        int lang = Lang();
        _titleText.text = T_TITLE[lang];
        _msgText.text   = T_MSG[lang];
        _buyText.text   = T_BUY[lang];
        _laterText.text = T_LATER[lang];
        _promptRoot.SetActive(true);
    }

    private void Hide()
    {
        if (_promptRoot != null) _promptRoot.SetActive(false);
    }

    private Sprite StyleSprite(string path)
    {
        // Borrows a sprite from an existing UI element. A missing path or component gives null,
        // and an Image with no sprite draws as a plain colored rectangle.
        var tr = _uiRoot != null ? _uiRoot.Find(path) : null;
        var img = tr != null ? tr.GetComponent<Image>() : null;
        return img != null ? img.sprite : null;
    }

    private Font StyleFont(string path)
    {
        var tr = _uiRoot != null ? _uiRoot.Find(path) : null;
        var txt = tr != null ? tr.GetComponent<Text>() : null;
        return txt != null ? txt.font : null;
    }

    private Font BodyFont()
    {
        Font font = StyleFont(STYLE_BUTTON_TEXT);
        // Falls back to the engine's built-in font when the borrowed one is missing.
        return font != null ? font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
    }

    private void BuildExitButton()
    {
        // Top-right corner of the connection panel.
        var root = MakeRect(_panel, "FirstConnectExit", new Vector2(1f, 1f), new Vector2(1f, 1f),
            new Vector2(150f, 48f), new Vector2(-46f, -55f));
        root.pivot = new Vector2(1f, 0.5f);
        var img = root.gameObject.AddComponent<Image>();
        img.color = new Color32(58, 69, 90, 255);
        img.sprite = StyleSprite(STYLE_BUTTON);
        var btn = root.gameObject.AddComponent<Button>();
        btn.onClick.AddListener(OnCloseClick);
        // Two bars rotated +45 / -45 degrees form a white cross left of the text.
        for (int i = 0; i < 2; i++)
        {
            // The bars are anchored left-middle at x 30. Turned 45 degrees, the 20-unit bars span
            // about 23 to 37. The text box is 96 wide and centered 20 right of middle, so it
            // covers 47 to 143 and the two do not overlap.
            var b = MakeRect(root, i == 0 ? "X1" : "X2", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(20f, 2.5f), new Vector2(30f, 0f));
            b.localEulerAngles = new Vector3(0, 0, i == 0 ? 45f : -45f);
            var bi = b.gameObject.AddComponent<Image>();
            bi.color = Color.white;
            bi.raycastTarget = false;
        }
        _exitText = MakeText(root, "Text", T_EXIT[Lang()], BodyFont(), 21, FontStyle.Normal,
            new Vector2(0.5f, 0.5f), new Vector2(20f, 0f), new Vector2(96f, 40f));
        _exitText.color = Color.white;
        _exitGo = root.gameObject;
        // New objects start on layer 0; giving the whole subtree the panel's layer keeps it
        // rendered and raycast like the panel.
        SetLayer(_exitGo.transform, _panel.gameObject.layer);
    }

    private static void SetLayer(Transform t, int layer)
    {
        // Recursive so the cross bars and the label get the layer too.
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }

    private void BuildPrompt()
    {
        Sprite cardSprite = StyleSprite(STYLE_CARD);
        Sprite buttonSprite = StyleSprite(STYLE_BUTTON);
        Font body = BodyFont();
        Font title = StyleFont(STYLE_TITLE);
        if (title == null) title = body;
        int lang = Lang();
        Color32 bg = new Color32(39, 46, 62, 220);
        Color32 dark = new Color32(58, 69, 90, 255);
        Color32 accent = new Color32(158, 255, 0, 255); // #9EFF00
        Color32 white = new Color32(255, 255, 255, 255);
        Color32 ink = new Color32(27, 34, 48, 255);

        var canvasGo = new GameObject("FirstConnectExitPromptCanvas");
        // Parenting under this persistent object keeps the prompt across scene loads. It renders
        // as a screen overlay scaled from a 1920x1080 reference, apart from the scene's canvases.
        canvasGo.transform.SetParent(transform, false);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 32761;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        canvasGo.AddComponent<GraphicRaycaster>();
        _promptRoot = canvasGo;

        // Full-screen dim with stretched anchors; clicking it only hides the prompt and does not
        // run the original close.
        var dim = MakeRect(canvasGo.transform, "Dim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        dim.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.78f);
        var dimBtn = dim.gameObject.AddComponent<Button>();
        dimBtn.transition = Selectable.Transition.None;
        dimBtn.onClick.AddListener(Hide);

        // The 766x406 border sits behind the 760x400 panel, leaving a 3-unit frame on each side.
        var border = MakeRect(canvasGo.transform, "Border", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(766, 406), Vector2.zero);
        var borderImg = border.gameObject.AddComponent<Image>();
        borderImg.color = dark;
        borderImg.sprite = cardSprite;
        var panel = MakeRect(canvasGo.transform, "Panel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(760, 400), Vector2.zero);
        var panelImg = panel.gameObject.AddComponent<Image>();
        panelImg.color = bg;
        panelImg.sprite = cardSprite;

        _titleText = MakeText(panel, "Title", T_TITLE[lang], title, 44, FontStyle.Bold,
            new Vector2(0.5f, 1f), new Vector2(0, -78), new Vector2(680, 60));
        _titleText.color = accent;
        _msgText = MakeText(panel, "Message", T_MSG[lang], body, 28, FontStyle.Normal,
            new Vector2(0.5f, 1f), new Vector2(0, -176), new Vector2(680, 96));
        _msgText.color = white;

        // Buttons are anchored to the panel's bottom center at x -132 and +132, 66 up; at 244 wide
        // they leave a 20-unit gap between them.
        _buyText = MakePanelButton(panel, "BuyBtn", T_BUY[lang], body,
            new Vector2(-132, 66), accent, ink, buttonSprite, Buy);
        _laterText = MakePanelButton(panel, "LaterBtn", T_LATER[lang], body,
            new Vector2(132, 66), dark, white, buttonSprite, Leave);

        // Built hidden; Show activates it after setting the texts.
        _promptRoot.SetActive(false);
    }

    private RectTransform MakeRect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 size, Vector2 pos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // Adding a RectTransform replaces the new object's plain Transform.
        var rt = go.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        // With stretched anchors the size is zeroed so the rect exactly fills its anchor area; pos
        // then only offsets it.
        if (anchorMin == anchorMax) rt.sizeDelta = size;
        else rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = pos;
        return rt;
    }

    private Text MakeText(RectTransform parent, string name, string content, Font font, int fontSize,
        FontStyle style, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var rt = MakeRect(parent, name, anchor, anchor, size, pos);
        var text = rt.gameObject.AddComponent<Text>();
        text.font = font;
        text.fontSize = fontSize;
        text.fontStyle = style;
        text.text = content;
        text.alignment = TextAnchor.MiddleCenter;
        // Labels ignore raycasts so clicks reach the Button beneath them.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Returns the label so that Show can relocalize it on each show.
    /// </summary>
    private Text MakePanelButton(RectTransform parent, string name, string label, Font font, Vector2 pos,
        Color bg, Color fg, Sprite sprite, UnityEngine.Events.UnityAction onClick)
    {
        var rt = MakeRect(parent, name, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(244, 68), pos);
        var img = rt.gameObject.AddComponent<Image>();
        img.color = bg;
        img.sprite = sprite;
        var btn = rt.gameObject.AddComponent<Button>();
        btn.onClick.AddListener(onClick);
        var text = MakeText(rt, "Text", label, font, 28, FontStyle.Normal,
            new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(224, 56));
        text.color = fg;
        return text;
    }
}
