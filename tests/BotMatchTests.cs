// The bot opponent and match flow: TalvaTo.AiPlayerManager in the engine loop, with the scene objects and
// FSMs its pieces look up (globals, GolfBall, hole point, nameplates, the 9-hole scoreboard, TerrainManager,
// the Rotation Control stance FSM) made in code the way the scene held them.
using System;
using System.Globalization;
using HutongGames.PlayMaker;
using TalvaTo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class BotMatchTests : EngineTest
{
    FsmInt Cp, HoleNum, MainScore, OppoScore;
    FsmBool Hand, Hand2;
    FsmFloat MainDist, OppoDist;
    GameObject Ball, Hole;
    AiPlayerManager Ai;

    // A saved swing as the bot's TextAssets hold it: up-swing to the top at 0.5 s, down-swing to 1 s.
    static string SwingJson(int n, float total)
    {
        var d = new SwingDataClass();
        d.createKFDS(n);
        float top = total * 0.6f;
        for (int i = 0; i < n; i++)
        {
            float t = total * i / (n - 1);
            float ang = t <= top ? -90f * (t / top) : -90f + 170f * ((t - top) / (total - top));
            d.KFDSinit(i, t, ang, Quaternion.Euler(0f, 0f, ang), new Vector3(0f, 0.77f, 0.64f), Vector3.zero, 0.77f);
        }
        d.SwingDataReset("offline", 1, 0, 170f, 70f, 0, 7, "7", top, top + 0.1f, total, "2020-01-01-00-00-00",
            0f, 0f, 80f, 0f, 0f, 1.4f, 3f, "-", 50f, 90f, 0f, 50f, 0f, 0f, 0f);
        return JsonUtility.ToJson(d);
    }

    // The match globals, the ball, the hole and the bot manager.
    void MakeMatch(Vector3 ballPos, Vector3 holePos, Action<AiPlayerManager> setup = null)
    {
        var g = PlayMakerGlobals.Instance.Variables;
        Cp = g.AddVariable(new FsmInt("currentPlayer"));
        HoleNum = g.AddVariable(new FsmInt("CurrentHoleNumber"));
        MainScore = g.AddVariable(new FsmInt("mainScore") { Value = 1 });
        OppoScore = g.AddVariable(new FsmInt("opponentScore"));
        Hand = g.AddVariable(new FsmBool("Hand"));
        Hand2 = g.AddVariable(new FsmBool("Hand2"));
        MainDist = g.AddVariable(new FsmFloat("mainDistance"));
        OppoDist = g.AddVariable(new FsmFloat("oppoDistance"));
        g.AddVariable(new FsmInt("mode") { Value = 1 });
        g.AddVariable(new FsmBool("isAi") { Value = true });
        g.AddVariable(new FsmVector3("mainPos"));
        g.AddVariable(new FsmVector3("oppoPos"));
        g.AddVariable(new FsmVector3("ballCurrPos"));
        Hole = new GameObject("holepoint");
        Hole.transform.position = holePos;
        g.AddVariable(new FsmGameObject("holepoint") { Value = Hole });

        Ball = new GameObject("GolfBall");
        Ball.transform.position = ballPos;
        Ball.AddComponent<SphereCollider>().radius = 0.0213f;
        var rb = Ball.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        new GameObject("OnlineManager").AddComponent<OnlineManager>();   // the bot's lie goes through its ballPosition

        var go = new GameObject("AiPlayerManager");
        go.SetActive(false);
        Ai = go.AddComponent<AiPlayerManager>();
        Ai.LargeSwingData = new TextAsset(SwingJson(61, 1.2f));
        Ai.SmallSwingData = new TextAsset(SwingJson(41, 0.8f));
        Ai.PuttingData = new TextAsset(SwingJson(31, 0.6f));
        Ai.fixGlare = false;
        Ai.fixObDrop = false;
        setup?.Invoke(Ai);
        go.SetActive(true);
    }

    static Text Label(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go.AddComponent<Text>();
    }

    static Text NameplateValue(string name)
    {
        var panel = new GameObject(name);
        return Label("Value", panel.transform);
    }

    // "ScoreBoard (9)": player/Opponent rows of 9 "Hole number" cells and a Total, the name under
    // row/Player, the Continue button under "Game Continue Message"; the native opens it after a hole-out.
    static GameObject MakeScoreboard(out Text[] user, out Text[] bot, out Text userTot, out Text botTot, out Button cont)
    {
        var sb = new GameObject("ScoreBoard (9)");
        Text[] Row(string row, out Text tot)
        {
            var r = new GameObject(row); r.transform.SetParent(sb.transform, false);
            Label("Name", new GameObject("Player").transform).transform.parent.SetParent(r.transform, false);
            var holes = new GameObject("Hole number"); holes.transform.SetParent(r.transform, false);
            var cells = new Text[9];
            for (int i = 0; i < 9; i++) cells[i] = Label("Text", new GameObject("H" + (i + 1)).transform);
            foreach (var c in cells) c.transform.parent.SetParent(holes.transform, false);
            var t = new GameObject("Total"); t.transform.SetParent(r.transform, false);
            tot = Label("Text", t.transform);
            return cells;
        }
        user = Row("player", out userTot);
        bot = Row("Opponent", out botTot);
        var msg = new GameObject("Game Continue Message"); msg.transform.SetParent(sb.transform, false);
        var btn = new GameObject("ContinueBtn"); btn.transform.SetParent(msg.transform, false);
        cont = btn.AddComponent<Button>();
        sb.SetActive(false);
        return sb;
    }

    [Fact]
    public void TurnGoesToTheFartherPlayerAndTheDistanceLabelsShowEachLie()
    {
        MakeMatch(new Vector3(0, 0, -200), Vector3.zero, ai => ai.farthestPlaysTurn = true);
        var userLabel = NameplateValue("Remain distance (1)");
        var botLabel = NameplateValue("Remain distance (2)");
        // the hole yardage HUD (total and remaining distance of the ball in play)
        var hud = new GameObject("HoleYardage");
        foreach (var n in new[] { "Distance", "Remain distance" })
        {
            var panel = new GameObject(n); panel.transform.SetParent(hud.transform, false);
            Label("Value", panel.transform);
        }
        hud.AddComponent<HoleYardageHud>();
        // the touch notice's FSM holds the live ball-to-hole distance
        var tn = new GameObject("TouchNotice");
        tn.AddComponent<TouchNotice>();
        var dist = tn.AddComponent<PlayMakerFSM>().FsmVariables.AddVariable(new FsmFloat("distance") { Value = 150f });

        Engine.Run(25);                                   // the user's shot is under way
        Ball.transform.position = new Vector3(0, 0, -150);
        Engine.Run(10);                                   // and rests 150 m out
        Assert.Equal(150f, MainDist.Value);
        Assert.Equal("150.0", userLabel.text);
        Assert.Equal("200.0", botLabel.text);             // the bot has not played: the hole's full length

        Cp.Value = 1;                                     // the bot plays; its ball rests 80 m out
        Engine.Run(25);
        Ball.transform.position = new Vector3(0, 0, -80);
        dist.Value = 80f;
        Assert.True(Engine.RunUntil(() => Cp.Value == 0, 40)); // the user is farther: the user plays next
        Assert.Equal(80f, OppoDist.Value);
        Ball.transform.position = new Vector3(0, 0, -150); // the game sets the user's ball back
        dist.Value = 150f;
        Engine.Run(10);
        Assert.Equal("150.0", userLabel.text);
        Assert.Equal("80.0", botLabel.text);
        Assert.Equal(80f, Ai.BotRemainingDistance);
    }

    [Fact]
    public void BotTurnForcesRightHandAndStanceAndTheUsersTurnRestoresThem()
    {
        SwingCurve curve = null;
        MakeMatch(new Vector3(0, 0, -100), Vector3.zero, ai => (curve, _, _) = BotSwingSystem(ai));
        Hand.Value = false;                               // a left-handed player
        curve.clubHand = false;
        var uma = new GameObject("UMA");
        var gm = new GameObject("GolfManager");
        var pc = new GameObject("PlayerClub"); pc.transform.SetParent(gm.transform, false);
        uma.transform.SetParent(pc.transform, false);
        var rot = uma.AddComponent<PlayMakerFSM>(); rot.FsmName = "Rotation Control";
        var leftAvatar = new GameObject("leftAvatarPos");
        var leftClub = new GameObject("leftClubPos");
        var avatarVar = rot.FsmVariables.AddVariable(new FsmGameObject("fieldAvatarpos") { Value = leftAvatar });
        var clubVar = rot.FsmVariables.AddVariable(new FsmGameObject("fieldClubpos") { Value = leftClub });
        var env = new GameObject("Environment");
        var fp = new GameObject("FieldPlay"); fp.transform.SetParent(env.transform, false);
        var rightAvatar = new GameObject("gameAvatarpos"); rightAvatar.transform.SetParent(fp.transform, false);
        var right = new GameObject("right"); right.transform.SetParent(fp.transform, false);
        var rightClub = new GameObject("gameClubPos"); rightClub.transform.SetParent(right.transform, false);

        Engine.Run(5);
        Assert.False(Hand.Value);
        Assert.Same(leftAvatar, avatarVar.Value);

        Cp.Value = 1;
        Engine.Run(3);
        Assert.True(Hand.Value);
        Assert.True(Hand2.Value);
        Assert.Same(rightAvatar, avatarVar.Value);
        Assert.Same(rightClub, clubVar.Value);
        Assert.True(curve.clubHand);

        Cp.Value = 0;
        Engine.Run(3);
        Assert.False(Hand.Value);
        Assert.Same(leftAvatar, avatarVar.Value);
        Assert.Same(leftClub, clubVar.Value);
        Assert.False(curve.clubHand);
    }

    [Fact]
    public void BallRestingOnATreeIsDroppedToTheGroundBehindItAndAFloatingBallIsSettled()
    {
        var ground = new GameObject("Ground");
        ground.AddComponent<BoxCollider>().size = new Vector3(200, 1, 200);
        ground.transform.position = new Vector3(0, -0.5f, 0);
        var tree = new GameObject("Tree_Pine");
        tree.AddComponent<BoxCollider>().size = new Vector3(1, 4, 1);
        tree.transform.position = new Vector3(0, 2, 0);
        MakeMatch(new Vector3(0, 4.02f, 0), new Vector3(0, 0, 100));
        var mainPos = PlayMakerGlobals.Instance.Variables.FindFsmVector3("mainPos");

        Engine.Run(45);
        Vector3 p = Ball.transform.position;
        Assert.Equal(0.1f, p.y, 3);                        // on the ground, lifted 0.1
        Assert.Equal(0f, p.x, 3);
        Assert.Equal(-0.75f, p.z, 3);                      // first spot off the tree, away from the hole
        Assert.Equal(p, mainPos.Value);                    // the user's lie follows the relief

        Ball.transform.position = new Vector3(10, 3, 10);  // stuck in the air over open ground
        Engine.Run(30);
        Assert.Equal(new Vector3(10, 0.1f, 10), Ball.transform.position);
    }

    [Fact]
    public void ScoreboardShowsOnlyWhenBothFinishedWithCellsHudScoresAndTotals()
    {
        MakeMatch(new Vector3(0, 0, -3), Vector3.zero);
        var sb = MakeScoreboard(out var user, out var bot, out var userTot, out var botTot, out _);
        var me = new GameObject("NicknamePanelC.C"); var meScore = Label("Score", me.transform);
        var them = new GameObject("NicknamePanelC.C Opponent"); var themScore = Label("Score", them.transform);
        Engine.Run(3);

        MainScore.Value = 4;                               // the user holes out in 4
        Engine.Run(2);
        Cp.Value = 1;                                      // the bot's turn
        Engine.Run(2);
        sb.SetActive(true);                                // the native pops the board at the user's hole-out
        Engine.Run(1);
        Assert.False(sb.activeSelf);                       // held back: the bot has not finished

        OppoScore.Value = 5;                               // the bot holes out in 5
        Engine.Run(2);
        sb.SetActive(true);
        Engine.Run(2);
        Assert.True(sb.activeSelf);
        Assert.Equal("4", user[0].text);
        Assert.Equal("5", bot[0].text);
        Assert.Equal("", user[1].text);
        Assert.Equal("4", userTot.text);
        Assert.Equal("5", botTot.text);
        Assert.Equal("4", meScore.text);
        Assert.Equal("5", themScore.text);
    }

    [Fact]
    public void ContinueOnTheScoreboardSendsNextHoleToTheTerrainManager()
    {
        MakeMatch(new Vector3(0, 0, -3), Vector3.zero);
        var sb = MakeScoreboard(out _, out _, out _, out _, out var cont);
        var gm = new GameObject("GameManager");
        var tm = new GameObject("TerrainManager"); tm.transform.SetParent(gm.transform, false);
        var fsm = tm.AddComponent<PlayMakerFSM>(); fsm.FsmName = "TerrainManager";
        fsm.Fsm.AddState("Idle"); fsm.Fsm.AddState("Load Next Hole");
        fsm.Fsm.AddTransition("Idle", "NextHole", "Load Next Hole");
        Engine.Run(3);
        MainScore.Value = 3;
        Engine.Run(2);
        sb.SetActive(true);                                // solo finish: shown at the first pop
        Engine.Run(2);
        Assert.True(sb.activeSelf);
        Assert.Equal("Idle", fsm.ActiveStateName);

        cont.onClick.Invoke();
        sb.SetActive(false);                               // the board closes on the click
        Engine.Run(2);
        Assert.Equal("Load Next Hole", fsm.ActiveStateName);
    }

    [Fact]
    public void ANewCourseResetsTheMatchButTheNextHoleReloadKeepsTheScores()
    {
        MakeMatch(new Vector3(0, 0, -3), Vector3.zero);
        var sb = MakeScoreboard(out var user, out _, out var userTot, out _, out var cont);
        var map = new GameObject("MapPrefab(Clone)");
        Engine.Run(3);
        MainScore.Value = 5;
        Engine.Run(3);
        sb.SetActive(true);
        Engine.Run(2);
        Assert.Equal("5", user[0].text);

        // Continue, then the course instance is reloaded for the next hole: scores stay
        cont.onClick.Invoke();
        sb.SetActive(false);
        UnityEngine.Object.Destroy(map);
        Engine.Run(1);
        map = new GameObject("MapPrefab(Clone)");
        HoleNum.Value = 1; MainScore.Value = 0;
        Engine.Run(70);
        Assert.Equal("5", user[0].text);
        Assert.Equal("5", userTot.text);

        // a different course without Continue: the board pops up stale, the reset closes it and clears the cells
        sb.SetActive(true);
        UnityEngine.Object.Destroy(map);
        Engine.Run(1);
        new GameObject("MapPrefab(Clone)");
        Engine.Run(40);
        Assert.False(sb.activeSelf);
        Assert.Equal("", user[0].text);
        Assert.Equal("0", userTot.text);
    }

    // A flat 400 x 400 course at the origin, 64 x 64 texture cells of 6.25 m; layerAt(x, z) gives each cell's
    // layer by the course's fixed order: 0 Fairway, 1 Bunker, 2 Green, 3 O.B, 4 Rough, 5 Hazard.
    static Terrain Course(Func<float, float, int> layerAt)
    {
        var go = new GameObject("Terrain");
        var data = new TerrainData { size = new Vector3(400f, 50f, 400f) };
        data.alphamapResolution = 64;
        var layers = new TerrainLayer[6];
        for (int i = 0; i < 6; i++) layers[i] = new TerrainLayer();
        data.terrainLayers = layers;
        var a = new float[64, 64, 6];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                a[y, x, layerAt((x + 0.5f) * 6.25f, (y + 0.5f) * 6.25f)] = 1f;
        data.SetAlphamaps(0, 0, a);
        Terrain t = go.AddComponent<Terrain>();
        t.terrainData = data;
        go.AddComponent<TerrainCollider>().terrainData = data;
        return t;
    }

    // The native ScoreManager: "add score" is its read-modify-write state.
    static PlayMakerFSM ScoreManager()
    {
        var sm = new GameObject("ScoreManager").AddComponent<PlayMakerFSM>();
        sm.FsmName = "ScoreManager";
        sm.Fsm.AddState("Idle"); sm.Fsm.AddState("add score");
        sm.Fsm.AddTransition("Idle", "ADD", "add score");
        sm.Fsm.AddTransition("add score", "DONE", "Idle");
        return sm;
    }

    // The ball rests at from, flies to to (fast, a few metres a frame) and rests there for rest frames.
    void Shot(Vector3 from, Vector3 to, int rest = 12)
    {
        var rb = Ball.GetComponent<Rigidbody>();
        rb.linearVelocity = Vector3.zero;
        Ball.transform.position = from;
        Engine.Run(12);
        int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / 5f);
        for (int i = 1; i <= steps; i++)
        {
            rb.linearVelocity = (to - from).normalized * 30f;
            Ball.transform.position = Vector3.Lerp(from, to, i / (float)steps);
            Engine.Frame();
        }
        rb.linearVelocity = Vector3.zero;
        Engine.Run(rest);
    }

    [Fact]
    public void AShotOverTheOBLineIsDroppedOnTheFairwayAndTheHoleTotalToppedUpToThree()
    {
        // fairway up to x = 230, rough to 260, out of bounds beyond
        Course((x, z) => x > 260f ? 3 : x > 230f ? 4 : 0);
        var sm = ScoreManager();
        MakeMatch(new Vector3(200, 0.1f, 50), new Vector3(200, 0, 350), ai => ai.fixObDrop = true);
        var mainPos = PlayMakerGlobals.Instance.Variables.FindFsmVector3("mainPos");
        Engine.Run(5);

        Shot(new Vector3(200, 0.1f, 50), new Vector3(300, 0.1f, 150));
        Vector3 p = Ball.transform.position;
        Assert.Equal("Fairway", DragTable.GetMainTexture(p));
        Assert.InRange(p.x, 220f, 231f);                  // the nearest fairway to where the line left the course
        Assert.Equal(p, mainPos.Value);

        Assert.Equal(1, MainScore.Value);
        sm.SendEvent("ADD"); MainScore.Value += 1;        // the native counts the stroke
        Engine.Run(3);
        Assert.Equal(2, MainScore.Value);                 // never written while the ScoreManager is busy
        sm.SendEvent("DONE");
        Engine.Run(2);
        Assert.Equal(4, MainScore.Value);                 // stroke + 2 penalty strokes over the score at detection
    }

    [Theory]
    [InlineData(1, 3)]   // the native counted the stroke only: +2
    [InlineData(3, 3)]   // the native already counted stroke and penalty: nothing
    [InlineData(0, 0)]   // the native never counted: nothing is written, the reservation expires
    public void OBPenaltyTopsTheHoleUpToThreeOverTheScoreAtDetection(int nativeAdds, int expectedExtra)
    {
        Course((x, z) => x > 260f ? 3 : 0);
        var sm = ScoreManager();
        MakeMatch(new Vector3(200, 0.1f, 50), new Vector3(200, 0, 350), ai => ai.fixObDrop = true);
        Engine.Run(5);
        Shot(new Vector3(200, 0.1f, 50), new Vector3(300, 0.1f, 150));
        sm.SendEvent("ADD"); MainScore.Value += nativeAdds; sm.SendEvent("DONE");
        Engine.Run(1900);
        Assert.Equal(1 + expectedExtra, MainScore.Value);
    }

    [Fact]
    public void OBNearTheGreenDropsOnTheNearestRoughThatIsNoNearerTheHole()
    {
        // rough, a bunker strip along the out-of-bounds line (x > 262.5), the green round the hole
        Course((x, z) => x > 262.5f ? 3 : x > 250f ? 1 : (new Vector2(x - 240f, z - 350f).magnitude < 10f ? 2 : 4));
        MakeMatch(new Vector3(200, 0.1f, 250), new Vector3(240, 0, 350), ai => ai.fixObDrop = true);
        Engine.Run(5);
        // the line leaves the course in the bunker 44 from the hole: inside the green zone (60),
        // so no fairway search; the ring search skips the rough nearer the hole (x = 250, 39 out)
        Shot(new Vector3(200, 0.1f, 250), new Vector3(290, 0.1f, 340));
        Vector3 p = Ball.transform.position;
        Assert.Equal("Rough", DragTable.GetMainTexture(p));
        float toHole = new Vector2(p.x - 240f, p.z - 350f).magnitude;
        float boundaryToHole = new Vector2(262.2f - 240f, 312.2f - 350f).magnitude;
        Assert.InRange(toHole, boundaryToHole - 0.5f, boundaryToHole + 10f);
        Assert.InRange(new Vector2(p.x - 262.2f, p.z - 312.2f).magnitude, 12f, 21f);
    }

    [Theory]
    [InlineData(150f, 80f, 0)]   // the farther plays
    [InlineData(60f, 120f, 1)]
    [InlineData(2f, 50f, 1)]     // the user is within okDistance (2.5): done, the bot plays
    [InlineData(50f, 2f, 0)]
    [InlineData(2f, 1f, 1)]      // both done: the turn is left alone
    public void TurnOrderGoesToTheFartherOfThePlayersStillOutsideOkDistance(float user, float bot, int expected)
    {
        MakeMatch(new Vector3(0, 0, -300), Vector3.zero, ai => ai.farthestPlaysTurn = true);
        Engine.Run(25);
        Ball.transform.position = new Vector3(0, 0, -user);
        Engine.Run(10);
        Cp.Value = 1;
        Engine.Run(25);
        Ball.transform.position = new Vector3(0, 0, -bot - 0.7f);
        Engine.Run(20);
        Assert.Equal(expected, Cp.Value);
    }

    [Fact]
    public void ScoreboardTotalsSumTheHolesWithTheUsersConcededHolesCountedOneMore()
    {
        MakeMatch(new Vector3(0, 0, -3), Vector3.zero);
        MakeScoreboard(out var user, out var bot, out var userTot, out var botTot, out _);
        var concede = new GameObject("WaitingConcede");
        concede.SetActive(false);
        Engine.Run(3);
        MainScore.Value = 4; OppoScore.Value = 5;         // hole 1
        Engine.Run(3);
        HoleNum.Value = 1; MainScore.Value = 0; OppoScore.Value = 0;
        Engine.Run(3);
        MainScore.Value = 3; OppoScore.Value = 6;         // hole 2, the user's last putt conceded
        concede.SetActive(true);
        Engine.Run(3);
        concede.SetActive(false);
        Engine.Run(3);
        Assert.Equal(new[] { "4", "4", "" }, new[] { user[0].text, user[1].text, user[2].text });
        Assert.Equal(new[] { "5", "6", "" }, new[] { bot[0].text, bot[1].text, bot[2].text });
        Assert.Equal("8", userTot.text);
        Assert.Equal("11", botTot.text);
    }

    // The swing system the bot shares with the player (SwingCurve, its SwingInfo/SwingAnalyser/SwingMapper, the
    // club geometry) and the bot's shot FSM ("Add Force"), wired as the scene held them.
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

    static Club MakeClub(ClubType type, float length) => new Club { clubType = type, length = length, weight = 0.3f, SweetSpot = 1.45f };

    (SwingCurve curve, SwingMapper mapper, PlayMakerFSM addForce) BotSwingSystem(AiPlayerManager ai)
    {
        var g = PlayMakerGlobals.Instance.Variables;
        g.AddVariable(new FsmBool("ReplayEnd"));
        g.AddVariable(new FsmInt("shaft"));
        g.AddVariable(new FsmInt("clubMode"));
        g.AddVariable(new FsmString("messageText"));
        g.AddVariable(new FsmBool("unitBool") { Value = true });
        new GameObject("PlayerInfo").AddComponent<PlayerInfo>();
        var bluetooth = new GameObject("BLEManager") { tag = "Bluetooth" };
        bluetooth.AddComponent<AsyncServer>();
        bluetooth.AddComponent<BLEManager>();
        var qt = new GameObject("QtManager").AddComponent<QtManager>();
        var imu = new GameObject("IMU") { tag = "IMU" }.AddComponent<MPU9250>();
        new GameObject("FbManager").AddComponent<FbManager>();
        var dist = new GameObject("DistanceCoeCurve").AddComponent<DistanceCoeCurve>();
        dist.Iron7Curve = AnimationCurve.Constant(0f, 200f, 1.4f);
        dist.DriverCurve = AnimationCurve.Constant(0f, 200f, 1.5f);
        var clubPos = new GameObject("ClubPosition");
        var pc = new GameObject("PlayerClub") { tag = "PlayerClub" };
        pc.AddComponent<GyroCoeCurve>();
        var playerClub = pc.AddComponent<PlayerClub>();
        var types = new[] { ClubType.Driver, ClubType.Wood2, ClubType.Iron3, ClubType.Iron4, ClubType.Iron5, ClubType.Iron6, ClubType.Iron7, ClubType.Iron8,
            ClubType.Iron9, ClubType.Pitch, ClubType.Gap, ClubType.Sand, ClubType.Lob, ClubType.Putter, ClubType.Hybrid3 };
        for (int i = 0; i < types.Length; i++) playerClub.ClubList[i] = MakeClub(types[i], types[i] == ClubType.Driver ? 1.15f : 0.95f);
        Set(playerClub, "GyroCoeCurve", pc.GetComponent<GyroCoeCurve>());
        playerClub.SendMessage("Awake");

        var sys = new GameObject("SwingCurve");
        var club = new GameObject("ClubObj"); club.transform.SetParent(clubPos.transform, false);
        sys.SetActive(false);
        var info = sys.AddComponent<SwingInfo>();
        var analyser = sys.AddComponent<SwingAnalyser>();
        var mapper = sys.AddComponent<SwingMapper>();
        var curve = sys.AddComponent<SwingCurve>();
        curve.RightswingString = ai.LargeSwingData;
        curve.LeftswingString = ai.LargeSwingData;
        curve.clubHand = true;
        curve.OnRecordingStarted = new UnityEngine.Events.UnityEvent();
        curve.OnRecordingStopped = new UnityEngine.Events.UnityEvent();
        curve.OnRecordingTimeEnd = new UnityEngine.Events.UnityEvent();
        curve.swingInfo = info;
        curve.swingMapper = mapper;
        curve.swingAnalyser = analyser;
        curve.QtManager_ = qt;
        var geometry = new GameObject("SwingGeometry").AddComponent<ClubGeometry>();
        geometry.ClubPosition = clubPos.transform;
        geometry.clubObj = club.transform;
        Set(geometry, "swingCurve", curve);
        Set(geometry, "swingInfo", info);
        curve.clubGeometry = geometry;
        var record = new GameObject("SwingRecord").AddComponent<SwingRecord>();
        record.swingCurve = curve; record.swingMapper = mapper; record.swingInfo = info; record.clubGeometry = geometry;
        record.IMU = imu; record.swingAnalyser = analyser;
        record.fbManager = GameObject.Find("FbManager").GetComponent<FbManager>();
        record.onRecordingStarted = new UnityEngine.Events.UnityEvent();
        record.onRecordingStopped = new UnityEngine.Events.UnityEvent();
        record.onRecordingTimeEnd = new UnityEngine.Events.UnityEvent();
        record.TimerSlider = new GameObject("TimerSlider").AddComponent<Slider>();
        Set(analyser, "swingInfo", info);
        Set(analyser, "swingCurve", curve);
        Set(analyser, "IMU", imu);
        Set(analyser, "swingRecord", record);
        analyser.Mapper_ = mapper;
        analyser.MagnusPhysics_ = new GameObject("FlightBall").AddComponent<MagnusPhysics>();
        analyser.MagnusPhysics_fakeball = new GameObject("FakeBall").AddComponent<MagnusPhysics>();
        analyser.swingSound = sys.AddComponent<AudioSource>();
        var ballManager = new GameObject("Ball_Manager").AddComponent<PlayMakerFSM>();
        ballManager.FsmName = "Ball Manager"; ballManager.Fsm.AddState("Idle");
        analyser.fsm_BallManager = ballManager;
        var recording = new GameObject("Recording").AddComponent<PlayMakerFSM>();
        recording.Fsm.AddState("Idle");
        analyser.fsm_Recording = recording;
        analyser.TryAgain_AngleGapOBJ = new GameObject("TryAgain");
        analyser.TryAgain_AngleGapOBJ.SetActive(false);
        analyser.TryAgain_GolfClubImage = new GameObject("TryAgainClub").transform;
        analyser.TryAgain_SwingLineImage = new GameObject("TryAgainLine").transform;
        mapper.swingCurve = curve;
        mapper.clubGeometry = geometry;
        mapper.IMU = imu;
        mapper.AiPlayerManager = ai;
        sys.SetActive(true);

        var shot = new GameObject("Add Force").AddComponent<PlayMakerFSM>();
        shot.FsmName = "Add Force";
        shot.Fsm.AddState("Wait"); shot.Fsm.AddState("Ai Shot");
        shot.Fsm.AddTransition("Wait", "ONLINE / Ai SHOT", "Ai Shot");
        ai.SwingCurve_ = curve;
        ai.SwingMapper_ = mapper;
        ai.Geometry_ = geometry;
        ai.Add_Force = shot;
        return (curve, mapper, shot);
    }

    [Fact]
    public void BotPicksItsSwingByDistanceLoadsTheCurveReplaysItAndShoots()
    {
        SwingCurve curve = null; SwingMapper mapper = null; PlayMakerFSM shot = null;
        MakeMatch(new Vector3(0, 0, -180), Vector3.zero, ai => (curve, mapper, shot) = BotSwingSystem(ai));
        Engine.Run(3);
        Cp.Value = 1;
        Ai.HoleDistance = 180f;
        Ai.GroundCheck("Fairway");
        Assert.InRange(Ai.Speed, 65f, 84f);               // 150-200 out: a full swing's speed
        Ai.AiAnimationPlay();
        Assert.True(mapper.isReplaying);
        Assert.True(mapper._isAI);
        Assert.Equal(1.2f, curve.totalTime, 3);           // the large swing's curve
        Assert.True(Engine.RunUntil(() => !mapper.isReplaying, 200));
        Assert.True(PlayMakerGlobals.Instance.Variables.FindFsmBool("ReplayEnd").Value);
        Ai.ShotBallEvent();
        Assert.Equal("Ai Shot", shot.ActiveStateName);
    }

    [Theory]
    [InlineData(180f, "Fairway", 1.2f)]   // beyond 60 (the green zone): the large swing
    [InlineData(40f, "Fairway", 0.8f)]    // within it: the small swing
    [InlineData(120f, "Bunker", 0.8f)]    // a bunker lie always takes the small swing
    [InlineData(5f, "Green", 0.6f)]       // on the green: the putt
    public void BotSwingIsChosenByDistanceAndLie(float distance, string ground, float curveTime)
    {
        SwingCurve curve = null; SwingMapper mapper = null;
        MakeMatch(new Vector3(0, 0, -distance), Vector3.zero, ai => (curve, mapper, _) = BotSwingSystem(ai));
        Engine.Run(3);
        Cp.Value = 1;
        Ai.HoleDistance = distance;
        Ai.GroundCheck(ground);
        Ai.AiAnimationPlay();
        Assert.Equal(curveTime, curve.totalTime, 3);
        Assert.True(mapper.isReplaying);
    }

    [Fact]
    public void TwoHoleBotMatchEndsEachBotReplayDropsTheBotsOBBallAloneAndTakesTheLaterConcede()
    {
        // hole 1 runs up x = 200 with O.B beyond x = 260; hole 2 runs up x = 100 past a tree
        Course((x, z) => x > 260f ? 3 : 0);
        var tree = new GameObject("Tree_Oak");
        tree.AddComponent<BoxCollider>().size = new Vector3(1, 4, 1);
        tree.transform.position = new Vector3(100, 2, 150);
        MakeMatch(new Vector3(200, 0.1f, 50), new Vector3(200, 0, 350), ai => { ai.fixObDrop = true; ai.farthestPlaysTurn = true; BotSwingSystem(ai); });
        MakeScoreboard(out var user, out var bot, out _, out _, out _);
        var concede = new GameObject("WaitingConcede");
        concede.SetActive(false);
        var fieldPlay = new GameObject("GameFlow").AddComponent<PlayMakerFSM>();
        fieldPlay.FsmName = "fieldPlay";
        fieldPlay.Fsm.AddState("Play"); fieldPlay.Fsm.AddState("Hole Out");
        fieldPlay.Fsm.AddTransition("Play", "ok", "Hole Out");
        // the native's "ok": the bot's conceded putt is counted and the prompt closes
        fieldPlay.Fsm.StateChanged += s => { if (s.Name == "Hole Out") { OppoScore.Value++; concede.SetActive(false); } };
        var g = PlayMakerGlobals.Instance.Variables;
        FsmBool replayEnd = g.FindFsmBool("ReplayEnd");
        FsmVector3 mainPos = g.FindFsmVector3("mainPos"), ballCurrPos = g.FindFsmVector3("ballCurrPos");
        Engine.Run(5);

        // the native's turn: the user's stroke is counted and its lie kept in mainPos/ballCurrPos
        void UserPlays(Vector3 from, Vector3 to) { Cp.Value = 0; MainScore.Value++; Shot(from, to); mainPos.Value = ballCurrPos.Value = to; }
        // the bot's turn: its swing replays, the FSM waiting for ReplayEnd takes it and shoots
        void BotPlays(Vector3 from, Vector3 to, int rest = 12)
        {
            Ball.transform.position = from;
            Ai.HoleDistance = Vector3.Distance(from, Hole.transform.position);
            Ai.GroundCheck("Fairway");
            Ai.AiAnimationPlay();
            Assert.True(Engine.RunUntil(() => replayEnd.Value, 200));
            replayEnd.Value = false;
            Ai.ShotBallEvent();
            OppoScore.Value++;
            Shot(from, to, rest);
        }

        // hole 1: the bot's tee shot flies out of bounds and is dropped on the fairway
        UserPlays(new Vector3(200, 0.1f, 50), new Vector3(200, 0.1f, 150));
        Cp.Value = 1;
        BotPlays(new Vector3(200, 0.1f, 50), new Vector3(300, 0.1f, 150));
        Vector3 drop = Ball.transform.position;
        Assert.Equal("Fairway", DragTable.GetMainTexture(drop));
        Assert.Equal(new Vector3(200, 0.1f, 150), mainPos.Value);      // the user's lie is left alone
        Assert.Equal(new Vector3(200, 0.1f, 150), ballCurrPos.Value);
        Assert.Equal(drop, UnityEngine.Object.FindObjectOfType<OnlineManager>(true).ballPosition);
        Assert.Equal(1, Cp.Value);                                      // the bot is farther: it plays again
        BotPlays(drop, new Vector3(200, 0.1f, 348), 2);                 // and rests 2 m out: conceded
        concede.SetActive(true);
        Assert.True(Engine.RunUntil(() => fieldPlay.ActiveStateName == "Hole Out", 10));

        // hole 2: the bot's tee shot rests on the tree, is relieved, and the bot's next shot is conceded
        HoleNum.Value = 1; MainScore.Value = 0; OppoScore.Value = 0; Cp.Value = 0;
        Hole.transform.position = new Vector3(100, 0, 350);
        Ball.transform.position = new Vector3(100, 0.1f, 50);
        fieldPlay.Fsm.SetState("Play");
        Engine.Run(40);
        UserPlays(new Vector3(100, 0.1f, 50), new Vector3(100, 0.1f, 200));
        Cp.Value = 1;
        BotPlays(new Vector3(100, 0.1f, 50), new Vector3(100, 4.02f, 150));
        Assert.True(Engine.RunUntil(() => Ball.transform.position.y < 1f, 60));
        BotPlays(Ball.transform.position, new Vector3(100, 0.1f, 348), 2);
        concede.SetActive(true);
        Engine.Run(30);
        Assert.Equal("Hole Out", fieldPlay.ActiveStateName);            // answered "ok" before the turn passed
        Assert.Equal("3", bot[1].text);                                 // tee shot, approach, conceded putt
        Assert.Equal("1", user[1].text);
    }
}
