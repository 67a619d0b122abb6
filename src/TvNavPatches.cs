/*
 * On TV builds, a persistent object rewires directional UI navigation for the connect popup, the
 * main menu and the course list by giving chosen controls explicit up, down, left and right
 * targets. Update runs twice a second of unscaled time, finds and caches the root transforms, and
 * reapplies the links on every pass. The helpers compare the current links first and assign a new
 * Navigation only when something differs, so repeated passes leave settled controls alone.
 * Controls created later, such as device rows, are picked up on the next pass.
 */
using UnityEngine;
using UnityEngine.UI;

public class TvNavPatches : MonoBehaviour
{
    /// <summary>
    /// Runs once after the first scene loads; DontDestroyOnLoad keeps the object, its cached
    /// references and its timer across scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        var go = new GameObject("TvNavPatches");
        DontDestroyOnLoad(go);
        go.AddComponent<TvNavPatches>();
    }

    const float TICK = 0.5f;
    const string MENU = "UIManager/Game/MainMenuUI/";

    /// <summary>
    /// Unscaled time keeps the passes running even while Time.timeScale is 0.
    /// </summary>
    float _next;
    /// <summary>
    /// Unity's overloaded null check makes a destroyed transform read as null, so each of these is
    /// looked up again after its object goes away.
    /// </summary>
    Transform _ui;
    Transform _menu;
    Transform _connect;
    CourseCatalogLoader _cards;

    void Update()
    {
        // Any value other than true skips the whole pass.
        if (SettingCheckList.isTv != true) return;
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + TICK;

        if (_ui == null)
        {
            var go = GameObject.Find("UIManager");
            if (go == null) return;
            _ui = go.transform;
        }

        // Runs before the main menu lookup, so the popup is still patched while the main menu
        // cannot be found.
        PatchConnect();

        if (_menu == null)
        {
            // The path is passed without its trailing slash, as "UIManager/Game/MainMenuUI";
            // GameObject.Find returns only active objects.
            var go = GameObject.Find(MENU.TrimEnd('/'));
            if (go == null) return;
            _menu = go.transform;
        }
        // The cached menu may later be deactivated, and then neither the menu nor the course list
        // is patched.
        if (!_menu.gameObject.activeInHierarchy) return;

        PatchMainMenu();
        PatchCourseList();
    }

    // ---------------- connect popup ----------------
    // The device rows are spawned at runtime, so the list is wired to whatever
    // ends up under Content when the popup opens.
    void PatchConnect()
    {
        if (_connect == null)
            _connect = _ui.Find("Popup/ConnectUI/Connect_bg");
        // Transform.Find also returns inactive children, so the popup can be cached while closed;
        // only an open popup is patched.
        if (_connect == null || !_connect.gameObject.activeInHierarchy) return;

        var scan     = Find(_connect, "Connection/BlueToothPanel/Universal/NewDeviceScan");
        var refresh  = Find(_connect, "Connection/Refresh Button");
        var close    = Find(_connect, "FirstConnectExit");
        // Falls back to CloseButton when FirstConnectExit is absent or has no Selectable.
        if (close == null) close = Find(_connect, "CloseButton");
        var content  = _connect.Find("Connection/BlueToothPanel/Universal/NewScan/Viewport/Content");

        Selectable first = null, prev = null;
        if (content != null)
            for (int i = 0; i < content.childCount; i++)
            {
                var row = content.GetChild(i);
                // Hidden rows and rows without a Selectable are skipped, so only rows that can
                // take focus are chained.
                if (!row.gameObject.activeInHierarchy) continue;
                var cur = row.GetComponent<Selectable>();
                if (cur == null) continue;
                if (first == null) first = cur;
                // With active rows A and B, A first gets up to scan; when B is reached, A keeps
                // that up target and gains down to B, and B gets up to A. Left and right are
                // cleared on every row, and the last row has no down target.
                if (prev != null) Explicit(prev, prev.navigation.selectOnUp, cur, null, null);
                Explicit(cur, prev != null ? prev : scan, null, null, null);
                prev = cur;
            }

        // Scan and refresh lead up to close and down to the first row; with no rows, first is null
        // and their down link is cleared.
        if (scan    != null) SetUpDown(scan, close, first);
        if (refresh != null) SetUpDown(refresh, close, first);
        // Close gets only a down link to scan; its other directions are cleared.
        if (close   != null && scan != null) Explicit(close, null, scan, null, null);
    }

    // ---------------- main menu ----------------
    Selectable S(string path)
    {
        var t = _menu.Find(path);
        return t != null ? t.GetComponent<Selectable>() : null;
    }

    void PatchMainMenu()
    {
        var tunnel = S("Mode/Tunnel Game");
        var lesson = S("Mode/LESSON (preview)");
        if (tunnel != null && lesson != null)
        {
            SetSide(tunnel, null, lesson);
            SetSide(lesson, tunnel, null);
        }

        var login = S("Top Panel/NicknamePanel/Login/InfoL/Nickname/MyInfo");
        var club  = S("Top Panel/SettingPanel/ClubConnectionBG/Club Connection");
        var ball  = S("Main Menu/Ball Flight");
        var set   = S("Main Menu/Setting");
        // Every link below points to or from login, so nothing else applies without it.
        if (login == null) return;

        foreach (var path in TOP_ROW)
        {
            var t = S(path);
            if (t == null) continue;
            // Only explicit mode buttons with no up target get login as up; existing targets are
            // kept.
            if (t.navigation.mode == Navigation.Mode.Explicit) { var n = t.navigation; if (n.selectOnUp == null) { n.selectOnUp = login; t.navigation = n; } }
        }
        // Login leads down to Ball Flight and right to the club control; club leads down to
        // Setting and left back to login.
        Explicit(login, null, ball, null, club);
        if (club != null) Explicit(club, null, set, login, null);
    }

    void PatchCourseList()
    {
        // The course loader is searched for, inactive objects included, whenever no live
        // reference is held. If it is not found, the search is repeated on a later tick.
        if (_cards == null) { var all = FindObjectsByType<CourseCatalogLoader>(FindObjectsInactive.Include, FindObjectsSortMode.None); if (all.Length > 0) _cards = all[0]; }
        if (_cards == null || !_cards.gameObject.activeInHierarchy) return;

        // The filter pulldowns sit under the loader's grandparent; without one, the pass ends.
        var panel = _cards.transform.parent != null ? _cards.transform.parent.parent : null;
        if (panel == null) return;

        // The cards live inside a scroll rect, so there is no way in from the
        // filter pulldowns; point the pulldowns down at the first card.
        Selectable first = null;
        for (int i = 0; i < _cards.transform.childCount; i++)
        {
            var c = _cards.transform.GetChild(i);
            // Checks activeSelf and stops at the first active child, even one without a
            // Selectable, which leaves first null.
            if (!c.gameObject.activeSelf) continue;
            first = c.GetComponent<Selectable>();
            break;
        }
        var country = Find(panel, "Country Setting");
        var region  = Find(panel, "Region Setting");
        var order   = Find(panel, "Order Setting");
        if (country != null) Explicit(country, null, first, null, region);
        if (region  != null) Explicit(region,  null, first, country, order);
        // Order keeps its other links and is changed only when already explicit and its down
        // target differs.
        if (order   != null && order.navigation.mode == Navigation.Mode.Explicit && order.navigation.selectOnDown != first)
        { var n = order.navigation; n.selectOnDown = first; order.navigation = n; }
    }

    // ---------------- helpers ----------------
    static Selectable Find(Transform root, string name)
    {
        var t = root.Find(name);
        return t != null ? t.GetComponent<Selectable>() : null;
    }

    // sets only the horizontal targets, keeps whatever vertical chain is already there
    static void SetSide(Selectable s, Selectable left = null, Selectable right = null)
    {
        if (s.navigation.mode != Navigation.Mode.Explicit) return;
        var n = s.navigation;
        if (left  != null) n.selectOnLeft  = left;
        if (right != null) n.selectOnRight = right;
        // Null arguments keep the existing sides, so an unchanged result skips the assignment.
        if (n.selectOnLeft == s.navigation.selectOnLeft && n.selectOnRight == s.navigation.selectOnRight) return;
        s.navigation = n;
    }

    static void SetUpDown(Selectable s, Selectable up, Selectable down)
    {
        var n = s.navigation;
        if (n.mode != Navigation.Mode.Explicit) return;
        // Left and right targets are kept; controls that are not explicit are left alone.
        if (n.selectOnUp == up && n.selectOnDown == down) return;
        n.selectOnUp = up; n.selectOnDown = down;
        s.navigation = n;
    }

    static void Explicit(Selectable s, Selectable up, Selectable down, Selectable left, Selectable right)
    {
        // Forces Explicit mode and replaces all four targets, so a null argument clears that
        // direction.
        var cur = s.navigation;
        if (cur.mode == Navigation.Mode.Explicit && cur.selectOnUp == up && cur.selectOnDown == down && cur.selectOnLeft == left && cur.selectOnRight == right)
            return;
        s.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down, selectOnLeft = left, selectOnRight = right };
    }
    static readonly string[] TOP_ROW = { "Mode/DRIVING RANGE", "Mode/APPROACH", "Mode/Target Game", "Mode/Tunnel Game", "Mode/LESSON (preview)", "Mode2/Bird's eye view", "Mode2/Online" };
}
