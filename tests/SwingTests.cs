// Sensor-to-swing jobs: a swing streamed as IMU samples is recorded by SwingCurve/SwingRecord and analysed into
// SwingInfo; calibration and address checks; the result display actions; the saved swing and its list; the rules.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TalvaTo;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The objects a game scene holds for the swing (made in code, wired as the inspector would) and a synthetic
/// club sensor: samples of [quaternion x,y,z,w, interval, accel x,y,z (g), gyro x,y,z (rad/s)].
/// </summary>
public class SwingScene
{
    public const float Dt = 0.0033f;
    public const float Lie = 50f;
    public GameObject System, RecordObj, GeometryObj, ClubObj, ImuObj;
    public SwingCurve Curve;
    public SwingRecord Record;
    public SwingAnalyser Analyser;
    public SwingMapper Mapper;
    public ClubGeometry Geometry;
    public SwingInfo Info;
    public MPU9250 Imu;
    public QtManager Qt;
    public BLEManager Ble;
    public PlayerClub PlayerClub;
    public DistanceCoeCurve Distance;
    public PlayMakerFSM BallManager, Recording;
    public ScreenRecorder Recorder;

    public static void Set(object target, string field, object value)
    {
        FieldInfo f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        f.SetValue(target, value);
    }

    static Club MakeClub(ClubType type, float length)
    {
        var c = new Club();
        c.clubType = type;
        c.length = length;
        c.weight = 0.3f;
        c.SweetSpot = 1.45f;
        return c;
    }

    public static FsmVariables Globals => PlayMakerGlobals.Instance.Variables;

    public SwingScene(bool rightHanded)
    {
        // the sampling loops are thread-pool tasks that spin; enough workers keep them starting at once on a busy machine
        ThreadPool.GetMinThreads(out int workers, out int io);
        if (workers < 16) ThreadPool.SetMinThreads(16, io);
        PlayerPrefs.SetString("Handed", rightHanded ? "Right" : "Left");
        Globals.AddVariable(new FsmInt("shaft") { Value = 0 });
        Globals.AddVariable(new FsmInt("clubMode") { Value = 0 });
        Globals.AddVariable(new FsmInt("mode") { Value = 3 });
        Globals.AddVariable(new FsmString("messageText"));
        Globals.AddVariable(new FsmBool("unitBool") { Value = true });
        Globals.AddVariable(new FsmBool("Hand") { Value = rightHanded });
        Globals.AddVariable(new FsmBool("ReplayEnd"));
        Globals.AddVariable(new FsmInt("currentPlayer"));

        new GameObject("PlayerInfo").AddComponent<PlayerInfo>();
        var bluetooth = new GameObject("BLEManager") { tag = "Bluetooth" };
        bluetooth.AddComponent<AsyncServer>();
        Ble = bluetooth.AddComponent<BLEManager>();
        Qt = new GameObject("QtManager").AddComponent<QtManager>();
        ImuObj = new GameObject("IMU") { tag = "IMU" };
        Imu = ImuObj.AddComponent<MPU9250>();
        var fbObject = new GameObject("FbManager");
        fbObject.SetActive(false);
        var fb = fbObject.AddComponent<FbManager>();
        fb.settingManager = new GameObject("SettingManager");      // shown when no one is signed in
        fbObject.SetActive(true);
        Distance = new GameObject("DistanceCoeCurve").AddComponent<DistanceCoeCurve>();
        // ball speed = head speed × 1.4 for every iron
        Distance.Iron7Curve = AnimationCurve.Constant(0f, 200f, 1.4f);
        Distance.DriverCurve = AnimationCurve.Constant(0f, 200f, 1.5f);

        var clubPosition = new GameObject("ClubPosition");
        var pc = new GameObject("PlayerClub") { tag = "PlayerClub" };
        pc.AddComponent<GyroCoeCurve>();
        PlayerClub = pc.AddComponent<PlayerClub>();
        // ClubList order: Driver, Wood2, Iron3..Iron9, PW, GW, SW, LW, Putter, Hybrid3
        var types = new[] { ClubType.Driver, ClubType.Wood2, ClubType.Iron3, ClubType.Iron4, ClubType.Iron5, ClubType.Iron6, ClubType.Iron7, ClubType.Iron8,
            ClubType.Iron9, ClubType.Pitch, ClubType.Gap, ClubType.Sand, ClubType.Lob, ClubType.Putter, ClubType.Hybrid3 };
        for (int i = 0; i < types.Length; i++)
            PlayerClub.ClubList[i] = MakeClub(types[i], types[i] == ClubType.Driver ? 1.15f : 0.95f);
        Set(PlayerClub, "GyroCoeCurve", pc.GetComponent<GyroCoeCurve>());
        PlayerClub.SendMessage("Awake");   // the list is filled after AddComponent, as the inspector had it before Awake

        GeometryObj = new GameObject("SwingGeometry");
        RecordObj = new GameObject("SwingRecord");
        System = new GameObject("SwingCurve");
        ClubObj = new GameObject("ClubObj");
        ClubObj.transform.SetParent(clubPosition.transform, false);

        // The curve's Awake reads these, so they are set on an inactive object first (as the inspector held them).
        System.SetActive(false);
        Info = System.AddComponent<SwingInfo>();
        Analyser = System.AddComponent<SwingAnalyser>();
        Mapper = System.AddComponent<SwingMapper>();
        Curve = System.AddComponent<SwingCurve>();
        string sample = SampleJson(MakeSwing(rightHanded, 0f, 0f, 16f), rightHanded);
        Curve.RightswingString = new TextAsset(SampleJson(MakeSwing(true, 0f, 0f, 16f), true));
        Curve.LeftswingString = new TextAsset(SampleJson(MakeSwing(false, 0f, 0f, 16f), false));
        Curve.clubHand = rightHanded;
        Curve.OnRecordingStarted = new UnityEvent();
        Curve.OnRecordingStopped = new UnityEvent();
        Curve.OnRecordingTimeEnd = new UnityEvent();
        Curve.swingInfo = Info;
        Curve.swingMapper = Mapper;
        Curve.swingAnalyser = Analyser;
        Curve.QtManager_ = Qt;
        Curve.checkTopLimit = -60f;

        Geometry = GeometryObj.AddComponent<ClubGeometry>();
        Geometry.ClubPosition = clubPosition.transform;
        Geometry.clubObj = ClubObj.transform;
        Set(Geometry, "swingCurve", Curve);
        Set(Geometry, "swingInfo", Info);
        Curve.clubGeometry = Geometry;

        Record = RecordObj.AddComponent<SwingRecord>();
        Record.swingCurve = Curve;
        Record.swingMapper = Mapper;
        Record.swingInfo = Info;
        Record.clubGeometry = Geometry;
        Record.IMU = Imu;
        Record.swingAnalyser = Analyser;
        Record.fbManager = GameObject.Find("FbManager").GetComponent<FbManager>();
        Record.onRecordingStarted = new UnityEvent();
        Record.onRecordingStopped = new UnityEvent();
        Record.onRecordingTimeEnd = new UnityEvent();
        Record.TimerSlider = new GameObject("TimerSlider").AddComponent<Slider>();
        Record.TimerSlider.maxValue = 10000;
        // the swing view's recorder runs from the record's start to the swing's end (or an error stop)
        Recorder = Label("ScreenRecorder").AddComponent<ScreenRecorder>();
        Record.onRecordingStarted.AddListener(Recorder.StartRecording);
        Curve.OnRecordingStopped.AddListener(Recorder.StopRecording);
        Record.onRecordingStopped.AddListener(Recorder.StopRecording);

        Set(Analyser, "swingInfo", Info);
        Set(Analyser, "swingCurve", Curve);
        Set(Analyser, "IMU", Imu);
        Set(Analyser, "swingRecord", Record);
        Analyser.ballspeedParameter = 200f;
        Analyser.Mapper_ = Mapper;
        var magnus = new GameObject("GolfBall").AddComponent<MagnusPhysics>();
        Analyser.MagnusPhysics_ = magnus;
        Analyser.MagnusPhysics_fakeball = new GameObject("FakeBall").AddComponent<MagnusPhysics>();
        Analyser.swingSound = System.AddComponent<AudioSource>();
        BallManager = new GameObject("Ball_Manager").AddComponent<PlayMakerFSM>();
        BallManager.FsmName = "Ball Manager";
        BallManager.Fsm.AddState("Idle");
        Analyser.fsm_BallManager = BallManager;
        Recording = new GameObject("Recording").AddComponent<PlayMakerFSM>();
        Recording.Fsm.AddState("Idle");
        Analyser.fsm_Recording = Recording;
        Analyser.TryAgain_AngleGapOBJ = new GameObject("TryAgain");
        Analyser.TryAgain_AngleGapOBJ.SetActive(false);
        Analyser.TryAgain_GolfClubImage = new GameObject("TryAgainClub").transform;
        Analyser.TryAgain_SwingLineImage = new GameObject("TryAgainLine").transform;

        Mapper.swingCurve = Curve;
        Mapper.clubGeometry = Geometry;
        Mapper.IMU = Imu;

        System.SetActive(true);
        Engine.Run(2);   // Start: calibrate, load the sample swing
        PlayerClub.ChangeDefaultClubType(ClubType.Iron7);
        Ble.StartConnect(null, "TalvaTo-WE2", "D4:36:39:A1:00:01");
        Assert.True(Engine.RunUntil(() => Ble.Connected, 120), "the club did not connect");
    }

    /// <summary>
    /// The club sensor's sample file of a swing (README: one line per 4 ms, "ax ay az gx gy gz" in counts; 8192 = 1 g,
    /// 16.384 = 1 °/s): 1 s at address, then the swing of <see cref="Angles"/>.
    /// </summary>
    public static string SensorFile(string folder, bool rightHanded, float pathTilt, float face, float speed)
    {
        var lines = new List<string>();
        var angles = Angles(rightHanded, pathTilt, face, speed, FileDt, 1.0f);
        for (int i = 0; i < angles.Count; i++)
        {
            var (theta, tilt, yaw) = angles[i];
            var (pt, ptilt, pyaw) = i > 0 ? angles[i - 1] : angles[i];
            Vector3 gyro = new Vector3(tilt - ptilt, yaw - pyaw, theta - pt) / FileDt;      // °/s
            Vector3 accel = Quaternion.Inverse(Quaternion.Euler(0f, 0f, theta)) * new Vector3(0f, 0.77f, 0.64f);
            accel.x += gyro.z * Mathf.Deg2Rad * 0.1f;
            lines.Add(string.Join(" ", (int)(accel.x * 8192), (int)(accel.y * 8192), (int)(accel.z * 8192),
                (int)(gyro.x * 16.384f), (int)(gyro.y * 16.384f), (int)(gyro.z * 16.384f)));
        }
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, rightHanded ? "swing-right.txt" : "swing-left.txt");
        File.WriteAllLines(path, lines);
        return path;
    }

    public const float FileDt = 0.004f;

    /// <summary>
    /// The swing as roll, plane tilt and face angles (°) every dt: address, 0.8 s back to a 100° top, 0.25 s down
    /// through impact to an 80° finish, 0.15 s falling back to 60°. A right-hander's roll goes negative on the way
    /// back (a left-hander's is the mirror). pathTilt tips the plane through impact, face turns the face there;
    /// speed scales the downswing (1 = 180° in 0.25 s).
    /// </summary>
    public static List<(float theta, float tilt, float yaw)> Angles(bool rightHanded, float pathTilt, float face, float speed, float dt, float address)
    {
        var a = new List<(float, float, float)>();
        float s = rightHanded ? 1f : -1f;
        for (float t = 0; t < address; t += dt) a.Add((0f, 0f, 0f));
        for (float t = 0; t < 0.8f; t += dt) a.Add((s * 100f * Smooth(t / 0.8f), 0f, 0f));
        float down = 0.25f / speed;
        for (float t = 0; t < down; t += dt)
        {
            float u = t / down;
            float theta = 100f - 180f * u * u;
            float nearImpact = Mathf.Clamp(-theta / 40f, -1f, 1f);
            a.Add((s * theta, pathTilt * nearImpact, s * face * Mathf.Clamp01(1f - Mathf.Abs(theta) / 40f)));
        }
        for (float t = 0; t < 0.15f; t += dt) a.Add((s * (-80f + 20f * Smooth(t / 0.15f)), 0f, 0f));
        return a;
    }

    // ---- the synthetic club sensor ----

    static float Smooth(float t) => t * t * (3f - 2f * t);

    /// <summary>
    /// A full swing about the shaft-roll axis: 0.3 s at address, 0.8 s back to a 100° top, 0.25 s down through
    /// impact to an 80° finish, then 0.15 s falling back to 60°. Right-handed roll goes negative on the way back.
    /// pathTilt (°) tips the swing plane from in-to-out (positive) through impact; face (°) turns the face open;
    /// peakGyro is the downswing's roll rate at impact (rad/s).
    /// </summary>
    public static List<float[]> MakeSwing(bool rightHanded, float pathTilt, float face, float peakGyro)
    {
        var thetas = new List<(float theta, float tilt, float yaw)>();
        float s = rightHanded ? 1f : -1f;
        for (float t = 0; t < 0.3f; t += Dt) thetas.Add((0f, 0f, 0f));
        for (float t = 0; t < 0.8f; t += Dt) thetas.Add((100f * Smooth(t / 0.8f), 0f, 0f));
        for (float t = 0; t < 0.25f; t += Dt)
        {
            float u = t / 0.25f;
            float theta = 100f - 180f * u * u;                     // accelerating down to -80
            float nearImpact = Mathf.Clamp(-theta / 40f, -1f, 1f);  // -1..1 across ±40° of roll
            thetas.Add((theta, pathTilt * nearImpact, face * Mathf.Clamp01(1f - Mathf.Abs(theta) / 40f)));
        }
        for (float t = 0; t < 0.15f; t += Dt) thetas.Add((-80f + 20f * Smooth(t / 0.15f), 0f, 0f));

        var samples = new List<float[]>();
        for (int i = 0; i < thetas.Count; i++)
        {
            var (theta, tilt, yaw) = thetas[i];
            float prev = i > 0 ? thetas[i - 1].theta : theta;
            float rate = (theta - prev) / Dt * Mathf.Deg2Rad;      // rad/s about z
            if (rate < -3f) rate = -peakGyro * Mathf.Clamp01(-rate / 25f);
            // the shaft leans 50° at address (its lie); gravity seen by the sensor turns with the roll only
            Quaternion q = Quaternion.Euler(Lie + tilt, s * yaw, s * theta);
            Vector3 accel = Quaternion.Inverse(Quaternion.Euler(0f, 0f, s * theta)) * new Vector3(0f, 0.77f, 0.64f);
            accel.x += rate * 0.1f * s;
            samples.Add(new[] { q.x, q.y, q.z, q.w, Dt, accel.x, accel.y, accel.z, 0f, 0f, s * rate });
        }
        return samples;
    }

    /// <summary>A saved swing (the sample swing a scene holds as a TextAsset), made from samples.</summary>
    public static string SampleJson(List<float[]> samples, bool rightHanded)
    {
        var data = new SwingDataClass();
        data.createKFDS(samples.Count);
        float time = 0f, top = 0f, topAngle = 0f;
        for (int i = 0; i < samples.Count; i++)
        {
            float[] p = samples[i];
            var q = new Quaternion(p[0], p[1], p[2], p[3]);
            Vector3 up = q * Vector3.up;
            float roll = Vector3.Angle(new Vector3(up.x, up.y, 0f), Vector3.up) * (up.x < 0 ? -1f : 1f);
            if (rightHanded ? roll < topAngle : roll > topAngle) { topAngle = roll; top = time; }
            data.KFDSinit(i, time, roll, q, new Vector3(p[5], p[6], p[7]), new Vector3(p[8], p[9], p[10]), p[6]);
            time += Dt;
        }
        data.SwingDataReset("offline", 1, 0, 170f, 70f, rightHanded ? 0 : 1, 7, "7", top, top + 0.2f, time, "2020-01-01-00-00-00",
            0f, 0f, 80f, 0f, 0f, 1.4f, 3f, "-", 50f, 90f, 0f, 50f, 0f, 0f, 0f);
        return JsonUtility.ToJson(data);
    }

    /// <summary>Streams samples into the sensor queue at their own pace, as the BLE link delivers them.</summary>
    public Thread Stream(List<float[]> samples)
    {
        var feeder = new Thread(() =>
        {
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < samples.Count; i++)
            {
                while (sw.Elapsed.TotalSeconds < i * Dt) Thread.Sleep(0);
                lock (Qt.quats1) Qt.quats1.Enqueue(samples[i]);
            }
        }) { IsBackground = true };
        feeder.Start();
        return feeder;
    }

    /// <summary>The recording start action of a "Data Request" FSM (it starts the sampling thread).</summary>
    public InitialRecordingStart DataRequest() => new InitialRecordingStart
    {
        BLEManager = new FsmObject { Value = Ble }, Geometry = new FsmObject { Value = Geometry }, QtManager = new FsmObject { Value = Qt },
        SwingAnalyser = new FsmObject { Value = Analyser }, MPU9250 = new FsmObject { Value = Imu }, SwingInfo = new FsmObject { Value = Info },
    };

    /// <summary>
    /// The club held at a pose with data coming in: the held stream, the "Data Request" FSM's recording start (which
    /// starts the sampling threads) and the address mode on, until the pose's accel has been decoded.
    /// </summary>
    public void Sampling(float[] pose, out Action stop)
    {
        Hold(pose, out stop);
        Curve.onAddress = true;
        var request = Fsm("Data Request", ("Request", DataRequest()), ("Idle", null));
        request.Fsm.SetState("Request");
        Assert.True(Until(() => Mathf.Abs(Curve.Accel.z - pose[7]) < 0.01f && Mathf.Abs(Curve.Accel.x - pose[5]) < 0.01f, 3), "no samples");
    }

    /// <summary>Streams one held pose at the sensor's pace until the returned flag is cleared.</summary>
    public Func<bool> Hold(float[] sample, out Action stop)
    {
        bool run = true;
        var feeder = new Thread(() =>
        {
            while (run)
            {
                lock (Qt.quats1) { if (Qt.quats1.Count < 50) Qt.quats1.Enqueue(sample); }
                Thread.Sleep(3);
            }
        }) { IsBackground = true };
        feeder.Start();
        stop = () => { run = false; feeder.Join(); };
        return () => run;
    }

    /// <summary>The address pose: shaft at its lie, accel (x, 0.77, 0.64) g.</summary>
    public static float[] Address(float accelX)
    {
        Quaternion q = Quaternion.Euler(Lie, 0f, 0f);
        return new[] { q.x, q.y, q.z, q.w, Dt, accelX, 0.77f, 0.64f, 0f, 0f, 0f };
    }

    /// <summary>An FSM on its own object with the given states in order, each going on to the next when it finishes.</summary>
    public static PlayMakerFSM Fsm(string name, params (string state, FsmStateAction action)[] states)
    {
        var fsm = new GameObject(name).AddComponent<PlayMakerFSM>();
        fsm.FsmName = name;
        for (int i = 0; i < states.Length; i++)
        {
            if (states[i].action != null) fsm.Fsm.AddState(states[i].state, states[i].action);
            else fsm.Fsm.AddState(states[i].state);
            if (i > 0) fsm.Fsm.AddTransition(states[i - 1].state, "FINISHED", states[i].state);
        }
        return fsm;
    }

    public static Slider AngleSlider(string name)
    {
        var slider = new GameObject(name).AddComponent<Slider>();
        slider.minValue = -90f;
        slider.maxValue = 90f;
        return slider;
    }

    /// <summary>A UI object as a scene's result panel holds it: a Text with its RectTransform.</summary>
    public static GameObject Label(string name, string text = "")
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.AddComponent<Text>().text = text;
        return go;
    }


    /// <summary>Fills an action's FsmObject fields: the named ones with the given objects, the rest with labels.</summary>
    public static T Wire<T>(T action, params (string field, UnityEngine.Object value)[] objects) where T : FsmStateAction
    {
        foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (f.FieldType != typeof(FsmObject)) continue;
            UnityEngine.Object value = null;
            foreach (var o in objects) if (o.field == f.Name) value = o.value;
            f.SetValue(action, new FsmObject { Value = value != null ? value : Label(f.Name) });
        }
        return action;
    }

    public static string TextOf(FsmObject o) => ((GameObject)o.Value).GetComponent<Text>().text;

    /// <summary>Runs frames in real time until the condition holds (the sampling thread runs on the wall clock).</summary>
    public static bool Until(Func<bool> condition, double seconds)
    {
        var sw = Stopwatch.StartNew();
        double frameStart = 0;
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            if (condition()) return true;
            Engine.Frame();
            // frames keep pace with the wall clock at half a player's speed, so the sampling threads have the time a
            // player's machine gives them even when this one is busy
            frameStart += Time.deltaTime * 2f;
            int ms = (int)((frameStart - sw.Elapsed.TotalSeconds) * 1000);
            if (ms > 0) Thread.Sleep(ms);
        }
        return condition();
    }

    /// <summary>
    /// A "Data Request" FSM whose first state starts the recording as the game does (InitialRecordingStart), the
    /// mapping switched on, then the swing streamed until the record stops and the curve is analysed.
    /// </summary>
    public void RecordSwing(string sensorFile)
    {
        Environment.SetEnvironmentVariable("CLUB_SENSOR_FILE", sensorFile);
        var fsm = Fsm("Data Request",
            ("On", new DataOnRequest { bleManagerOBJ = new FsmObject { Value = Ble }, sendEvent = FsmEvent.GetFsmEvent("NO REPLY") }),
            ("Start", DataRequest()),
            ("Address", new YzAngleCheck { FinishEvent = FsmEvent.Finished, ErrorEvent = FsmEvent.GetFsmEvent("ERROR") }),
            ("Idle", null));
        fsm.Fsm.AddState("Analyse", new StartAnalyzeCurve { TestImpctOBJ = new FsmObject { Value = Curve } });
        fsm.Fsm.AddTransition("Idle", "ANALYSE", "Analyse");
        Curve.Calibrate();
        Curve.onAddress = true;
        fsm.Fsm.SetState("On");
        Assert.True(Until(() => Record.OnRecording && fsm.ActiveStateName == "Idle", 2), "recording did not start: " + fsm.ActiveStateName);
        // the address is still held: the mapping takes over from here (a scene's FSM sets it)
        Curve.onAddress = false;
        Curve.onMapping = true;
        Assert.True(Until(() => !Record.OnRecording && Curve.curvecompleted, 6), $"the swing was not recorded to its end: rec {Record.OnRecording} top {Record.topPoint} roll {Curve.rollAngle} q {Curve.AngleQueue.Count} t {Imu.time} disc {Ble.isDisconnecting} end {Record.recordEnd}");
        fsm.SendEvent("ANALYSE");
        Engine.Frame();
    }

    public void Stop()
    {
        Environment.SetEnvironmentVariable("CLUB_SENSOR_FILE", null);
        if (Curve != null) Curve.Calculating = false;
        if (Ble != null) Ble.processing = false;
    }
}

public class SwingTests : EngineTest
{
    SwingScene scene;

    SwingScene Scene(bool rightHanded) => scene = new SwingScene(rightHanded);

    // Destroying the scene (not only forgetting it) ends the sampling thread (SwingCurve.OnDisable) and lets the
    // singletons of the next test's scene take over.
    public override void Dispose()
    {
        scene?.Stop();
        foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t != null && t.parent == null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        Thread.Sleep(10);
        base.Dispose();
    }

    [Fact]
    public void RightHandedSwingIsRecordedFromSamplesAndAnalysed()
    {
        var s = Scene(true);
        s.RecordSwing(SwingScene.SensorFile(DataRoot, true, 6f, 4f, 1f));

        Assert.True(s.Curve.dataEnabled);
        Assert.InRange(s.Curve.topAngle, -105f, -90f);                 // top of the backswing (negative roll)
        Assert.InRange(s.Curve.topTime, 0.5f, 1.2f);
        Assert.True(s.Curve.impactTime > s.Curve.topTime);
        Assert.True(s.Curve.analyzed);
        Assert.True(s.Info.HeadSpeed > 10f && s.Info.HeadSpeed < 130f, "head speed " + s.Info.HeadSpeed);
        System.Console.WriteLine($"R: head {s.Info.HeadSpeed} ball {s.Info.BallSpeed} path {s.Info.PathAngle} face {s.Info.FaceAngle} smash {s.Info.SmashFactor} addr {s.Info.AddressAngle} impact {s.Info.ImpactAngle} gap {s.Info.AngleGap} top {s.Curve.topTime} {s.Curve.topAngle} imp {s.Curve.impactTime} tot {s.Curve.totalTime} aspd {s.Curve.speedAIswitch}");
        Assert.Equal(s.Info.HeadSpeed * 0.95f * 1.4f, s.Info.BallSpeed, 2);    // the iron's distance curve; sex 1 takes 5 %
        Assert.True(s.Info.PathAngle != 0f, "path");
        Assert.InRange(s.Info.SmashFactor, 0.8f, 1.45f);
    }

    [Fact]
    public void APeakBetween87And93PercentOfHeadSpeedIsTheMiddleTier_AndTheImpactZoneRunsWithoutAQtManager()
    {
        var s = Scene(false);
        s.RecordSwing(SwingScene.SensorFile(DataRoot, false, 6f, 4f, 1f));
        s.Curve.HeadVelocity = s.Curve.MaxVelocity / 0.9f;
        s.Curve.MaxSpeedCompare(SwingScene.Dt);
        Assert.Equal(1, Math.Abs(s.Curve.speedAIswitch));

        var zone = s.System.AddComponent<TestImpact>();
        zone.swingCurve = s.Curve;
        zone.swingAnalyser = s.Analyser;
        zone.TestAnalyzeCurve();
        zone.HeadVelocity = 0f;                           // the estimate alone: below 100 the head speed leaves it be
        zone.MaxSpeedCompare(SwingScene.Dt);
        zone.HeadVelocity = zone.MaxVelocity / 0.9f;
        zone.MaxSpeedCompare(SwingScene.Dt);
        Assert.Equal(1, Math.Abs(zone.speedAIswitch));
        QtManager.instance = null;
        zone.TestAnalyzeCurve();
        Assert.True(zone.analyzed);
    }

    [Fact]
    public void LeftHandedSwingIsRecordedAndAnalysedMirrored()
    {
        var s = Scene(false);
        s.RecordSwing(SwingScene.SensorFile(DataRoot, false, 6f, 4f, 1f));

        Assert.True(s.Curve.analyzed);
        Assert.InRange(s.Curve.topAngle, 90f, 105f);                   // a left-hander's top is positive roll
        Assert.True(s.Curve.impactTime > s.Curve.topTime);
        Assert.True(s.Info.HeadSpeed > 10f && s.Info.HeadSpeed < 130f, "head speed " + s.Info.HeadSpeed);
        Assert.Equal(s.Info.HeadSpeed * 0.95f * 1.4f, s.Info.BallSpeed, 2);
        System.Console.WriteLine($"L: head {s.Info.HeadSpeed} path {s.Info.PathAngle} face {s.Info.FaceAngle} smash {s.Info.SmashFactor} impact {s.Info.ImpactAngle}");
    }


    [Fact]
    public void ResultActionsShowAndKeepTheAnalysedValues()
    {
        var s = Scene(true);
        s.RecordSwing(SwingScene.SensorFile(DataRoot, true, 6f, 4f, 1f));
        var particle = new GameObject("Particle");
        particle.SetActive(false);
        particle.AddComponent<particleControl>();
        var path = SwingScene.Wire(new PathAngleSet(), ("SwingCurveOBJ", s.Curve), ("SwingRecordOBJ", s.Record), ("SwingInfoOBJ", s.Info), ("SwingAnlayserOBJ", s.Analyser));
        ((GameObject)path.InToOutText.Value).GetComponent<Text>().text = "In to out";
        ((GameObject)path.OutToInText.Value).GetComponent<Text>().text = "Out to in";
        path.DubugTextOBJ = new FsmObject { Value = SwingScene.Label("PathDebug").GetComponent<Text>() };   // holds the Text itself
        var face = SwingScene.Wire(new FaceAngleSet(), ("SwingCurveOBJ", s.Curve), ("SwingRecordOBJ", s.Record), ("SwingInfoOBJ", s.Info), ("SwingAnlayserOBJ", s.Analyser));
        var speed = SwingScene.Wire(new SpeedSet(), ("GeometryOBJ", s.Geometry), ("CurveOBJ", s.Curve), ("RecordOBJ", s.Record), ("SwingAnalyserOBJ", s.Analyser));
        var impact = SwingScene.Wire(new ImpactAngleSet(), ("CurveOBJ", s.Curve), ("GeometryOBJ", s.Geometry), ("RecordOBJ", s.Record), ("SwingAnalyserOBJ", s.Analyser));
        var direction = SwingScene.Wire(new BallDirectionSet { isStraight = new FsmBool() }, ("CurveOBJ", s.Curve), ("RecordOBJ", s.Record), ("GeometryOBJ", s.Geometry), ("ParticleOBJ", particle));
        var fsm = SwingScene.Fsm("Result", ("Path", path), ("Face", face), ("Speed", speed), ("Impact", impact), ("Direction", direction), ("Done", null));
        fsm.Fsm.SetState("Path");
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Done", 10), "state " + fsm.ActiveStateName);

        Assert.Equal(s.Info.PathAngle, s.Record.savePathAngle, 4);
        Assert.Equal(s.Info.PathAngle.ToString("N1") + " °", SwingScene.TextOf(path.DegreeTextOBJ));
        Assert.Equal(s.Info.PathAngle >= 0 ? "In to out" : "Out to in", SwingScene.TextOf(path.PathTextOBJ));
        Assert.Equal(s.Info.HeadSpeed, s.Record.saveSpeed, 4);
        Assert.Equal(s.Info.HeadSpeed.ToString("N1"), SwingScene.TextOf(speed.SpeedTextOBJ));
        Assert.Equal(s.Info.AddressAngle - s.Info.AngleGap, s.Record.saveImpactClubX, 3);
        Assert.Equal(s.Info.AngleGap.ToString("N1") + " °", SwingScene.TextOf(impact.GapText));
        Assert.Contains(particle.GetComponent<particleControl>().BallDirection, new[] { "Straight", "Slice", "Hook", "Draw", "Push", "Fade", "Pull" });
        Assert.Equal(particle.GetComponent<particleControl>().BallDirection, s.Record.saveBallFlight);

        // a debug text left unassigned (a wrapper with no value, as PlayMaker leaves it) is skipped
        s.Record.savePathAngle = 0f;
        path.DubugTextOBJ = new FsmObject();
        fsm.Fsm.SetState("Path");
        Assert.NotEqual("Path", fsm.ActiveStateName);
        Assert.Equal(s.Info.PathAngle, s.Record.savePathAngle, 4);
    }

    [Fact]
    public void ARecordingOfOneSampleKeepsThePreviousSwing()
    {
        var s = Scene(true);
        float total = s.Curve.totalTime;
        s.Curve.RecordInitialize();
        s.Curve.AngleQueue.Enqueue(new KeyValuePair<float, Quaternion>(SwingScene.Dt, Quaternion.identity));
        s.Curve.AccelQueue.Enqueue(new KeyValuePair<float, Vector3>(SwingScene.Dt, Vector3.zero));
        s.Curve.GyroQueue.Enqueue(new KeyValuePair<float, Vector3>(SwingScene.Dt, Vector3.zero));
        s.Curve.dpQueue.Enqueue(new KeyValuePair<float, float>(SwingScene.Dt, 0f));
        s.Curve.CompleteCurve(true);
        Assert.Equal(total, s.Curve.totalTime);
    }

    [Fact]
    public void ASavedSwingWithoutAddressAnglesLoadsWithTheirDefaults()
    {
        var s = Scene(true);
        string json = System.Text.RegularExpressions.Regex.Replace(s.Curve.RightswingString.text, "\"AddressClub[XYZ]\":\"[^\"]*\",", "");
        s.Curve.LoadJson(json);
        Assert.Equal(-322f, s.Info.LoadedAddressClubX);
        Assert.Equal(0f, s.Info.LoadedAddressClubZ);
        Assert.Equal(80f, s.Info.LoadedSpeed, 3);
    }

    /// <summary>The analysis load panel: the list (root / Viewport / Content / rows) with its row template.</summary>
    static SetSwingDataList MakeList(out GameObject root)
    {
        var panel = new GameObject("AnalysisLoadPanel").AddComponent<PlayMakerFSM>();
        panel.Fsm.AddState("Closed");
        panel.Fsm.AddState("Shown");
        panel.Fsm.AddTransition("Closed", "Set UI", "Shown");
        panel.Fsm.SetState("Closed");
        root = new GameObject("SwingList");
        root.SetActive(false);
        var content = new GameObject("Content");
        var viewport = new GameObject("Viewport");
        viewport.transform.SetParent(root.transform, false);
        content.transform.SetParent(viewport.transform, false);
        var list = root.AddComponent<SetSwingDataList>();
        list.content = content.transform;
        list.nameList = root.AddComponent<ClubNameList>();
        list.nameList.list = new[] { "", "Driver", "Wood", "3I", "4I", "5I", "6I", "7I" };
        var template = new GameObject("Row");
        template.SetActive(false);
        var row = template.AddComponent<SetFileText>();
        row.FileNameText = SwingScene.Label("Name").GetComponent<Text>();
        row.FileTimeText = SwingScene.Label("Time").GetComponent<Text>();
        row.clubName = SwingScene.Label("Club").GetComponent<Text>();
        row.Cam = new GameObject("Cam");
        row.Cam.SetActive(false);
        foreach (Component c in new Component[] { row.FileNameText, row.FileTimeText, row.clubName }) c.transform.SetParent(template.transform, false);
        row.Cam.transform.SetParent(template.transform, false);
        var delete = new GameObject("Delete").AddComponent<DeleteFileText>();
        delete.transform.SetParent(template.transform, false);
        delete.cam = row.Cam;
        delete.fileData = row;
        list.item = row;
        return list;
    }

    [Fact]
    public void SwingIsSavedListedLoadedBackAndDeleted()
    {
        var s = Scene(true);
        new GameObject("DB Manager").AddComponent<DynamoDB.ddbManager>().recorder = s.Recorder;
        s.RecordSwing(SwingScene.SensorFile(DataRoot, true, 6f, 4f, 1f));
        s.Record.saveSpeed = 71.25f;
        s.Record.saveFaceAngle = 1.5f;
        s.Record.savePathAngle = -2.25f;
        s.Record.saveAddressClubX = 50f;
        s.Record.saveAddressClubZ = 3.5f;
        SwingRecord.swingDataAnalysis.Clear();
        var save = SwingScene.Fsm("Save", ("Save", new DynamoDB.SaveAnalysisSwingData { swingRecordOBJ = new FsmObject { Value = s.Record } }), ("Saved", null));
        save.Fsm.SetState("Save");
        Assert.Equal("Saved", save.ActiveStateName);

        string[] files = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "Recordings"), "Swing*.json");
        Assert.Single(files);
        SwingDataClass saved = JsonUtility.FromJson<SwingDataClass>(File.ReadAllText(files[0]));
        Assert.Equal("71.25", saved.Speed);
        Assert.Equal("-2.25", saved.PathAngle);
        Assert.Equal(50f, float.Parse(saved.AddressClubX), 3);
        Assert.Equal(3.5f, float.Parse(saved.AddressClubZ), 3);   // each address angle in its own field
        Assert.Equal("7", saved.GameClub);
        Assert.Equal((Mathf.Round(s.Curve.topTime * 1000) * 0.001f).ToString(), saved.TopTime);
        Assert.True(saved.ArraySize > 100 && saved.ArraySize == saved.KFDS.Length);
        Assert.Equal("Swing" + saved.saveTime + ".json", Path.GetFileName(files[0]));

        // the list shows the stored swing; a click loads it back into the curve
        var list = MakeList(out GameObject root);
        root.SetActive(true);
        SetFileText row = root.GetComponentInChildren<SetFileText>();
        Assert.NotNull(row);
        Assert.Equal("Swing" + saved.saveTime, row.FileNameText.text);
        Assert.Equal("7I", row.clubName.text);
        s.Curve.ClearCurve();
        row.LoadCurve_Click();
        Assert.True(s.Curve.dataEnabled);
        Assert.Equal(71.25f, s.Info.LoadedSpeed, 3);
        Assert.Equal(-2.25f, s.Info.LoadedPathAngle, 3);
        Assert.Equal(float.Parse(saved.TotalTime), s.Curve.totalTime, 3);
        Assert.Equal(row.JsonData, list.selectedJson);
        Assert.Equal("Shown", GameObject.Find("AnalysisLoadPanel").GetComponent<PlayMakerFSM>().ActiveStateName);
        bool tapped = false;
        row.onClick.AddListener(() => tapped = true);
        row.OnPointerDown(null);
        row.OnPointerUp(null);
        Assert.True(tapped);                                          // a short tap is a click

        // delete: the file and the stored swing go, the list is rebuilt empty
        row.GetComponentInChildren<DeleteFileText>().Click();
        Engine.Run(3);
        Assert.Empty(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "Recordings"), "Swing*.json"));
        Assert.Empty(SwingRecord.swingDataAnalysis);
        Assert.Null(root.GetComponentInChildren<SetFileText>());
    }

    [Fact]
    public void TwoSavedSwingsKeepTheirMotionFrames()
    {
        var s = Scene(true);
        new GameObject("DB Manager").AddComponent<DynamoDB.ddbManager>().recorder = s.Recorder;
        // no high-speed capture paired in this run (an earlier test's may be left in the static): the recorder's frames are saved
        typeof(TalvaTo.HighSpeedCapture.HighSpeedCaptureController).GetProperty("LastStamp").SetValue(null, null);
        var save = SwingScene.Fsm("Save", ("Save", new DynamoDB.SaveAnalysisSwingData { swingRecordOBJ = new FsmObject { Value = s.Record } }), ("Saved", null));
        for (int i = 0; i < 2; i++)
        {
            s.RecordSwing(SwingScene.SensorFile(DataRoot, true, 6f - 4f * i, 4f, 1f));
            save.Fsm.SetState("Save");
        }

        string[] swings = Directory.GetDirectories(Path.Combine(Application.persistentDataPath, "SavedMotion"), "Swing*");
        Assert.Equal(2, swings.Length);
        Assert.All(swings, d => Assert.NotEmpty(Directory.GetFiles(d, "*.png")));
    }

    [Fact]
    public void ResultLedShowsBlueOnlyWhenTheCarryReachesTheClubsMinimum()
    {
        Engine.Boot(typeof(ResultLedRule).Assembly);       // installs the carry rule into the BLE layer
        var s = Scene(true);
        s.Curve.ClassData.GameClub = "7";                   // the saved swing's club: an iron needs 80 m
        s.Record.saveCarryDistance = 95f;
        s.Ble.RequestJudgeLed(true);
        Engine.Run(5);
        Assert.Equal(1, ClubSensor.Led);                    // blue
        s.Curve.ClassData.GameClub = "1";                   // a driver needs 120 m
        s.Ble.RequestJudgeLed(true);
        Engine.Run(5);
        Assert.Equal(2, ClubSensor.Led);                    // red
        s.Curve.ClassData.GameClub = "14";                  // a putt always passes
        s.Record.saveCarryDistance = 0f;
        s.Ble.RequestJudgeLed(true);
        Engine.Run(5);
        Assert.Equal(1, ClubSensor.Led);
        s.Ble.RequestJudgeLed(false);                       // a missed result is red whatever the carry
        Engine.Run(5);
        Assert.Equal(2, ClubSensor.Led);
    }


    /// <summary>The Driving Range FSM after a shot: is the ball in the trapezoid, what flight was it, and the LED.</summary>
    static (PlayMakerFSM fsm, BallDirectionResult result) DrivingRange(SwingScene s, Vector3 landing)
    {
        GameObject Corner(string name, float x, float z) { var g = new GameObject(name); g.transform.position = new Vector3(x, 0f, z); return g; }
        var tee = Corner("FieldPlay", 0f, 0f);
        var ball = Corner("GolfBallLanding", landing.x, landing.z);
        var particle = new GameObject("Particle");
        particle.SetActive(false);
        particle.AddComponent<particleControl>();
        var inside = new FsmBool("inTrapezoid");
        var check = new InsideTrapezoidCheck
        {
            leftStart = new FsmGameObject { Value = Corner("LS", -5f, 0f) }, rightStart = new FsmGameObject { Value = Corner("RS", 5f, 0f) },
            rightEnd = new FsmGameObject { Value = Corner("RE", 15f, 200f) }, leftEnd = new FsmGameObject { Value = Corner("LE", -15f, 200f) },
            ball = new FsmGameObject { Value = ball }, InsideZone = inside,
        };
        var result = SwingScene.Wire(new BallDirectionResult
        {
            endPosition = new FsmVector3 { Value = landing }, PushPullPath_ = new FsmFloat { Value = 3f }, HookSliceRatio_ = new FsmFloat { Value = 5f },
            StraightHookFade = new FsmFloat { Value = 2f }, SpinHookFade = new FsmFloat { Value = 2f }, PushPullHookFade = new FsmFloat { Value = 2f },
            FadeDrawTest1 = new FsmFloat { Value = 5f }, FadeDrawTest2 = new FsmFloat(), FadeDrawTest3 = new FsmFloat(),
            ballLeftPos = new FsmFloat { Value = -10f }, ballRightPos = new FsmFloat { Value = 10f },
            ballDirectionString = new FsmString(), inTrapezoid = inside, isStraight = new FsmBool(), debugMode = new FsmBool(),
        }, ("FieldPlayOBJ", tee), ("RecordOBJ", s.Record), ("CurveOBJ", s.Curve), ("ParticleOBJ", particle));
        var fsm = SwingScene.Fsm("Driving Range", ("Zone", check), ("Direction", result), ("Done", null));
        return (fsm, result);
    }

    [Fact]
    public void LandingIsClassifiedAgainstThePathAndLightsTheResultLed()
    {
        Engine.Boot(typeof(ResultLedRule).Assembly);
        var s = Scene(true);
        s.PlayerClub.ChangeDefaultClubType(ClubType.Iron7);
        s.Record.saveCarryDistance = 140f;

        // in-to-out path, landing inside the trapezoid and well left of the path line: a draw (red LED)
        s.Record.savePathAngle = 2f;
        var (fsm, result) = DrivingRange(s, new Vector3(-12f, 0f, 140f));
        fsm.Fsm.SetState("Zone");
        Engine.Run(5);
        Assert.Equal("Done", fsm.ActiveStateName);
        Assert.True(result.inTrapezoid.Value);
        Assert.Equal("Draw", result.ballDirectionString.Value);
        Assert.Equal("Draw", s.Record.saveBallFlight);
        Assert.Equal(2, ClubSensor.Led);

        // the same path landing on its line: straight, and 140 m is enough for an iron (blue LED)
        var (fsm2, result2) = DrivingRange(s, new Vector3(140f * Mathf.Sin(2f * Mathf.Deg2Rad), 0f, 140f * Mathf.Cos(2f * Mathf.Deg2Rad)));
        fsm2.Fsm.SetState("Zone");
        Engine.Run(5);
        Assert.Equal("Straight", result2.ballDirectionString.Value);
        Assert.Equal(1, ClubSensor.Led);

        // outside the trapezoid, a square path and the ball far right of it: a slice
        s.Record.savePathAngle = 0.5f;
        var (fsm3, result3) = DrivingRange(s, new Vector3(40f, 0f, 150f));
        fsm3.Fsm.SetState("Zone");
        Engine.Run(5);
        Assert.False(result3.inTrapezoid.Value);
        Assert.Equal("Slice", result3.ballDirectionString.Value);
        Assert.Equal(2, ClubSensor.Led);
    }

    [Fact]
    public void APuttKeepsItsDashAsTheBallFlight()
    {
        var s = Scene(true);
        s.Imu.Putter = true;
        s.Record.savePathAngle = 2f;
        var (fsm, result) = DrivingRange(s, new Vector3(-12f, 0f, 140f));
        fsm.Fsm.SetState("Zone");
        Engine.Run(5);
        Assert.Equal("Done", fsm.ActiveStateName);
        Assert.Equal("-", s.Record.saveBallFlight);
    }

    [Theory]
    [InlineData(ClubType.Driver, 120f)]
    [InlineData(ClubType.Iron7, 80f)]
    [InlineData(ClubType.Hybrid3, 80f)]
    [InlineData(ClubType.Pitch, 40f)]
    [InlineData(ClubType.Lob, 40f)]
    public void ResultLedMinimumCarryPerClub(ClubType club, float minimum)
    {
        Assert.Equal(minimum, ResultLedRule.MinCarryM(club));
    }

    [Fact]
    public void TopAndImpactAreDetectedFromTheRollAngleForEitherHand()
    {
        foreach (bool right in new[] { true, false })
        {
            var s = Scene(right);
            float sign = right ? 1f : -1f;
            s.Record.RecordingStart();
            s.Imu.time = 0f;
            s.Imu.LimitUnit = 10f;
            void Roll(float angle) { s.Imu.time += 0.01f; s.Record.RecordExcute(sign * angle, Vector3.zero, Vector3.zero, s.Imu.LimitUnit, 0f, right); }
            // back to -90 (right-handed) in 0.2 s and straight back up by 15°: too early for a top
            for (int i = 1; i <= 18; i++) Roll(-5f * i);
            Roll(-75f);
            Assert.False(s.Record.topPoint);
            // past 0.25 s a rise of more than LimitUnit from the top, still on the backswing side, is the top
            Roll(-90f);
            for (int i = 0; i < 8; i++) Roll(-95f - 0.01f * i);   // the top, held until 0.29 s
            Roll(-90f);
            Assert.False(s.Record.topPoint);                 // 5° up: not yet
            Roll(-84f);
            Assert.True(s.Record.topPoint);
            Assert.Equal(sign * -95.07f, s.Curve.topAngle, 2);
            // down through impact to a 60° finish; falling back more than LimitUnit from it ends the record
            for (float a = -80f; a <= 60f; a += 10f) Roll(a);
            Assert.False(s.Record.recordEnd);
            Roll(55f);
            Assert.False(s.Record.recordEnd);
            Roll(49f);
            Assert.True(s.Record.recordEnd);
            Assert.True(s.Record.downSwingStart);
            s.Stop();
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t != null && t.parent == null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        }
    }

    [Fact]
    public void PathAndFaceSignsByHand()
    {
        var s = Scene(true);
        // the club head moves from behind the line (z < 0) to beyond it (z > 0) through impact
        Vector3 before = new Vector3(0f, -1f, -0.1f), after = new Vector3(0f, -1f, 0.1f);
        float expected = Vector3.Angle(Vector3.left, new Vector3(-0.2f, 0f, 2f * before.normalized.z * -1f));
        Assert.Equal(expected, s.Curve.CalculatePathAngle(after, before, true), 2);          // right-handed: positive
        Assert.Equal(-expected, s.Curve.CalculatePathAngle(after, before, false), 2);        // left-handed: mirrored
        Assert.Equal(-expected, s.Curve.CalculatePathAngle(before, after, true), 2);         // the other way round
        // the face turned by +5° about the vertical reads as -5°, and -5° as +5°
        Assert.Equal(-5f, s.Analyser.CalculateClubAngle(Quaternion.Euler(0f, 5f, 0f), true), 2);
        Assert.Equal(5f, s.Analyser.CalculateClubAngle(Quaternion.Euler(0f, -5f, 0f), true), 2);
        // roll about the shaft: signed by the side the club's up vector leans to
        Assert.Equal(-30f, s.Analyser.CalculateRollAngle(Quaternion.Euler(0, 0, 30f) * Vector3.up, Vector3.up, 0f, 0f), 2);
        Assert.Equal(30f, s.Analyser.CalculateRollAngle(Quaternion.Euler(0, 0, -30f) * Vector3.up, Vector3.up, 0f, 0f), 2);
    }

    [Fact]
    public void SpeedTablesAndSmashFactor()
    {
        var s = Scene(true);
        var d = s.Distance;
        d.WedgeCurve = AnimationCurve.Constant(0f, 200f, 1.2f);
        Assert.Equal(50f * 1.4f, d.CoeCurve(ClubType.Iron7, 50f), 3);
        Assert.Equal(50f * 1.5f, d.CoeCurve(ClubType.Driver, 50f), 3);
        Assert.Equal(50f * 1.2f, d.CoeCurve(ClubType.Sand, 50f), 3);                   // wedges share one curve
        Assert.Equal(50f * 1.2f, d.CoeCurve(ClubType.Lob, 50f), 3);
        Assert.Equal(50f, d.CoeCurve(ClubType.Putter, 50f), 3);                        // a putt is not scaled
        // arc speed: 90° over 0.5 s on the 0.95 m iron, 10 % more for a full swing than for a putter
        Assert.Equal(Mathf.PI / 2f * 0.95f / 0.5f * 1.1f, s.Curve.CalcluateVelocity(90f, 0f, 0.5f), 3);
        s.Imu.Putter = true;
        Assert.Equal(Mathf.PI / 2f * 0.95f / 0.5f, s.Curve.CalcluateVelocity(90f, 0f, 0.5f), 3);
        s.Imu.Putter = false;
        // smash: within 3° of the address angle the club's sweet spot, else less by gap/36 (+0.068), at least 0.8
        s.Record.saveAddressClubX = 50f;
        s.Analyser.RealtimeCurveClear();
        SwingScene.Set(s.Analyser, "AttackAngleXCurve_", AnimationCurve.Constant(-10f, 10f, 48f));
        Assert.Equal(1.45f, s.Analyser.SmashFactorCurve, 3);
        SwingScene.Set(s.Analyser, "AttackAngleXCurve_", AnimationCurve.Constant(-10f, 10f, 41f));
        Assert.Equal(1.45f - 9f / 36f + 0.068f, s.Analyser.SmashFactorCurve, 3);
        SwingScene.Set(s.Analyser, "AttackAngleXCurve_", AnimationCurve.Constant(-10f, 10f, 59f));   // a gap the other way counts less
        Assert.Equal(1.45f - 9f / 1.2f / 36f + 0.068f, s.Analyser.SmashFactorCurve, 3);
        SwingScene.Set(s.Analyser, "AttackAngleXCurve_", AnimationCurve.Constant(-10f, 10f, 10f));
        Assert.Equal(0.8f, s.Analyser.SmashFactorCurve, 3);
    }

    [Fact]
    public void ReplayClockRunsTheLoadedSwingAndPosesTheAvatar()
    {
        var s = Scene(true);
        var avatar = new GameObject("Avatar");
        var animator = avatar.AddComponent<Animator>();
        var clip = new AnimationClip { name = "Swing" };
        clip.SetCurve("", typeof(Transform), "x", AnimationCurve.Linear(0f, 0f, 2f, 1f));
        animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { clip } };
        var shot = avatar.AddComponent<SwingAnimator>();
        shot.animator = animator;
        shot.swingClip = clip;
        shot.swingCurve = s.Curve;
        s.Mapper.largeShotAnimator = shot;
        SwingScene.Globals.FindFsmBool("ReplayEnd").Value = false;

        s.Mapper.ReplayStart();
        Assert.True(s.Mapper.isReplaying);
        Assert.Equal(s.Curve.totalTime, s.Mapper.limitedTotalTime);
        Engine.Run((int)(s.Curve.topTime * 60f));
        // at the top the avatar stands at the upswing map's time of the top angle
        Assert.Equal(s.Curve.EvaluateUpSwing(s.Mapper.rollAngle) / clip.length, shot.normalizedTime, 3);
        Assert.Equal(shot.normalizedTime, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 3);
        Assert.True(Engine.RunUntil(() => !s.Mapper.isReplaying, 300));
        Assert.Equal(s.Curve.totalTime, s.Mapper.time, 4);
        Assert.True(s.Mapper.ReplayEnd);
        Assert.True(SwingScene.Globals.FindFsmBool("ReplayEnd").Value);

        // a replay started with its end already reported (the coach's own replay) reports nothing
        SwingScene.Globals.FindFsmBool("ReplayEnd").Value = false;
        s.Mapper.limitedSwing = 0.5f;
        s.Mapper.ReplayStart();
        Assert.Equal(0.5f, s.Mapper.limitedTotalTime);
        Assert.True(Engine.RunUntil(() => !s.Mapper.isReplaying, 100));
        Assert.False(SwingScene.Globals.FindFsmBool("ReplayEnd").Value);
    }

    [Fact]
    public void AppCalibrationStoresSixTenthsOfTheAverageAddressXZAngle()
    {
        var s = Scene(true);
        s.Sampling(SwingScene.Address(0.1f), out Action stop);
        var debug = SwingScene.Label("CalibrationValue");
        var cal = new AppCalibration { Cabration_Timer = new FsmInt { Value = 10 }, DebugText = new FsmOwnerDefault { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = new FsmGameObject { Value = debug } },
            MoveEvent = FsmEvent.GetFsmEvent("MOVED"), CheckEvent = FsmEvent.GetFsmEvent("CHECK") };
        var fsm = SwingScene.Fsm("Calibration", ("Calibrate", cal), ("Done", null));
        fsm.Fsm.SetState("Calibrate");
        bool done = SwingScene.Until(() => fsm.ActiveStateName == "Done", 5);
        stop();

        Assert.True(done, "state " + fsm.ActiveStateName);
        float xz = Mathf.Atan2(0.1f, 0.64f) * Mathf.Rad2Deg;
        Assert.Equal(xz * 0.6f, s.Curve.Calibration_Coe, 2);
        Assert.Equal(xz * 0.6f, PlayerPrefs.GetFloat(SwingCurve.CALIBRATIONCOE), 2);
        Assert.Equal(1, PlayerPrefs.GetInt(SwingCurve.CALIBRATIONFLAG));
        Assert.Equal((xz * 0.6f).ToString("N2"), debug.GetComponent<Text>().text);
        Assert.False(s.Curve.onAddress);
    }

    [Fact]
    public void AppCalibrationWithoutADebugTextStillFinishesAndStopsTheData()
    {
        var s = Scene(true);
        s.Sampling(SwingScene.Address(0.1f), out Action stop);
        var cal = new AppCalibration { Cabration_Timer = new FsmInt { Value = 10 }, DebugText = new FsmOwnerDefault(),
            MoveEvent = FsmEvent.GetFsmEvent("MOVED"), CheckEvent = FsmEvent.GetFsmEvent("CHECK") };
        var fsm = SwingScene.Fsm("Calibration", ("Calibrate", cal), ("Done", null));
        fsm.Fsm.SetState("Calibrate");
        bool done = SwingScene.Until(() => fsm.ActiveStateName == "Done", 5);
        stop();
        Assert.True(done, "state " + fsm.ActiveStateName);
        Assert.False(s.Curve.onAddress);
    }

    [Fact]
    public void AppCalibrationRefusesAClubTurnedMoreThan30Degrees()
    {
        var s = Scene(true);
        s.Sampling(SwingScene.Address(0.5f), out Action stop);         // atan(0.5/0.64) = 38°
        var cal = new AppCalibration { Cabration_Timer = new FsmInt { Value = 10 }, DebugText = new FsmOwnerDefault(),
            MoveEvent = FsmEvent.GetFsmEvent("MOVED"), CheckEvent = FsmEvent.GetFsmEvent("CHECK") };
        var fsm = SwingScene.Fsm("Calibration", ("Calibrate", cal));
        fsm.Fsm.AddState("Check");
        fsm.Fsm.AddTransition("Calibrate", "CHECK", "Check");
        fsm.Fsm.SetState("Calibrate");
        bool refused = SwingScene.Until(() => fsm.ActiveStateName == "Check", 5);
        stop();
        Assert.True(refused, "state " + fsm.ActiveStateName);
        Assert.Equal(0f, PlayerPrefs.GetFloat(SwingCurve.CALIBRATIONCOE));
    }

    [Fact]
    public void AddressChecksStoreTheAddressAngleAndCalibrateOnASteadyClub()
    {
        var s = Scene(true);
        s.Sampling(SwingScene.Address(0.05f), out Action stop);
        var yz = new YzAngleCheck { FinishEvent = FsmEvent.GetFsmEvent("FINISHED"), ErrorEvent = FsmEvent.GetFsmEvent("ERROR") };
        var address = new AddressAngleCheck
        {
            SwingInfoOBJ = new FsmObject { Value = s.Info }, swingcurveOBJ = new FsmObject { Value = s.Geometry },
            AddresSliderOBJ = new FsmGameObject { Value = new GameObject("AddressSlider") }, rotateOBJ = new FsmGameObject { Value = new GameObject("Rotate") },
            YZ_sliderOBJ = new FsmObject { Value = SwingScene.AngleSlider("YZ") }, XZ_sliderOBJ = new FsmObject { Value = SwingScene.AngleSlider("XZ") },
            TimerImage = new FsmObject { Value = new GameObject("Timer").AddComponent<Image>() },
            YZ_Range_Min = new FsmFloat { Value = 30f }, YZ_Range_Max = new FsmFloat { Value = 70f },
            XZ_Range_Min = new FsmFloat { Value = -20f }, XZ_Range_Max = new FsmFloat { Value = 20f },
            angleTolerance = new FsmFloat { Value = 3f }, AddressTrycount = new FsmInt { Value = 50 },
            sendEvent = FsmEvent.GetFsmEvent("TIMEOUT"), fastSwingEvent = FsmEvent.GetFsmEvent("FAST"),
        };
        var lift = new startAngleCheck { liftTolerance = new FsmFloat { Value = 20f }, ClubLiftEvent = FsmEvent.GetFsmEvent("LIFT") };
        s.Curve.onAddress = true;
        var fsm = SwingScene.Fsm("Address", ("Yz", yz), ("Address", address), ("Lift", lift), ("Ready", null));
        fsm.Fsm.SetState("Yz");
        bool ready = SwingScene.Until(() => fsm.ActiveStateName == "Ready", 6);
        stop();

        Assert.True(ready, "state " + fsm.ActiveStateName);
        float yzAngle = Mathf.Atan2(0.77f, 0.64f) * Mathf.Rad2Deg;
        Assert.Equal(yzAngle, s.Record.saveAddressClubX, 1);
        Assert.Equal(yzAngle, s.Info.AddressAngle, 1);
        Assert.Equal(Mathf.Atan2(0.05f, 0.64f) * Mathf.Rad2Deg, s.Analyser.AddressXZAngle, 1);
        Assert.Equal(yzAngle, ((Slider)address.YZ_sliderOBJ.Value).value, 1);
    }

    [Fact]
    public void StartAngleCheckSendsTheLiftEventForALiftedClub()
    {
        var s = Scene(true);
        s.Sampling(new[] { 0f, 0f, 0f, 1f, SwingScene.Dt, 0f, 0.1f, 0.99f, 0f, 0f, 0f }, out Action stop);   // YZ 6°
        var lift = new startAngleCheck { liftTolerance = new FsmFloat { Value = 20f }, ClubLiftEvent = FsmEvent.GetFsmEvent("LIFT") };
        var fsm = SwingScene.Fsm("Lift", ("Lift", lift), ("Ready", null));
        fsm.Fsm.AddState("Lifted");
        fsm.Fsm.AddTransition("Lift", "LIFT", "Lifted");
        fsm.Fsm.SetState("Lift");
        bool lifted = SwingScene.Until(() => fsm.ActiveStateName == "Lifted", 3);
        stop();
        Assert.True(lifted, "state " + fsm.ActiveStateName);
    }
}
