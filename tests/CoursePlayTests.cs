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
        // The component goes on the given owner, so an action whose FsmOwnerDefault is left empty
        // works on that object. The delete, move, velocity, animation and collision tests below
        // rely on this by passing the object under test as owner.
        var fsm = owner.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "Test";
        // The variables are in place before the first frame. That lets an action field built as
        // new FsmGameObject("CurrentHole") share the FSM's variable of that name, which is why
        // SetFieldMap's results can be read back only through fsm.FsmVariables.
        foreach (NamedVariable v in vars) fsm.FsmVariables.AddVariable(v);
        fsm.Fsm.AddState("Run", actions);
        fsm.Fsm.AddState("Done");
        // FINISHED is the only way out of "Run". So "Done" as the active state shows that every
        // action in the state ran and finished on that frame.
        fsm.Fsm.AddTransition("Run", "FINISHED", "Done");
        return fsm;
    }
    static PlayMakerFSM RunFsm(params FsmStateAction[] actions) => RunFsm(new NamedVariable[0], actions);
    static PlayMakerFSM RunFsm(NamedVariable[] vars, params FsmStateAction[] actions)
    {
        // A fresh owner named "FSM" gets the FSM, and one Engine.Frame starts it and runs the
        // actions once. Actions that stay active, like UpdateUIMinimap, need further frames from
        // the caller.
        PlayMakerFSM fsm = Fsm(new GameObject("FSM"), vars, actions);
        Engine.Frame();
        return fsm;
    }
    /// <summary>
    /// Reset puts an action's fields back to their defaults, so it must come before the fields are
    /// set. Calling it afterwards would wipe the values the test assigned.
    /// </summary>
    static T Reset<T>(T action) where T : FsmStateAction { action.Reset(); return action; }

    static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var go = new GameObject(name);
        // Parenting with worldPositionStays false and then setting transform.position means the
        // position argument is a world position whatever the parent's place. For example, HOLECUP
        // sits at world z 300 even under "HOLE2".
        go.transform.SetParent(parent.transform, false);
        go.transform.position = position;
        return go;
    }
    static GameObject UiChild(GameObject parent, string name, Vector2 anchored)
    {
        // The RectTransform is created with the object, so the cast that sets anchoredPosition
        // works. The anchored position is measured from the parent's anchor, not from world space.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        ((RectTransform)go.transform).anchoredPosition = anchored;
        return go;
    }
    static GameObject Box(string name, Vector3 center, Vector3 size, string tag = "Untagged", string layer = "Default")
    {
        // Tag and layer are set by name. Tags such as "Tee", "FLAG" or "Bunker" and layers such as
        // "Ground" or "TreeLine" must exist in the project's tag and layer lists for Unity to
        // accept them.
        var go = new GameObject(name) { tag = tag, layer = LayerMask.NameToLayer(layer) };
        go.transform.position = center;
        // The collider is centred on the object's position. A TeeBox at y 0.5 with height 1 spans
        // y 0 to 1, and the Ground box at y -0.5 has its top at y 0.
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }
    // A 200 x 200 terrain at the origin whose ground rises 0.1 per unit of x (x = 150 is 15 high).
    static Terrain SlopeTerrain(GameObject parent)
    {
        // The terrain is put on the "Ground" layer, where the actions that cast rays down to the
        // ground can find it.
        var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("Ground") };
        if (parent != null) go.transform.SetParent(parent.transform, false);
        var data = new TerrainData { size = new Vector3(200f, 100f, 200f) };
        int res = data.heightmapResolution;
        var h = new float[res, res];
        // Heights are normalised to 0–1 and scaled by size.y of 100. Rising from 0 to 0.2 across
        // the 200-unit width gives 20 units of height, that is 0.1 per unit of x. Only the second
        // index, x, varies, so the slope runs along world x and is flat along z.
        for (int y = 0; y < res; y++) for (int x = 0; x < res; x++) h[y, x] = 0.2f * x / (res - 1);
        data.SetHeights(0, 0, h);
        Terrain t = go.AddComponent<Terrain>();
        t.terrainData = data;
        // Adding a TerrainCollider that shares the same TerrainData makes raycasts and rigidbodies
        // meet the slope. The Terrain component alone only describes it.
        go.AddComponent<TerrainCollider>().terrainData = data;
        return t;
    }
    static void Globals(bool umaSexValue, int difficulty)
    {
        // Both values are added as PlayMaker globals. umaSexValue and difficulty together choose
        // the tee in SetFieldMap and MinimapSetting.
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
        // The four rows pin the tee table. Not a woman: difficulty 0 gives TEE1 and 2 gives TEE2.
        // Woman: 1 gives TEE2 and 2 gives TEE3.
        Globals(woman, difficulty);
        var course = new GameObject("Course");
        // The hole is named "HOLE2" to match HoleNumber 2 on the action, under the "Course" object
        // passed as CurrentTerrain.
        var hole = Child(course, "HOLE2", Vector3.zero);
        for (int i = 1; i <= 3; i++)
        {
            // Each tee marker floats at y 5 above its own Tee-tagged box, whose top is at y 1. The
            // y of 1 the test expects shows the chosen tee was brought down onto that ground.
            Child(hole, "TEE" + i, new Vector3(0f, 5f, i * 10f));
            Box("TeeBox" + i, new Vector3(0f, 0.5f, i * 10f), new Vector3(4f, 1f, 4f), "Tee");    // the tee ground, top at y 1
        }
        var cup = Child(hole, "HOLECUP", new Vector3(0f, 0f, 300f));
        var pin = Child(cup, "pin", new Vector3(0f, 0f, 300f));
        // Only two checkpoints sit under CHECKPOINT. So the count is 2 and the third checkpoint
        // variable has to come back null.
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
        // Every name used in the action's fields is registered here. The results are then read
        // from the FSM's own variables rather than from the action.
        PlayMakerFSM fsm = RunFsm(new NamedVariable[] { new FsmGameObject("CurrentHole"), new FsmGameObject("Tee"), new FsmGameObject("Holecup"),
            new FsmInt("CheckPoint_count"), new FsmGameObject("CheckPoint1"), new FsmGameObject("CheckPoint2"), new FsmGameObject("CheckPoint3"),
            new FsmGameObject("holepoint") }, action);

        FsmVariables v = fsm.FsmVariables;
        Assert.Equal("Done", fsm.ActiveStateName);
        Assert.Same(hole, v.FindFsmGameObject("CurrentHole").Value);
        GameObject teeObject = v.FindFsmGameObject("Tee").Value;
        Assert.Equal(tee, teeObject.name);
        Assert.Equal(1f, teeObject.transform.position.y, 3);                      // snapped onto the Tee-tagged ground
        // FieldPlay is expected to take the tee's position after the snap, so it ends at y 1, not
        // 5.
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
        // Only TEE1 exists here, and (false, 0) picks TEE1 in the table above.
        Globals(false, 0);
        var map = new GameObject("VirtualMap");
        // The terrain sits three levels down, VirtualMap/Environment/Ground/Terrain, and it
        // becomes CurrentHole. With virtualField set, the cup is the child named "Coll_cup" rather
        // than HOLECUP.
        var terrain = Child(Child(Child(map, "Environment", Vector3.zero), "Ground", Vector3.zero), "Terrain", Vector3.zero);
        Child(terrain, "TEE1", new Vector3(0f, 3f, 0f));
        var cup = Child(terrain, "Coll_cup", new Vector3(0f, 0f, 80f));
        var pin = Child(cup, "pin", new Vector3(0f, 0f, 80f));
        Child(terrain, "CHECKPOINT", Vector3.zero);

        // CheckPoint_count starts at 7 and CheckPoint1 starts on an object named "old". The empty
        // CHECKPOINT must reset both, to 0 and to null.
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
        // With a null row no "Metric" preference is written, and the expected "100.0 m" shows
        // metres when nothing is set.
        if (metric != null) PlayerPrefs.SetString("Metric", metric);
        var hole = new GameObject("HOLE3");
        HoleInfo info = hole.AddComponent<HoleInfo>();
        info.CCName = "Lakeside CC"; info.courseName = "East"; info.HoleInfoText = "HOLE 3  PAR 4"; info.Par = 4;

        var action = new SetHoleInfo
        {
            Hole = hole, GolfCourseName = new FsmString("ccName"), ParInfo = new FsmString("parInfo"),
            DistanceInfo = new FsmString("distanceInfo"), Distance = new FsmFloat("distance"), Par = new FsmInt("par"),
        };
        // The distance variable starts at 100 metres. In yard mode the same variable is rewritten
        // in yards: 100 / 0.9144 ≈ 109.3613, shown with one decimal as "109.4 yds".
        PlayMakerFSM fsm = RunFsm(new NamedVariable[] { new FsmString("ccName"), new FsmString("parInfo"), new FsmString("distanceInfo"),
            new FsmFloat("distance") { Value = 100f }, new FsmInt("par") }, action);

        FsmVariables v = fsm.FsmVariables;
        // The club and course names are joined into one rich-text string, the club name in bold
        // and the course name at size 18.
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
        // Woman at difficulty 2 is the TEE3 row of the SetFieldMap table, so the minimap takes
        // TEE3's point too.
        Globals(true, 2);    // woman, hard: TEE3
        var hole = new GameObject("HOLE1");
        HoleInfo info = hole.AddComponent<HoleInfo>();
        info.TEE1 = new Vector2(10, 20); info.TEE2 = new Vector2(30, 40); info.TEE3 = new Vector2(50, 60);
        info.HOLE = new Vector2(2, 4); info.GREEN = new Vector2(6, 8);

        var action = new MinimapSetting { HoleTransform = hole, TeePosition = new FsmVector2(), HolePosition = new FsmVector2(), GreenPosition = new FsmVector2(), UISize_Cor = 0.5f };
        RunFsm(action);

        // Each HoleInfo point is multiplied by UISize_Cor 0.5: TEE3 (50, 60) becomes (25, 30),
        // HOLE (2, 4) becomes (1, 2) and GREEN (6, 8) becomes (3, 4).
        Assert.Equal(new Vector2(25, 30), action.TeePosition.Value);
        Assert.Equal(new Vector2(1, 2), action.HolePosition.Value);
        Assert.Equal(new Vector2(3, 4), action.GreenPosition.Value);
    }

    [Theory]
    [InlineData(false, 100f, 200f, 35f)]
    [InlineData(true, 200f, 30f, 5f)]
    public void SetUiMinimapSizePutsTheCameraOverTheFullOrGreenMinimap(bool putting, float cameraX, float size, float markerScale)
    {
        // The action looks under the hole for "Minimap", then "Full" and "Green". Both are
        // returned whatever the mode, but only the one for the current mode stays active.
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
        // The camera's x follows the active map: 100 for Full and 200 for Green. Its y is 50 in
        // both rows, and the orthographic size and marker scale change together: 200 and 35 off
        // the green, 30 and 5 when putting.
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
        // CP2 is inactive, so the expected line goes tee, CP1, hole and leaves CP2 out.
        cp2.SetActive(false);
        var lineObject = UiChild(canvas, "Line", Vector2.zero);
        UiLineRenderer line = lineObject.AddComponent<UiLineRenderer>();
        line.thickness = 4f;

        RunFsm(new CreateMinimapLine { teepoint = tee, holepoint = hole, CheckPoint1 = cp1, CheckPoint2 = cp2, LineObject = lineObject });
        // A second frame gives the UiLineRenderer a chance to build its mesh from the points set
        // in the first frame before lastMesh is read.
        Engine.Frame();

        Assert.Equal(new[] { new Vector2(0, -100), new Vector2(40, 0), new Vector2(0, 120) }, line.points);
        VertexHelper mesh = line.lastMesh;
        // Two segments at four vertices and two triangles each give 8 vertices and 2 × 2 × 3 = 12
        // indices.
        Assert.Equal(8, mesh.currentVertCount);                 // a quad per segment
        Assert.Equal(12, mesh.currentIndexCount);
        var verts = new System.Collections.Generic.List<UIVertex>();
        mesh.GetUIVertexStream(verts);
        // The first segment's quad runs along tee → checkpoint, 4 wide.
        Vector2 a = verts.Select(x => (Vector2)x.position).OrderBy(p => p.y).First();
        // The tee → CP1 direction is (40, 100)/√11600. Half the thickness of 4 is applied along
        // its normal, so the lowest corner is 2 × 40/√11600 ≈ 0.743 below the tee, at y ≈
        // -100.743.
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

        // With MapPoint at the origin and coe 10, the ball at (30, 20, 60) gives (-30/10, 20/10) =
        // (-3, 2). The marker's x is the negated world x and its y the world y, each divided by
        // coe.
        RunFsm(new UpdateUIMinimap { UIBall = uiBall, Golfball = ball, MapPoint = mapPoint, coe = 10f });
        Assert.Equal(new Vector2(-3f, 2f), ((RectTransform)uiBall.transform).anchoredPosition);

        // Moving the ball and running one more frame shows the action updates every frame. (-50,
        // 40, 0) gives (50/10, 40/10) = (5, 4).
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
        // The slope terrain is placed under Environment/MapPrefab(Clone). The next test puts it
        // straight under Environment, and both placements are expected to be found.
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
        // With height 1 the plotted y is the ground height minus the mean. Point 0 is 2 - 9.92 =
        // -7.92, and point 47 is 2 + 7.52 - 9.92 = -0.4.
        Assert.Equal(2f - 9.92f, line.points[0].y, 2);
        Assert.Equal(-100f + 47 * 4f, line.points[47].x, 3);
        Assert.Equal(2f + 0.16f * 47 - 9.92f, line.points[47].y, 2);
        // The ground rises all the way from tee to hole, so each point must sit strictly higher
        // than the one before.
        for (int i = 1; i < line.points.Count; i++) Assert.True(line.points[i].y > line.points[i - 1].y);
    }

    [Fact]
    public void MakeHeightGraphTestWalksEveryLegThroughTwoCheckpoints()
    {
        var env = new GameObject("Environment");
        SlopeTerrain(env);
        // The local helper places markers on the z 100 line at a given x, so every leg of tee →
        // CP1 → CP2 → hole runs up the slope.
        GameObject P(string name, float x) { var g = new GameObject(name); g.transform.position = new Vector3(x, 0f, 100f); return g; }
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var graph = UiChild(canvas, "Graph", Vector2.zero);
        ((RectTransform)graph.transform).sizeDelta = new Vector2(200f, 60f);
        UiLineRenderer line = UiChild(graph, "Line", Vector2.zero).AddComponent<UiLineRenderer>();

        // PointCount 2 with both checkpoints set makes three legs: 20–60, 60–120 and 120–180. The
        // walk across them is expected to give the same 48 rising points and to finish the state.
        PlayMakerFSM fsm = RunFsm(new MakeHeightGraphTest { TeePoint = P("Tee", 20f), HolePoint = P("Hole", 180f), LineRenderer = line, GraphOBJ = graph,
            PointOBJ = UiChild(graph, "Point", Vector2.zero), PointCount = 2, CheckPoint1 = P("CP1", 60f), CheckPoint2 = P("CP2", 120f), height = 1f, interval = 50f });

        Assert.Equal("Done", fsm.ActiveStateName);
        Assert.Equal(48, line.points.Count);
        for (int i = 1; i < line.points.Count; i++) Assert.True(line.points[i].y > line.points[i - 1].y);
    }

    // ---- notice point, terrain check, look-at ----

    [Fact]
    public void GetNoticePointMeasuresTheNearestBunkerAndHazardInTheMiddleOfTheView()
    {
        var manager = new GameObject("BirdsEyeViewManager").AddComponent<BirdsEyeViewManager>();
        GameObject P(string name, float x, float z) { var g = new GameObject(name); g.transform.position = new Vector3(x, 0f, z); return g; }
        // The ball stays at the origin, and distances are measured from it: Bunker_near is 5 away
        // and Hazard_pond √(1 + 900) = √901 ≈ 30.02. Hazard_behind, at 20, would win on distance
        // alone, so it is the view test that has to rule it out.
        manager.noticePoint = new[] { P("Bunker_far", 2f, 20f), P("Bunker_near", 0f, 5f), P("Hazard_pond", 1f, 30f),
                                      P("Hazard_side", 30f, 8f), P("Hazard_behind", 0f, -20f) };
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        // The camera keeps its default rotation and looks along +z from behind the ball. Objects
        // at negative z relative to it lie behind the view.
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
        // Only a Green-tagged object with a MeshCollider is set up, so the collider's material is
        // where GreenPhysics is expected to end up.
        green.tag = "Green";
        MeshCollider collider = green.AddComponent<MeshCollider>();
        // The map holds a child named "osm_buildings", and with it GISFlag is expected to become
        // true.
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
        // The markers stand on the z axis: CP1 at 100, CP2 at 250 and the hole at 400, with the
        // start at the origin. A ball at z 30 is 70 from CP1 and so within 125 of it.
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
        // The CSV rows are read by position. Row index 0 is hole 1, with three shots, and row
        // index 1 is hole 2, with four. The empty cells after the last shot are unplayed hits.
        manager.ReadJson_ReplayData(ReplayCsv);

        // Holeindex 1 picks the second row, and HitCount 3 shifted by Coe -1 gives hit 2 there,
        // IRON9 at 52.
        var birds = new GetBirdsReplayData { Holeindex = 1, HitCount = 3, Coe = -1, ClubName = new FsmString(), Velocity = new FsmFloat() };
        // Hole 0 is the first row, and Hit 2 reads its second shot, IRON7 at 60. Hole is counted
        // from zero and Hit from one.
        var hole = new getHoleReplayData { Hole = 0, Hit = 2, clubName = new FsmString(), Speed = new FsmFloat() };
        // Both actions run in the same state, one after the other, on the one frame.
        RunFsm(birds, hole);

        Assert.Equal("IRON9", birds.ClubName.Value);        // hit 3 shifted by -1
        Assert.Equal(52f, birds.Velocity.Value);
        Assert.Equal("IRON7", hole.clubName.Value);
        Assert.Equal(60f, hole.Speed.Value);
    }

    [Fact]
    public void GetHitCountCountsTheShotsThatHaveAClub()
    {
        var manager = new GameObject("BirdsEyeViewManager").AddComponent<BirdsEyeViewManager>();
        manager.ReadJson_ReplayData(ReplayCsv);
        // Only shots with a club name count. Hole 1 has DRIVER, IRON7 and PUTTER, and hole 2 has
        // four clubs.
        Assert.Equal(3, manager.GetHitCount(0));
        Assert.Equal(4, manager.GetHitCount(1));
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
        // mainScore is the shot count within the hole. At 0 the driver is chosen whatever the
        // distance, as in the first row.
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mainScore") { Value = mainScore });
        // The English language is set so that the label written to the TouchNotice, such as
        // "Pitching Wedge", is in a known language.
        Lean.Localization.LeanLocalization.CurrentLanguage = "English";
        var manager = new GameObject("BirdsEyeViewManager").AddComponent<BirdsEyeViewManager>();
        TouchNotice notice = new GameObject("TouchNotice").AddComponent<TouchNotice>();

        Assert.Equal(club, manager.computeSwingClub(distance, green, notice));
        Assert.Equal(label, notice.clubNow);
        // The overload without a TouchNotice must return the same club for the same inputs.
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
        // Fsm is called without RunFsm so the club states can be added before the first frame
        // starts the machine.
        PlayMakerFSM fsm = Fsm(owner, new NamedVariable[0], new SelectClubApproach { Gender = gender, TargetRange = range });
        // One state and one transition per club, each named after the club. The club the action
        // sends as its event becomes the active state name.
        foreach (string c in new[] { "IRON7", "IRON8", "IRON9", "PW", "SW" }) { fsm.Fsm.AddState(c); fsm.Fsm.AddTransition("Run", c, c); }
        Engine.Frame();
        // For the same range the two genders can differ. At 115, gender 0 gets IRON8 and gender 1
        // IRON7; at 100 and 95 both get IRON9.
        Assert.Equal(club, fsm.ActiveStateName);
    }

    // ---- scorecard ----

    [Fact]
    public void HoleBoardUpdateWritesTheHoleScoreAndTheTotalSoFar()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var board = UiChild(canvas, "PlayerHoles", Vector2.zero);
        string[] start = { "4", "", "3" };
        // The cells are the board's children in hole order, starting "4", "", "3". Only the first
        // is shown, so the test can tell whether the written cell gets switched on.
        for (int i = 0; i < 3; i++) { var cell = UiChild(board, "H" + (i + 1), Vector2.zero); cell.AddComponent<Text>().text = start[i]; cell.SetActive(i == 0); }
        var total = UiChild(canvas, "Total", Vector2.zero);
        total.AddComponent<Text>();

        // HoleNumber 1 selects the second child, so holes are counted from zero here.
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
        // Binding a TcpListener to port 0 finds a free local port. It is stopped again so the
        // HttpListener can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        string asked = null;
        // One background thread answers a single request with a JSON body naming the country code.
        // It records the X-Original-Host header and the path, so the test can see which host and
        // path the action asked for.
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

        // The earlier UNITY_HOST_MAP value is kept and restored in finally, so the host mapping
        // does not leak into other tests.
        string before = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
        try
        {
            // The mapping sends requests for ip-api.com to the local port, and the header check
            // below shows the request was made for ip-api.com/json.
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", $"ip-api.com=127.0.0.1:{port}");
            PlayMakerFSM ok = Lookup(out var found);
            Assert.Equal("Success", ok.ActiveStateName);
            Assert.Equal("KR", found.countryCode.Value);
            Assert.Equal("ip-api.com/json", asked);

            // The served request has already been answered. Stopping the listener means the second
            // lookup finds nothing on the port, and it is expected to leave countryCode empty and
            // send FAILED.
            http.Stop();   // nothing listens any more: the lookup fails
            PlayMakerFSM failed = Lookup(out var notFound);
            Assert.Equal("Failed", failed.ActiveStateName);
            Assert.Equal("", notFound.countryCode.Value);
        }
        finally { Environment.SetEnvironmentVariable("UNITY_HOST_MAP", before); }
    }

    [Fact]
    public void GetCountryCodeFromIPCarriesTheCountryTheServerStandInIsSetTo()
    {
        // GameServer is started and its country is set through GAME_SERVER_COUNTRY. That variable
        // is cleared in finally.
        GameServer.Start();
        Environment.SetEnvironmentVariable("GAME_SERVER_COUNTRY", "KR");
        try
        {
            PlayMakerFSM fsm = Lookup(out var found);
            Assert.Equal("Success", fsm.ActiveStateName);
            Assert.Equal("KR", found.countryCode.Value);
        }
        finally { Environment.SetEnvironmentVariable("GAME_SERVER_COUNTRY", null); }
    }

    static PlayMakerFSM Lookup(out GetCountryCodeFromIP action)
    {
        // SUCCESS and FAILED are mapped to the "Success" and "Failed" states. Any other outcome
        // leaves the FSM in "Lookup".
        action = new GetCountryCodeFromIP { countryCode = new FsmString(), successEvent = FsmEvent.GetFsmEvent("SUCCESS"), failedEvent = FsmEvent.GetFsmEvent("FAILED") };
        var fsm = new GameObject("Country").AddComponent<PlayMakerFSM>();
        fsm.Fsm.AddState("Lookup", action);
        fsm.Fsm.AddState("Success");
        fsm.Fsm.AddState("Failed");
        fsm.Fsm.AddTransition("Lookup", "SUCCESS", "Success");
        fsm.Fsm.AddTransition("Lookup", "FAILED", "Failed");
        // The loop runs frames for as long as the FSM has not started ("") or is still in
        // "Lookup". It gives up after 500 rounds of 10 ms, about five seconds, and the caller's
        // assertion reports whatever state was reached.
        for (int i = 0; i < 500 && fsm.ActiveStateName is "" or "Lookup"; i++) { Engine.Frame(); Thread.Sleep(10); }
        return fsm;
    }

    // ---- the generic actions: one minimal run each ----

    [Fact]
    public void StringActionsAddToDateTimeStringJoinTextReplaceAndNewLine()
    {
        // Adding 45 to 23:59:30 gives 00:00:15 on the next day. The output also rolls the month,
        // from January 31 to February 1, so the addition is in seconds and carries through the
        // date.
        var date = Reset(new AddToDateTime()); date.startDate = "2024-01-31 23:59:30"; date.add = 45; date.dateFormat = "yyyy-MM-dd HH:mm:ss"; date.storeString = new FsmString();
        var join = new StringJoin { stringArray = new FsmArray { stringValues = new[] { "a", "b" } }, separator = ", ", storeResult = new FsmString() };
        var text = new GameObject("Label", typeof(RectTransform)).AddComponent<Text>();
        text.text = "Hole {n} of {n}";
        // Every "{n}" in the text is replaced, not just the first.
        var replace = Reset(new UGUITextReplace()); replace.text = text; replace.replace = "{n}"; replace.with = "9";
        var newLine = new GetNewLineCharacter { newLine = new FsmString() };
        // All four actions share one state, so "Done" shows each of them finished on the same
        // frame.
        PlayMakerFSM fsm = RunFsm(date, join, replace, newLine);

        Assert.Equal("Done", fsm.ActiveStateName);
        Assert.Equal("2024-02-01 00:00:15", date.storeString.Value);
        Assert.Equal("a, b", join.storeResult.Value);
        Assert.Equal("Hole 9 of 9", text.text);
        Assert.Equal(Environment.NewLine, newLine.newLine.Value);
    }

    [Fact]
    public void AddToDateTimeReadsTheStartDateInItsFormatOnADayFirstCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The culture is switched to en-GB and put back in finally, because CurrentCulture is
        // shared by everything else that runs on this thread.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        try
        {
            // No dateFormat is set after Reset. The start date "01/31/2024" cannot be read
            // day-first, and the expected month-first result shows the action's default format is
            // used rather than the culture's.
            var date = Reset(new AddToDateTime()); date.startDate = "01/31/2024 23:59:30"; date.add = 45; date.storeString = new FsmString();
            RunFsm(date);
            Assert.Equal("02/01/2024 00:00:15", date.storeString.Value);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void CreateNewGameObjectPlacesItAtTheSpawnPointUnderTheParent()
    {
        var parent = new GameObject("Markers"); parent.transform.position = new Vector3(50f, 0f, 0f);
        var spawn = new GameObject("Spawn"); spawn.transform.position = new Vector3(1f, 2f, 3f); spawn.transform.eulerAngles = new Vector3(0f, 90f, 0f);
        var create = Reset(new CreateNewGameObject()); create.name = "Marker"; create.parent = parent; create.spawnPoint = spawn;
        // The offset (0, 1, 0) is added to the spawn point: (1, 2, 3) becomes (1, 3, 3). It lies
        // along the y axis, which the spawn point's 90° turn about y leaves unchanged.
        create.position = new Vector3(0f, 1f, 0f); create.storeObject = new FsmGameObject();
        RunFsm(create);

        GameObject made = create.storeObject.Value;
        Assert.Equal("Marker", made.name);
        Assert.Same(parent.transform, made.transform.parent);
        // The parent sits at x 50, but the object's world position is still (1, 3, 3). The spawn
        // point sets the world position, and the parent does not shift it.
        Assert.Equal(new Vector3(1f, 3f, 3f), made.transform.position);
        Assert.Equal(90f, made.transform.eulerAngles.y, 3);
    }

    [Fact]
    public void DeleteAllChildrenAndDeleteGameObjectDestroyAtTheEndOfTheFrame()
    {
        var list = new GameObject("List");
        for (int i = 0; i < 3; i++) Child(list, "Row" + i, Vector3.zero);
        var popup = new GameObject("Popup");
        var owner = new GameObject("Owner");
        // Both actions name their targets explicitly, while a third object owns the FSM. So
        // neither action removes its own owner.
        Fsm(owner, new NamedVariable[0], new DeleteAllChildren { target = new FsmOwnerDefault { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = list } },
            new DeleteGameObject { target = new FsmOwnerDefault { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = popup } });
        Engine.Frame();

        Assert.Equal(0, list.transform.childCount);
        // Unity's overloaded == reports a destroyed object as null, which is how the destruction
        // is seen after the frame.
        Assert.True(popup == null);
        Assert.True(list != null);
    }

    [Fact]
    public void DeleteAllChildrenAndDeleteGameObjectTakeTheOwnerByDefault()
    {
        var list = new GameObject("List");
        Child(list, "Row", Vector3.zero);
        var popup = new GameObject("Popup");
        // After Reset the actions' targets fall back to the FSM's owner. DeleteAllChildren empties
        // "List", and DeleteGameObject on "Popup" removes its own owner.
        Fsm(list, new NamedVariable[0], Reset(new DeleteAllChildren()));
        Fsm(popup, new NamedVariable[0], Reset(new DeleteGameObject()));
        Engine.Frame();

        Assert.Equal(0, list.transform.childCount);
        Assert.True(popup == null);
    }

    [Fact]
    public void FsmInstantiateClonesUnderTheOwnerAndInstantiateToResourceLoadSkipsAMissingPrefab()
    {
        var original = new GameObject("Flag"); original.transform.position = new Vector3(9f, 9f, 9f);
        Child(original, "Cloth", new Vector3(9f, 10f, 9f));
        var owner = new GameObject("Holder"); owner.transform.position = new Vector3(1f, 0f, 0f);
        // An empty parrent means the FSM's owner, "Holder" at (1, 0, 0). With local position
        // reset, the clone lands at (1, 0, 0) and not at the original's (9, 9, 9).
        var clone = new FsmInstantiate { gameObject = new FsmGameObject(), originalObject = original, parrent = new FsmOwnerDefault(), resetLocalPosition = true, resetLocalRotation = true };
        // No prefab exists at this path. The expected null, together with "Done" below, shows the
        // missing resource leaves the state able to finish.
        var load = new InstantiateToResourceLoad { gameObject = new FsmGameObject(), Path = "Prefabs/NoSuchPrefab", parrent = owner, resetLocalPosition = true, resetLocalRotation = true };
        PlayMakerFSM fsm = Fsm(owner, new NamedVariable[0], clone, load);
        Engine.Frame();

        GameObject made = clone.gameObject.Value;
        Assert.NotSame(original, made);
        Assert.Same(owner.transform, made.transform.parent);
        Assert.Equal(new Vector3(1f, 0f, 0f), made.transform.position);
        // The clone keeps the original's child "Cloth", so the whole hierarchy is copied.
        Assert.Equal("Cloth", made.transform.GetChild(0).name);
        Assert.Null(load.gameObject.Value);
        Assert.Equal("Done", fsm.ActiveStateName);
    }

    [Fact]
    public void GetGameObjectFromTransformGetAnimatorAndSetLastSibling()
    {
        var avatar = new GameObject("Avatar");
        Animator animator = avatar.AddComponent<Animator>();
        var panel = new GameObject("Panel");
        var first = Child(panel, "First", Vector3.zero);
        Child(panel, "Second", Vector3.zero);
        var fromTransform = new GetGameObjectFromTransform { target = avatar.transform, GameObject = new FsmGameObject() };
        var getAnimator = new GetAnimator { animator = new FsmObject(), gameObject = avatar };
        RunFsm(fromTransform, getAnimator, new SetLastSibling { targetProperty = first });

        Assert.Same(avatar, fromTransform.GameObject.Value);
        Assert.Same(animator, getAnimator.animator.Value);
        // "First" starts as sibling 0 of two and moves to index 1, the last place.
        Assert.Equal(1, first.transform.GetSiblingIndex());
    }

    [Fact]
    public void MoveWithRaycastEasesToTheDestinationFollowingTheGround()
    {
        SlopeTerrain(null);
        var cart = new GameObject("Cart"); cart.transform.position = new Vector3(20f, 2f, 100f);
        var target = new GameObject("Target"); target.transform.position = new Vector3(150f, 15f, 100f);
        // The cart starts on the ground at x 20 (height 2) and eases toward x 150 (height 15) over
        // 0.5 seconds. It casts straight down to keep on the terrain.
        var move = Reset(new MoveWithRaycast()); move.objectToMove = new FsmOwnerDefault(); move.destination = target; move.direction = Vector3.down; move.time = 0.5f;
        PlayMakerFSM fsm = Fsm(cart, new NamedVariable[0], move);

        // At 1/60 second a frame, 15 frames is a quarter second, half of the move's time. The cart
        // is expected well along but not yet there, with its y still equal to 0.1 × x.
        Engine.Run(15);
        Vector3 half = cart.transform.position;
        Assert.InRange(half.x, 40f, 130f);
        Assert.Equal(half.x * 0.1f, half.y, 1);                 // on the ground as it goes
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Done", 120));
        // The move is expected to reach "Done" within 120 frames. It ends between x 140 and 150,
        // still on the slope.
        Vector3 end = cart.transform.position;                  // the last eased step short of the target, grounded
        Assert.InRange(end.x, 140f, 150f);
        Assert.Equal(end.x * 0.1f, end.y, 1);
    }

    [Fact]
    public void RayCastCollideAndRayCastCollideWithTagSendHitOrFail()
    {
        var shooter = new GameObject("Shooter");
        var flag = Box("Flag", new Vector3(0f, 0f, 20f), Vector3.one, "FLAG");
        // Both boxes stand on the +z line from the shooter at the origin. The tree at z 10 has its
        // front face at 9.5, in front of the flag at 20.
        var tree = Box("Tree", new Vector3(0f, 0f, 10f), Vector3.one, "TREE");

        // Each call adds another PlayMakerFSM to the same shooter object, with HIT and MISS
        // leading out of "Run" to their own states.
        PlayMakerFSM Shoot(FsmStateAction a)
        {
            PlayMakerFSM f = Fsm(shooter, new NamedVariable[0], a);
            f.Fsm.AddState("Hit"); f.Fsm.AddState("Miss");
            f.Fsm.AddTransition("Run", "HIT", "Hit"); f.Fsm.AddTransition("Run", "MISS", "Miss");
            return f;
        }
        var toFlag = new RayCastCollide { target = new FsmOwnerDefault { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = flag },
            shooter = new FsmOwnerDefault(), direction = Vector3.forward, hitPoint = new FsmVector3(), hitEvent = FsmEvent.GetFsmEvent("HIT"), failEvent = FsmEvent.GetFsmEvent("MISS") };
        var byTag = new RayCastCollideWithTag { tag = "TREE", shooter = new FsmOwnerDefault(), direction = Vector3.forward, hitPoint = new FsmVector3(),
            hitEvent = FsmEvent.GetFsmEvent("HIT"), failEvent = FsmEvent.GetFsmEvent("MISS") };
        PlayMakerFSM blocked = Shoot(toFlag), tagged = Shoot(byTag);
        Engine.Frame();

        Assert.Equal("Miss", blocked.ActiveStateName);            // the tree stands in front of the flag
        // The ray toward the flag stops at the tree's near face, z 10 - 0.5 = 9.5, and that point
        // is still stored even though MISS is sent.
        Assert.Equal(9.5f, toFlag.hitPoint.Value.z, 3);
        Assert.Equal("Hit", tagged.ActiveStateName);
    }

    [Fact]
    public void SetControllerVelocityMovesTheCharacterByItsVelocity()
    {
        var player = new GameObject("Player");
        player.AddComponent<CharacterController>();
        var set = Reset(new SetControllerVelocity()); set.gameObject = new FsmOwnerDefault(); set.vector = new Vector3(0f, 0f, 6f); set.space = Space.World;
        Fsm(player, new NamedVariable[0], set);
        Engine.Frame();                                            // one frame's displacement: 6 * 1/60
        Assert.Equal(0.1f, player.transform.position.z, 3);
    }

    [Fact]
    public void StopAnimationStopsTheNamedClip()
    {
        var flag = new GameObject("Flag");
        Animation anim = flag.AddComponent<Animation>();
        // The Animation component plays only legacy clips. The clip is set to legacy and checked
        // to be playing before the action runs.
        anim.clip = new AnimationClip { name = "wave", legacy = true };
        anim.Play("wave");
        Assert.True(anim.isPlaying);
        var stop = Reset(new StopAnimation()); stop.gameObject = new FsmOwnerDefault(); stop.animName = "wave";
        Fsm(flag, new NamedVariable[0], stop);
        Engine.Frame();
        Assert.False(anim.isPlaying);
    }

    [Fact]
    public void CollisionEventWithoutTagReportsWhatTheOwnerHit()
    {
        var ground = Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        var ball = new GameObject("GolfBall"); ball.transform.position = new Vector3(0f, 2f, 0f);
        ball.AddComponent<SphereCollider>().radius = 0.5f;
        // The ball, radius 0.5 and starting at y 2, falls under gravity onto the ground box, whose
        // top is at y 0. The collision lands on the FSM's owner, the ball itself.
        ball.AddComponent<Rigidbody>();
        var hit = Reset(new CollisionEventWithoutTag()); hit.sendEvent = FsmEvent.GetFsmEvent("LANDED"); hit.storeCollider = new FsmGameObject(); hit.storeForce = new FsmFloat();
        PlayMakerFSM fsm = Fsm(ball, new NamedVariable[0], hit);
        fsm.Fsm.AddState("Landed");
        fsm.Fsm.AddTransition("Run", "LANDED", "Landed");

        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Landed", 120));
        Assert.Same(ground, hit.storeCollider.Value);
        // The stored force is a measure of the impact of the fall, expected to be greater than 1.
        Assert.True(hit.storeForce.Value > 1f);
    }

    [Fact]
    public void TouchEventSendsItsEventForTheTouchPhase()
    {
        var touch = Reset(new TouchEvent()); touch.touchPhase = TouchPhase.Began; touch.sendEvent = FsmEvent.GetFsmEvent("TOUCHED"); touch.storeFingerId = new FsmInt();
        PlayMakerFSM fsm = Fsm(new GameObject("Screen"), new NamedVariable[0], touch);
        fsm.Fsm.AddState("Touched");
        fsm.Fsm.AddTransition("Run", "TOUCHED", "Touched");
        try
        {
            // With no touches, three frames must leave the FSM in "Run", so nothing fires before a
            // touch arrives.
            Engine.Run(3);
            Assert.Equal("Run", fsm.ActiveStateName);
            // A single touch with finger 4 in the Began phase fires the event on the next frame
            // and stores that finger id. The touches are cleared in finally so later tests start
            // with none.
            Input.SetTouches(new Touch { fingerId = 4, phase = TouchPhase.Began });
            Engine.Frame();
            Assert.Equal("Touched", fsm.ActiveStateName);
            Assert.Equal(4, touch.storeFingerId.Value);
        }
        finally { Input.SetTouches(); }
    }

    [Theory]
    [InlineData(0f, 100f, -180f)]     // hole due north: the bearing to south is 180
    [InlineData(100f, 0f, -90f)]      // hole due east
    [InlineData(0f, 100f, -180f, 500f)]  // the same far from the world origin
    public void SetNorthDirectionGivesTheBearingFromTheTeeToHoleLine(float holeX, float holeZ, float expected, float teeX = 0f)
    {
        var tee = new GameObject("Tee"); tee.transform.position = new Vector3(teeX, 0f, 0f);
        var hole = new GameObject("Hole"); hole.transform.position = new Vector3(teeX + holeX, 0f, holeZ);
        var north = new SetNorthDirection { Tee = tee, Hole = hole, Direction = new FsmFloat() };
        RunFsm(north);
        Assert.Equal(expected, north.Direction.Value, 2);
        Assert.Null(GameObject.Find("player"));                   // the helper objects are gone
    }

    [Fact]
    public void SetRaycastShooterLiftsTheShooterOverTheGisGreen()
    {
        var hole = new GameObject("HOLE1");
        var mesh = Child(hole, "HoleMesh_1", Vector3.zero);
        var green = Child(mesh, "Green_1", new Vector3(30f, 7f, 40f));
        // The green gets a mesh and a renderer, so it has bounds for the action to measure.
        green.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
        green.AddComponent<MeshRenderer>();
        var cam = new GameObject("CamRoot"); cam.transform.position = new Vector3(5f, 5f, 5f);
        var shooter = Child(cam, "RaycastShooter", new Vector3(6f, 0f, 8f));

        // With GISFlag on, the shooter, starting at world (6, 0, 8), keeps its x and z and is
        // lifted to y 17 above the green at y 7.
        RunFsm(new setRaycastShooter { GISFlag = true, RaycastShooter = shooter, CurrentHole = hole });
        Assert.Equal(new Vector3(6f, 17f, 8f), shooter.transform.position);

        // With GISFlag off, the shooter is put back on its parent, at local position zero.
        RunFsm(new setRaycastShooter { GISFlag = false, RaycastShooter = shooter, CurrentHole = hole });
        Assert.Equal(Vector3.zero, shooter.transform.localPosition);
    }

    static Mesh CubeMesh()
    {
        // A single triangle whose corners reach (-1, -1, -1) and (1, 1, 1) gives the mesh a 2 × 2
        // × 2 bounding box centred on its object.
        var m = new Mesh();
        m.vertices = new[] { new Vector3(-1, -1, -1), new Vector3(1, 1, 1), new Vector3(1, -1, 1) };
        m.triangles = new[] { 0, 1, 2 };
        return m;
    }

    [Fact]
    public void SetCameraPositionMovesTheCameraToTheNearestViewOfTheTarget()
    {
        var main = new GameObject("Main Camera");
        var ball = new GameObject("GolfBall"); ball.transform.position = new Vector3(0f, 0f, 100f);
        var near = new GameObject("Cam1"); near.transform.position = new Vector3(5f, 10f, 140f);
        var far = new GameObject("Cam2"); far.transform.position = new Vector3(0f, 10f, 400f);
        var holder = new GameObject("CameraPositions");
        CameraPositions positions = holder.AddComponent<CameraPositions>();
        // The far camera point is listed first. The ball at z 100 is about 41.5 from Cam1 and 300
        // from Cam2, so choosing Cam1 shows distance decides, not list order.
        positions.cameras = new[] { far.transform, near.transform };
        positions.mainCamera = main;
        positions.target = ball;

        var set = Reset(new SetCameraPosition()); set.gameObject = new FsmOwnerDefault(); set.targetObject = holder;
        Fsm(main, new NamedVariable[0], set);
        Engine.Frame();
        Assert.Equal(near.transform.position, main.transform.position);
    }

    // ---- OB check, hazard check, terrain point ----

    // A flat 160 x 160 Ground-layer terrain whose 16 x 16 alphamap is painted in 10-unit bands along z, one letter a band:
    // F fairway, B bunker, G green, O O.B, R rough, H hazard, M O.B 0.6 over fairway 0.4 (the terrain layer order).
    static Terrain PaintedTerrain(string bands)
    {
        // Every texel of the 16 × 16 alphamap covers 10 × 10 units of the 160-unit terrain, and
        // the first index is z. A sample at z 75 reads band 7 of the string.
        var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("Ground") };
        var data = new TerrainData { size = new Vector3(160f, 50f, 160f) };
        var alpha = new float[16, 16, 6];
        for (int z = 0; z < 16; z++)
            for (int x = 0; x < 16; x++)
            {
                char c = bands[z];
                // The six weights per texel follow "FBGORH": fairway 0, bunker 1, green 2, O.B 3,
                // rough 4, hazard 5. 'M' splits one texel 0.6 O.B and 0.4 fairway, still summing
                // to 1.
                if (c == 'M') { alpha[z, x, 3] = 0.6f; alpha[z, x, 0] = 0.4f; }
                else alpha[z, x, "FBGORH".IndexOf(c)] = 1f;
            }
        data.SetAlphamaps(0, 0, alpha);
        Terrain t = go.AddComponent<Terrain>();
        t.terrainData = data;
        go.AddComponent<TerrainCollider>().terrainData = data;
        return t;
    }

    // OBCheck in a "Check" state: OB → "OB", FINISH → "Finish". The check point stands at z 5, the ball at z 155; the scan steps 5.
    static (PlayMakerFSM fsm, OBCheck action) RunOBCheck(bool gis)
    {
        var checkPoint = new GameObject("CheckPoint"); checkPoint.transform.position = new Vector3(80f, 0f, 5f);
        var ball = new GameObject("GolfBall"); ball.transform.position = new Vector3(80f, 0f, 155f);
        // Scanning from z 5 to 155 in steps of 5 samples 31 points. groundInterval raises the
        // stored drop point by 0.5, which is why every expected LastPoint has y 0.5.
        var action = new OBCheck { Ball = ball, CheckPoint = checkPoint, LastPoint = new FsmVector3(), IsGIS = gis, checkInterval = 5f,
            groundInterval = new Vector3(0f, 0.5f, 0f), DetectedOBEvent = FsmEvent.GetFsmEvent("OB"), FinishEvent = FsmEvent.GetFsmEvent("FINISH") };
        var fsm = new GameObject("Field").AddComponent<PlayMakerFSM>();
        fsm.Fsm.AddState("Check", action);
        fsm.Fsm.AddState("OB");
        fsm.Fsm.AddState("Finish");
        fsm.Fsm.AddTransition("Check", "OB", "OB");
        fsm.Fsm.AddTransition("Check", "FINISH", "Finish");
        // One frame runs the whole scan, and the FSM is left in "Check", "OB" or "Finish" for the
        // caller to assert.
        Engine.Frame();
        return (fsm, action);
    }

    [Theory]
    [InlineData("FFFFFFFFRRRRBBBB", "Finish", 75f)]   // the last fairway point before the rough and bunker
    [InlineData("FFFFFFFFFFOOFFFF", "OB", 95f)]       // O.B ends the scan; the drop is the fairway before it
    [InlineData("FFFFFFFFFFMMFFFF", "Finish", 155f)]  // thin O.B (under 0.75) mixed into fairway counts as fairway
    [InlineData("RRRRRRRRHHHHHHHH", "Finish", 75f)]   // no fairway: the last rough before the hazard
    [InlineData("FFFFFFGGGGRRRHHH", "Finish", 125f)]  // ground past the green overrides the earlier fairway
    public void OBCheckOnAGisCourseSendsOBOrFinishAndSetsTheDropPoint(string bands, string state, float dropZ)
    {
        // For example, "FFFFFFFFRRRRBBBB" is fairway up to z 79. So z 75 is the last fairway
        // sample and becomes the drop point.
        PaintedTerrain(bands);
        var (fsm, action) = RunOBCheck(true);
        Assert.Equal(state, fsm.ActiveStateName);
        Assert.Equal(new Vector3(80f, 0.5f, dropZ), action.LastPoint.Value);
    }

    [Fact]
    public void OBCheckOnAModelledCourseCallsTheTreeLineOBAndOtherwiseDropsAtTheCheckPoint()
    {
        // Both boxes are on the Ground layer with their tops at y 0. Without a painted terrain,
        // the drop point falls back to the check point raised by 0.5.
        Box("Fairway", new Vector3(80f, -0.5f, 50f), new Vector3(160f, 1f, 100f), "Fairway", "Ground");
        Box("Bunker", new Vector3(80f, -0.5f, 130f), new Vector3(160f, 1f, 60f), "Bunker", "Ground");
        var (clear, clearAction) = RunOBCheck(false);
        Assert.Equal("Finish", clear.ActiveStateName);
        Assert.Equal(new Vector3(80f, 0.5f, 5f), clearAction.LastPoint.Value);     // no GIS texture scan: back to the check point

        // A wall on the TreeLine layer across z 118–122, from the ground up to y 20, stands
        // between the check point and the ball. That path is expected to send OB.
        Box("Trees", new Vector3(80f, 10f, 120f), new Vector3(160f, 20f, 4f), "Untagged", "TreeLine");
        // This second run builds its own check point, ball and FSM. The objects from the first run
        // stay in the scene.
        var (ob, _) = RunOBCheck(false);
        Assert.Equal("OB", ob.ActiveStateName);
    }

    [Fact]
    public void HazardCheckScansAheadForTheNearestBunkerAndHazard()
    {
        // The bunker band covers z 60–69 and the hazard band z 120–129, each across the whole
        // width.
        PaintedTerrain("FFFFFFBFFFFFHFFF");
        var checker = new GameObject("Checker"); checker.transform.position = new Vector3(80f, 40f, 10f);
        var left = Child(checker, "Left", new Vector3(70f, 40f, 10f));
        var right = Child(checker, "Right", new Vector3(90f, 40f, 10f));
        // The distances are measured from the field point at z 0, not from the checker at z 10.
        // The bunker's near edge gives 60 - 0 = 60, and the hazard's gives 120.
        var field = new GameObject("FieldPoint"); field.transform.position = new Vector3(80f, 0f, 0f);
        var action = new HazardCheck { Checker = checker, FiledPoint = field, Left = left, Right = right, bunkerDistance = new FsmFloat(),
            hazardDistance = new FsmFloat(), DetectedOBEvent = FsmEvent.GetFsmEvent("OB"), FinishEvent = FsmEvent.Finished };
        PlayMakerFSM fsm = RunFsm(action);

        Assert.Equal("Done", fsm.ActiveStateName);
        Assert.Equal(60f, action.bunkerDistance.Value, 3);      // the band's near edge straight ahead
        Assert.Equal(120f, action.hazardDistance.Value, 3);
    }

    [Fact]
    public void HazardCheckFinishesOnceWhenBothAreFound()
    {
        PaintedTerrain("FFFFFFBFFFFFHFFF");
        var checker = new GameObject("Checker"); checker.transform.position = new Vector3(80f, 40f, 10f);
        var action = new HazardCheck { Checker = checker, FiledPoint = new GameObject("FieldPoint"), Left = Child(checker, "Left", new Vector3(70f, 40f, 10f)),
            Right = Child(checker, "Right", new Vector3(90f, 40f, 10f)), bunkerDistance = new FsmFloat(), hazardDistance = new FsmFloat(), FinishEvent = FsmEvent.GetFsmEvent("FOUND") };
        PlayMakerFSM fsm = Fsm(new GameObject("FSM"), new NamedVariable[0], action);
        fsm.Fsm.AddState("Found");
        fsm.Fsm.AddState("Next");
        fsm.Fsm.AddTransition("Run", "FOUND", "Found");
        // Were FOUND sent a second time, the "Found" state's own FOUND transition would carry the
        // FSM on to "Next". Ending in "Found" shows it was sent once.
        fsm.Fsm.AddTransition("Found", "FOUND", "Next");
        Engine.Frame();

        Assert.Equal("Found", fsm.ActiveStateName);
    }

    [Fact]
    public void TerrainPointNamesTheTerrainLayerUnderThePoint()
    {
        PaintedTerrain("FFFFBBBBGGGGRRRR");
        var green = new TerrainPoint { terrainPoint = new Vector3(30f, 0f, 95f), terrainLayer = new FsmString() };
        var rough = new TerrainPoint { terrainPoint = new Vector3(150f, 0f, 125f), terrainLayer = new FsmString() };
        // A point at z 400 lies beyond the 160-unit terrain. The preset "Green" is expected to be
        // overwritten with "not GIS" rather than kept.
        var outside = new TerrainPoint { terrainPoint = new Vector3(30f, 0f, 400f), terrainLayer = new FsmString { Value = "Green" } };
        RunFsm(green, rough, outside);
        // z 95 falls in band 9, which is green (z 80–119), and z 125 falls in band 12, which is
        // rough (z 120–159).
        Assert.Equal("Green", green.terrainLayer.Value);
        Assert.Equal("Rough", rough.terrainLayer.Value);
        Assert.Equal("not GIS", outside.terrainLayer.Value);
    }

    // ---- the caddie's next shot (NextHitReplay) ----

    [Fact]
    public void NextHitReplayAimsAPuttAtTheHoleAndSpreadsTheHeading()
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mainScore") { Value = 1 });
        var hole = new GameObject("Hole"); hole.transform.position = new Vector3(10f, 0f, 10f);
        // The hole at (10, 0, 10) is given as the global "holepoint". From FieldPlay at the origin
        // that is 45° off +z, which is the heading expected on both FieldPlay and the ball's
        // MagnusPhysics.
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmGameObject("holepoint") { Value = hole });
        new GameObject("BirdsEyeViewManager").AddComponent<BirdsEyeViewManager>();
        var fieldPlay = new GameObject("FieldPlay");
        var ballObject = new GameObject("Ball");
        MagnusPhysics magnus = ballObject.AddComponent<MagnusPhysics>();
        magnus.enabled = false;

        // GreenCheck marks the ball as on the green. With a 12-unit putt, the caddie is expected
        // to choose PUTTER with a swing speed of 7.
        var putt = new NextHitReplay { Input_Distance = 12f, GreenCheck = true, Output_ClubName = new FsmString(), Output_ClubVelocity = new FsmFloat() };
        RunFsm(putt);

        Assert.Equal("PUTTER", putt.Output_ClubName.Value);
        Assert.Equal(7f, putt.Output_ClubVelocity.Value);
        Assert.Equal(45f, fieldPlay.transform.eulerAngles.y, 2);
        Assert.Equal(45f, magnus.shootDirection, 2);
    }

    [Fact]
    public void NextHitReplayKeepsAClubChosenByHandAndOtherwiseTheCaddiesPick()
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mainScore") { Value = 1 });
        new GameObject("BirdsEyeViewManager").AddComponent<BirdsEyeViewManager>();
        NextHitReplay Next(float distance)
        {
            var a = new NextHitReplay { Input_Distance = distance, GreenCheck = false, Output_ClubName = new FsmString(), Output_ClubVelocity = new FsmFloat() };
            RunFsm(a);
            return a;
        }
        // With no PlayerClub instance the caddie picks the club. 100 units gives IRON9 at 53.2.
        PlayerClub.instance = null;
        try
        {
            NextHitReplay auto = Next(100f);
            Assert.Equal("IRON9", auto.Output_ClubName.Value);
            Assert.Equal(53.2f, auto.Output_ClubVelocity.Value, 3);

            var bag = new GameObject("Bag");
            PlayerClub player = bag.AddComponent<PlayerClub>();
            player.enabled = false;
            PlayerClub.instance = player;
            // Once a PlayerClub exists with a default club, that club is kept over the caddie's
            // pick. Its swing speed is set for the club's own distance, so IRON5 gives 67.2 for
            // the same 100 units.
            player.defaultClub = new Club { clubType = ClubType.Iron5 };
            NextHitReplay kept = Next(100f);
            Assert.Equal("IRON5", kept.Output_ClubName.Value);
            Assert.Equal(67.2f, kept.Output_ClubVelocity.Value, 3);   // the swing for the 5 iron's 150
            // The instance is cleared in finally, so later tests start without a hand-chosen club.
            Assert.Equal("IRON5", Next(100f).Output_ClubName.Value);  // the same club again is still the hand choice
        }
        finally { PlayerClub.instance = null; }
    }

    [Fact]
    public void InitializeParticleResetsTheTrailAndStopsTheFlight()
    {
        var range = new GameObject("Particles");
        particleControl control = range.AddComponent<particleControl>();
        ParticleSystem P(string name) { var g = new GameObject(name); g.transform.SetParent(range.transform); return g.AddComponent<ParticleSystem>(); }
        control.particle_fly = P("fly");
        control.particle_trajectory = P("trajectory");
        // The trajectory system gets a ParticleSystemRenderer, whose material is where Empty_mat
        // is expected to land.
        control.particle_trajectory.gameObject.AddComponent<ParticleSystemRenderer>();
        control.Empty_mat = new Material(Shader.Find("Standard")) { name = "Empty" };
        LineRenderer line = new GameObject("Preview").AddComponent<LineRenderer>();
        control.lineRenderers.Add(line);
        // The flight system is playing before the action runs, so the paused state afterwards
        // comes from the action.
        control.particle_fly.Play();

        // The particleControl is handed over through an FsmObject.
        RunFsm(new InitializeParticle { particleControl = new FsmObject { Value = control } });

        Assert.Same(control.Empty_mat, control.particle_trajectory.GetComponent<ParticleSystemRenderer>().material);
        Assert.False(line.enabled);
        // The action is expected to swap the trajectory's material for Empty_mat, turn off every
        // listed preview LineRenderer and leave both particle systems paused.
        Assert.True(control.particle_fly.isPaused);
        Assert.True(control.particle_trajectory.isPaused);
    }
}
