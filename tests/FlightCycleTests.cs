// The flight jobs that need the swing cycle in the build (SwingCurve, PlayerClub, FbManager, MagnusPhysics, …):
// tests/Tests.csproj leaves this file out until the cycle comes in (README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using TalvaTo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FlightCycleTests : EngineTest
{
    static GameObject Box(string name, Vector3 center, Vector3 size, string tag = "Untagged")
    {
        var go = new GameObject(name) { tag = tag };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // The player's club set as the scene's PlayerClub object holds it (15 templates, Driver first).
    static PlayerClub Clubs(ClubType current)
    {
        var go = new GameObject("PlayerClub");
        go.SetActive(false);
        var pc = go.AddComponent<PlayerClub>();
        for (int i = 0; i < 15; i++) pc.ClubList[i] = new Club { clubType = (ClubType)(i + 1), attack = 10f + 3f * i };
        go.SetActive(true);
        pc.defaultClub.clubType = current;
        return pc;
    }

    // The range: mode 0, a fairway, the swing info, the account manager's landing flag, the ball with MagnusPhysics.
    MagnusPhysics Range(float headSpeed)
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mode") { Value = 0 });
        Box("Fairway", new Vector3(0, -0.5f, 300), new Vector3(600, 1, 1000), "Fairway");
        new GameObject("SwingInfo").AddComponent<SwingInfo>().HeadSpeed = headSpeed;
        Clubs(ClubType.Driver);
        var fbGo = new GameObject("FbManager");
        fbGo.SetActive(false);
        var fb = fbGo.AddComponent<FbManager>();
        var ball = new GameObject("GolfBall");
        ball.transform.position = new Vector3(0, 0.03f, 0);
        ball.AddComponent<SphereCollider>().radius = 0.02135f;
        var mp = ball.AddComponent<MagnusPhysics>();
        mp.fbManager_ = fb;
        mp.balldirection_x_Parameter = mp.balldirection_y_Parameter = mp.balldirection_z_Parameter = 1f;
        Engine.Frame();
        return mp;
    }

    // One shot on a fresh range.
    Vector3 Carry(float speed, float face, float path, float loft = 12f)
    {
        Engine.Reset();
        MagnusPhysics mp = Range(speed);
        mp.clubHeadSpeed = speed;
        mp.loftAngle = loft;
        mp.faceAngle = face;
        mp.pathAngle = path;
        mp.MakeVariableFromGolfVariable();
        Assert.True(mp.StartShot());
        Assert.True(Engine.RunUntil(() => mp.fbManager_.Landing_Ball, 60 * 30), "the ball never landed");
        return mp.transform.position;
    }

    [Fact]
    public void MagnusPhysics_flies_the_ball_to_a_landing()
    {
        Vector3 land = Carry(90f, 0f, 0f);
        Assert.True(land.z > 100f, $"landed at {land}");
        Assert.InRange(land.x, -1f, 1f);
    }

    [Fact]
    public void MagnusPhysics_carry_follows_speed_path_and_face()
    {
        Vector3 slow = Carry(60f, 0f, 0f);
        Vector3 fast = Carry(100f, 0f, 0f);
        Vector3 pathR = Carry(90f, 0f, 5f);
        Vector3 pathL = Carry(90f, 0f, -5f);
        Vector3 faceO = Carry(90f, 5f, 0f);
        Vector3 faceC = Carry(90f, -5f, 0f);
        Vector3 high = Carry(90f, 0f, 0f, 40f);
        Vector3 low = Carry(90f, 0f, 0f, 12f);
        Assert.True(fast.z > slow.z + 50f, $"100: {fast}, 60: {slow}");
        // the path starts the ball on its side; the face's side spin curves it further the same way
        Assert.True(pathR.x > 5f && pathL.x < -5f, $"path +5: {pathR}, -5: {pathL}");
        Assert.Equal(pathR.x, -pathL.x, 2);
        Assert.True(faceO.x > 10f && faceC.x < -10f, $"face +5: {faceO}, -5: {faceC}");
        Assert.True(faceO.z < low.z, "a curving ball carries less far forward");
        Assert.True(high.z < low.z - 10f, $"loft 40: {high}, loft 12: {low}");
    }

    // A ball with the scene's drag table (extra damping by ground tag), rolling at 8 m/s over one ground.
    Rigidbody Rolling(string groundTag, out DragTable table)
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mode") { Value = 0 });
        Clubs(ClubType.Iron7);
        Box("Ground", new Vector3(0, -0.5f, 100), new Vector3(50, 1, 400), groundTag);
        var ball = new GameObject("GolfBall");
        ball.transform.position = new Vector3(0, 0.0214f, 0);
        ball.AddComponent<SphereCollider>().radius = 0.0214f;
        var rb = ball.AddComponent<Rigidbody>();
        ball.SetActive(false);
        table = ball.AddComponent<DragTable>();
        table.dragList = new List<DragProperty>
        {
            new DragProperty { tag = "Fairway", drag = 0.3f },
            new DragProperty { tag = "Rough", drag = 3f },
        };
        ball.SetActive(true);
        Engine.Frame();
        rb.linearVelocity = new Vector3(0, 0, 8f);
        return rb;
    }

    [Fact]
    public void DragTable_damps_the_roll_by_surface()
    {
        Rigidbody fair = Rolling("Fairway", out _);
        Engine.Run(60 * 4);
        float fairRoll = fair.position.z;
        float fairDamping = fair.linearDamping;
        Engine.Reset();
        Rigidbody rough = Rolling("Rough", out _);
        Engine.Run(60 * 4);
        Assert.True(rough.linearDamping > fairDamping, $"rough {rough.linearDamping}, fairway {fairDamping}");
        Assert.True(rough.position.z < fairRoll - 1f, $"rough {rough.position.z}, fairway {fairRoll}");
        Engine.Reset();
        // ground the table does not list adds nothing
        Rigidbody plain = Rolling("Cart", out _);
        Engine.Run(30);
        Assert.Equal(0f, plain.linearDamping);
    }

    [Fact]
    public void DragTable_stops_the_ball_after_a_third_of_a_second_on_OB_or_hazard()
    {
        foreach (string tag in new[] { "O.B", "Hazard" })
        {
            Engine.Reset();
            Rigidbody rb = Rolling(tag, out _);
            Engine.Run(12);   // 0.2 s on it: still rolling
            Assert.False(rb.IsSleeping(), tag);
            Assert.True(rb.linearVelocity.magnitude > 1f, tag);
            Engine.Run(15);   // past 0.35 s of contact
            Assert.True(rb.IsSleeping(), tag);
            Assert.Equal(Vector3.zero, rb.linearVelocity);
        }
    }

    static Text Label(string name, string text = "")
    {
        var t = new GameObject(name, typeof(RectTransform)).AddComponent<Text>();
        t.text = text;
        return t;
    }

    // The tee's live readout, as the range scene holds it: tracking the ball from the tee, four labels.
    static TrackingDistance Readout(MagnusPhysics ball)
    {
        var tee = new GameObject("Tee");
        tee.SetActive(false);
        var td = tee.AddComponent<TrackingDistance>();
        td.target = ball.transform;
        td.FbManager = ball.fbManager_;
        td.distanceText = Label("Distance");
        td.distanceText_2 = Label("Distance2");
        td.CarrydistanceText = Label("Carry");
        tee.SetActive(true);
        return td;
    }

    [Fact]
    public void TrackingDistance_reads_the_live_and_carry_distance_of_the_shot()
    {
        PlayerPrefs.SetString("Metric", "Meter");
        MagnusPhysics mp = Range(90f);
        TrackingDistance td = Readout(mp);
        Assert.Equal(1f, td.unit);
        td.Shooting = true;
        mp.clubHeadSpeed = 90f; mp.loftAngle = 12f;
        mp.MakeVariableFromGolfVariable();
        Assert.True(mp.StartShot());
        Engine.Run(60);
        float inFlight = float.Parse(td.distanceText.text, System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(inFlight > 10f, td.distanceText.text);
        Assert.Equal(td.distanceText.text, td.CarrydistanceText.text);
        Assert.True(Engine.RunUntil(() => mp.fbManager_.Landing_Ball, 60 * 30));
        Engine.Frame();
        string carry = td.CarrydistanceText.text;
        // the last reading before the landing (the ball moves about 1 m a frame)
        Assert.InRange(float.Parse(carry, System.Globalization.CultureInfo.InvariantCulture), mp.transform.position.z - 2f, mp.transform.position.z + 0.1f);
        // the ball rolls on: the live readout grows, the carry stays
        Engine.Run(60);
        Assert.Equal(carry, td.CarrydistanceText.text);
        Assert.True(float.Parse(td.distanceText.text, System.Globalization.CultureInfo.InvariantCulture) >= td.savedCarryDistance);
    }

    [Fact]
    public void TrackingDistance_unit_setting_scales_the_readout_and_relabels_units()
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmString("unit_text") { Value = "m" });
        Text placeholder = Label("Unit");
        Text worded = Label("Anything", "unit");
        MagnusPhysics mp = Range(90f);     // no Metric setting: yards
        mp.transform.position = new Vector3(30f, 0.03f, 40f);
        TrackingDistance td = Readout(mp);
        td.Shooting = true;
        Engine.Frame();
        Assert.Equal(1.093613f, td.unit);
        Assert.Equal("54.7", td.distanceText.text);      // 50 m
        Assert.Equal("55", td.distanceText_2.text);
        Assert.Equal("yds", placeholder.text);
        Assert.Equal("yds", worded.text);
        Assert.Equal("yds", PlayMakerGlobals.Instance.Variables.FindFsmString("unit_text").Value);
    }
}
