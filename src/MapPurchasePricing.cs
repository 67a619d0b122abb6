using Lean.Localization;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 맵 구매 창의 구매 정보와 결제 방식 버튼.
///
/// 창이 켜져 있는 동안 Refresh로 보유 크레딧과 가격 줄을 갱신하고, 결제 방식 버튼(구독/영구)을
/// 배치하며, 보유값에 따라 창의 PlayMaker FSM을 "Have Credit" 또는 "Buy Credit"으로 보낸다.
/// </summary>
public static class MapPurchasePricing {

    // ── 배치 차원
    private const float HOLD_RIGHT   = 352f;   // 보유값 줄 오른쪽 끝
    private const float HOLD_W   = 460f;
    private const float HOLD_H   =  30f;
    private const float ROW_Y    = -121f;   // 가격 줄 중심 (버튼 공용)
    private const float PRICE_H  =  36f;
    private const float BTN_H    =  42f;
    private const float BTN_W    = 300f;
    private const float BTN_GAP  =  16f;    // 두 버튼 가운데 틈

    // ── 폰트. 맵 이름 글꼴 크기에 비율을 곱해 FONT_MIN~FONT_MAX로 자른다.
    private const float PRICE_FONT_SCALE = 1.0f;
    private const float HOLD_FONT_SCALE  = 0.76f;
    private const float BTN_FONT_SCALE   = 0.88f;
    private const int   FONT_MIN         = 14;
    private const int   FONT_MAX         = 40;

    // ── 구매 직후 라우팅을 미루는 시간(초)
    private const float ROUTE_QUIET = 8f;

    // ── 색
    private static readonly Color ACCENT     = new Color32(158, 255, 0, 255);
    private static readonly Color BTN_DARK   = new Color(0.08f, 0.08f, 0.08f, 0.75f);
    private static readonly Color TEXT_DARK  = new Color(0.08f, 0.08f, 0.08f, 1f);
    private static readonly Color TEXT_PRICE = Color.white;
    private static readonly Color TEXT_HOLD  = new Color(0.35f, 0.35f, 0.35f, 1f);
    private static readonly Color TEXT_SHORT = new Color(0.86f, 0.2f, 0.16f, 1f);

    // ── 행 문구
    private static readonly string[] OPT_SUB     = { "1 sub credit · 30 days", "구독 크레딧 1개 · 30일", "サブスククレジット1 · 30日" };
    private static readonly string[] OPT_PERM    = { "2 credits · 1 year",     "크레딧 2개 · 1년",       "クレジット2 · 1年" };
    private static readonly string[] OPT_PREMIUM = { "1 credit · 30 days",     "크레딧 1개 · 30일",       "クレジット1 · 30日" };
    private static readonly string[] SHORT       = { "Not enough credits",     "크레딧이 부족합니다",     "クレジットが不足しています" };
    private static readonly string[] HOLD_FMT    = { "Credits {0} · Subscription credits {1} (this month)",
                                                     "크레딧 {0} · 구독 크레딧 {1}(이번 달)",
                                                     "クレジット {0} · サブスククレジット {1}（今月）" };
    private static readonly string[] LICENSE_30  = { "30 day license", "30일간 사용 가능", "30日間利用可能" };

    // ── 결제 방식
    public const string PAY_SUB  = "sub";
    public const string PAY_PERM = "perm";

    /// <summary>직전 맵 구매 시각(unscaledTime).</summary>
    public static float LastPurchaseAt = -100f;
    /// <summary>이 창에서 사용자가 방식 버튼을 직접 누른 적이 있나.</summary>
    private static bool _userPicked;
    /// <summary>지금 창에 반영된 맵 코드/방식.</summary>
    private static string _shownCode;
    private static string _shownPay;
    public static string SelectedPay = PAY_SUB;

    // ── 창/대상 (Refresh가 매번 갱신, Pick/OnShortage가 재사용)
    private static Transform _ui;
    private static DynamoDB.ddbManager _ddb;
    private static string _code;
    private static int _lang;

    // ── 생성한 UI 요소
    private static RectTransform _priceRT;
    private static RectTransform _holdRT;
    private static Text _priceText;
    private static Text _holdText;
    private static Text _licText;
    private static Color _licColor = Color.white;
    private static OptBtn _btnSub;
    private static OptBtn _btnPerm;

    private class OptBtn
    {
        public GameObject    go;
        public RectTransform rt;
        public Image         img;
        public Text          txt;
    }

    /// <summary>맵 이름 줄의 세로 중심(bg 로컬).</summary>
    private static float _mapRowY = 196f;
    /// <summary>가격 줄/버튼 묶음의 가로 중심(bg 로컬). No Btn·Yes Btn 중점으로 측정.</summary>
    private static float _btnCenterX = -7f;

    public static void Note(string msg)
    {
        Notes.Add(Time.unscaledTime.ToString("F1") + " " + msg);
        // Only the newest 40 notes are kept; the oldest is dropped first.
        if (Notes.Count > 40) Notes.RemoveAt(0);
    }

    /// <summary>진단용 로그(최근 40개).</summary>
    public static readonly List<string> Notes = new List<string>();
    public static string LastNote
    {
        get { return Notes.Count > 0 ? Notes[Notes.Count - 1] : null; }
    }

    /// <summary>계정 로그인 여부 캐시.</summary>
    public static bool SignedIn = true;

    // ------------------------------------------------------------------
    // 결제 규칙
    // ------------------------------------------------------------------

    /// <summary>Premium 맵 코드인가.</summary>
    public static bool IsPremium(string code)
    {
        return PremiumGate.IsPremiumCode(code);
    }

    /// <summary>결제 방식에 따른 구매 1회의 차감 크레딧 수. Premium·구독은 1, Standard 영구는 2.</summary>
    public static int CostOf(string code, string pay)
    {
        if (IsPremium(code)) return 1;
        return (pay == PAY_PERM) ? 2 : 1;  // Standard: 구독 1 혹은 영구 2
    }

    /// <summary>로그인 여부, 사용자 선택, 구독 크레딧 보유로 표시할 결제 방식을 정한다.
    /// 명시 선택은 창이 열려 있는 동안 유지한다.</summary>
    private static string EffectivePay(int sub)
    {
        if (!SignedIn) return PAY_PERM; // 비로그인은 영구 고정
        // With no explicit pick, the mode defaults to sub only when at least one sub credit is
        // held.
        if (!_userPicked) return (sub >= 1) ? PAY_SUB : PAY_PERM; // 기본값
        // A sub pick is kept only while a sub credit exists. When the sub credit count falls to
        // zero, the mode falls back to perm and the pick flag stays set.
        if (SelectedPay == PAY_SUB && sub < 1) return PAY_PERM; // 구독 크레딧이 없으면 영구
        return (SelectedPay == PAY_SUB) ? PAY_SUB : PAY_PERM;
    }

    /// <summary>구매에 쓸 결제 방식. 보유 크레딧이 부족하면 null.</summary>
    public static string ChoosePay(string code, int sg, int sub)
    {
        if (IsPremium(code))
        {
            // Premium without sub credits falls back to one regular credit, not two.
            if (sub < 1) return (sg >= 1) ? PAY_PERM : null; // 구독 없이 Premium = 영구 1개
            return PAY_SUB;
        }
        // The mode already on screen for this same code wins over a fresh computation. The price
        // shown and the mode charged then stay the same even if balances change between Refresh
        // and purchase.
        string pay = (_shownCode == code && _shownPay != null) ? _shownPay : EffectivePay(sub);
        if (!SignedIn) pay = PAY_PERM; // 비로그인 고정
        if (pay == PAY_SUB)
        {
            return (sub < 1) ? null : PAY_SUB;
        }
        return (sg < 2) ? null : PAY_PERM; // Standard 영구 = 2
    }

    /// <summary>라이선스 줄 문구. Premium 또는 구독 결제면 30일, 아니면 번역 문구 "LicenseLimit".</summary>
    public static string LicenseText(string code, bool subPay, int lang)
    {
        // The language index is clamped to the three entries in each text table.
        lang = Mathf.Clamp(lang, 0, 2);
        if (IsPremium(code) || subPay) return LICENSE_30[lang];
        return LeanLocalization.GetTranslationText("LicenseLimit");
    }

    /// <summary>구매 창이 새로 열릴 때 초기화.</summary>
    public static void OnWindowOpened(DynamoDB.ddbManager ddb)
    {
        _userPicked = false;
        _shownCode = null;
        _shownPay = null;
        // 계정 캐시는 열 때마다 현재 상태로 맞춘다
        if (ddb != null) SignedIn = ddb.MapBuySignedIn();
        // On opening, the mode is preset to sub only when signed in with at least one sub credit.
        SelectedPay = (ddb != null && ddb.premiumCredit >= 1 && SignedIn) ? PAY_SUB : PAY_PERM;
        if (ddb != null) ddb.ClearMapBuyRejection();
        Note("window opened pay=" + SelectedPay);
    }

    /// <summary>크레딧 부족 시 호출. 라우팅을 강제로 다시 계산한다.</summary>
    public static void OnShortage()
    {
        Note("shortage code=" + _code);
        if (_ui != null && _ddb != null) Refresh(_ui, _ddb, _code, _lang, true);
    }

    /// <summary>창이 켜진 동안 보유값·가격·방식 버튼을 갱신한다. 필요한 UI 요소는 bg 아래에 만든다.
    /// force=true는 라우팅을 바로 하고, false면 직전 구매 후 ROUTE_QUIET 동안 라우팅을 미룬다.</summary>
    public static void Refresh(Transform purchaseUI, DynamoDB.ddbManager ddb,
                               string code, int lang, bool force = false)
    {
        if (purchaseUI == null || ddb == null) return;
        if (!purchaseUI.gameObject.activeInHierarchy) return;
        lang = Mathf.Clamp(lang, 0, 2);
        _ui = purchaseUI; _ddb = ddb; _code = code; _lang = lang;
        try
        {
        bool premium  = IsPremium(code);
        int  sg       = ddb.sgCredit;
        int  sub      = ddb.premiumCredit;
        SignedIn = ddb.MapBuySignedIn(); // 계정 캐시 갱신
        // Premium leaves SelectedPay untouched, so the user's Standard choice survives viewing a
        // Premium map.
        if (!premium) SelectedPay = EffectivePay(sub);
        _shownCode = code;
        // A null _shownPay for Premium makes ChoosePay recompute instead of reusing a stale
        // Standard mode.
        _shownPay  = premium ? null : SelectedPay;

        string payChosen = ChoosePay(code, sg, sub);   // 구매에 쓸 방식
        bool   okChoice  = (payChosen != null);

        // Premium takes its cost from the chosen mode, which may be null when credits are short.
        // CostOf still returns 1 for Premium in that case, so null never changes the price.
        int    cost    = CostOf(code, premium ? payChosen : SelectedPay);
        // Pool is the balance the purchase draws from. For Premium it is sub credits when at least
        // one is held, otherwise regular credits. For Standard it follows the selected pay mode,
        // so sub=0 and sg=3 with perm selected gives pool 3.
        int    pool    = premium ? (sub >= 1 ? sub : sg)
                                 : (SelectedPay == PAY_SUB ? sub : sg);

        // 라우팅: 직전 구매 직후가 아니거나 강제일 때만
        if (force || Time.unscaledTime - LastPurchaseAt >= ROUTE_QUIET)
            Route(purchaseUI, okChoice, pool);

        // 보유값 줄은 창 본문(bg)의 맵 이름 줄에 맞춘다
        Transform bg = Child(purchaseUI, "bg");
        if (bg == null) return;
        var mapNameTr = Child(bg, "Map Name") as RectTransform;
        Text mapText = (mapNameTr != null) ? TextOf(mapNameTr) : null;
        var bgRT = bg as RectTransform;
        if (bgRT == null || mapNameTr == null) return;

        EnsureUi(bgRT, mapText);
        // If building failed, no further UI work is done.
        if (_priceRT == null) return;
        Measure(bgRT);

        // The price row is created and laid out but always kept hidden. The Before/After Price
        // texts carry the numbers.
        _priceText.gameObject.SetActive(false);
        string holdLine = string.Format(HOLD_FMT[lang], sg, sub);
        // The shortage line applies to Standard only. Premium shows its shortage on the license
        // line instead.
        bool shortage = (!okChoice && !premium);
        SetText(_holdText, shortage ? (SHORT[lang] + " · " + holdLine) : holdLine);
        _holdText.color = shortage ? TEXT_SHORT : TEXT_HOLD; // 부족 표시
        // The sub button appears only when signed in with at least one sub credit. The perm button
        // always shows for Standard.
        bool showSub   = (!premium && sub >= 1 && SignedIn); // 로그인+구독 크레딧 1 이상이면 구독 버튼
        bool showPerm  = (!premium);
        int  btnCount  = (showSub ? 1 : 0) + (showPerm ? 1 : 0);
        if (_btnSub  != null) _btnSub.go.SetActive(showSub);
        if (_btnPerm != null) _btnPerm.go.SetActive(showPerm);
        if (showSub)  StyleBtn(_btnSub,  OPT_SUB[lang],  SelectedPay == PAY_SUB);
        if (showPerm) StyleBtn(_btnPerm, OPT_PERM[lang], SelectedPay == PAY_PERM);
        Layout(showSub, showPerm, btnCount);

        // 구매 전/후 보유값
        var price  = Child(bg, "Price");
        Text before = TextOf(Child(price, "Before Price"));
        Text after  = TextOf(Child(price, "After Price"));
        SetText(before, pool.ToString());
        // After a short check, the after-purchase value repeats the current balance instead of
        // going negative.
        SetText(after,  (okChoice ? (pool - cost) : pool).ToString());

        // 라이선스 줄: Premium이면 차감 안내 혹은 부족, 아니면 비운다
        Text licText = TextOf(Child(bg, "license limit"));
        if (licText != null)
        {
            // The localizer is turned off, otherwise it would overwrite the text set here.
            var loc = licText.GetComponent<LeanLocalizedText>();
            if (loc != null) loc.enabled = false;
            // The original label colour is captured once per Text so the shortage red can be
            // undone.
            if (_licText != licText) { _licText = licText; _licColor = licText.color; }
            string limText = !premium ? "" : (okChoice ? OPT_PREMIUM[lang] : SHORT[lang]);
            SetText(licText, limText);
            licText.color = (premium && !okChoice) ? TEXT_SHORT : _licColor;
        }
        }
        catch (Exception e)
        {
            // Exceptions are logged rather than thrown, so one bad frame does not break the
            // window.
            Note("Refresh 예외 " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>창의 PlayMaker FSM으로 구매 경로를 정한다.</summary>
    private static void Route(Transform purchaseUI, bool ok, int pool)
    {
        PlayMakerFSM trigger = null;
        PlayMakerFSM worker  = null;
        foreach (var f in purchaseUI.GetComponents<PlayMakerFSM>())
            if (f.FsmName == "FSM") trigger = f;
        foreach (var f in purchaseUI.GetComponentsInChildren<PlayMakerFSM>(true))
            if (f.gameObject.name.Trim() == "Yes Btn" && f.FsmVariables.FindFsmInt("mode") != null)
            { worker = f; break; }
        // Both FSMs must be present; otherwise routing is skipped silently.
        if (trigger == null || worker == null) return;

        var mode = worker.FsmVariables.FindFsmInt("mode");

        // Have Credit is entered only when the Yes Btn mode is not 1, and Buy Credit only when it
        // is 1. Each state is therefore set once per change rather than on every Refresh.
        if (ok)
        {
            if (mode.Value == 1) return;
            var credit = trigger.FsmVariables.FindFsmInt("credit");
            // The FSM's credit variable receives the pool balance before the state switch, so the
            // state reads the updated value.
            if (credit != null) credit.Value = pool;
            trigger.SetState("Have Credit");
            Note("route Have Credit pool=" + pool);
            return;
        }

        if (mode.Value != 1) return;
        trigger.SetState("Buy Credit");
        Note("route Buy Credit");
    }

    // ------------------------------------------------------------------
    // UI 생성
    // ------------------------------------------------------------------

    /// <summary>가격 줄·보유값 줄·방식 버튼 2개를 bg 아래에 만든다. 이미 같은 bg에 있으면 그대로 쓴다.</summary>
    private static void EnsureUi(RectTransform bg, Text mapText)
    {
        // The existing elements are reused only if they still sit under this same bg and all four
        // exist. Otherwise any leftovers are destroyed before rebuilding, so duplicates never pile
        // up.
        if (_priceRT != null && _priceRT.parent == bg && _holdRT != null && _btnSub != null && _btnPerm != null) return;
        if (_priceRT != null) UnityEngine.Object.Destroy(_priceRT.gameObject);
        if (_holdRT != null) UnityEngine.Object.Destroy(_holdRT.gameObject);
        if (_btnSub != null && _btnSub.go != null) UnityEngine.Object.Destroy(_btnSub.go);
        if (_btnPerm != null && _btnPerm.go != null) UnityEngine.Object.Destroy(_btnPerm.go);

        // Without a map name text, a 30 point base is used. For example, 30 × 0.76 rounds to 23
        // for the holdings line, clamped to the range 14–40.
        int baseSize = (mapText != null) ? mapText.fontSize : 30;
        _priceText = NewText("MPP_Price", bg, mapText, FontSize(baseSize, PRICE_FONT_SCALE), TEXT_PRICE);
        _priceRT = _priceText.rectTransform;
        _holdText = NewText("MPP_Holdings", bg, mapText, FontSize(baseSize, HOLD_FONT_SCALE), TEXT_HOLD);
        _holdRT = _holdText.rectTransform;
        _btnSub  = NewButton("MPP_BtnSub",  bg, mapText, FontSize(baseSize, BTN_FONT_SCALE), PAY_SUB);
        _btnPerm = NewButton("MPP_BtnPerm", bg, mapText, FontSize(baseSize, BTN_FONT_SCALE), PAY_PERM);
        Note("ui built (map font " + baseSize + ")");
    }

    private static int FontSize(int baseSize, float scale)
    {
        return Mathf.Clamp(Mathf.RoundToInt(baseSize * scale), FONT_MIN, FONT_MAX);
    }

    /// <summary>가운데 앵커의 Text를 만든다. 글꼴은 src를 따르고 없으면 기본 글꼴.</summary>
    private static Text NewText(string name, Transform parent, Text src, int size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.AddComponent<CanvasRenderer>();
        var t = go.AddComponent<Text>();
        t.font = (src != null && src.font != null) ? src.font
                                                    : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        t.fontSize = size;
        t.color = color;
        t.alignment = TextAnchor.MiddleCenter;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow   = VerticalWrapMode.Overflow;
        t.supportRichText = false;
        t.raycastTarget = false;
        var rt = t.rectTransform;
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        return t;
    }

    private static OptBtn NewButton(string name, Transform parent, Text src, int size, string pay)
    {
        var b = new OptBtn();
        b.go = new GameObject(name, typeof(RectTransform));
        b.go.transform.SetParent(parent, false);
        b.go.AddComponent<CanvasRenderer>();
        b.img = b.go.AddComponent<Image>();
        b.img.color = BTN_DARK;
        var btn = b.go.AddComponent<Button>();
        btn.targetGraphic = b.img;
        btn.transition = Selectable.Transition.None; // 호버 색 전환 없음
        var nav = btn.navigation;
        nav.mode = Navigation.Mode.None;
        btn.navigation = nav;
        string p = pay;
        // A copy of pay is captured so each button's lambda keeps its own mode.
        btn.onClick.AddListener(() => Pick(p));
        b.rt = b.go.GetComponent<RectTransform>();
        b.rt.anchorMin = new Vector2(0.5f, 0.5f);
        b.rt.anchorMax = new Vector2(0.5f, 0.5f);
        b.rt.pivot = new Vector2(0.5f, 0.5f);

        // 라벨은 버튼을 꽉 채우고, 한 줄에 안 들어가면 자동 축소
        b.txt = NewText("Text", b.go.transform, src, size, Color.white);
        b.txt.horizontalOverflow = HorizontalWrapMode.Wrap;
        b.txt.resizeTextForBestFit = true;
        b.txt.resizeTextMinSize = 10;
        b.txt.resizeTextMaxSize = size;
        var trt = b.txt.rectTransform;
        trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
        trt.offsetMin = new Vector2(6f, 2f); trt.offsetMax = new Vector2(-6f, -2f);
        return b;
    }

    private static void StyleBtn(OptBtn b, string label, bool selected)
    {
        if (b == null) return;
        SetText(b.txt, label);
        b.img.color   = selected ? ACCENT : BTN_DARK;
        b.txt.color   = selected ? TEXT_DARK : Color.white;
    }

    private static void Pick(string pay)
    {
        SelectedPay = pay;
        _userPicked = true;
        // Clearing the rejection means a new pick starts the purchase flow fresh.
        if (_ddb != null) _ddb.ClearMapBuyRejection();
        Note("pick " + pay);
        // Forcing the refresh re-routes at once, ignoring the post-purchase quiet time.
        if (_ui != null && _ddb != null) Refresh(_ui, _ddb, _code, _lang, true);
    }

    /// <summary>보유값 줄·가격 줄·보이는 방식 버튼들을 배치한다. 버튼은 가격 줄 높이에 가로로 가운데 정렬.</summary>
    private static void Layout(bool showSub, bool showPerm, int btnCount)
    {
        float x = _btnCenterX;

        _holdText.alignment = TextAnchor.MiddleRight; // 보유값 줄은 오른쪽 정렬, 오른쪽 끝 = HOLD_RIGHT
        _holdRT.sizeDelta = new Vector2(HOLD_W, HOLD_H);
        // The holdings line's centre is its right edge minus half its width: 352 - 230 = 122.
        _holdRT.anchoredPosition = new Vector2(HOLD_RIGHT - HOLD_W * 0.5f, _mapRowY);
        _priceRT.sizeDelta = new Vector2(600f, PRICE_H);
        _priceRT.anchoredPosition = new Vector2(x, ROW_Y);

        if (btnCount <= 0) return;
        // This is the total row width. For two buttons it is 2×300 + 16 = 616, so the left button
        // sits at x - 308 + 150 = x - 158.
        float total = btnCount * BTN_W + (btnCount - 1) * BTN_GAP;
        // The +150 is half of BTN_W, turning the row's left edge into the first button's centre.
        float bx = x - total * 0.5f + 150f;
        if (showSub) { PlaceBtn(_btnSub,  bx, ROW_Y); bx += BTN_W + BTN_GAP; }
        if (showPerm) PlaceBtn(_btnPerm, bx, ROW_Y);
    }

    /// <summary>맵 이름 줄의 세로 중심과 Yes/No 버튼의 가로 중점을 bg 로컬 좌표로 잰다.</summary>
    private static void Measure(RectTransform bg)
    {
        Vector2 bgCenter = bg.rect.center;
        var mapName = Child(bg, "Map Name") as RectTransform;
        if (mapName != null)
            _mapRowY = CenterIn(bg, mapName).y - bgCenter.y;
        var yes = Child(bg, "Yes Btn") as RectTransform;
        var no  = Child(bg, "No Btn")  as RectTransform;
        if (yes != null && no != null)
            _btnCenterX = (CenterIn(bg, yes).x + CenterIn(bg, no).x) * 0.5f - bgCenter.x;
    }

    /// <summary>자식 사각형 중심을 bg 로컬 좌표로 구한다(pivot 비의존).</summary>
    private static Vector2 CenterIn(RectTransform bg, RectTransform r)
    {
        // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the centre whatever
        // the pivot is.
        var corners = new Vector3[4];
        r.GetWorldCorners(corners);
        Vector3 lmin = bg.InverseTransformPoint(corners[0]);
        Vector3 lmax = bg.InverseTransformPoint(corners[2]);
        return new Vector2((lmin.x + lmax.x) * 0.5f, (lmin.y + lmax.y) * 0.5f);
    }

    private static void PlaceBtn(OptBtn b, float x, float y)
    {
        b.rt.sizeDelta = new Vector2(BTN_W, BTN_H);
        b.rt.anchoredPosition = new Vector2(x, y);
    }

    private static void SetText(Text t, string s)
    {
        if (t != null && t.text != s) t.text = s;
    }

    private static Transform Child(Transform root, string name)
    {
        if (root == null) return null;
        for (int i = 0; i < root.childCount; i++)
            if (root.GetChild(i).name == name) return root.GetChild(i);
        return null;
    }

    private static Text TextOf(Transform t)
    {
        if (t == null) return null;
        var here = t.GetComponent<Text>();
        return (here != null) ? here : t.GetComponentInChildren<Text>(true);
    }
}
