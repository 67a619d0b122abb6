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
    /// <summary>
    /// Builds a static obstacle or ground. The collider's size is in local units around the
    /// object's position, so a box centred at y = -0.5 with height 1 has its top face at y = 0. The
    /// tag is set before the collider is added, and the flight and drag components read the surface
    /// from that tag.
    /// </summary>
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
        // The object is inactive while ClubList is filled. Awake and OnEnable of the added
        // PlayerClub are deferred until SetActive(true), so they see all 15 entries.
        var go = new GameObject("PlayerClub") { tag = "PlayerClub" };
        go.SetActive(false);
        var pc = go.AddComponent<PlayerClub>();
        for (int i = 0; i < 15; i++)
            pc.ClubList[i] = new Club { clubType = (ClubType)(i + 1), attack = 10f + 3f * i, length = 1.15f - 0.03f * i, weight = 0.2f + 0.01f * i, UIname = "Club" + i };
        go.SetActive(true);
        // Only the type of the default club is written here. The tests below expect
        // ChangeDefaultClubType to copy a preset's attack and length.
        pc.defaultClub.clubType = current;
        return pc;
    }

    // The range: mode 0, a fairway, the swing info, the account manager's landing flag, the ball with MagnusPhysics.
    MagnusPhysics Range(float headSpeed)
    {
        // The "mode" global is added here at 0. The particle test later finds this same variable
        // and changes it, so that test relies on Range having added it.
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mode") { Value = 0 });
        // The fairway's top face is at y = 0 and it spans x from -300 to 300 and z from -200 to
        // 800. That leaves room for a 100+ m carry along +z.
        Box("Fairway", new Vector3(0, -0.5f, 300), new Vector3(600, 1, 1000), "Fairway");
        new GameObject("SwingInfo").AddComponent<SwingInfo>().HeadSpeed = headSpeed;
        Clubs(ClubType.Driver);
        var fbGo = new GameObject("FbManager");
        fbGo.SetActive(false);
        var fb = fbGo.AddComponent<FbManager>();
        var ball = new GameObject("GolfBall");
        ball.transform.position = new Vector3(0, 0.03f, 0);
        // The ball sits with its centre 0.03 m up, a little above its 0.02135 m radius, so it
        // starts just clear of the ground.
        ball.AddComponent<SphereCollider>().radius = 0.02135f;
        var mp = ball.AddComponent<MagnusPhysics>();
        // The flight component gets its FbManager by assignment. The landing checks then poll that
        // same instance's Landing_Ball flag.
        mp.fbManager_ = fb;
        mp.balldirection_x_Parameter = mp.balldirection_y_Parameter = mp.balldirection_z_Parameter = 1f;
        // One frame lets the newly added components run their start-up before a test sets shot
        // inputs.
        Engine.Frame();
        return mp;
    }

    // One shot on a fresh range.
    Vector3 Carry(float speed, float face, float path, float loft = 12f)
    {
        // Carry is called several times in one test, so the scene is reset first. Each shot then
        // has exactly one ball, one club set and one landing flag.
        Engine.Reset();
        MagnusPhysics mp = Range(speed);
        mp.clubHeadSpeed = speed;
        mp.loftAngle = loft;
        mp.faceAngle = face;
        mp.pathAngle = path;
        // The four inputs must be set before this call, and the call must come before StartShot.
        // The shot is built from what this call derives.
        mp.MakeVariableFromGolfVariable();
        Assert.True(mp.StartShot());
        // The cap is 60 × 30 = 1800 frames, which is 30 s at the 60 frames a second that this
        // file's own timing comments use.
        Assert.True(Engine.RunUntil(() => mp.fbManager_.Landing_Ball, 60 * 30), "the ball never landed");
        return mp.transform.position;
    }

    [Fact]
    public void MagnusPhysics_flies_the_ball_to_a_landing()
    {
        Vector3 land = Carry(90f, 0f, 0f);
        Assert.True(land.z > 100f, $"landed at {land}");
        // A square face and path should land within 1 m of the centre line.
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
        // Going from 60 to 100 head speed must add more than 50 m of forward carry.
        Assert.True(fast.z > slow.z + 50f, $"100: {fast}, 60: {slow}");
        // the path starts the ball on its side; the face's side spin curves it further the same way
        Assert.True(pathR.x > 5f && pathL.x < -5f, $"path +5: {pathR}, -5: {pathL}");
        // The ±5° path shots must land mirror-images across the centre line, equal to two decimal
        // places.
        Assert.Equal(pathR.x, -pathL.x, 2);
        Assert.True(faceO.x > 10f && faceC.x < -10f, $"face +5: {faceO}, -5: {faceC}");
        // The open-face shot is compared with the straight 12° loft shot at the same 90 speed.
        Assert.True(faceO.z < low.z, "a curving ball carries less far forward");
        // Loft 40 at the same speed must carry at least 10 m less forward than loft 12.
        Assert.True(high.z < low.z - 10f, $"loft 40: {high}, loft 12: {low}");
    }

    [Fact]
    public void MagnusPhysics_slows_a_fast_shot_after_landing()
    {
        Engine.Reset();
        MagnusPhysics mp = Range(120f);
        // Down is set before the shot inputs are derived, so it takes part in this shot.
        mp.Down = 0.1f;
        mp.clubHeadSpeed = 120f;
        mp.loftAngle = 12f;
        mp.MakeVariableFromGolfVariable();
        Assert.True(mp.StartShot());
        Assert.True(Engine.RunUntil(() => mp.fbManager_.Landing_Ball, 60 * 30), "the ball never landed");
        var rb = mp.GetComponent<Rigidbody>();
        // This is the speed at the frame the landing flag first reads true. It is the baseline for
        // the two seconds that follow.
        float landed = rb.linearVelocity.magnitude;
        // 120 frames is 2 s at 60 frames a second.
        Engine.Run(120);
        // The failure message includes the damping so that a failure shows whether any damping was
        // applied after landing.
        Assert.True(rb.linearVelocity.magnitude < landed, $"{landed} at landing, {rb.linearVelocity.magnitude} 2 s later, damping {rb.linearDamping}");
    }

    // A ball with the scene's drag table (extra damping by ground tag), rolling at 8 m/s over one ground.
    Rigidbody Rolling(string groundTag, out DragTable table)
    {
        // The mode global is needed here too, because this scene is built without Range.
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mode") { Value = 0 });
        Clubs(ClubType.Iron7);
        // The ground's top face is at y = 0 and it spans x from -25 to 25 and z from -100 to 300.
        // An 8 m/s roll stays on it.
        Box("Ground", new Vector3(0, -0.5f, 100), new Vector3(50, 1, 400), groundTag);
        var ball = new GameObject("GolfBall");
        // The centre is at 0.0214 m, equal to the radius, so the ball rests exactly on the
        // ground's top face.
        ball.transform.position = new Vector3(0, 0.0214f, 0);
        ball.AddComponent<SphereCollider>().radius = 0.0214f;
        var rb = ball.AddComponent<Rigidbody>();
        // The ball is deactivated before DragTable is added, so dragList below is in place before
        // the table's Awake or OnEnable runs.
        ball.SetActive(false);
        table = ball.AddComponent<DragTable>();
        table.dragList = new List<DragProperty>
        {
            new DragProperty { tag = "Fairway", drag = 0.3f },
            new DragProperty { tag = "Rough", drag = 3f },
        };
        ball.SetActive(true);
        Engine.Frame();
        // Velocity is set after the frame so that the body is already simulated. The roll then
        // starts at 8 m/s along +z.
        rb.linearVelocity = new Vector3(0, 0, 8f);
        return rb;
    }

    [Fact]
    public void DragTable_damps_the_roll_by_surface()
    {
        // The discard out-parameter means the table itself is not inspected. Only the body's
        // damping and travel are checked.
        Rigidbody fair = Rolling("Fairway", out _);
        Engine.Run(60 * 4);
        float fairRoll = fair.position.z;
        float fairDamping = fair.linearDamping;
        // Each surface gets a fresh scene, so the rough ball never sees the fairway's state.
        Engine.Reset();
        Rigidbody rough = Rolling("Rough", out _);
        Engine.Run(60 * 4);
        Assert.True(rough.linearDamping > fairDamping, $"rough {rough.linearDamping}, fairway {fairDamping}");
        // On the rough the ball must stop at least 1 m short of the fairway roll after the same 4
        // s (240 frames).
        Assert.True(rough.position.z < fairRoll - 1f, $"rough {rough.position.z}, fairway {fairRoll}");
        Engine.Reset();
        // ground the table does not list adds nothing
        Rigidbody plain = Rolling("Cart", out _);
        Engine.Run(30);
        // The expected value is 0 damping, so a tag missing from the table must leave the body's
        // damping at zero.
        Assert.Equal(0f, plain.linearDamping);
    }

    [Fact]
    public void DragTable_stops_the_ball_after_a_third_of_a_second_on_OB_or_hazard()
    {
        // Both stopping tags run the same timeline, each after its own reset.
        foreach (string tag in new[] { "O.B", "Hazard" })
        {
            Engine.Reset();
            Rigidbody rb = Rolling(tag, out _);
            Engine.Run(12);   // 0.2 s on it: still rolling
            Assert.False(rb.IsSleeping(), tag);
            Assert.True(rb.linearVelocity.magnitude > 1f, tag);
            // 12 + 15 = 27 frames is 0.45 s, which is past the 0.35 s contact mark.
            Engine.Run(15);   // past 0.35 s of contact
            Assert.True(rb.IsSleeping(), tag);
            // Stopping means sleeping with exactly zero velocity, not merely slowing.
            Assert.Equal(Vector3.zero, rb.linearVelocity);
        }
    }

    static Text Label(string name, string text = "")
    {
        // The object is created with a RectTransform, which the UI Text component works on.
        var t = new GameObject(name, typeof(RectTransform)).AddComponent<Text>();
        t.text = text;
        return t;
    }

    // The tee's live readout, as the range scene holds it: tracking the ball from the tee, four labels.
    static TrackingDistance Readout(MagnusPhysics ball)
    {
        // The tee is at the origin, so the readout distances below are measured from (0, 0, 0). It
        // is inactive while its references are assigned, so the component starts with them in
        // place.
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
        // With Metric set to "Meter" the unit factor is 1, so the readout is in plain metres.
        Assert.Equal(1f, td.unit);
        td.Shooting = true;
        mp.clubHeadSpeed = 90f; mp.loftAngle = 12f;
        mp.MakeVariableFromGolfVariable();
        Assert.True(mp.StartShot());
        Engine.Run(60);
        // Parsing uses the invariant culture because the readout uses '.' as its decimal point.
        float inFlight = float.Parse(td.distanceText.text, System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(inFlight > 10f, td.distanceText.text);
        // While the ball is still in the air, the carry label tracks the live distance.
        Assert.Equal(td.distanceText.text, td.CarrydistanceText.text);
        Assert.True(Engine.RunUntil(() => mp.fbManager_.Landing_Ball, 60 * 30));
        // One more frame after the landing lets the readout react to the flag.
        Engine.Frame();
        string carry = td.CarrydistanceText.text;
        // the last reading before the landing (the ball moves about 1 m a frame)
        Assert.InRange(float.Parse(carry, System.Globalization.CultureInfo.InvariantCulture), mp.transform.position.z - 2f, mp.transform.position.z + 0.1f);
        // the ball rolls on: the live readout grows, the carry stays
        Engine.Run(60);
        Assert.Equal(carry, td.CarrydistanceText.text);
        // After the roll, the live distance must be no less than the saved carry distance.
        Assert.True(float.Parse(td.distanceText.text, System.Globalization.CultureInfo.InvariantCulture) >= td.savedCarryDistance);
    }

    [Fact]
    public void TrackingDistance_unit_setting_scales_the_readout_and_relabels_units()
    {
        // The global starts as "m". The test expects the yard setting to overwrite it.
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmString("unit_text") { Value = "m" });
        Text placeholder = Label("Unit");
        // One label is found by its name "Unit" and the other only by its text "unit". Both are
        // expected to be relabeled.
        Text worded = Label("Anything", "unit");
        MagnusPhysics mp = Range(90f);     // no Metric setting: yards
        mp.transform.position = new Vector3(30f, 0.03f, 40f);
        TrackingDistance td = Readout(mp);
        td.Shooting = true;
        Engine.Frame();
        // 1.093613 yards to the metre. The ball at (30, 40) is sqrt(30² + 40²) = 50 m from the
        // tee, which gives 54.68 yd, shown as "54.7" on the first label and rounded to "55" on the
        // second.
        Assert.Equal(1.093613f, td.unit);
        Assert.Equal("54.7", td.distanceText.text);      // 50 m
        Assert.Equal("55", td.distanceText_2.text);
        Assert.Equal("yds", placeholder.text);
        Assert.Equal("yds", worded.text);
        Assert.Equal("yds", PlayMakerGlobals.Instance.Variables.FindFsmString("unit_text").Value);
    }

    // The ball's trail child as the range scene holds it: the fly and trajectory particles, the line template.
    static particleControl Trail(MagnusPhysics ball, out Material orange, out Material empty)
    {
        var go = new GameObject("Trail");
        // The trail is parented to the ball without keeping world position, so it moves with the
        // ball.
        go.transform.SetParent(ball.transform, false);
        go.SetActive(false);
        var pc = go.AddComponent<particleControl>();
        var imuGo = new GameObject("IMU");
        pc.imu = imuGo.AddComponent<MPU9250>();
        pc.magnus = ball;
        var fly = new GameObject("Fly"); fly.transform.SetParent(go.transform, false);
        pc.particle_fly = fly.AddComponent<ParticleSystem>();
        var traj = new GameObject("Trajectory"); traj.transform.SetParent(go.transform, false);
        pc.particle_trajectory = traj.AddComponent<ParticleSystem>();
        // Only the trajectory system gets a renderer component, which is the renderer whose
        // material the asserts below read.
        traj.AddComponent<ParticleSystemRenderer>();
        var line = new GameObject("Line");
        pc.lineRenderer = line.AddComponent<LineRenderer>();
        // Two separate materials with distinct names let the asserts compare material identity.
        pc.orange_mat = orange = new Material(Shader.Find("Standard")) { name = "orange" };
        pc.Empty_mat = empty = new Material(Shader.Find("Standard")) { name = "empty" };
        go.SetActive(true);
        return pc;
    }

    [Fact]
    public void ParticleControl_draws_the_ball_trail_of_a_long_shot_and_drops_a_short_one()
    {
        MagnusPhysics mp = Range(90f);
        // The mode global that Range added is switched to 1 before the trail is built.
        PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value = 1;
        particleControl trail = Trail(mp, out Material orange, out Material empty);
        // particle_start is called before the shot, and the trajectory particles must be playing
        // once StartShot returns.
        trail.particle_start();
        mp.clubHeadSpeed = 90f; mp.loftAngle = 12f;
        mp.MakeVariableFromGolfVariable();
        Assert.True(mp.StartShot());
        Assert.True(trail.particle_trajectory.isPlaying);
        Assert.True(Engine.RunUntil(() => mp.fbManager_.Landing_Ball, 60 * 30));
        trail.particle_stop();
        // Ten frames after particle_stop give the trail time to finish and raise EndFlag.
        Engine.Run(10);
        Assert.True(trail.EndFlag);
        // Assert.Single also returns the one line renderer that the flight produced.
        LineRenderer line = Assert.Single(trail.lineRenderers);
        // one point each 0.1 s of flight, the last at the ball
        Assert.True(line.positionCount > 20, line.positionCount.ToString());
        // The first point must be at z 0 when rounded to whole metres, which is the tee.
        Assert.Equal(0f, line.GetPosition(0).z, 0);
        Assert.True(line.GetPosition(line.positionCount / 2).y > 5f, "the middle of the trail is up in the air");
        // After a long shot, the driving-range call must switch the trajectory renderer to the
        // orange material.
        trail.particle_DrivingRange();
        Assert.Equal(orange, trail.particle_trajectory.GetComponent<ParticleSystemRenderer>().material);

        // a topped ball that stays inside 10 m keeps no trail
        mp.ResetShot();
        trail.particle_start();
        Assert.Equal(empty, trail.particle_trajectory.GetComponent<ParticleSystemRenderer>().material);
        Engine.Run(3);
        // The ball is moved 4 m by hand instead of flown, so the whole shot stays inside 10 m.
        mp.transform.position += new Vector3(0, 0, 4f);
        Engine.Run(10);
        trail.particle_stop();
        Engine.Run(10);
        // The count is still one line renderer, so the short shot added no line.
        Assert.Single(trail.lineRenderers);
        trail.particle_DrivingRange();
        Assert.Equal(empty, trail.particle_trajectory.GetComponent<ParticleSystemRenderer>().material);
    }

    // The swing objects PlayerClub binds to at its start.
    static (SwingCurve curve, SwingRecord record) SwingObjects()
    {
        // All three objects get their components while inactive and are activated together
        // afterwards. None of them runs Awake before all three exist.
        var geo = new GameObject("SwingGeometry"); geo.SetActive(false); geo.AddComponent<ClubGeometry>();
        var rec = new GameObject("SwingRecord"); rec.SetActive(false); var record = rec.AddComponent<SwingRecord>();
        var cur = new GameObject("SwingCurve"); cur.SetActive(false); var curve = cur.AddComponent<SwingCurve>();
        geo.SetActive(true); rec.SetActive(true); cur.SetActive(true);
        return (curve, record);
    }

    [Fact]
    public void PlayerClub_takes_the_club_presets_and_switches_the_default_club()
    {
        var (curve, record) = SwingObjects();
        PlayerClub pc = Clubs(ClubType.Driver);
        // The gyro curve holder is assigned before the frame in which PlayerClub's Start can run.
        pc.GyroCoeCurve = new GameObject("Gyro").AddComponent<GyroCoeCurve>();
        Engine.Frame();
        Assert.Same(pc, PlayerClub.instance);
        // The test expects the static Club.Iron7 to be the very object in list slot 6.
        Assert.Same(pc.ClubList[6], Club.Iron7);

        pc.ChangeDefaultClubType(ClubType.Iron7);
        Assert.Equal(ClubType.Iron7, pc.defaultClub.clubType);
        Assert.Equal(Club.Iron7.attack, pc.defaultClub.attack);
        Assert.Equal(Club.Iron7.length, pc.defaultClub.length);
        Assert.Same(pc.GyroCoeCurve.Iron7Curve, curve.GyroCorrectionMap);
        // The record stores the club type as its integer value in text form.
        Assert.Equal(((int)ClubType.Iron7).ToString(), record.gameClub);
        // the wedges share one gyro map; the putter keeps the one it had
        pc.ChangeDefaultClubType(ClubType.Sand);
        Assert.Same(pc.GyroCoeCurve.WedgeCurve, curve.GyroCorrectionMap);
        pc.ChangeDefaultClubType(ClubType.Putter);
        Assert.Same(pc.GyroCoeCurve.WedgeCurve, curve.GyroCorrectionMap);
        Assert.Equal(Club.Putter.attack, pc.defaultClub.attack);
        // the preset itself is copied, not shared
        pc.defaultClub.attack = 99f;
        // Changing the default club after a switch must leave the static preset unchanged.
        Assert.NotEqual(99f, Club.Putter.attack);
    }

    [Fact]
    public void PlayerClub_defaults_come_from_the_saved_settings()
    {
        // The Hand global starts true. The test expects the saved left-hand setting to turn it
        // false.
        var hand = new FsmBool("Hand") { Value = true };
        var unitText = new FsmString("unit_text") { Value = "m" };
        PlayMakerGlobals.Instance.Variables.AddVariable(hand);
        PlayMakerGlobals.Instance.Variables.AddVariable(unitText);
        PlayerPrefs.SetInt("DefaultClub_HandType", (int)HandType.Left);
        // "Yard" is expected to turn the unit_text global into "yds" when PlayerClub starts.
        PlayerPrefs.SetString("Metric", "Yard");
        PlayerPrefs.SetString("gender", "True");
        SwingObjects();
        PlayerClub pc = Clubs(ClubType.Driver);
        Assert.Equal(HandType.Left, pc.defaultClub.handType);
        Assert.False(hand.Value);
        Assert.Equal("yds", unitText.Value);
        Assert.Equal(Gender.Female, pc.gender);
        // the hand switched in play is saved when the player object goes
        hand.Value = true;
        pc.gameObject.SetActive(false);
        // Hand set back to true is saved as Right when the object is disabled, so the test expects
        // true to mean right-handed.
        Assert.Equal((int)HandType.Right, PlayerPrefs.GetInt("DefaultClub_HandType"));
    }

    [Fact]
    public void ClubChange_button_sets_the_sensor_club_the_mesh_and_the_pose()
    {
        var (curve, _) = SwingObjects();
        PlayerClub pc = Clubs(ClubType.Driver);
        // The button is never handed these objects. They are only named, tagged and parented, so
        // the test relies on the button finding them that way.
        var imu = new GameObject("IMU") { tag = "IMU" }.AddComponent<MPU9250>();
        var main = new GameObject("ClubImage", typeof(RectTransform)).AddComponent<Image>();
        var caption = new GameObject("Name", typeof(RectTransform)).AddComponent<Text>();
        caption.transform.SetParent(main.transform, false);
        var system = new GameObject("TalvaToSystem");
        var sysCurve = system.AddComponent<SwingCurve>();
        // the club in the hand: a parent (pose rotation), the tagged club, its model child
        var holder = new GameObject("ClubHolder");
        var club = new GameObject("Club") { tag = "Club" };
        club.transform.SetParent(holder.transform, false);
        var model = new GameObject("Model");
        model.transform.SetParent(club.transform, false);
        var handMesh = model.AddComponent<MeshFilter>();
        model.AddComponent<MeshRenderer>();

        // Each button gets its own sprite, right and left meshes named after the button, and a
        // right and left pose.
        ClubChange Button(ClubType type, string name)
        {
            var b = new GameObject(name, typeof(RectTransform));
            var img = b.AddComponent<Image>();
            // A real sprite is needed so that the main image's sprite can be compared with the
            // button's by identity.
            img.sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
            var cc = b.AddComponent<ClubChange>();
            cc.clubType = type; cc.uiName = name;
            var right = new GameObject(name + "R"); cc.ClubMesh = right.AddComponent<MeshFilter>(); cc.ClubMesh.sharedMesh = new Mesh { name = name + " right" };
            var leftM = new GameObject(name + "L"); cc.ClubLeftMesh = leftM.AddComponent<MeshFilter>(); cc.ClubLeftMesh.sharedMesh = new Mesh { name = name + " left" };
            // The right pose is y 0.1 and z 10°, and the left pose is y 0.2 and z 350°. Asserts
            // 407, 408, 416 and 417 read these back.
            cc.rightLargePosition = new GameObject("RL"); cc.rightLargePosition.transform.localPosition = new Vector3(0, 0.1f, 0); cc.rightLargePosition.transform.localEulerAngles = new Vector3(0, 0, 10);
            cc.leftLargePosition = new GameObject("LL"); cc.leftLargePosition.transform.localPosition = new Vector3(0, 0.2f, 0); cc.leftLargePosition.transform.localEulerAngles = new Vector3(0, 0, 350);
            // The click goes through a real Button, so Invoke below runs ChangeClub as a press
            // would.
            b.AddComponent<Button>().onClick.AddListener(cc.ChangeClub);
            return cc;
        }
        ClubChange iron7 = Button(ClubType.Iron7, "7 Iron");
        ClubChange iron9 = Button(ClubType.Iron9, "9 Iron");
        Engine.Frame();

        iron7.GetComponent<Button>().onClick.Invoke();
        Assert.Equal(Club.Iron7.length, imu.clubLength);
        Assert.Equal(Club.Iron7.weight, imu.clubWeight);
        Assert.Equal(Club.Iron7.attack, imu.clubAttackAngle);
        Assert.Equal(ClubType.Iron7, pc.defaultClub.clubType);
        Assert.Same(iron7.GetComponent<Image>().sprite, main.sprite);
        Assert.Equal("7 Iron", caption.text);
        Assert.Equal("7 Iron right", handMesh.sharedMesh.name);
        Assert.Equal(0.1f, model.transform.localPosition.y, 4);
        Assert.Equal(10f, holder.transform.localEulerAngles.z, 2);

        // a club without its own preset takes the hybrid's; a left-handed swing takes the left mesh and pose
        sysCurve.clubHand = false;
        iron9.GetComponent<Button>().onClick.Invoke();
        // The 9 iron press is expected to load the Hybrid3 preset and also set the default club
        // type to Hybrid3.
        Assert.Equal(Club.Hybrid3.attack, imu.clubAttackAngle);
        Assert.Equal(ClubType.Hybrid3, pc.defaultClub.clubType);
        Assert.Equal("9 Iron left", handMesh.sharedMesh.name);
        Assert.Equal(0.2f, model.transform.localPosition.y, 4);
        Assert.Equal(350f, holder.transform.localEulerAngles.z, 2);
    }

    [Fact]
    public void MakeGraph_plots_the_club_speed_of_the_swing()
    {
        var curve = new GameObject("SwingCurve").AddComponent<SwingCurve>();
        // The peak is 42 at t = 1.0. The asserts expect one plotted point per key.
        curve.clubVelocities = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 20f), new Keyframe(1.0f, 42f), new Keyframe(1.2f, 30f));
        curve.totalTime = 1.2f;
        var template = new GameObject("EmptyGraph");
        template.AddComponent<WMG_Axis_Graph>();
        var panel = new GameObject("GraphPanel");
        // This stands in as the previous graph under the panel, which MakePointValues is expected
        // to destroy.
        var old = new GameObject("OldGraph");
        old.transform.SetParent(panel.transform, false);
        var mg = panel.AddComponent<MakeGraph>();
        mg.emptyGraph = template;
        mg.series1Data = new List<Vector2>();
        mg.series2Data = new List<Vector2>();
        Engine.Frame();

        mg.MakePointValues();
        // Unity destroys objects at the end of a frame, so frames must run before the old child is
        // gone.
        Engine.Run(5);
        // This uses == rather than Assert.Null, because Unity's overloaded == reports a destroyed
        // object as null while the C# reference is not null.
        Assert.True(old == null);
        Assert.Equal(1, panel.transform.childCount);
        WMG_Axis_Graph graph = panel.transform.GetChild(0).GetComponent<WMG_Axis_Graph>();
        Assert.Same(graph, mg.graph);
        WMG_Series series = Assert.Single(graph.lineSeries);
        Assert.Equal("Club Velocity", series.seriesName);
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(0.5f, 20), new Vector2(1, 42), new Vector2(1.2f, 30) }, series.pointValues.ToArray());
        Assert.Equal(1.2f, graph.xAxis.AxisMaxValue);
        // The expected axis top is the peak plus 10: 42 + 10 = 52. The second swing, with a peak
        // of 35, expects 45.
        Assert.Equal(52f, graph.yAxis.AxisMaxValue);
        Assert.False(graph.xAxis.AxisLine.activeSelf);
        Assert.True(graph.yAxis.hideLabels);

        // a new swing replaces the graph
        curve.clubVelocities = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.8f, 35f));
        mg.MakePointValues();
        Engine.Run(5);
        // The replaced graph is gone, so the panel still holds exactly one child.
        Assert.Equal(1, panel.transform.childCount);
        Assert.Equal(45f, mg.graph.yAxis.AxisMaxValue);
        Assert.Equal(2, mg.series1.pointValues.Count);
    }

    [Fact]
    public void ShowGauge_fills_with_the_swing_to_the_top_and_drains_to_impact()
    {
        var curve = new GameObject("SwingCurve").AddComponent<SwingCurve>();
        curve.headSpeed = 30f;
        var avatar = new GameObject("Avatar");
        var clock = avatar.AddComponent<GetAnimatorTime>();
        var gaugeGo = new GameObject("Gauge", typeof(RectTransform));
        var gauge = gaugeGo.AddComponent<ShowGauge>();
        gauge.curve = curve;
        gauge.getanimatortime = clock;
        gauge.image = new GameObject("Fill", typeof(RectTransform)).AddComponent<Image>();
        gauge.power = new GameObject("Power", typeof(RectTransform)).AddComponent<Image>();
        gauge.maxSpeed = 40f;
        // The swing rises from 0 to the top at 1 s and falls to impact at 1.3 s. The whole swing
        // lasts 2 s.
        gauge.topTime = 1f; gauge.attacktime = 1.3f; gauge.totalTime = 2f;
        Engine.Frame();
        Assert.Equal(0f, gauge.image.fillAmount);

        gauge.go = true;
        clock.playbackTime = 0.5f; Engine.Frame();
        // 0.5 s of the 1 s rise at 30/40 of full speed gives 0.5 × 0.75 = 0.375.
        Assert.Equal(0.375f, gauge.image.fillAmount, 3);      // half way up at 30/40 of full speed
        clock.playbackTime = 1f; Engine.Frame();
        Assert.Equal(0.75f, gauge.image.fillAmount, 3);
        clock.playbackTime = 1.15f; Engine.Frame();
        // 1.15 s is halfway from the top (1 s) to impact (1.3 s), so the fill is 0.75 × 0.5 =
        // 0.375.
        Assert.Equal(0.375f, gauge.image.fillAmount, 3);      // draining toward impact
        clock.playbackTime = 1.3f; Engine.Frame();
        Assert.Equal(0f, gauge.image.fillAmount, 3);

        // a faster swing raises the full mark
        curve.headSpeed = 50f; Engine.Frame();
        // A head speed above maxSpeed is expected to raise maxSpeed to that speed.
        Assert.Equal(50f, gauge.maxSpeed);

        // the power gauge: rises to half the speed rate, falls back, ends the cycle
        gauge.Again = true;
        // The power cycle must end, with go turning false, within 600 frames, which is 10 s.
        Assert.True(Engine.RunUntil(() => !gauge.go, 600));
        Assert.Equal(0f, gauge.power.fillAmount);
        gauge.go = false; Engine.Frame();
        // With go false the speed gauge reads empty.
        Assert.Equal(0f, gauge.image.fillAmount);
    }
}
