// TV remote: TVInputManager clicks the focused menu tab and Back closes panels in the manager's order.
using System.Reflection;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class TvRemoteTests : EngineTest
{
    /// <summary>
    /// SettingCheckList.isTv is static and some tests here set it to true, so it is reset before
    /// base cleanup; otherwise TV mode would carry into whichever test runs next.
    /// </summary>
    public override void Dispose()
    {
        SettingCheckList.isTv = false;
        base.Dispose();
    }

    // The scene's TV manager: every panel and button it names, all closed.
    static TVInputManager MakeManager()
    {
        // The manager sits under a root named UIManager, and every created panel is parented to
        // that same root, so the panels are siblings of the manager object rather than its
        // children.
        var ui = new GameObject("UIManager", typeof(RectTransform));
        var go = new GameObject("TVInputManager");
        go.transform.SetParent(ui.transform, false);
        var tv = go.AddComponent<TVInputManager>();
        // Reflection fills each public instance field of type GameObject or PlayMakerFSM, so
        // fields added to TVInputManager later are covered without changing this helper; fields of
        // any other type stay unset.
        foreach (FieldInfo f in typeof(TVInputManager).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (f.FieldType == typeof(GameObject))
            {
                var o = new GameObject(f.Name, typeof(RectTransform));
                o.transform.SetParent(ui.transform, false);
                o.SetActive(false);
                f.SetValue(tv, o);
            }
            else if (f.FieldType == typeof(PlayMakerFSM))
            {
                var o = new GameObject(f.Name);
                var fsm = o.AddComponent<PlayMakerFSM>();
                fsm.Fsm.AddState("Idle");
                f.SetValue(tv, fsm);
            }
        }
        return tv;
    }

    /// <summary>
    /// Reuses the manager's own button object instead of creating one, so the manager's field and
    /// the clickable button are the same GameObject; clicking it only activates the given panel.
    /// </summary>
    static Button MenuButton(Transform menu, GameObject go, GameObject opens)
    {
        go.transform.SetParent(menu, false);
        go.SetActive(true);
        ((RectTransform)go.transform).sizeDelta = new Vector2(200f, 100f);
        var b = go.AddComponent<Button>();
        b.onClick.AddListener(() => opens.SetActive(true));
        return b;
    }

    [Fact]
    public void RemoteFocusClicksTheFocusedTabAndMovesAlongTheNavigation()
    {
        SettingCheckList.isTv = true;
        // The global FSM variable mode is registered with value 0 before the manager runs its
        // first frame.
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mode") { Value = 0 });
        var esGo = new GameObject("EventSystem");
        var es = esGo.AddComponent<EventSystem>();
        esGo.AddComponent<StandaloneInputModule>();
        var tv = MakeManager();
        var menu = new GameObject("Main Menu", typeof(RectTransform));
        menu.transform.SetParent(tv.transform.parent, false);
        var main1 = MenuButton(menu.transform, tv.main1, tv.Mode1);
        var main2 = MenuButton(menu.transform, tv.main2, tv.Mode2);
        // Explicit links make the arrow key's target fixed, independent of where the layout places
        // the buttons.
        main1.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnDown = main2 };
        main2.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = main1 };
        // main2 is moved 120 units below main1 so the focus box position check proves the box
        // actually moved.
        tv.main2.transform.position = new Vector3(0f, -120f, 0f);
        Engine.Frame();

        es.SetSelectedGameObject(tv.main1);
        Engine.Frame();
        Assert.True(tv.Mode1.activeSelf);                 // focusing a tab opens it
        Assert.True(tv.FocusBox.activeSelf);

        Input.PressKey(KeyCode.DownArrow);                // the remote's down
        // Three frames give the input module time to read the key and move the selection before
        // the manager reacts.
        Engine.Run(3);
        Assert.Same(tv.main2, es.currentSelectedGameObject);
        Assert.True(tv.Mode2.activeSelf);
        // the focus box takes the new button's place, 20 % larger
        Assert.Equal(240f, ((RectTransform)tv.FocusBox.transform).sizeDelta.x, 3);
        Assert.Equal(120f, ((RectTransform)tv.FocusBox.transform).sizeDelta.y, 3);
        Assert.Equal(tv.main2.transform.position, tv.FocusBox.transform.position);
    }

    [Fact]
    public void BackClosesTheFirstOpenPanelOfThePriorityOrderEachPress()
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mode") { Value = 0 });
        var esGo = new GameObject("EventSystem");
        var es = esGo.AddComponent<EventSystem>();
        var tv = MakeManager();
        // Four panels are open at once, so each Back press must pick exactly one, in the order
        // popup, Calibration, Clubselect, ExitPanel.
        tv.clubBTN.SetActive(true);
        tv.Clubselect.SetActive(true);
        tv.Calibration.SetActive(true);
        tv.ExitPanel.SetActive(true);
        var popup = new GameObject("Popup");
        var close = popup.AddComponent<Button>();
        close.onClick.AddListener(() => popup.SetActive(false));
        popup.SetActive(false);
        // The focus component is attached while the popup is inactive and the popup is shown only
        // after clubBTN is focused, so the popup opens over an existing selection.
        popup.AddComponent<TvPopupFocus>().closeButton = close;
        Engine.Frame();
        es.SetSelectedGameObject(tv.clubBTN);
        popup.SetActive(true);

        // Back is driven by releasing Escape; each release is followed by one frame, and each
        // press closes only one panel.
        Input.ReleaseKey(KeyCode.Escape);
        Engine.Frame();
        Assert.False(popup.activeSelf);                   // an open popup takes Back first
        Assert.True(tv.Calibration.activeSelf);

        Input.ReleaseKey(KeyCode.Escape);
        Engine.Frame();
        Assert.False(tv.Calibration.activeSelf);          // calibration before club select
        Assert.True(tv.Clubselect.activeSelf);
        // After Calibration closes, the selection is still clubBTN.
        Assert.Same(tv.clubBTN, es.currentSelectedGameObject);

        Input.ReleaseKey(KeyCode.Escape);
        Engine.Frame();
        Assert.False(tv.Clubselect.activeSelf);
        Assert.True(tv.ExitPanel.activeSelf);

        Input.ReleaseKey(KeyCode.Escape);
        Engine.Frame();
        Assert.False(tv.ExitPanel.activeSelf);

        // With BlockUI active, the next Back must leave Clubselect open.
        tv.BlockUI.SetActive(true);                       // a blocking overlay ignores Back
        tv.Clubselect.SetActive(true);
        Input.ReleaseKey(KeyCode.Escape);
        Engine.Frame();
        Assert.True(tv.Clubselect.activeSelf);
    }

    [Fact]
    public void BackWithNothingFocusedRestoresTheDefaultFocus()
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mode") { Value = 0 });
        // No object is selected here; only defaultButton and Calibration are active.
        var es = new GameObject("EventSystem").AddComponent<EventSystem>();
        var tv = MakeManager();
        tv.defaultButton.SetActive(true);
        tv.Calibration.SetActive(true);
        Engine.Frame();
        Input.ReleaseKey(KeyCode.Escape);
        Engine.Frame();
        Assert.Same(tv.defaultButton, es.currentSelectedGameObject);
        Assert.True(tv.Calibration.activeSelf);           // no panel closes without focus
    }

    /// <summary>
    /// Walks a slash-separated path, reusing children that already exist and creating missing ones,
    /// so "Main Menu/Ball Flight" and "Main Menu/Setting" share one Main Menu object; the last
    /// object gets a Button.
    /// </summary>
    static Button At(Transform root, string path)
    {
        Transform t = root;
        foreach (string part in path.Split('/'))
        {
            Transform c = t.Find(part);
            if (c == null) { c = new GameObject(part, typeof(RectTransform)).transform; c.SetParent(t, false); }
            t = c;
        }
        var b = t.gameObject.AddComponent<Button>();
        // Explicit mode with no links means the button goes nowhere on its own, so any neighbour
        // found later must have been set by the patches.
        b.navigation = new Navigation { mode = Navigation.Mode.Explicit };
        return b;
    }

    [Fact]
    public void TvNavPatchesLinkTheMainMenuSoTheRemoteMovesBetweenItsButtons()
    {
        SettingCheckList.isTv = true;
        // Boot loads the assembly that holds TvNavPatches, so its patches run inside the engine.
        Engine.Boot(typeof(TvNavPatches).Assembly);
        var esGo = new GameObject("EventSystem");
        var es = esGo.AddComponent<EventSystem>();
        esGo.AddComponent<StandaloneInputModule>();
        // The patches look for the hierarchy UIManager, Game, MainMenuUI; the buttons are built
        // under that exact path.
        var ui = new GameObject("UIManager", typeof(RectTransform));
        var menu = new GameObject("MainMenuUI", typeof(RectTransform));
        var game = new GameObject("Game", typeof(RectTransform));
        game.transform.SetParent(ui.transform, false);
        menu.transform.SetParent(game.transform, false);
        var login = At(menu.transform, "Top Panel/NicknamePanel/Login/InfoL/Nickname/MyInfo");
        var club = At(menu.transform, "Top Panel/SettingPanel/ClubConnectionBG/Club Connection");
        var ball = At(menu.transform, "Main Menu/Ball Flight");
        var set = At(menu.transform, "Main Menu/Setting");
        Engine.Run(40);                                   // patched on the half-second tick

        es.SetSelectedGameObject(login.gameObject);
        Input.PressKey(KeyCode.DownArrow);
        Engine.Run(2);
        // The expected links are MyInfo down to Ball Flight, MyInfo right to Club Connection, and
        // Club Connection down to Setting.
        Assert.Same(ball.gameObject, es.currentSelectedGameObject);

        es.SetSelectedGameObject(login.gameObject);
        Input.PressKey(KeyCode.RightArrow);
        Engine.Run(2);
        Assert.Same(club.gameObject, es.currentSelectedGameObject);
        Input.PressKey(KeyCode.DownArrow);
        Engine.Run(2);
        Assert.Same(set.gameObject, es.currentSelectedGameObject);
        Input.PressKey(KeyCode.LeftArrow);
        Engine.Run(2);
        Assert.Same(set.gameObject, es.currentSelectedGameObject);   // Setting has no left link
    }

    [Fact]
    public void TvNavPatchesLeaveNavigationAloneOffTv()
    {
        // Same hierarchy and tick count as the TV test, but with isTv false; MyInfo's down link
        // must stay empty.
        SettingCheckList.isTv = false;
        Engine.Boot(typeof(TvNavPatches).Assembly);
        var ui = new GameObject("UIManager", typeof(RectTransform));
        var game = new GameObject("Game", typeof(RectTransform)); game.transform.SetParent(ui.transform, false);
        var menu = new GameObject("MainMenuUI", typeof(RectTransform)); menu.transform.SetParent(game.transform, false);
        var login = At(menu.transform, "Top Panel/NicknamePanel/Login/InfoL/Nickname/MyInfo");
        At(menu.transform, "Main Menu/Ball Flight");
        Engine.Run(40);
        Assert.Null(login.navigation.selectOnDown);
    }
}
