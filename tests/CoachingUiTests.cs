// Coaching UI parts as a scene holds them: objects made in code, serialized fields set as the scene would, then the
// player loop runs them.
using System;
using System.Collections.Generic;
using TalvaTo.Coaching;
using TalvaTo.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CoachingTests;

public class CoachingUiTests : EngineTest
{
    /// <summary>A component on an inactive object, its fields set, then the object switched on (scene load order).</summary>
    static T Placed<T>(GameObject go, Action<T> fields) where T : Component
    {
        // The object is switched off first so that the new component's Awake and OnEnable wait
        // until its fields are filled, as they would be for a component loaded with a scene.
        bool was = go.activeSelf;
        go.SetActive(false);
        T c = go.AddComponent<T>();
        fields(c);
        // The earlier state is restored. An object that was already inactive stays inactive, and
        // its component has not started yet.
        go.SetActive(was);
        return c;
    }

    static Text Label(Transform parent, string name, string text = "")
    {
        Text t = Ui<Text>(parent, name);
        t.text = text;
        return t;
    }

    [Fact]
    public void RobotGesturesPlanThreeBeatsAndSampleTheirPoses()
    {
        RobotGestureSpec b1, b2, b3;
        // The last argument is false here and true in the last Plan call. The mirrored trace and
        // the -1 zone look below come from this call.
        CoachRobotGestures.Plan(CoachItem.Face, CoachDir.Open, CoachGrade.Alarm, "Push Slice", false, out b1, out b2, out b3);

        // The flight fits an open face, so the first beat traces it; alarm enlarges, a left-hander mirrors.
        Assert.Equal(RobotMove.Trace, b1.Move);
        Assert.Equal(25f, b1.A);
        Assert.Equal(0.4f, b1.B, 3);
        Assert.True(b1.Mirror);
        Assert.Equal(1.3f, b1.Amp, 3);
        Assert.Equal(RobotMove.TiltProblem, b2.Move);
        Assert.Equal(0.55f, CoachRobotGestures.Duration(b2), 3);
        Assert.Equal(RobotMove.TiltFix, b3.Move);

        RobotPose top = CoachRobotGestures.Evaluate(b1, 1f);
        Assert.True(top.X < 0f, "mirrored trace goes left: " + top.X);
        // At time 1 the trace's height is its 0.9 peak scaled by the 1.3 alarm amplitude: 0.9 ×
        // 1.3 = 1.17.
        Assert.Equal(0.9f * 1.3f, top.Y, 3);
        // At the end of its own duration the beat is back at the rest pose.
        RobotPose rest = CoachRobotGestures.Evaluate(b1, CoachRobotGestures.Duration(b1));
        Assert.Equal(0f, rest.X, 3);
        Assert.Equal(0f, rest.Y, 3);

        // A zone miss to the right for a left-hander is the player's left; an unmapped fault stays still.
        CoachRobotGestures.Plan(CoachItem.Zone, CoachDir.Right, CoachGrade.Bad, null, false, out b1, out b2, out b3);
        Assert.Equal(RobotMove.LookProblem, b1.Move);
        Assert.Equal(-1f, b1.A);
        CoachRobotGestures.Plan(CoachItem.None, CoachDir.None, CoachGrade.Bad, null, true, out b1, out b2, out b3);
        // A beat with nothing mapped has zero length. Sampling it at any time keeps the identity
        // scale.
        Assert.Equal(0f, CoachRobotGestures.Duration(b1));
        Assert.Equal(RobotPose.Identity.Scale, CoachRobotGestures.Evaluate(b1, 0.5f).Scale);
    }

    [Fact]
    public void NumericKeypadTypesIntoItsFieldAndSubmits()
    {
        GameObject canvas = Canvas();
        InputField field = Ui<InputField>(canvas.transform, "Phone");
        field.textComponent = Label(field.transform, "Text");
        // The limit of 4 is what drops the last digit typed below.
        field.characterLimit = 4;
        int submitted = 0;
        Button submit = Ui<Button>(canvas.transform, "RequestCode");
        submit.onClick.AddListener(() => submitted++);

        var host = new GameObject("Keypad host", typeof(RectTransform));
        host.transform.SetParent(canvas.transform, false);
        // The keypad is added while its host is off, so it starts with both its target and its
        // submit button already known.
        NumericKeypad keypad = Placed<NumericKeypad>(host, k => { Set(k, "target", field); Set(k, "submitButton", submit); });

        Assert.False(field.interactable);   // the system keyboard stays away while the keypad is up
        // The pad is looked up as a direct child of the canvas, not of the host, so that is where
        // the keypad puts it.
        Transform pad = canvas.transform.Find("Keypad");
        Assert.NotNull(pad);
        void Press(string key) => pad.Find("Key_" + key).GetComponent<Button>().onClick.Invoke();
        // Digit by digit: "1", "12", backspace gives "1", then "13", "134", "1345". At the
        // 4-character limit the "6" is refused.
        foreach (string k in new[] { "1", "2", "⌫", "3", "4", "5", "6" }) Press(k);
        Assert.Equal("1345", field.text);   // backspace removed the 2; the limit stopped the 6
        Press("✓");
        Assert.Equal(1, submitted);

        // Disabling the component gives the field back to the system keyboard and hides the pad.
        keypad.enabled = false;
        Assert.True(field.interactable);
        Assert.False(pad.gameObject.activeSelf);
    }

    [Fact]
    public void SoftKeyboardShiftLiftsTheFormWhileTheKeyboardIsUp()
    {
        // The platform comes from this variable. The finally block clears it so later tests run on
        // the default platform.
        Environment.SetEnvironmentVariable("UNITY_PLATFORM", "Android");
        try
        {
            GameObject canvas = Canvas();
            var root = new GameObject("ShiftRoot", typeof(RectTransform));
            root.transform.SetParent(canvas.transform, false);
            var rootRt = (RectTransform)root.transform;
            rootRt.sizeDelta = new Vector2(1920f, 1080f);
            InputField field = Ui<InputField>(root.transform, "Name");
            field.textComponent = Label(field.transform, "Text");
            var fieldRt = (RectTransform)field.transform;
            fieldRt.sizeDelta = new Vector2(600f, 80f);
            // The root is 1080 tall, so its bottom is -540. The field's centre is at -400 and its
            // half height is 40, so its lower edge is at -440, which is 100 above -540.
            fieldRt.anchoredPosition = new Vector2(0f, -400f);   // lower edge 100 above the screen's bottom
            Button back = Ui<Button>(root.transform, "Back");
            var backRt = (RectTransform)back.transform;
            backRt.anchoredPosition = new Vector2(-800f, 450f);

            Placed<SoftKeyboardShift>(root, s =>
            {
                Set(s, "shiftRoot", rootRt);
                Set(s, "keepVisible", fieldRt);
                Set(s, "stayPut", new[] { backRt });
            });
            // With no field focused, the root stays at its resting position.
            Engine.Run(5);
            Assert.Equal(0f, rootRt.anchoredPosition.y, 3);

            field.ActivateInputField();
            Engine.Run(30);
            // Keyboard area unreadable → half the screen (540); 540 + 24 − 100 is over the 130 cap.
            Assert.Equal(130f, rootRt.anchoredPosition.y, 2);
            // The back button is listed as staying put, so it moves down by the root's 130 to hold
            // its place on screen: 450 − 130 = 320.
            Assert.Equal(450f - 130f, backRt.anchoredPosition.y, 2);

            field.DeactivateInputField();
            Engine.Run(30);
            // When focus leaves the field, both the root and the pinned button return to where
            // they started.
            Assert.Equal(0f, rootRt.anchoredPosition.y, 2);
            Assert.Equal(450f, backRt.anchoredPosition.y, 2);
        }
        finally { Environment.SetEnvironmentVariable("UNITY_PLATFORM", null); }
    }

    [Fact]
    public void HeightChoicesFollowTheLanguageKeepingTheSelection()
    {
        GameObject canvas = Canvas();
        Dropdown height = Ui<Dropdown>(canvas.transform, "Height");
        // Five placeholder options with the selection at index 3. The component rewrites their
        // texts and must keep the index.
        for (int i = 0; i < 5; i++) height.options.Add(new Dropdown.OptionData("range " + i));
        height.value = 3;
        Text unit = Label(canvas.transform, "Unit", "ft");

        // The language is set before the component is placed, so its first enable already sees
        // Korean.
        Lean.Localization.LeanLocalization.CurrentLanguage = "Korean";
        Placed<HeightUnitByLanguage>(height.gameObject, h => Set(h, "unitLabel", unit));
        Assert.Equal("1.49~1.60 m", height.options[0].text);
        Assert.Equal(3, height.value);
        // In metres the separate unit label is hidden.
        Assert.False(unit.gameObject.activeSelf);

        // Switching the object off and on is what makes the choices follow the new language in
        // this test.
        height.gameObject.SetActive(false);
        Lean.Localization.LeanLocalization.CurrentLanguage = "English";
        height.gameObject.SetActive(true);
        Assert.Equal("5.9~6.2 ft", height.options[3].text);
        Assert.Equal(3, height.value);
    }

    [Fact]
    public void TheBubbleBridgeSaysTheLegacyPanelsTextOnceItSettles()
    {
        GameObject canvas = Canvas();
        var bubbleGo = new GameObject("CoachBubble", typeof(RectTransform));
        bubbleGo.transform.SetParent(canvas.transform, false);
        var box = new GameObject("Bubble", typeof(RectTransform));
        box.transform.SetParent(bubbleGo.transform, false);
        Text message = Label(box.transform, "Message");
        Text kindLabel = Label(box.transform, "Label");
        CanvasGroup group = box.AddComponent<CanvasGroup>();
        CoachBubble bubble = Placed<CoachBubble>(bubbleGo, b =>
        {
            Set(b, "bubble", (RectTransform)box.transform);
            Set(b, "message", message);
            Set(b, "label", kindLabel);
            Set(b, "group", group);
        });
        // The bubble starts invisible until there is something to say.
        Assert.Equal(0f, group.alpha);

        var panel = new GameObject("TextPanel", typeof(RectTransform));
        panel.transform.SetParent(canvas.transform, false);
        Text answer = Label(panel.transform, "AiText_answer");
        Text how = Label(panel.transform, "AiText_how");
        Text nice = Label(panel.transform, "NiceShot");
        var said = new List<string>();
        // Said is static, so the handler is removed in finally to keep it from hearing later
        // tests.
        Action<CoachBubble.Kind, string> listen = (k, s) => said.Add(k + ":" + s);
        CoachBubble.Said += listen;
        try
        {
            Placed<CoachBubbleBridge>(panel, br =>
            {
                Set(br, "bubble", bubble);
                Set(br, "sources", new[]
                {
                    new CoachBubbleBridge.Source { text = answer, kind = CoachBubble.Kind.Coaching, color = Color.white },
                    new CoachBubbleBridge.Source { text = how, kind = CoachBubble.Kind.Coaching, color = Color.white },
                    new CoachBubbleBridge.Source { text = nice, ignore = true },
                });
            });
            Assert.Equal(0f, panel.GetComponent<CanvasGroup>().alpha);   // the old panel is hidden, still alive

            // The second coaching source changes a frame after the first. Both still come out as
            // one message joined by a newline. The ignored "NiceShot" text never reaches the
            // bubble.
            answer.text = "The face was open.";
            Engine.Run(1);
            how.text = "Close the face at impact.";
            nice.text = "Nice shot!";
            Engine.Run(10);
            Assert.Equal(new[] { "Coaching:The face was open.\nClose the face at impact." }, said);
            // The full text has to show in the message within 600 frames.
            Assert.True(Engine.RunUntil(() => message.text == "The face was open.\nClose the face at impact.", 600));
            Assert.Equal(1f, group.alpha);
            Assert.Equal("COACHING", kindLabel.text);
            // Sixty more frames with the sources unchanged must not repeat the message.
            Engine.Run(60);
            Assert.Single(said);   // the same text is not said twice
        }
        finally { CoachBubble.Said -= listen; }
    }

    [Fact]
    public void TheBubbleSpeaksAgainAfterItWasSwitchedOffMidMessage()
    {
        var bubbleGo = new GameObject("CoachBubble", typeof(RectTransform));
        bubbleGo.transform.SetParent(Canvas().transform, false);
        Text message = Label(bubbleGo.transform, "Message");
        CoachBubble bubble = Placed<CoachBubble>(bubbleGo, b => { Set(b, "bubble", (RectTransform)bubbleGo.transform); Set(b, "message", message); });
        bubble.SayInfo("The face was open.");
        Assert.True(Engine.RunUntil(() => message.text == "The face was open.", 600));
        bubbleGo.SetActive(false);                           // the HUD is closed while the message shows
        bubbleGo.SetActive(true);
        // After the re-enable, a new message must still reach the text.
        bubble.SayInfo("Close the face at impact.");
        Assert.True(Engine.RunUntil(() => message.text == "Close the face at impact.", 600));
    }

    [Fact]
    public void TheDialogBridgeShowsTheLegacyWindowAsADialogAndAsksTwice()
    {
        GameObject canvas = Canvas();
        var dialogGo = new GameObject("Dialog", typeof(RectTransform));
        dialogGo.transform.SetParent(canvas.transform, false);
        var card = new GameObject("Card", typeof(RectTransform));
        card.transform.SetParent(dialogGo.transform, false);
        Text title = Label(card.transform, "Title");
        Text body = Label(card.transform, "Body");
        Button ok = Ui<Button>(card.transform, "Primary");
        Text okLabel = Label(ok.transform, "Text");
        Button cancel = Ui<Button>(card.transform, "Secondary");
        Text cancelLabel = Label(cancel.transform, "Text");
        CanvasGroup group = dialogGo.AddComponent<CanvasGroup>();
        Dialog dialog = Placed<Dialog>(dialogGo, d =>
        {
            Set(d, "card", (RectTransform)card.transform);
            Set(d, "titleText", title); Set(d, "bodyText", body);
            Set(d, "primary", ok); Set(d, "primaryLabel", okLabel);
            Set(d, "secondary", cancel); Set(d, "secondaryLabel", cancelLabel);
            Set(d, "group", group);
        });
        Assert.False(dialog.IsOpen);

        // The old FSM-driven window: a title, a body and two buttons that do the real work.
        var legacy = new GameObject("WithdrawWindow", typeof(RectTransform));
        legacy.transform.SetParent(canvas.transform, false);
        Text legacyTitle = Label(legacy.transform, "Title", "Delete account");
        Text legacyBody = Label(legacy.transform, "Body", "All your records will be removed.");
        Button legacyYes = Ui<Button>(legacy.transform, "Yes");
        Label(legacyYes.transform, "Text", "Delete");
        Button legacyNo = Ui<Button>(legacy.transform, "No");
        Label(legacyNo.transform, "Text", "Cancel");
        int deleted = 0, cancelled = 0;
        legacyYes.onClick.AddListener(() => deleted++);
        legacyNo.onClick.AddListener(() => { cancelled++; legacy.SetActive(false); });
        // The legacy window starts closed, so the bridge later sees it open.
        legacy.SetActive(false);

        var host = new GameObject("DialogBridge");
        Placed<DialogBridge>(host, b =>
        {
            Set(b, "dialog", dialog); Set(b, "legacyWindow", legacy);
            Set(b, "titleSource", legacyTitle); Set(b, "bodySource", legacyBody);
            Set(b, "primarySource", legacyYes); Set(b, "secondarySource", legacyNo);
            // With confirmTwice set, the primary button has to be pressed twice before the legacy
            // Yes button is clicked.
            Set(b, "confirmTwice", true);
        });

        // Opening the legacy window opens the dialog. The dialog copies the title, the body and
        // both button labels, and the old window is made invisible through a CanvasGroup.
        legacy.SetActive(true);
        Engine.Run(20);
        Assert.True(dialog.IsOpen);
        Assert.Equal("Delete account", title.text);
        Assert.Equal("All your records will be removed.", body.text);
        Assert.Equal("Delete", okLabel.text);
        Assert.Equal("Cancel", cancelLabel.text);
        Assert.Equal(0f, legacy.GetComponent<CanvasGroup>().alpha);

        ok.onClick.Invoke();           // first press only asks again
        Engine.Run(20);
        Assert.Equal(0, deleted);
        Assert.True(dialog.IsOpen);
        ok.onClick.Invoke();           // second press does the legacy button's work
        Engine.Run(20);
        Assert.Equal(1, deleted);

        cancel.onClick.Invoke();       // a closed dialog has let go of its handlers
        Assert.Equal(0, cancelled);

        // Closing the legacy window closes the dialog and makes the old window visible again.
        legacy.SetActive(false);
        Engine.Run(20);
        Assert.False(dialog.IsOpen);
        Assert.Equal(1f, legacy.GetComponent<CanvasGroup>().alpha);

        legacy.SetActive(true);
        Engine.Run(20);
        host.SetActive(false);         // the bridge switched off closes its dialog
        Engine.Run(20);
        Assert.False(dialog.IsOpen);
        host.SetActive(true);          // and shows it again while the window is still open
        Engine.Run(20);
        Assert.True(dialog.IsOpen);
    }
}
