// The coaching and lesson jobs from their start: the game boots (CoachPreview's and CoachServerSync's bootstraps,
// LessonHub.Ensure), the objects and FSMs a scene holds are made in code, and shots go through the SwingCoaching FSM.
//
// Scene objects these tests make, as the main scene holds them:
//   UIManager/Game/MainMenuUI/Top Panel/SettingPanel/AiBot — PlayMakerFSM "SwingCoaching" (SpeakText, nice/good/left/
//     right, gender; states "gameobject Initialize", "Chek In", "Text On", "No Error", "Nice Shot", "Good Shot")
//   …/AiBot/TextPanel — PlayMakerFSM "Deactivate Timer"; AiText_answer (Text), AiText_how (Text + TypingAnimation);
//     CoachBubbleBridge over both, feeding the CoachBubble
//   UIManager/Game/MainMenuUI/Mode — the mode tiles ("DRIVING RANGE", …, "Tunnel Game" with Image and Hole)
//   SwingRecord, SwingInfo, PlayerInfo, TTSManager; ddbManager holds the subscription
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HutongGames.PlayMaker;
using TalvaTo;
using TalvaTo.Coaching;
using TalvaTo.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CoachingTests;

/// <summary>
/// Drives the coaching, lesson and sync features end to end through a scene that is built in code
/// rather than loaded. The constructor resets the server and several private statics. Scene builds
/// the UI tree, FSMs and managers, then boots the assembly. Shot loads readings into SwingRecord
/// and SwingInfo and walks the SwingCoaching FSM the way a real shot does. Path, Deep, Root, Click
/// and TextOf find generated UI by name. The sync tests sign up a real account, read and write the
/// per-uid outbox files, and check what reached the account through GameServer. Voice must run
/// before Scene, and Scene before Shot.
/// </summary>
public class CoachingFlowTests : EngineTest
{
    /// <summary>
    /// Relative to UIManager. Path creates each missing segment, so the coach FSM and its text
    /// panel end up at the same depth as in the main scene.
    /// </summary>
    const string AiBotPath = "Game/MainMenuUI/Top Panel/SettingPanel/AiBot";

    /// <summary>
    /// Scene fills all of these. They stay null in the tests that only boot or only call static
    /// helpers, so those tests must not touch them.
    /// </summary>
    protected GameObject UiManager;
    protected PlayMakerFSM Coach;
    protected Text Answer, How;
    protected CoachBubble Bubble;
    protected Text BubbleMessage;
    protected TTSManager Tts;
    protected SwingRecord Record;
    protected SwingInfo Info;

    public CoachingFlowTests()
    {
        // Start, then Reset, so each test begins with empty server state even when an earlier test
        // in the same process left data behind.
        GameServer.Start();
        GameServer.Reset();
        // Stored before any boot, so every test starts from the same saved difficulty.
        PlayerPrefs.SetString("Difficulty", "Intermediate");
        // A fresh player: the voice index is read once per run.
        const System.Reflection.BindingFlags St = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        // These private statics keep their values from one test to the next in the same process,
        // so reflection sets them back. If a field is renamed, GetField returns null and SetValue
        // throws a NullReferenceException.
        typeof(TTSManager).GetField("clipPathByText", St).SetValue(null, null);
        typeof(SwingArmStatus).GetField("nextFind", St).SetValue(null, 0f);
        typeof(LessonProgress).GetField("justCompleted", St).SetValue(null, -1);
    }

    // ---- the scene ----------------------------------------------------------------------------------------------

    internal static Transform Path(Transform root, string path)
    {
        // Reuses an existing child and creates only missing ones, so calling it twice with the
        // same path is harmless. Transform.Find checks direct children only, so a name used
        // elsewhere in the tree is not picked up.
        Transform t = root;
        foreach (string n in path.Split('/'))
        {
            Transform c = t.Find(n);
            if (c == null)
            {
                // Each created node gets a RectTransform so it can hold UI components. SetParent
                // with false keeps its local layout values.
                c = new GameObject(n, typeof(RectTransform)).transform;
                c.SetParent(t, false);
            }
            t = c;
        }
        return t;
    }

    internal static Transform Deep(Transform root, string name)
    {
        // Depth-first, parent before children, and the root itself can match. With duplicate names
        // the first in sibling order wins, and the result is null if nothing matches.
        if (root.name == name) return root;
        foreach (Transform c in root)
        {
            Transform f = Deep(c, name);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>
    /// Passing true includes inactive objects, which GameObject.Find skips. This lets a hidden
    /// prompt still be found so its activeSelf can be checked.
    /// </summary>
    internal static GameObject Root(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null && t.name == name).Select(t => t.gameObject).FirstOrDefault();

    internal static void Click(GameObject root, string name)
    {
        // Calls onClick directly, so interactable and raycast blocking play no part. A missing
        // name fails with a message, while a node without a Button throws.
        Transform t = Deep(root.transform, name);
        Assert.True(t != null, name + " not found under " + root.name);
        t.GetComponent<Button>().onClick.Invoke();
    }

    internal static string TextOf(GameObject root, string path)
    {
        Transform t = root.transform;
        // Each segment is searched at any depth under the match before it. So "Lesson/Text" finds
        // the first Text node anywhere under the first Lesson node.
        foreach (string n in path.Split('/')) { t = Deep(t, n); Assert.True(t != null, path); }
        return t.GetComponent<Text>().text;
    }

    /// <summary>Writes the coach voice index and one clip per sentence, as Resources/CoachVoice holds them.</summary>
    protected internal void Voice(params string[] sentences)
    {
        // Writes into the project's Resources folder. Sentence i gets key "c" + i and a clip
        // c{i}.wav, which is why the first test expects a clip named "c0".
        string dir = System.IO.Path.Combine(Application.dataPath, "Resources", "CoachVoice");
        Directory.CreateDirectory(System.IO.Path.Combine(dir, "en"));
        var entries = new List<string>();
        for (int i = 0; i < sentences.Length; i++)
        {
            entries.Add("{\"lang\":\"en\",\"key\":\"c" + i + "\",\"text\":\"" + sentences[i] + "\"}");
            // Every clip is 1.5 s long, so a spoken sentence is still playing when the test checks
            // isPlaying.
            File.WriteAllBytes(System.IO.Path.Combine(dir, "en", "c" + i + ".wav"), Wav(1.5f));
        }
        File.WriteAllText(System.IO.Path.Combine(dir, "index.json"), "{\"clips\":[" + string.Join(",", entries) + "]}");
    }

    static byte[] Wav(float seconds)
    {
        // Builds a mono 16-bit PCM WAV in memory. At 1.5 s there are 12000 samples and 24000 data
        // bytes, so the RIFF size field is 36 + 24000 = 24036.
        int rate = 8000, n = (int)(rate * seconds);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVE".ToCharArray());
        // The fmt chunk is 16 bytes long: format 1 (PCM), 1 channel, the sample rate, byte rate
        // rate*2, block align 2 and 16 bits per sample. BinaryWriter writes these little-endian,
        // as WAV requires.
        w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(n * 2);
        // Fills the data chunk with a sine tone.
        for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(i * 0.1) * 8000));
        return ms.ToArray();
    }

    /// <summary>The scene's coaching objects, then the game's boot.</summary>
    protected void Scene()
    {
        // A screen-space overlay canvas sized 1920×1080, the root that every Path call below
        // builds under.
        UiManager = new GameObject("UIManager", typeof(RectTransform));
        UiManager.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        ((RectTransform)UiManager.transform).sizeDelta = new Vector2(1920f, 1080f);
        Transform aiBot = Path(UiManager.transform, AiBotPath);
        // Adds the variables and states that the coaching code reads and moves through. It starts
        // in Idle so that Shot's first SetState is a real change of state.
        Coach = aiBot.gameObject.AddComponent<PlayMakerFSM>();
        Coach.FsmName = "SwingCoaching";
        Coach.FsmVariables.AddVariable(new FsmString("SpeakText"));
        foreach (string b in new[] { "nice", "good", "left", "right" }) Coach.FsmVariables.AddVariable(new FsmBool(b));
        Coach.FsmVariables.AddVariable(new FsmInt("gender"));
        foreach (string s in new[] { "Idle", "gameobject Initialize", "Chek In", "Text On", "No Error", "Nice Shot", "Good Shot" })
            Coach.Fsm.AddState(s);
        Coach.Fsm.SetState("Idle");
        // Globals outlive the test, so Hand is added only the first time.
        if (PlayMakerGlobals.Instance.Variables.FindFsmBool("Hand") == null)
            PlayMakerGlobals.Instance.Variables.AddVariable(new FsmBool("Hand") { Value = true });

        Transform panel = Path(aiBot, "TextPanel");
        var timer = panel.gameObject.AddComponent<PlayMakerFSM>();
        timer.FsmName = "Deactivate Timer";
        timer.Fsm.AddState("Wait");
        Answer = Ui<Text>(panel, "AiText_answer");
        How = Ui<Text>(panel, "AiText_how");
        // The object is switched off while TypingAnimation is added and its uiText set. Unity
        // delays Awake on an inactive object until it is activated, so the component starts with
        // its field already filled.
        How.gameObject.SetActive(false);
        How.gameObject.AddComponent<TypingAnimation>();
        Set(How.GetComponent<TypingAnimation>(), "uiText", How);
        How.gameObject.SetActive(true);

        // The bubble and its bridge over the old panel.
        var bubbleGo = new GameObject("CoachBubble", typeof(RectTransform));
        bubbleGo.transform.SetParent(UiManager.transform, false);
        var box = new GameObject("Bubble", typeof(RectTransform));
        box.transform.SetParent(bubbleGo.transform, false);
        BubbleMessage = Ui<Text>(box.transform, "Message");
        CanvasGroup group = box.AddComponent<CanvasGroup>();
        // The same off-fill-on order for CoachBubble: bubble, message and group are set before its
        // Awake runs.
        bubbleGo.SetActive(false);
        Bubble = bubbleGo.AddComponent<CoachBubble>();
        Set(Bubble, "bubble", (RectTransform)box.transform);
        Set(Bubble, "message", BubbleMessage);
        Set(Bubble, "group", group);
        bubbleGo.SetActive(true);
        // The panel is switched off so the bridge's sources and bubble are set before it wakes up.
        // The bubble later shows the Answer line, a newline, then the How line.
        panel.gameObject.SetActive(false);
        var bridge = panel.gameObject.AddComponent<CoachBubbleBridge>();
        Set(bridge, "bubble", Bubble);
        Set(bridge, "sources", new[]
        {
            new CoachBubbleBridge.Source { text = Answer, kind = CoachBubble.Kind.Coaching, color = Color.white },
            new CoachBubbleBridge.Source { text = How, kind = CoachBubble.Kind.Coaching, color = Color.white },
        });
        panel.gameObject.SetActive(true);

        // These are made before the boot so that anything looking for them at start-up finds them.
        Tts = new GameObject("TTSManager").AddComponent<TTSManager>();
        Record = new GameObject("SwingRecord").AddComponent<SwingRecord>();
        Info = new GameObject("SwingInfo").AddComponent<SwingInfo>();
        new GameObject("PlayerInfo").AddComponent<PlayerInfo>();

        Engine.Boot(typeof(CoachPreview).Assembly);
        // Seventy frames at 60 per second is just over one second, enough for one lookup pass.
        Engine.Run(70);   // CoachPreview finds the coach FSM (it looks once a second)
    }

    /// <summary>A test's own call: this account has an active subscription (the server said so).</summary>
    protected static void Subscribe()
    {
        // Sets the premium flags by hand, with no server look-up. Each call adds another manager
        // object.
        var db = new GameObject("ddbManager").AddComponent<DynamoDB.ddbManager>();
        db.premiumLoaded = true;
        db.premiumActive = true;
    }

    /// <summary>One driver shot with these readings, run through the coach FSM as the game's shot does.</summary>
    protected void Shot(float face = 1f, float path = -1f, float speed = 96f, float tempo = 3f, float distM = 210f,
        float smash = 1.46f, float gap = 1f, string ending = "No Error")
    {
        // Club "1" is the driver, as the sync test confirms. With the defaults the shot is
        // unremarkable; for example, face 7 makes Face the pick, graded Bad and Open.
        Record.gameClub = "1";
        Record.saveFaceAngle = face;
        Record.savePathAngle = path;
        Record.saveTempo = tempo;
        Info.HeadSpeed = speed;
        Info.SmashFactor = smash;
        Info.AngleGap = gap;
        Info.TotalDistance = distM;
        // Moves through initialize, check-in, then the chosen ending, the same order a real shot
        // takes. Run(2) gives the frame handlers time to react.
        Coach.Fsm.SetState("gameobject Initialize");
        Coach.Fsm.SetState("Chek In");
        Coach.Fsm.SetState(ending);
        Engine.Run(2);
    }

    // ---- jobs ---------------------------------------------------------------------------------------------------

    [Fact]
    public void AfterAShotTheCoachPicksOneFaultShowsItSpeaksItAndTheBubbleSaysIt()
    {
        // The voice index has to exist before Scene boots the game.
        Voice("FaceAngleOpen_Bad");
        Scene();
        Assert.NotNull(GameObject.Find("CoachPreview"));
        Assert.NotNull(GameObject.Find("LessonHub"));

        // Tempo 3.5 is bad too, but only one fault is picked and spoken: the face.
        Shot(face: 7f, tempo: 3.5f);

        CoachResult r = CoachPreview.LastJudged;
        Assert.NotNull(r);
        Assert.Equal(CoachItem.Face, r.Item);
        Assert.Equal(CoachGrade.Bad, r.Grade);
        Assert.Equal(CoachDir.Open, r.Dir);
        Assert.Equal(CoachGrade.Bad, r.Get(CoachItem.Tempo).Grade);     // graded, not picked
        Assert.Equal("Text", CoachPreview.LastEnding);
        Assert.Equal("FaceAngleOpen_Bad", CoachPreview.LastSpoken);
        Assert.Equal("FaceAngleOpen_Bad", Answer.text);
        Assert.Equal("FaceAngle:Open_bad_how\n" + CoachTexts.Ui("lesson_hint_accuracy"), How.GetComponent<TypingAnimation>().FullText);

        // TTS was asked: the sentence's clip plays.
        AudioSource voice = Tts.GetComponent<AudioSource>();
        Assert.True(voice.isPlaying);
        Assert.Equal("c0", voice.clip.name);

        // The bubble says the panel's two lines once they settle.
        Assert.True(Engine.RunUntil(() => BubbleMessage.text.StartsWith("FaceAngleOpen_Bad\nFaceAngle:Open_bad_how"), 600));

        // A Nice zone says nothing.
        Coach.FsmVariables.FindFsmBool("nice").Value = true;
        // The nice flag together with the Nice Shot ending makes the zone the judged item. The
        // ending becomes "Nice" and nothing is spoken.
        Shot(face: 9f, ending: "Nice Shot");
        Assert.Equal(CoachItem.Zone, CoachPreview.LastJudged.Item);
        Assert.Equal("Nice", CoachPreview.LastEnding);
        Assert.Null(CoachPreview.LastSpoken);
    }

    [Fact]
    public void MoreOpensTheCoachingCardForASubscriberAndTheSubscribePromptForAnyoneElse()
    {
        Scene();
        Shot(face: 7f);
        // The More canvas is a child of the CoachPreview root and only shows while the bubble
        // does.
        GameObject more = Root("CoachPreview").transform.Find("CoachMoreCanvas").gameObject;
        Assert.True(Engine.RunUntil(() => more.activeSelf, 300));   // under the bubble, while it shows
        // With no subscription, More opens the subscribe prompt and the card stays shut.
        Click(more, "More");
        Assert.False(more.activeSelf);
        GameObject prompt = Root("PremiumSubscribePrompt");
        Assert.NotNull(prompt);
        Assert.True(prompt.activeSelf);
        Assert.False(CoachCardPanel.IsOpen);

        prompt.SetActive(false);
        Subscribe();
        // After the face 7 shot, this 7.5 shot makes two open faces in two swings, so the card
        // reads "2 of your last 2 swings (100%)" and shows 7.5 as its value.
        Shot(face: 7.5f);
        Assert.True(Engine.RunUntil(() => more.activeSelf, 300));
        Click(more, "More");
        Assert.False(prompt.activeSelf);
        Assert.True(CoachCardPanel.IsOpen);
        GameObject card = GameObject.Find("CoachCardCanvas");
        Assert.Equal(CoachTexts.Ui("probtitle_Face"), TextOf(card, "ProblemTitle"));
        Assert.Equal("In 2 of your last 2 swings (100%), the face was open at impact.", TextOf(card, "Problem"));
        Assert.Equal("FaceAngleOpen_Bad", TextOf(card, "Symptom"));
        Assert.Equal("Face angle  7.5° open · Bad", TextOf(card, "Values"));
        // Face faults compare path and face; the lesson row recommends a mission.
        Assert.NotNull(Deep(card.transform, "Compare" + CoachItem.Face).GetComponent<FacePathCompare>());
        Assert.Contains(CoachTexts.Ui("training"), TextOf(card, "Lesson/Text"));

        // The band goes to the lesson list; closing the list comes back to the card.
        Click(card, "Open");
        Assert.False(CoachCardPanel.IsOpen);
        GameObject list = GameObject.Find("LessonListCanvas");
        Assert.True(list.activeSelf);
        Click(list, "Back");
        Assert.True(CoachCardPanel.IsOpen);
    }

    /// <summary>The main menu's mode tiles, as the scene lays them out.</summary>
    protected Transform ModeTiles()
    {
        // Mirrors the menu layout: four 300×300 tiles in a 1600×400 row. Each tile has an Image
        // child and a Hole text holding its name.
        Transform mode = Path(UiManager.transform, "Game/MainMenuUI/Mode");
        ((RectTransform)mode).sizeDelta = new Vector2(1600f, 400f);
        foreach (string n in new[] { "DRIVING RANGE", "APPROACH", "Target Game", "Tunnel Game" })
        {
            Transform tile = Path(mode, n);
            ((RectTransform)tile).sizeDelta = new Vector2(300f, 300f);
            tile.gameObject.AddComponent<Image>();
            tile.gameObject.AddComponent<Button>();
            Path(tile, "Image");
            Ui<Text>(tile, "Hole").text = n;
        }
        return mode;
    }

    /// <summary>
    /// GameObject.Find skips inactive objects, so a null here means the canvas is missing or
    /// hidden.
    /// </summary>
    static GameObject Canvas(string name) => GameObject.Find(name);

    [Fact]
    public void TheLessonTileOpensTheListWithProgressForASubscriberOnly()
    {
        Scene();
        Transform mode = ModeTiles();
        // Gives the boot time to add the lesson tile next to the four mode tiles.
        Engine.Run(70);
        Transform entry = mode.Find("LESSON (preview)");
        Assert.NotNull(entry);
        Assert.Equal("LESSON", entry.Find("Hole").GetComponent<Text>().text);

        entry.GetComponent<Button>().onClick.Invoke();
        // Without a subscription the tile opens the prompt and no list canvas appears.
        Assert.True(Root("PremiumSubscribePrompt").activeSelf);
        Assert.Null(Canvas("LessonListCanvas"));

        Subscribe();
        // Only MarkDone counts toward progress, so the total is 1. A saved set of 0, 0 on
        // x_address does not count. Q0 is the next row.
        LessonProgress.MarkDone("x_grip");
        LessonProgress.SaveSet("x_address", 0, 0);
        entry.GetComponent<Button>().onClick.Invoke();
        GameObject list = Canvas("LessonListCanvas");
        Assert.True(list.activeSelf);
        Assert.Equal(string.Format(CoachTexts.Ui("progress"), 1, LessonCourse.Order.Length), TextOf(list, "Progress"));
        Assert.Equal(CoachTexts.Ui("st_done"), TextOf(list, "Rowx_grip/Status"));
        Assert.Equal("1 / " + LessonProgress.StageSize(0), TextOf(list, "StageCount0"));
        Assert.Equal(CoachTexts.Ui("st_next"), TextOf(list, "RowQ0/Status"));
    }

    [Fact]
    public void AStageQuizIsScoredOnTheFirstPickAndSaved()
    {
        Scene();
        Subscribe();
        LessonHub.OpenList();
        // RowQ0 is stage 0's quiz, and clicking it opens the quiz panel.
        Click(Canvas("LessonListCanvas"), "RowQ0");
        Assert.True(QuizPanel.IsOpen);
        GameObject quiz = Canvas("LessonQuizCanvas");
        QuizItem[] items = LessonCourse.Quizzes[0];
        for (int i = 0; i < items.Length; i++)
        {
            Assert.Equal((i + 1) + " / " + items.Length, TextOf(quiz, "Counter"));
            string right = items[i].Text(items[i].Choices[items[i].Correct]);
            int slot = Enumerable.Range(0, 4).First(k => TextOf(quiz, "Choice" + k + "/Text").EndsWith(right));
            // The first question is missed once, then answered: only the first pick counts.
            if (i == 0) Click(quiz, "Choice" + (1 - slot));
            Click(quiz, "Choice" + slot);
            Click(quiz, "Next");
        }
        // One wrong first pick on question 0 costs one point even though the right answer follows,
        // so the score is items.Length - 1 out of items.Length.
        Assert.Equal(string.Format(CoachTexts.Ui("quiz_done_body"), items.Length, items.Length - 1), TextOf(quiz, "Done/Body"));
        Assert.Equal(items.Length - 1, LessonProgress.QuizScore(0));
        Assert.Equal(items.Length, LessonProgress.QuizTotal(0));
        Assert.True(LessonProgress.Done("Q0"));
    }

    [Fact]
    public void AMissionIsPractisedOverShotsUntilTheSetEndsOrItPasses()
    {
        Scene();
        Subscribe();
        LessonHub.OpenList();
        // Opens mission p_b1 from the list row, which starts it as the current lesson.
        Click(Canvas("LessonListCanvas"), "Rowp_b1");                // distance goal 90 yd, 3 swings a set
        Assert.True(LessonHub.InLesson);
        Assert.Equal("p_b1", LessonHub.CurrentId);
        GameObject follow = Canvas("LessonFollowCanvas");

        // Three 50 m shots fall short of 90 yd, so the set ends 0 of 3, one set is counted, and
        // the mission is not passed.
        for (int i = 0; i < 3; i++) Shot(distM: 50f);
        GameObject modal = Deep(follow.transform, "Modal").gameObject;
        Assert.True(modal.activeSelf);
        Assert.Equal(CoachTexts.Ui("set_end_title"), TextOf(modal, "Title"));
        Assert.Equal(string.Format(CoachTexts.Ui("set_end_body"), 0, 3), TextOf(modal, "Body"));
        Assert.Equal(1, LessonProgress.Sets("p_b1"));
        Assert.False(LessonProgress.Passed("p_b1"));
        Assert.Null(CoachPreview.LastSpoken);                          // in a lesson the coach keeps quiet

        // Primary starts another set and closes the modal.
        Click(modal, "Primary");                                        // again
        Assert.False(modal.activeSelf);
        Shot(distM: 50f);
        // 100 m / 0.9144 ≈ 109 yd, which clears the 90 yd goal. The mission passes on the second
        // shot of set two, and the set count becomes 2.
        Shot(distM: 100f);                                              // 109 yd
        Assert.True(modal.activeSelf);
        Assert.Equal(CoachTexts.Ui("pass_title"), TextOf(modal, "Title"));
        Assert.True(LessonProgress.Passed("p_b1"));
        Assert.True(LessonProgress.Done("p_b1"));
        Assert.Equal(2, LessonProgress.Sets("p_b1"));
    }

    [Fact]
    public void TheArmStatusLineFollowsTheClubAndTheSwingFsms()
    {
        Scene();
        Subscribe();
        LessonHub.StartMission("p_b1");
        GameObject follow = Canvas("LessonFollowCanvas");
        // Before any club connects, the step line reads arm_noclub.
        Engine.Run(70);
        Assert.Equal(CoachTexts.Ui("arm_noclub"), TextOf(follow, "Step"));

        // The club connects (the sensor stand-in) and its button is armed.
        var imu = new GameObject("MPU9250") { tag = "IMU" }.AddComponent<MPU9250>();
        var bt = new GameObject("BLEManager") { tag = "Bluetooth" };
        bt.AddComponent<AsyncServer>();
        BLEManager ble = bt.AddComponent<BLEManager>();
        new GameObject("QtManager").AddComponent<QtManager>();
        ble.StartConnect(null, "TalvaTo-WE2", "D4:36:39:A1:00:01");
        // Waits up to two seconds of frames for the connection, then arms the club's button. The
        // line moves to step_idle.
        Assert.True(Engine.RunUntil(() => ble.Connected, 120));
        imu.buttonStop = true;
        Engine.Run(10);
        Assert.Equal(CoachTexts.Ui("step_idle"), TextOf(follow, "Step"));

        // The game's own recording FSMs: the address check runs, then refuses; the range guide is in the scene, shut.
        Transform guide = Path(UiManager.transform, "Popup/NP Ui/DrivingRangeMessage");
        guide.gameObject.SetActive(false);
        var gm = new GameObject("GameManager");
        // The recording FSMs sit where the game has them: the Address Check in Check gives
        // step_hold, and Try Again gives the reason plus the press-again hint.
        Transform start = Path(gm.transform, "RecordingManager/Recording/Start");
        var address = start.gameObject.AddComponent<PlayMakerFSM>();
        address.FsmName = "Address Check";
        address.Fsm.AddState("Check");
        address.Fsm.AddState("Try Again");
        var request = start.gameObject.AddComponent<PlayMakerFSM>();
        request.FsmName = "Data Request";
        request.enabled = false;
        address.Fsm.SetState("Check");
        Engine.Run(70);
        Assert.Equal(CoachTexts.Ui("step_hold"), TextOf(follow, "Step"));
        address.Fsm.SetState("Try Again");
        Engine.Run(10);
        Assert.Equal(CoachTexts.Ui("step_why_Address") + "  ·  " + CoachTexts.Ui("step_again_press"), TextOf(follow, "Step"));

        // The range walkthrough outranks it all.
        guide.gameObject.SetActive(true);
        Engine.Run(10);
        Assert.Equal(CoachTexts.Ui("step_guide"), TextOf(follow, "Step"));
    }

    [Fact]
    public void FinishingAStagesLastItemCelebratesAndLeadsIntoTheNextStage()
    {
        Scene();
        Subscribe();
        // Marks every stage 0 item except p_a3 as done, so finishing p_a3 completes the stage.
        foreach (string id in new[] { "Q0", "x_grip", "x_address", "x_circles", "p_a1", "p_a2" }) LessonProgress.MarkDone(id);
        LessonHub.StartMission("p_a3");                                 // swing along three times
        for (int i = 0; i < 3; i++) Shot();
        Assert.True(LessonCelebrate.IsOpen);
        GameObject cele = Canvas("LessonCelebrateCanvas");
        Assert.Equal(string.Format(CoachTexts.Ui("cele_title"), CoachTexts.Ui("stage_0")), TextOf(cele, "Title"));
        Assert.True(LessonProgress.StageComplete(0));

        // Go closes the celebration and opens the next stage's quiz.
        Click(cele, "Go");
        Assert.False(LessonCelebrate.IsOpen);
        Assert.True(QuizPanel.IsOpen);                                  // stage 1 starts with its quiz
    }

    [Fact]
    public void TheRemoteSwitchTurnsTheCoachOffFromTheNextStartAndSyncOffAlone()
    {
        // The first boot still runs on the stored switch, so CoachPreview is created; the
        // downloaded off value then turns it off.
        GameServer.PutFileForTest("storage.example", "coach-config/Video/Lesson/switch.json",
            System.Text.Encoding.UTF8.GetBytes("{\"coach\": false}"));
        Engine.Boot(typeof(CoachPreview).Assembly);
        Assert.NotNull(GameObject.Find("CoachPreview"));                // this start still used the stored value
        Assert.True(Engine.RunUntil(() => !CoachPreview.IsOn, 300));

        Engine.Reset();
        GameServer.PutFileForTest("storage.example", "coach-config/Video/Lesson/switch.json",
            System.Text.Encoding.UTF8.GetBytes("{\"coach\": true, \"sync\": false}"));
        // The stored value is now off, so neither object is built at boot. The new file turns the
        // coach back on and stores the sync-off flag as 1.
        Engine.Boot(typeof(CoachPreview).Assembly);
        Assert.Null(GameObject.Find("CoachPreview"));
        Assert.Null(GameObject.Find("CoachServerSync"));
        Assert.True(Engine.RunUntil(() => CoachPreview.IsOn, 300));
        Assert.Equal(1, PlayerPrefs.GetInt("CoachSyncOff", 0));

        Engine.Reset();
        // The third boot reads the stored on value and builds CoachPreview again.
        Engine.Boot(typeof(CoachPreview).Assembly);
        Assert.NotNull(GameObject.Find("CoachPreview"));
    }

    static string SignUp(string email)
    {
        // Signs out first so the call creates a new user rather than acting for the current one.
        // Wait blocks until the account exists.
        var auth = Firebase.Auth.FirebaseAuth.DefaultInstance;
        auth.SignOut();
        var t = auth.CreateUserWithEmailAndPasswordAsync(email, "secret-1");
        t.Wait();
        return t.Result.User.UserId;
    }

    /// <summary>Signs in to an existing account on a new device (a custom token naming its uid).</summary>
    static void SignInAs(string uid)
    {
        // Base64url without padding, the encoding used for JWT segments.
        string B64(string j) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(j)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Firebase.Auth.FirebaseAuth.DefaultInstance.SignInWithCustomTokenAsync(B64("{\"alg\":\"none\"}") + "." + B64("{\"uid\":\"" + uid + "\"}") + ".").Wait();
    }

    /// <summary>
    /// One JSON-lines file for each kind and account, so outboxes from different uids never mix.
    /// </summary>
    static string Outbox(bool shots, string uid) =>
        System.IO.Path.Combine(Application.persistentDataPath, "coachsync_" + (shots ? "shot" : "lesson") + "_" + uid + ".jsonl");

    /// <summary>Another device of the same account posts a lesson event straight to the sync server.</summary>
    static long PostFromAnotherDevice(string body)
    {
        // The signed-in user's ID token proves the account to the sync server. RunUntil pumps the
        // engine while the request runs, for up to 600 frames.
        string token = Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser.TokenAsync(false).Result;
        var req = new UnityEngine.Networking.UnityWebRequest("https://sync.example/PutLesson", "POST");
        req.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
        req.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
        req.SetRequestHeader("Authorization", "Bearer " + token);
        var op = req.SendWebRequest();
        Engine.RunUntil(() => op.isDone, 600);
        return req.responseCode;
    }

    [Fact]
    public void ShotsAndLessonsSyncToTheAccountAndComeBackOnAFreshInstall()
    {
        string uid = SignUp("coach-sync@example.com");
        long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600;
        // A watch event from an hour earlier, sent by another device. It can reach this one only
        // by download.
        Assert.Equal(200, PostFromAnotherDevice("{\"events\":[{\"eid\":\"d1\",\"t\":\"watch\",\"id\":\"x_grip\",\"ts\":" + ts + "}],\"meta\":{}}"));

        Scene();
        Shot(face: 7f);
        // The shot is queued as exactly one outbox line before any upload.
        Assert.True(File.Exists(Outbox(true, uid)));
        Assert.Single(File.ReadAllLines(Outbox(true, uid)));
        Subscribe();
        LessonHub.OpenList();
        Click(Canvas("LessonListCanvas"), "RowQ0");
        QuizItem[] items = LessonCourse.Quizzes[0];
        GameObject quiz = Canvas("LessonQuizCanvas");
        // Always picks Choice0, so the score is whatever that gives. The test compares the
        // server's copy with the local score.
        for (int i = 0; i < items.Length; i++) { Click(quiz, "Choice0"); Click(quiz, "Next"); }

        // After the start-up wait the log goes up first, then the account's state comes down.
        Assert.True(Engine.RunUntil(() => LessonProgress.Done("x_grip"), 60 * 30));
        IList<Newtonsoft.Json.Linq.JObject> shots = GameServer.CoachShotsForTest(uid);
        Assert.Single(shots);
        Assert.Equal("Face", (string)shots[0]["pick"]["item"]);
        Assert.Equal("Bad", (string)shots[0]["g"]["Face"]);
        Assert.Equal("1", (string)shots[0]["club"]);                    // the driver (club 1)
        // A sent shot line is removed from the outbox.
        Assert.Empty(File.ReadAllLines(Outbox(true, uid)));
        var state = GameServer.LessonStateForTest(uid);
        // The quiz was taken before the account was bound: it went up in the carried-over snapshot.
        Assert.Equal(LessonProgress.QuizScore(0), (int)state["quiz"]["Q0"]["snap"]["score"]);
        Assert.Equal(uid, PlayerPrefs.GetString("Lesson_owner", ""));

        // A fresh install on this account: nothing local, everything restored from the server.
        Engine.Reset();
        // Clears prefs and outbox files to act as a fresh install, then signs in to the same uid.
        // Before the boot nothing is done locally.
        PlayerPrefs.DeleteAll();
        foreach (string f in Directory.GetFiles(Application.persistentDataPath, "coachsync_*")) File.Delete(f);
        SignInAs(uid);
        Assert.False(LessonProgress.Done("x_grip"));
        Engine.Boot(typeof(CoachPreview).Assembly);
        Assert.True(Engine.RunUntil(() => LessonProgress.Done("Q0") && LessonProgress.Done("x_grip"), 60 * 30));
        Assert.Equal(items.Length, LessonProgress.QuizTotal(0));
    }

    [Fact]
    public void TheOutboxSendsInBatchesAndDropsWhatTheServerRefuses()
    {
        string uid = SignUp("coach-outbox@example.com");
        // Lines left from an earlier run: a shot the server refuses (no day) blocks nothing after it is dropped.
        Directory.CreateDirectory(Application.persistentDataPath);
        var good = new List<string>();
        for (int i = 0; i < 60; i++)
            good.Add("{\"sid\":\"s" + i + "\",\"day\":\"2026-12-0" + (1 + i % 9) + "\",\"ts\":" + (1000 + i) + ",\"club\":\"0\"}");
        // One line without a day and one line that does not parse come ahead of the valid ones.
        File.WriteAllLines(Outbox(true, uid), new[] { "{\"sid\":\"bad\",\"ts\":1,\"club\":\"0\"}", "torn {" }.Concat(good));

        Engine.Boot(typeof(CoachPreview).Assembly);
        Assert.True(Engine.RunUntil(() => File.ReadAllLines(Outbox(true, uid)).Length == 0, 60 * 40));
        var stored = GameServer.CoachShotsForTest(uid).Select(j => (string)j["sid"]).ToList();
        // The first batch (the bad line, then shots of seven days: the day cap) was refused whole; every later one went in.
        Assert.DoesNotContain("bad", stored);
        Assert.DoesNotContain("s0", stored);
        Assert.Contains("s59", stored);
        Assert.DoesNotContain("s6", stored);
        Assert.Contains("s7", stored);
        // The refused first batch held the bad line and s0–s6, seven shots, so 60 − 7 = 53 are
        // stored. The Distinct check shows retries stored no shot twice.
        Assert.Equal(60 - 7, stored.Count);
        Assert.Equal(stored.Count, stored.Distinct().Count());
    }

    [Fact]
    public void SyncLinesCarryOnlyWhatIsGradedAndBatchesKeepToTheCaps()
    {
        // A fixed seed keeps the judge's choices the same on every run.
        var judge = new CoachJudge(new System.Random(1));
        var shot = Clean(); shot.FaceDeg = 5f; shot.IsDriver = false;
        CoachResult r = judge.Judge(shot, Criteria());
        // Club "07" becomes "7". Because the shot is not a driver, head speed is not graded, and
        // only graded items get a grade or direction.
        var j = Newtonsoft.Json.Linq.JObject.Parse(CoachSyncPayload.Shot(r, false, "07", "p_c1", "s1", "2026-12-14", 99));
        Assert.Equal("7", (string)j["club"]);
        Assert.Null(j["g"]["HeadSpeed"]);                               // not graded off the tee
        Assert.Equal("Bad", (string)j["g"]["Face"]);
        Assert.Equal("Open", (string)j["d"]["Face"]);
        Assert.Null(j["d"]["Tempo"]);
        Assert.Equal(1, (int)j["pick"]["step"]);
        Assert.Equal("p_c1", (string)j["lesson"]);
        // With the second argument true, the shot gives no line at all. A non-mission id such as
        // x_grip is left out of "lesson".
        Assert.Null(CoachSyncPayload.Shot(r, true, "1", null, "s1", "2026-12-14", 99));
        Assert.Null(Newtonsoft.Json.Linq.JObject.Parse(CoachSyncPayload.Shot(r, false, "1", "x_grip", "s1", "2026-12-14", 99))["lesson"]);

        // Batches: at most 50 lines, at most 7 days for shots, under the byte cap.
        var lines = Enumerable.Range(0, 80).Select(i => "{\"sid\":\"s" + i + "\",\"day\":\"2026-12-01\"}").ToList();
        // Eighty lines on one day hit the 50-line cap. Twenty lines on twenty different days stop
        // at 7 for shots but all go for lessons. A single 60001-character line is over the byte
        // cap, so nothing goes.
        Assert.Equal(50, CoachSyncPayload.ChooseBatch(lines, true));
        lines = Enumerable.Range(0, 20).Select(i => "{\"sid\":\"s" + i + "\",\"day\":\"2026-11-" + (10 + i) + "\"}").ToList();
        Assert.Equal(7, CoachSyncPayload.ChooseBatch(lines, true));
        Assert.Equal(20, CoachSyncPayload.ChooseBatch(lines, false));
        Assert.Equal(0, CoachSyncPayload.ChooseBatch(new[] { new string('x', 60001) }, false));

        // The snapshot leaves out items with nothing to say, and says nothing at all when empty.
        Assert.Null(CoachSyncPayload.Snap(new[] { new SnapItem { Id = "x_grip" } }, null, "e", 1));
        var snap = Newtonsoft.Json.Linq.JObject.Parse(CoachSyncPayload.Snap(
            new[] { new SnapItem { Id = "x_grip" }, new SnapItem { Id = "p_b1", Passed = true, PassedAt = 5, Sets = 2 } },
            new[] { new SnapQuiz { Id = "Q0", Score = 6, Total = 5 } }, "e", 1));
        Assert.Null(snap["items"]["x_grip"]);
        Assert.True((bool)snap["items"]["p_b1"]["done"]);               // passed counts as done
        Assert.Empty((Newtonsoft.Json.Linq.JObject)snap["quiz"]);       // an impossible score is dropped
    }
}
