// The course-play jobs: each PlayMaker action runs inside a state of an FSM built in code as a scene's FSM holds it,
// over objects made with the names, tags, layers and terrain the action looks up.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CoursePlayTests : EngineTest
{
    // ---- set-up helpers ----

    // An FSM on owner: the variables, a "Run" state holding the actions, FINISHED → "Done". Started by the next frame.
    static PlayMakerFSM Fsm(GameObject owner, NamedVariable[] vars, params FsmStateAction[] actions)
    {
        var fsm = owner.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "Test";
        foreach (NamedVariable v in vars) fsm.FsmVariables.AddVariable(v);
        fsm.Fsm.AddState("Run", actions);
        fsm.Fsm.AddState("Done");
        fsm.Fsm.AddTransition("Run", "FINISHED", "Done");
        return fsm;
    }
    static PlayMakerFSM RunFsm(params FsmStateAction[] actions) => RunFsm(new NamedVariable[0], actions);
    static PlayMakerFSM RunFsm(NamedVariable[] vars, params FsmStateAction[] actions)
    {
        PlayMakerFSM fsm = Fsm(new GameObject("FSM"), vars, actions);
        Engine.Frame();
        return fsm;
    }
    static T Reset<T>(T action) where T : FsmStateAction { action.Reset(); return action; }

    static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.position = position;
        return go;
    }
    static GameObject UiChild(GameObject parent, string name, Vector2 anchored)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        ((RectTransform)go.transform).anchoredPosition = anchored;
        return go;
    }
    static GameObject Box(string name, Vector3 center, Vector3 size, string tag = "Untagged", string layer = "Default")
    {
        var go = new GameObject(name) { tag = tag, layer = LayerMask.NameToLayer(layer) };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }
    // A 200 x 200 terrain at the origin whose ground rises 0.1 per unit of x (x = 150 is 15 high).
    static Terrain SlopeTerrain(GameObject parent)
    {
        var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("Ground") };
        if (parent != null) go.transform.SetParent(parent.transform, false);
        var data = new TerrainData { size = new Vector3(200f, 100f, 200f) };
        int res = data.heightmapResolution;
        var h = new float[res, res];
        for (int y = 0; y < res; y++) for (int x = 0; x < res; x++) h[y, x] = 0.2f * x / (res - 1);
        data.SetHeights(0, 0, h);
        Terrain t = go.AddComponent<Terrain>();
        t.terrainData = data;
        go.AddComponent<TerrainCollider>().terrainData = data;
        return t;
    }
    static void Globals(bool umaSexValue, int difficulty)
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmBool("umaSexValue") { Value = umaSexValue });
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("difficulty") { Value = difficulty });
    }

    // ---- hole setup ----

    [Theory]
    [InlineData(false, 0, "TEE1")]
    [InlineData(false, 2, "TEE2")]
    [InlineData(true, 1, "TEE2")]
    [InlineData(true, 2, "TEE3")]
    public void SetFieldMapPicksTheTeeByGenderAndDifficultyAndSetsCupAndCheckpoints(bool woman, int difficulty, string tee)
    {
        Globals(woman, difficulty);
        var course = new GameObject("Course");
        var hole = Child(course, "HOLE2", Vector3.zero);
        for (int i = 1; i <= 3; i++)
        {
            Child(hole, "TEE" + i, new Vector3(0f, 5f, i * 10f));
            Box("TeeBox" + i, new Vector3(0f, 0.5f, i * 10f), new Vector3(4f, 1f, 4f), "Tee");    // the tee ground, top at y 1
        }
        var cup = Child(hole, "HOLECUP", new Vector3(0f, 0f, 300f));
        var pin = Child(cup, "pin", new Vector3(0f, 0f, 300f));
        var cps = Child(hole, "CHECKPOINT", Vector3.zero);
        var cp1 = Child(cps, "cp1", new Vector3(0f, 0f, 100f));
        var cp2 = Child(cps, "cp2", new Vector3(0f, 0f, 200f));
        var fieldPlay = new GameObject("FieldPlay");

        var action = new SetFieldMap
        {
            HoleNumber = 2, CurrentTerrain = course, virtualField = false, CurrentHole = new FsmGameObject("CurrentHole"),
            TeeTransform = new FsmGameObject("Tee"), FieldPlay = fieldPlay, Holecup = new FsmGameObject("Holecup"),
            CheckPoint_count = new FsmInt("CheckPoint_count"), CheckPoint1 = new FsmGameObject("CheckPoint1"),
            CheckPoint2 = new FsmGameObject("CheckPoint2"), CheckPoint3 = new FsmGameObject("CheckPoint3"), HolePoint = new FsmGameObject("holepoint"),
        };
        PlayMakerFSM fsm = RunFsm(new NamedVariable[] { new FsmGameObject("CurrentHole"), new FsmGameObject("Tee"), new FsmGameObject("Holecup"),
            new FsmInt("CheckPoint_count"), new FsmGameObject("CheckPoint1"), new FsmGameObject("CheckPoint2"), new FsmGameObject("CheckPoint3"),
            new FsmGameObject("holepoint") }, action);

        FsmVariables v = fsm.FsmVariables;
        Assert.Equal("Done", fsm.ActiveStateName);
        Assert.Same(hole, v.FindFsmGameObject("CurrentHole").Value);
        GameObject teeObject = v.FindFsmGameObject("Tee").Value;
        Assert.Equal(tee, teeObject.name);
        Assert.Equal(1f, teeObject.transform.position.y, 3);                      // snapped onto the Tee-tagged ground
        Assert.Equal(teeObject.transform.position, fieldPlay.transform.position);
        Assert.Same(cup, v.FindFsmGameObject("Holecup").Value);
        Assert.Same(pin, v.FindFsmGameObject("holepoint").Value);
        Assert.Equal(2, v.FindFsmInt("CheckPoint_count").Value);
        Assert.Same(cp1, v.FindFsmGameObject("CheckPoint1").Value);
        Assert.Same(cp2, v.FindFsmGameObject("CheckPoint2").Value);
        Assert.Null(v.FindFsmGameObject("CheckPoint3").Value);
    }

    [Fact]
    public void SetFieldMapOnAVirtualFieldFindsTheTerrainAtAnyDepthAndItsCollisionCup()
    {
        Globals(false, 0);
        var map = new GameObject("VirtualMap");
        var terrain = Child(Child(Child(map, "Environment", Vector3.zero), "Ground", Vector3.zero), "Terrain", Vector3.zero);
        Child(terrain, "TEE1", new Vector3(0f, 3f, 0f));
        var cup = Child(terrain, "Coll_cup", new Vector3(0f, 0f, 80f));
        var pin = Child(cup, "pin", new Vector3(0f, 0f, 80f));
        Child(terrain, "CHECKPOINT", Vector3.zero);

        var action = new SetFieldMap
        {
            CurrentTerrain = map, virtualField = true, CurrentHole = new FsmGameObject(), TeeTransform = new FsmGameObject(),
            FieldPlay = new GameObject("FieldPlay"), Holecup = new FsmGameObject(), CheckPoint_count = 7,
            CheckPoint1 = new GameObject("old"), CheckPoint2 = new FsmGameObject(), CheckPoint3 = new FsmGameObject(), HolePoint = new FsmGameObject(),
        };
        RunFsm(action);

        Assert.Same(terrain, action.CurrentHole.Value);
        Assert.Same(cup, action.Holecup.Value);
        Assert.Same(pin, action.HolePoint.Value);
        Assert.Equal(0, action.CheckPoint_count.Value);
        Assert.Null(action.CheckPoint1.Value);                                   // an earlier hole's checkpoint is cleared
        Assert.Equal(new Vector3(0f, 3f, 0f), action.FieldPlay.Value.transform.position);   // no Tee ground: the tee stays
    }

    // ---- hole info: the yd/m switch ----

    [Theory]
    [InlineData("Yard", "109.4 yds", 109.3613f)]
    [InlineData("Meter", "100.0 m", 100f)]
    [InlineData(null, "100.0 m", 100f)]
    public void SetHoleInfoShowsTheCourseParAndDistanceInYardsOrMetres(string metric, string shown, float distance)
    {
        if (metric != null) PlayerPrefs.SetString("Metric", metric);
        var hole = new GameObject("HOLE3");
        HoleInfo info = hole.AddComponent<HoleInfo>();
        info.CCName = "Lakeside CC"; info.courseName = "East"; info.HoleInfoText = "HOLE 3  PAR 4"; info.Par = 4;

        var action = new SetHoleInfo
        {
            Hole = hole, GolfCourseName = new FsmString("ccName"), ParInfo = new FsmString("parInfo"),
            DistanceInfo = new FsmString("distanceInfo"), Distance = new FsmFloat("distance"), Par = new FsmInt("par"),
        };
        PlayMakerFSM fsm = RunFsm(new NamedVariable[] { new FsmString("ccName"), new FsmString("parInfo"), new FsmString("distanceInfo"),
            new FsmFloat("distance") { Value = 100f }, new FsmInt("par") }, action);

        FsmVariables v = fsm.FsmVariables;
        Assert.Equal("<b>Lakeside CC</b> <size=18>East</size>", v.FindFsmString("ccName").Value);
        Assert.Equal("HOLE 3  PAR 4", v.FindFsmString("parInfo").Value);
        Assert.Equal(4, v.FindFsmInt("par").Value);
        Assert.Equal(shown, v.FindFsmString("distanceInfo").Value);
        Assert.Equal(distance, v.FindFsmFloat("distance").Value, 3);
    }

    // ---- minimap ----

    [Fact]
    public void MinimapSettingScalesTheHoleInfoPointsAndPicksTheTee()
    {
        Globals(true, 2);    // woman, hard: TEE3
        var hole = new GameObject("HOLE1");
        HoleInfo info = hole.AddComponent<HoleInfo>();
        info.TEE1 = new Vector2(10, 20); info.TEE2 = new Vector2(30, 40); info.TEE3 = new Vector2(50, 60);
        info.HOLE = new Vector2(2, 4); info.GREEN = new Vector2(6, 8);

        var action = new MinimapSetting { HoleTransform = hole, TeePosition = new FsmVector2(), HolePosition = new FsmVector2(), GreenPosition = new FsmVector2(), UISize_Cor = 0.5f };
        RunFsm(action);

        Assert.Equal(new Vector2(25, 30), action.TeePosition.Value);
        Assert.Equal(new Vector2(1, 2), action.HolePosition.Value);
        Assert.Equal(new Vector2(3, 4), action.GreenPosition.Value);
    }

    [Theory]
    [InlineData(false, 100f, 200f, 35f)]
    [InlineData(true, 200f, 30f, 5f)]
    public void SetUiMinimapSizePutsTheCameraOverTheFullOrGreenMinimap(bool putting, float cameraX, float size, float markerScale)
    {
        var hole = new GameObject("HOLE1");
        var minimap = Child(hole, "Minimap", Vector3.zero);
        var full = Child(minimap, "Full", new Vector3(100f, 0f, 50f));
        var green = Child(minimap, "Green", new Vector3(200f, 0f, 80f));
        var camera = new GameObject("MinimapCamera");
        camera.AddComponent<Camera>().orthographic = true;
        var ball = new GameObject("BallImage");
        var cup = new GameObject("HoleImage");

        var action = new SetUiMinimapSize { CurrentHole = hole, Camera = camera, HoleImage = cup, BallImage = ball,
            CurrentMinimap = new FsmGameObject(), CurrentGreen = new FsmGameObject(), Putting = putting };
        RunFsm(action);

        Assert.Same(full, action.CurrentMinimap.Value);
        Assert.Same(green, action.CurrentGreen.Value);
        Assert.Equal(!putting, full.activeSelf);
        Assert.Equal(putting, green.activeSelf);
        Assert.Equal(cameraX, camera.transform.position.x, 3);
        Assert.Equal(50f, camera.transform.position.y, 3);
        Assert.Equal(size, camera.GetComponent<Camera>().orthographicSize);
        Assert.Equal(new Vector3(markerScale, 1f, markerScale), ball.transform.localScale);
        Assert.Equal(new Vector3(markerScale, 1f, markerScale), cup.transform.localScale);
    }

    [Fact]
    public void CreateMinimapLineDrawsTeeActiveCheckpointsAndHoleAsAUiLine()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var tee = UiChild(canvas, "Tee", new Vector2(0, -100));
        var hole = UiChild(canvas, "Hole", new Vector2(0, 120));
        var cp1 = UiChild(canvas, "CP1", new Vector2(40, 0));
        var cp2 = UiChild(canvas, "CP2", new Vector2(20, 60));
        cp2.SetActive(false);
        var lineObject = UiChild(canvas, "Line", Vector2.zero);
        UiLineRenderer line = lineObject.AddComponent<UiLineRenderer>();
        line.thickness = 4f;

        RunFsm(new CreateMinimapLine { teepoint = tee, holepoint = hole, CheckPoint1 = cp1, CheckPoint2 = cp2, LineObject = lineObject });
        Engine.Frame();

        Assert.Equal(new[] { new Vector2(0, -100), new Vector2(40, 0), new Vector2(0, 120) }, line.points);
        VertexHelper mesh = line.lastMesh;
        Assert.Equal(8, mesh.currentVertCount);                 // a quad per segment
        Assert.Equal(12, mesh.currentIndexCount);
        var verts = new System.Collections.Generic.List<UIVertex>();
        mesh.GetUIVertexStream(verts);
        // The first segment's quad runs along tee → checkpoint, 4 wide.
        Vector2 a = verts.Select(x => (Vector2)x.position).OrderBy(p => p.y).First();
        Assert.Equal(-100f - 2f * 40f / Mathf.Sqrt(40f * 40f + 100f * 100f), a.y, 2);
    }

    [Fact]
    public void UpdateUIMinimapKeepsTheBallMarkerOnTheBallEveryFrame()
    {
        var map = new GameObject("MinimapRoot");
        var mapPoint = Child(map, "MapPoint", Vector3.zero);
        var ball = new GameObject("GolfBall");
        ball.transform.position = new Vector3(30f, 20f, 60f);
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var uiBall = UiChild(canvas, "UIBall", Vector2.zero);

        RunFsm(new UpdateUIMinimap { UIBall = uiBall, Golfball = ball, MapPoint = mapPoint, coe = 10f });
        Assert.Equal(new Vector2(-3f, 2f), ((RectTransform)uiBall.transform).anchoredPosition);

        ball.transform.position = new Vector3(-50f, 40f, 0f);
        Engine.Frame();
        Assert.Equal(new Vector2(5f, 4f), ((RectTransform)uiBall.transform).anchoredPosition);
    }

    // ---- height profile ----

    [Fact]
    public void MakeHeightGraphPlotsTheGroundFromTeeToHoleAroundItsMean()
    {
        var env = new GameObject("Environment");
        var prefab = Child(env, "MapPrefab(Clone)", Vector3.zero);
        SlopeTerrain(prefab);
        var tee = new GameObject("Tee"); tee.transform.position = new Vector3(20f, 0f, 100f);
        var hole = new GameObject("Hole"); hole.transform.position = new Vector3(180f, 0f, 100f);
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var graph = UiChild(canvas, "Graph", Vector2.zero);
        ((RectTransform)graph.transform).sizeDelta = new Vector2(200f, 60f);
        var point = UiChild(graph, "Point", Vector2.zero);
        UiLineRenderer line = UiChild(graph, "Line", Vector2.zero).AddComponent<UiLineRenderer>();

        RunFsm(new MakeHeightGraph { TeePoint = tee, HolePoint = hole, LineRenderer = line, GraphOBJ = graph, PointOBJ = point,
            PointCount = 0, CheckPoint1 = new FsmGameObject(), CheckPoint2 = new FsmGameObject(), CheckPoint3 = new FsmGameObject(), height = 1f, interval = 50f });

        // 100 samples from x 20 step 1.6: heights 2 + 0.16 i, mean 9.92; one point per 4 units of the 200-wide graph.
        Assert.Equal(48, line.points.Count);
        Assert.Equal(-100f, line.points[0].x, 3);
        Assert.Equal(2f - 9.92f, line.points[0].y, 2);
        Assert.Equal(-100f + 47 * 4f, line.points[47].x, 3);
        Assert.Equal(2f + 0.16f * 47 - 9.92f, line.points[47].y, 2);
        for (int i = 1; i < line.points.Count; i++) Assert.True(line.points[i].y > line.points[i - 1].y);
    }

    // ---- notice point, terrain check, look-at ----

    [Fact]
    public void GetNoticePointMeasuresTheNearestBunkerAndHazardInTheMiddleOfTheView()
    {
        var manager = new GameObject("BirdsEyeViewManager").AddComponent<BirdsEyeViewManager>();
        GameObject P(string name, float x, float z) { var g = new GameObject(name); g.transform.position = new Vector3(x, 0f, z); return g; }
        manager.noticePoint = new[] { P("Bunker_far", 2f, 20f), P("Bunker_near", 0f, 5f), P("Hazard_pond", 1f, 30f),
                                      P("Hazard_side", 30f, 8f), P("Hazard_behind", 0f, -20f) };
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1f, -10f);
        var ball = new GameObject("GolfBall");

        var action = new GetNoticePoint { cameraObject = camera, ball = ball, bunkerDistance = new FsmFloat(), hazardDistance = new FsmFloat() };
        RunFsm(action);

        Assert.Equal(5f, action.bunkerDistance.Value, 3);
        Assert.Equal(Mathf.Sqrt(901f), action.hazardDistance.Value, 3);      // the side and behind hazards are out of view
    }

    [Fact]
    public void TerrainCheckGivesTheGreensTheirPhysicsAndFlagsAGisMap()
    {
        var map = new GameObject("MapPrefab(Clone)");
        var green = Child(map, "Green01", Vector3.zero);
        green.tag = "Green";
        MeshCollider collider = green.AddComponent<MeshCollider>();
        Child(map, "osm_buildings", Vector3.zero);
        var bouncy = new PhysicsMaterial("GreenPhysics");

        var action = new TerrainCheck { GreenPhysics = bouncy, MeshArr = new FsmArray(), MapObject = map, GISFlag = new FsmBool() };
        RunFsm(action);

        Assert.Same(bouncy, collider.material);
        Assert.True(action.GISFlag.Value);
    }

    [Theory]
    [InlineData(-50f, "CP1")]     // before checkpoint 1, which is more than 125 away
    [InlineData(30f, "CP2")]      // before checkpoint 1 but within 125 of it: on to checkpoint 2
    [InlineData(120f, "CP2")]     // past checkpoint 1, checkpoint 2 still 130 away
    [InlineData(200f, "Hole")]    // past checkpoint 1, checkpoint 2 within 125
    [InlineData(260f, "Hole")]    // past checkpoint 2
    public void GetLookatManualLooksAtTheNextCheckpointOrTheHole(float ballZ, string expected)
    {
        GameObject P(string name, float z) { var g = new GameObject(name); g.transform.position = new Vector3(0f, 0f, z); return g; }
        var action = new GetLookatManual { PointCount = 2, startPos = Vector3.zero, currentPos = new Vector3(0f, 0f, ballZ),
            CheckPoint1 = P("CP1", 100f), CheckPoint2 = P("CP2", 250f), CheckPoint3 = new FsmGameObject(), HolePoint = P("Hole", 400f),
            LookAtPointObject = new FsmGameObject() };
        RunFsm(action);
        Assert.Equal(expected, action.LookAtPointObject.Value.name);
    }

    // ---- caddie club and replay data ----

    const string ReplayCsv = "Hole,Hit1_Club,Hit1_Speed,Hit2_Club,Hit2_Speed,Hit3_Club,Hit3_Speed,Hit4_Club,Hit4_Speed,Hit5_Club,Hit5_Speed\n" +
                             "1,DRIVER,95,IRON7,60,PUTTER,5,,,,\n" +
                             "2,WOOD2,88,IRON9,52,PW,40,PUTTER,4,,\n";

    [Fact]
    public void GetBirdsReplayDataAndGetHoleReplayDataReadTheRecordedShots()
    {
        var manager = new GameObject("BirdsEyeViewManager").AddComponent<BirdsEyeViewManager>();
        manager.ReadJson_ReplayData(ReplayCsv);

        var birds = new GetBirdsReplayData { Holeindex = 1, HitCount = 3, Coe = -1, ClubName = new FsmString(), Velocity = new FsmFloat() };
        var hole = new getHoleReplayData { Hole = 0, Hit = 2, clubName = new FsmString(), Speed = new FsmFloat() };
        RunFsm(birds, hole);

        Assert.Equal("IRON9", birds.ClubName.Value);        // hit 3 shifted by -1
        Assert.Equal(52f, birds.Velocity.Value);
        Assert.Equal("IRON7", hole.clubName.Value);
        Assert.Equal(60f, hole.Speed.Value);
    }

    [Theory]
    [InlineData(0, 220f, false, "DRIVER", "Driver")]       // first shot of the hole: the driver
    [InlineData(1, 220f, false, "WOOD2", "Wood 2")]        // later shots over 180: the wood
    [InlineData(1, 155f, false, "IRON4", "4 Iron")]
    [InlineData(1, 100f, false, "IRON9", "9 Iron")]
    [InlineData(1, 90f, false, "PW", "Pitching Wedge")]
    [InlineData(1, 60f, true, "PUTTER", "Putter")]         // on the green
    [InlineData(1, 90f, true, "PW", "Pitching Wedge")]     // too far for a putt: an off-green club
    public void TheCaddieChoosesTheClubByDistanceAndGreen(int mainScore, float distance, bool green, string club, string label)
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mainScore") { Value = mainScore });
        Lean.Localization.LeanLocalization.CurrentLanguage = "English";
        var manager = new GameObject("BirdsEyeViewManager").AddComponent<BirdsEyeViewManager>();
        TouchNotice notice = new GameObject("TouchNotice").AddComponent<TouchNotice>();

        Assert.Equal(club, manager.computeSwingClub(distance, green, notice));
        Assert.Equal(label, notice.clubNow);
        Assert.Equal(club, manager.computeSwingClub(distance, green));
    }

    [Theory]
    [InlineData(0, 115f, "IRON8")]
    [InlineData(1, 115f, "IRON7")]
    [InlineData(0, 100f, "IRON9")]
    [InlineData(1, 95f, "IRON9")]
    [InlineData(0, 80f, "PW")]
    [InlineData(1, 79f, "SW")]
    public void SelectClubApproachSendsTheApproachClubForTheRangeAndGender(int gender, int range, string club)
    {
        var owner = new GameObject("Caddie");
        PlayMakerFSM fsm = Fsm(owner, new NamedVariable[0], new SelectClubApproach { Gender = gender, TargetRange = range });
        foreach (string c in new[] { "IRON7", "IRON8", "IRON9", "PW", "SW" }) { fsm.Fsm.AddState(c); fsm.Fsm.AddTransition("Run", c, c); }
        Engine.Frame();
        Assert.Equal(club, fsm.ActiveStateName);
    }

    // ---- scorecard ----

    [Fact]
    public void HoleBoardUpdateWritesTheHoleScoreAndTheTotalSoFar()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var board = UiChild(canvas, "PlayerHoles", Vector2.zero);
        string[] start = { "4", "", "3" };
        for (int i = 0; i < 3; i++) { var cell = UiChild(board, "H" + (i + 1), Vector2.zero); cell.AddComponent<Text>().text = start[i]; cell.SetActive(i == 0); }
        var total = UiChild(canvas, "Total", Vector2.zero);
        total.AddComponent<Text>();

        RunFsm(new HoleBoardUpdate { HoleNumber = 1, Score = 5, PlayerHoleTransform = board, TotalScoreTransform = total });

        Transform hole2 = board.transform.GetChild(1);
        Assert.Equal("5", hole2.GetComponent<Text>().text);
        Assert.True(hole2.gameObject.activeSelf);
        Assert.Equal("9", total.GetComponent<Text>().text);       // holes 1 and 2 only; hole 3 is not played yet
    }

    // ---- country lookup ----

    [Fact]
    public void GetCountryCodeFromIPStoresTheCountryOrSendsFailed()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        string asked = null;
        var serve = new Thread(() =>
        {
            try
            {
                HttpListenerContext ctx = http.GetContext();
                asked = ctx.Request.Headers["X-Original-Host"] + ctx.Request.Url.AbsolutePath;
                byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"success\",\"country\":\"South Korea\",\"countryCode\":\"KR\",\"query\":\"127.0.0.1\"}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch (HttpListenerException) { }
        }) { IsBackground = true };
        serve.Start();

        string before = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
        try
        {
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", $"ip-api.com=127.0.0.1:{port}");
            PlayMakerFSM ok = Lookup(out var found);
            Assert.Equal("Success", ok.ActiveStateName);
            Assert.Equal("KR", found.countryCode.Value);
            Assert.Equal("ip-api.com/json", asked);

            http.Stop();   // nothing listens any more: the lookup fails
            PlayMakerFSM failed = Lookup(out var notFound);
            Assert.Equal("Failed", failed.ActiveStateName);
            Assert.Equal("", notFound.countryCode.Value);
        }
        finally { Environment.SetEnvironmentVariable("UNITY_HOST_MAP", before); }
    }

    static PlayMakerFSM Lookup(out GetCountryCodeFromIP action)
    {
        action = new GetCountryCodeFromIP { countryCode = new FsmString(), successEvent = FsmEvent.GetFsmEvent("SUCCESS"), failedEvent = FsmEvent.GetFsmEvent("FAILED") };
        var fsm = new GameObject("Country").AddComponent<PlayMakerFSM>();
        fsm.Fsm.AddState("Lookup", action);
        fsm.Fsm.AddState("Success");
        fsm.Fsm.AddState("Failed");
        fsm.Fsm.AddTransition("Lookup", "SUCCESS", "Success");
        fsm.Fsm.AddTransition("Lookup", "FAILED", "Failed");
        for (int i = 0; i < 500 && fsm.ActiveStateName is "" or "Lookup"; i++) { Engine.Frame(); Thread.Sleep(10); }
        return fsm;
    }
}
