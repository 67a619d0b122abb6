// Avatar, TV navigation and the small UI/helper components: each job through the game's own components.
using System;
using System.IO;
using System.Reflection;
using TalvaTo;
using UMA.CharacterSystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// These tests build small scenes by hand and drive the game's components through frames, key
/// presses, the platform variable and PlayerPrefs.
/// </summary>
public class AvatarTvTests : EngineTest
{
    public override void Dispose()
    {
        // The platform variable and the logger switch apply to the whole process, so they are
        // cleared here to keep them from reaching the next test.
        Environment.SetEnvironmentVariable("UNITY_PLATFORM", null);
        RuntimeErrorLogger.Enabled = false;
        base.Dispose();
    }

    static GameObject Path(Transform root, string path)
    {
        // Walks the slash-separated path one name at a time and reuses a child that already
        // exists. A missing child is created as a RectTransform object under the current one, with
        // local values kept. Two calls that share a prefix therefore share those objects.
        Transform t = root;
        foreach (string part in path.Split('/'))
        {
            Transform c = t.Find(part);
            if (c == null)
            {
                var go = new GameObject(part, typeof(RectTransform));
                go.transform.SetParent(t, false);
                c = go.transform;
            }
            t = c;
        }
        return t.gameObject;
    }

    static (DNAEditor editor, DynamicCharacterAvatar avatar) MakeEditor()
    {
        // The editor stays inactive while the avatar and a hidden viewport are set, and enabling
        // it must show the viewport.
        var avatar = new GameObject("UMA_avatar").AddComponent<DynamicCharacterAvatar>();
        var go = new GameObject("DNAEditor");
        go.SetActive(false);
        var editor = go.AddComponent<DNAEditor>();
        editor._Avatar = avatar;
        editor.viewport = new GameObject("Viewport");
        editor.viewport.SetActive(false);
        go.SetActive(true);
        return (editor, avatar);
    }

    [Fact]
    public void DnaSliderSavesTheBodyValueAndANewAvatarGetsItBack()
    {
        var (editor, avatar) = MakeEditor();
        Assert.True(editor.viewport.activeSelf);

        var sliderGo = new GameObject("HeightSlider");
        sliderGo.SetActive(false);
        var slider = sliderGo.AddComponent<Slider>();
        var init = sliderGo.AddComponent<DNASliderInitializer>();
        init.DE = editor;
        init.DNA = "height";
        init.Slider = slider;
        slider.onValueChanged.AddListener(_ => init.SetSliderValue());   // the scene's slider event
        sliderGo.SetActive(true);
        // With no saved value, the slider starts at 0.5.
        Assert.Equal(0.5f, slider.value, 3);

        // Setting the value fires onValueChanged, which runs SetSliderValue. That must save the
        // value to PlayerPrefs under the DNA name and set it on the avatar.
        slider.value = 0.8f;
        Assert.Equal(0.8f, PlayerPrefs.GetFloat("height"), 3);
        Assert.Equal(0.8f, avatar.GetDNA()["height"].Get(), 3);

        // Another avatar (next session) restores the saved body; names never saved come back at 0.5.
        var (editor2, avatar2) = MakeEditor();
        editor2.SetBody();
        Assert.Equal(0.8f, avatar2.GetDNA()["height"].Get(), 3);
        Assert.Equal(0.5f, avatar2.GetDNA()["weightUpper"].Get(), 3);

        // Re-enabling the slider shows a value changed while it was hidden.
        sliderGo.SetActive(false);
        editor.ChangeValue("height", 0.3f);
        sliderGo.SetActive(true);
        Assert.Equal(0.3f, slider.value, 3);
    }

    [Fact]
    public void DnaEditorSavesAnUnknownNameThenThrows()
    {
        var (editor, _) = MakeEditor();
        // The value is saved to PlayerPrefs before the lookup on the avatar throws.
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => editor.ChangeValue("wingSpan", 0.9f));
        Assert.Equal(0.9f, PlayerPrefs.GetFloat("wingSpan"), 3);
    }

    [Fact]
    public void CustomColoursTintEveryAvatarUnderTheController()
    {
        var root = new GameObject("Avatars");
        var controller = root.AddComponent<CustomColorsController>();
        var a1 = new GameObject("A1"); a1.transform.SetParent(root.transform, false);
        var av1 = a1.AddComponent<DynamicCharacterAvatar>(); a1.AddComponent<CustomColors>();
        var a2 = new GameObject("A2"); a2.transform.SetParent(root.transform, false);
        var av2 = a2.AddComponent<DynamicCharacterAvatar>(); a2.AddComponent<CustomColors>();
        // With an empty ColorizableObjects list, the controller must find both children. A part
        // that was never set, Eyes here, gets no entry.
        Engine.Frame();                                   // Start gathers the children

        controller.SetSkinColor(0.9f, 0.7f, 0.6f);
        controller.SetHairColor(0.1f, 0.1f, 0.1f);
        Assert.Equal(new Color(0.9f, 0.7f, 0.6f), av1.ActiveColors["Skin"]);
        Assert.Equal(new Color(0.9f, 0.7f, 0.6f), av2.ActiveColors["Skin"]);
        Assert.Equal(new Color(0.1f, 0.1f, 0.1f), av2.ActiveColors["Hair"]);
        Assert.False(av1.ActiveColors.ContainsKey("Eyes"));
    }

    [Fact]
    public void CustomColoursControllerWithAFilledListTintsOnlyThoseListed()
    {
        var root = new GameObject("Avatars");
        var controller = root.AddComponent<CustomColorsController>();
        var a1 = new GameObject("A1"); a1.transform.SetParent(root.transform, false);
        var av1 = a1.AddComponent<DynamicCharacterAvatar>(); var c1 = a1.AddComponent<CustomColors>();
        var a2 = new GameObject("A2"); a2.transform.SetParent(root.transform, false);
        var av2 = a2.AddComponent<DynamicCharacterAvatar>(); a2.AddComponent<CustomColors>();
        // With the list filled, only the listed CustomColors is tinted, even though A2 is also a
        // child.
        controller.ColorizableObjects.Add(c1);
        Engine.Frame();

        controller.SetEyeColor(0f, 0f, 1f);
        Assert.Equal(new Color(0f, 0f, 1f), av1.ActiveColors["Eyes"]);
        Assert.False(av2.ActiveColors.ContainsKey("Eyes"));
    }

    [Fact]
    public void AnalysisPageFixerRestylesTitlesAndTrimsTrailingWhitespace()
    {
        // Boot runs the assembly's start-up code, which must add the fixer. The object names below
        // are the ones it looks for, odd spellings included.
        Engine.Boot(typeof(AnalysisPageUnify).Assembly);
        var ui = new GameObject("UIManager", typeof(RectTransform));
        Transform root = Path(ui.transform, "AnalysisUI/Detailed Information").transform;
        var title = Path(root, "BigScreen_SPEED/Increase Speed_Ttttle").AddComponent<Text>();
        title.fontSize = 40;
        title.resizeTextForBestFit = true;
        var body = Path(root, "BigScreen_SPEED/Increase Speed_Ttttle/Solution Text").AddComponent<Text>();
        body.text = "Swing faster\n ";
        body.color = Color.red;
        var help = Path(root, "BigScreen_PathAngle/Help");
        help.AddComponent<Text>();
        ((RectTransform)help.transform).anchoredPosition = new Vector2(10f, 100f);

        Engine.Run(3);

        // The title goes from 40 to 23 with best fit off, the body becomes white at 22, and the
        // help text moves up from y 100 to 126.
        Assert.Equal(23, title.fontSize);
        Assert.Equal(FontStyle.Bold, title.fontStyle);
        Assert.False(title.resizeTextForBestFit);
        Assert.Equal(HorizontalWrapMode.Overflow, title.horizontalOverflow);
        Assert.Equal(22, body.fontSize);
        Assert.Equal(Color.white, body.color);
        Assert.Equal("Swing faster", body.text);
        Assert.Equal(new Vector2(10f, 126f), ((RectTransform)help.transform).anchoredPosition);
        Assert.NotNull(root.Find("AnalysisPageUnify (runtime)"));

        // Text that comes later is trimmed on the next frame; the fixed styles are not applied twice.
        body.text = "Keep the tempo  ";
        Engine.Run(2);
        Assert.Equal("Keep the tempo", body.text);
        // If the move were applied a second time, y would be 152.
        Assert.Equal(new Vector2(10f, 126f), ((RectTransform)help.transform).anchoredPosition);
    }

    [Fact]
    public void PlatformUiSwitchShowsTheVariantOfThePlatform()
    {
        // These tests choose the platform through the UNITY_PLATFORM variable.
        Environment.SetEnvironmentVariable("UNITY_PLATFORM", "Android");
        var phone = new GameObject("PhoneUi");
        var pc = new GameObject("PcUi");
        var go = new GameObject("Switcher");
        go.SetActive(false);
        var sw = go.AddComponent<PlatformUiSwitcher>();
        sw.androidUi = phone; sw.standaloneUi = pc;
        go.SetActive(true);
        Assert.True(phone.activeSelf);
        Assert.False(pc.activeSelf);

        Environment.SetEnvironmentVariable("UNITY_PLATFORM", "WindowsPlayer");
        go.SetActive(false);
        go.SetActive(true);                               // applyOnEnable
        Assert.False(phone.activeSelf);
        Assert.True(pc.activeSelf);
    }

    [Fact]
    public void PlatformRedirectsOnlyOnDesktopPlayersAndWebGlKeepsTheOriginal()
    {
        // Each case builds new objects. Only WindowsPlayer must hide the phone panel and show its
        // alternative; on the other platforms the phone panel stays and the alternative stays
        // hidden.
        foreach (var (platform, redirected) in new[] { ("WindowsPlayer", true), ("WebGLPlayer", false), ("Android", false) })
        {
            Environment.SetEnvironmentVariable("UNITY_PLATFORM", platform);
            var alt = new GameObject("PcPanel");
            alt.SetActive(false);
            var panel = new GameObject("PhonePanel");
            panel.SetActive(false);
            panel.AddComponent<UiPlatformRedirect>().standaloneAlternative = alt;
            panel.SetActive(true);                        // the FSM opens the phone panel
            Assert.Equal(redirected, alt.activeSelf);
            Assert.Equal(!redirected, panel.activeSelf);
        }
    }

    [Fact]
    public void WindowsOnlyObjectStartsListedFsmsAtWaitingOffWindows()
    {
        // Off Windows, only the FSM named "FSM" moves to Waiting from its first state, Grip, while
        // "Other" stays in Idle.
        Environment.SetEnvironmentVariable("UNITY_PLATFORM", "Android");
        var go = new GameObject("Handle");
        go.SetActive(false);
        var fsm = go.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "FSM";
        fsm.Fsm.AddState("Grip");
        fsm.Fsm.AddState("Waiting");
        var other = go.AddComponent<PlayMakerFSM>();
        other.FsmName = "Other";
        other.Fsm.AddState("Idle");
        go.AddComponent<WindowsOnlyObject>();
        go.SetActive(true);
        Engine.Frame();
        Assert.Equal("Waiting", fsm.ActiveStateName);
        Assert.Equal("Idle", other.ActiveStateName);
    }

    [Fact]
    public void KeyEventProxySendsItsEventToTheFsmWhenItsKeyIsPressed()
    {
        var fsm = new GameObject("Game Flow").AddComponent<PlayMakerFSM>();
        fsm.Fsm.AddState("Title");
        fsm.Fsm.AddState("Menu");
        fsm.Fsm.AddTransition("Title", "START", "Menu");
        var proxy = new GameObject("KeyProxy").AddComponent<PlayMakerKeyEventProxy>();
        proxy.eventName = "START";
        // The key is a private field, so it is set through reflection.
        typeof(PlayMakerKeyEventProxy).GetField("key", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(proxy, KeyCode.Space);
        Engine.Frame();
        Assert.Equal("Title", fsm.ActiveStateName);
        // A press is seen by GetKeyDown on the next frame, which is why two frames are run.
        Input.PressKey(KeyCode.Space);
        Engine.Run(2);
        Assert.Equal("Menu", fsm.ActiveStateName);

        // with a delay, a press fires only once that time has passed since the last event
        fsm.Fsm.AddTransition("Menu", "START", "Title");
        typeof(PlayMakerKeyEventProxy).GetField("delay", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(proxy, 0.5f);
        // The key is released and a frame passes before the next press, so GetKeyDown reports a
        // new press. The first press here comes too soon after the last event and must not fire;
        // 30 more frames let the delay pass.
        void Press() { Input.ReleaseKey(KeyCode.Space); Engine.Frame(); Input.PressKey(KeyCode.Space); Engine.Run(2); }
        Press();
        Assert.Equal("Menu", fsm.ActiveStateName);
        Engine.Run(30);
        Press();
        Assert.Equal("Title", fsm.ActiveStateName);
    }

    [Fact]
    public void ErrorLoggerWhenEnabledWritesErrorsAndAFloodSummary()
    {
        RuntimeErrorLogger.Enabled = true;
        Engine.Boot(typeof(RuntimeErrorLogger).Assembly);
        Assert.NotNull(GameObject.Find("RuntimeErrorLogger"));
        // The log is written to runtime_errors.log in the folder above dataPath.
        string log = System.IO.Path.Combine(Application.dataPath, "..", "runtime_errors.log");

        UnityEngine.Debug.LogError("club not found");
        for (int i = 0; i < 4; i++) UnityEngine.Debug.Log("polling sensor");
        UnityEngine.Debug.Log("said twice");
        UnityEngine.Debug.Log("said twice");
        Engine.Run(4 * 60);                               // past the 3 s flush

        string text = File.ReadAllText(log);
        Assert.Contains("session start", text);
        Assert.Contains("[Error]", text);
        Assert.Contains("MSG: club not found", text);
        // Four identical Log lines are written as one line with an "x4" count.
        Assert.Contains("x4  [Log] polling sensor", text);
        Assert.DoesNotContain("said twice", text);        // fewer than 3 are left out
    }

    [Fact]
    public void ErrorLoggerStaysOffUnlessEnabled()
    {
        Engine.Boot(typeof(RuntimeErrorLogger).Assembly);
        // Without Enabled, Boot creates no RuntimeErrorLogger object.
        Assert.Null(GameObject.Find("RuntimeErrorLogger"));
    }
}
