// Shot, ball flight and the on-course readouts: each job runs through the game's own component in the engine loop,
// over objects made in code as a scene holds them (ball, ground with the tags the code reads, club).
using System;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using Lean.Localization;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FlightTests : EngineTest
{
    // The HUD publishes the remaining distance in statics stamped with the frame count; the engine's frame count
    // starts again at each test, so the stamp is put back (a player's frame count never runs backwards).
    public override void Dispose()
    {
        var flags = BindingFlags.Static | BindingFlags.NonPublic;
        typeof(HoleYardageHud).GetField("_remainingFrame", flags).SetValue(null, -100);
        typeof(HoleYardageHud).GetField("_remainingMeters", flags).SetValue(null, -1f);
        typeof(HoleYardageHud).GetField("_teeTotalMeters", flags).SetValue(null, -1f);
        base.Dispose();
    }

    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    static GameObject Box(string name, Vector3 center, Vector3 size, string tag = "Untagged")
    {
        var go = new GameObject(name) { tag = tag };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // The scripted flight as a range scene holds it: a fairway ground, the collision settings object and the ball
    // with its surface tables (restitution and drag by ground tag).
    static Ballistics ScriptedBall(float cor = 0.4f, float drag = 0.3f)
    {
        Box("Ground", new Vector3(0, -0.5f, 500), new Vector3(400, 1, 1200), "Fairway");
        var settings = new GameObject("BallisticsCollision");
        settings.SetActive(false);
        var bc = settings.AddComponent<BallisticsCollision>();
        Set(bc, "camera", "MainCamera");
        Set(bc, "cup", "Cup");
        settings.SetActive(true);

        var ballGo = new GameObject("Ball");
        ballGo.transform.position = new Vector3(0, 0.03f, 0);
        ballGo.SetActive(false);
        var b = ballGo.AddComponent<Ballistics>();
        Set(b, "tags", new[] { "Fairway" });
        Set(b, "coefficientOfRestitution", new[] { cor });
        Set(b, "drags", new[] { drag });
        ballGo.SetActive(true);
        return b;
    }

    static Vector3 Fly(Ballistics b, float speed, float face, float path, float loft = 12f, Action watch = null)
    {
        Engine.Frame();
        b.club.attack = loft;
        b.club.HeadMass = 200f;   // grams, as the presets hold it
        b.clubHeadSpeed = speed;
        b.faceAngle = face;
        b.PathAngle = path;
        b.start = true;
        Engine.Frame();
        Assert.True(Engine.RunUntil(() => { watch?.Invoke(); return b.end; }, 60 * 120), "the ball never stopped");
        return b.transform.position;
    }

    [Fact]
    public void ScriptedFlight_flies_bounces_and_rolls_to_a_stop()
    {
        Ballistics b = ScriptedBall();
        Vector3 stop = Fly(b, 40f, 0f, 0f);
        Assert.True(stop.z > 80f, $"stopped at {stop}");
        Assert.InRange(stop.y, -0.1f, 0.2f);
        Assert.InRange(stop.x, -1f, 1f);
    }

    static Vector3 Again(Ballistics b, float speed, float face, float path, float loft = 12f)
    {
        b.transform.position = new Vector3(0, 0.03f, 0);
        return Fly(b, speed, face, path, loft);
    }

    [Fact]
    public void ScriptedFlight_rules_speed_face_path_and_surface()
    {
        Ballistics b = ScriptedBall();
        float slow = Fly(b, 30f, 0f, 0f).z;
        float fast = Again(b, 45f, 0f, 0f).z;
        Assert.True(fast > slow + 20f, $"45 m/s {fast} vs 30 m/s {slow}");

        // half of path minus face sets the start line, path plus face the side spin, whose drift outruns a start
        // line set by the face alone: the two sides go opposite ways, square goes straight
        float faceMinus = Again(b, 40f, -6f, 0f).x;
        float facePlus = Again(b, 40f, 6f, 0f).x;
        Assert.True(faceMinus < -1f && facePlus > 1f, $"face -6: {faceMinus}, face +6: {facePlus}");
        float pathRight = Again(b, 40f, 0f, 6f).x;
        Assert.True(pathRight > 1f, $"path +6: {pathRight}");
    }

    [Fact]
    public void ScriptedFlight_launches_at_the_balls_own_speed_and_bounces_up_off_the_ground()
    {
        Ballistics b = ScriptedBall(cor: 0.6f);
        float top = 0f, bounce = 0f;
        bool landed = false;
        Fly(b, 40f, 0f, 0f, 12f, () =>
        {
            float y = b.transform.position.y;
            if (landed) bounce = Mathf.Max(bounce, y);
            top = Mathf.Max(top, y);
            landed |= top > 2f && y < 0.1f;
        });
        var ball = (Ball)typeof(Ballistics).GetField("ball", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(b);
        Assert.True(bounce > 0.5f, $"rose {bounce} m after landing");
        Assert.InRange(ball.getInitVelocity(), 49f, 51f);   // 40 m/s of head, 200 g, 12°, off centre: the ball leaves at 1.25×
    }

    [Fact]
    public void ScriptedFlight_rolls_a_putt_without_spin()
    {
        Vector3 stop = Fly(ScriptedBall(), 3f, 0f, 0f, 0f);
        Assert.True(stop.z > 0.5f && stop.z < 50f, $"stopped at {stop}");
    }

    [Fact]
    public void ScriptedFlight_ends_a_roll_off_the_ground_at_its_edge()
    {
        Ballistics b = ScriptedBall();
        b.transform.position = new Vector3(0, 0.03f, 1099f);
        Assert.InRange(Fly(b, 3f, 0f, 0f, 0f).z, 1099.5f, 1101f);
    }

    static Text UiText(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<Text>();
    }

    [Fact]
    public void HoleYardageHud_holds_the_hole_total_counts_the_remainder_and_switches_units()
    {
        var yard = new FsmBool("speedUnit") { Value = false };
        PlayMakerGlobals.Instance.Variables.AddVariable(yard);
        var pin = new GameObject("Pin");
        pin.transform.position = new Vector3(0, 0, 300);
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmGameObject("holepoint") { Value = pin });
        var ball = new GameObject("GolfBall");

        var hud = new GameObject("HUD", typeof(RectTransform));
        var total = new GameObject("Distance", typeof(RectTransform)); total.transform.SetParent(hud.transform, false);
        var remain = new GameObject("Remain distance", typeof(RectTransform)); remain.transform.SetParent(hud.transform, false);
        Text totalValue = UiText(total, "Value"), totalUnit = UiText(total, "Unit");
        Text remainValue = UiText(remain, "Value"), remainUnit = UiText(remain, "Unit");
        hud.AddComponent<HoleYardageHud>();

        Engine.Run(3);
        Assert.Equal("300.0", totalValue.text);
        Assert.Equal("300.0", remainValue.text);
        Assert.Equal("m", remainUnit.text);

        // past the 2 s tee window the ball flies: the total stays, the remainder counts down
        Engine.Run(150);
        ball.transform.position = new Vector3(0, 0, 180);
        Engine.Run(2);
        Assert.Equal("300.0", totalValue.text);
        Assert.Equal("120.0", remainValue.text);
        Assert.Equal(120f, HoleYardageHud.FreshRemainingMeters, 3);

        yard.Value = true;
        Engine.Run(1);
        Assert.Equal("328.1", totalValue.text);
        Assert.Equal("131.2", remainValue.text);
        Assert.Equal("yds", totalUnit.text);
    }

    [Fact]
    public void GreenCheck_reads_the_line_to_the_hole()
    {
        LeanLocalization.CurrentLanguage = "English";
        // a green on the Ground layer, rising 0.5 m across its width (left side higher), with the hole 12 m ahead and 1 m up
        var green = new GameObject("Green") { tag = "Green", layer = LayerMask.NameToLayer("Ground") };
        var col = green.AddComponent<BoxCollider>();
        col.size = new Vector3(40, 1, 40);
        green.transform.position = new Vector3(0, -0.5f, 10);
        green.transform.rotation = Quaternion.Euler(0, 0, -2f);
        var play = new GameObject("FieldPlay");
        var ui = new GameObject("Panel");
        ui.SetActive(false);
        var gc = new GameObject("GreenCheck").AddComponent<GreenCheck>();
        gc.fieldPlay = play;
        gc.TextPanel = ui;
        gc.TextUI = UiText(ui, "A");
        gc.AiTextUI = UiText(ui, "B");
        gc.AiTextUI2 = UiText(ui, "C");
        gc.holeDistance = 12.4f;
        gc.targetHeight = 1f;

        gc.GreenNotice();
        Assert.True(ui.activeSelf);
        Assert.Equal("The distance to the hole is 12m.", gc.AiTextUI.text);
        Assert.Contains("uphill", gc.AiTextUI2.text);
        Assert.Contains("breaks to the right", gc.AiTextUI2.text);

        gc.targetHeight = -1f;
        green.transform.rotation = Quaternion.Euler(0, 0, 2f);
        gc.GreenNotice();
        Assert.Contains("downhill", gc.AiTextUI2.text);
        Assert.Contains("breaks to the left", gc.AiTextUI2.text);
        // flat within the height range: no slope words
        gc.targetHeight = 0.05f;
        green.transform.rotation = Quaternion.identity;
        gc.GreenNotice();
        Assert.Equal("", gc.AiTextUI2.text);
    }

    [Fact]
    public void FieldCheck_plots_the_height_profile_from_tee_to_hole()
    {
        // ground: flat, then a 4 m high plateau from z = 40 on
        Box("Low", new Vector3(0, -0.5f, 15), new Vector3(20, 1, 50)).layer = LayerMask.NameToLayer("Ground");
        Box("High", new Vector3(0, 3.5f, 70), new Vector3(20, 1, 60)).layer = LayerMask.NameToLayer("Ground");
        var hole = new GameObject("Holecup");
        hole.transform.position = new Vector3(0, 10, 100);
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmGameObject("Holecup") { Value = hole });
        var tee = new GameObject("Tee");
        tee.transform.position = new Vector3(0, 10, 0);

        var canvas = new GameObject("Graph", typeof(RectTransform));
        var graph = (RectTransform)canvas.transform;
        graph.sizeDelta = new Vector2(200, 100);
        var lineGo = new GameObject("Line", typeof(RectTransform));
        lineGo.transform.SetParent(canvas.transform, false);
        var line = lineGo.AddComponent<UiLineRenderer>();
        var point = new GameObject("Point", typeof(RectTransform));
        point.transform.SetParent(canvas.transform, false);
        var fcGo = new GameObject("FieldCheck");
        fcGo.transform.SetParent(tee.transform, false);
        var fc = fcGo.AddComponent<FieldCheck>();
        fc.LineRenderer = line; fc.Graph = graph; fc.Point = (RectTransform)point.transform;
        fc.height = 5f; fc.interval = 10f;

        fc.MakeHeightGraph();
        Assert.Equal(8, line.points.Count);
        Assert.Equal(-100f, line.points[0].x, 3);
        // the profile climbs where the plateau starts, relative to the mean height
        Assert.True(line.points[0].y < 0f && line.points.Last().y > 0f, string.Join(" ", line.points));
        Assert.Equal(20f, line.points.Last().y - line.points[0].y, 2);
    }

    [Fact]
    public void DrawBoard_drapes_the_putting_grid_over_the_green_toward_the_cup()
    {
        var green = Box("Green", new Vector3(0, -0.5f, 0), new Vector3(60, 1, 60), "Green");
        var ball = new GameObject("GolfBall");
        ball.transform.position = new Vector3(0, 0.02f, 0);
        var cup = new GameObject("Cup");
        cup.transform.position = new Vector3(10, 0, 10);
        var boardGo = new GameObject("DrawBoard");
        boardGo.SetActive(false);
        var board = boardGo.AddComponent<DrawBoard>();
        board.standard = ball.transform;
        board.cup = cup.transform;
        board.width = 3; board.height = 3; board.interval = 2f; board.lineWidth = 0.1f;
        boardGo.SetActive(true);
        Engine.Run(2);

        var lines = boardGo.GetComponentsInChildren<DrawBoardLine>();
        Assert.Equal(3 * 2 + 3 * 2, lines.Length);
        foreach (var l in lines)
        {
            var lr = l.GetComponent<LineRenderer>();
            Assert.Equal(11, lr.positionCount);
            Assert.Equal(0.05f, lr.GetPosition(5).y, 3);
        }
        // the grid faces the cup: its lines run along or across the ball-to-cup direction
        Vector3 d = (lines[0].End - lines[0].Point).normalized;
        Assert.Equal(1f, Mathf.Abs(Vector3.Dot(d, new Vector3(1, 0, 1).normalized)), 2);

        // a reset while the board is off (its lines destroyed) moves nothing
        board.enabled = false;
        Engine.Run(1);
        board.Reset();
    }

    [Fact]
    public void RangeTopViewCenter_centres_the_top_view_on_the_tee_in_range_mode_and_puts_it_back()
    {
        var mode = new FsmInt("mode") { Value = 2 };
        PlayMakerGlobals.Instance.Variables.AddVariable(mode);
        Engine.Boot(typeof(TalvaTo.RangeTopViewCenter).Assembly);
        var pos = new GameObject("Camera Control");
        var camPos = new GameObject("CamPos"); camPos.transform.SetParent(pos.transform, false);
        var top = new GameObject("TopviewPos(Ortho)"); top.transform.SetParent(camPos.transform, false);
        top.transform.localPosition = new Vector3(5f, 50f, 3f);
        top.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        var env = new GameObject("Environment");
        var tee = new GameObject("FieldPlay"); tee.transform.SetParent(env.transform, false);
        tee.transform.position = new Vector3(-2f, 0f, 10f);
        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        var cam = camGo.AddComponent<Camera>();
        cam.orthographic = true;
        camGo.transform.position = top.transform.position;
        camGo.AddComponent<FixedResolution>().maincamera = cam;

        Engine.Run(70);   // found within a second
        // shifted along its screen-right only: the tee is on the screen centre line, height and depth kept
        Assert.Equal(-2f, top.transform.position.x, 3);
        Assert.Equal(50f, top.transform.position.y, 3);
        Assert.Equal(3f, top.transform.position.z, 3);
        Assert.Equal(top.transform.position, camGo.transform.position);   // the ortho camera on it moves with it
        Assert.Equal(CameraClearFlags.SolidColor, cam.clearFlags);       // flat backdrop

        mode.Value = 1;
        Engine.Frame();
        Assert.Equal(new Vector3(5f, 50f, 3f), top.transform.localPosition);
    }
}
