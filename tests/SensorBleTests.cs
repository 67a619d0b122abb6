// The club sensor's BLE half: connect, data on/off with the response check, the packet stream into
// QtManager's samples, the packet parse and frame-loss rules, and the AHRS filter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HutongGames.PlayMaker;
using TalvaTo;
using UnityEngine;
using Xunit;

/// <summary>
/// Base for the sensor tests: the constructor and Dispose both clear every CLUB_SENSOR_* setting
/// listed below, so a drop rate, hand or off switch set in one test never reaches the next.
/// </summary>
public abstract class SensorTestBase : EngineTest
{
    /// <summary>
    /// The address every test connects to; connecting must store it as the UUID_Universal
    /// preference and as UUID_UniversalClub.
    /// </summary>
    protected const string ClubAddress = "D4:36:39:A1:00:01";
    static readonly string[] Settings = { "CLUB_SENSOR_FILE", "CLUB_SENSOR_NAME", "CLUB_SENSOR_ADDRESS", "CLUB_SENSOR_HAND",
                                          "CLUB_SENSOR_CLUB", "CLUB_SENSOR_DROP", "CLUB_SENSOR_OFF" };

    protected SensorTestBase()
    {
        foreach (string s in Settings) Environment.SetEnvironmentVariable(s, null);
    }

    public override void Dispose()
    {
        foreach (string s in Settings) Environment.SetEnvironmentVariable(s, null);
        base.Dispose();
    }

    /// <summary>The "Bluetooth" object as the scene holds it: BLEManager (its AsyncServer beside it) and QtManager.</summary>
    protected static BLEManager MakeBluetooth()
    {
        var go = new GameObject("BLEManager") { tag = "Bluetooth" };
        go.AddComponent<AsyncServer>();
        var ble = go.AddComponent<BLEManager>();
        new GameObject("QtManager").AddComponent<QtManager>();
        return ble;
    }

    /// <summary>
    /// Builds the Bluetooth objects and connects to ClubAddress, failing the test unless Connected
    /// turns true within 120 frames.
    /// </summary>
    protected static BLEManager Connected()
    {
        BLEManager ble = MakeBluetooth();
        ble.StartConnect(null, "TalvaTo-WE2", ClubAddress);
        Assert.True(Engine.RunUntil(() => ble.Connected, 120));
        return ble;
    }

}

public class SensorBleTests : SensorTestBase
{
    /// <summary>
    /// Builds a named PlayMakerFSM and adds the given states with their actions in order; callers
    /// add the transitions.
    /// </summary>
    static PlayMakerFSM Fsm(string name, params (string state, FsmStateAction[] actions)[] states)
    {
        var go = new GameObject(name);
        var fsm = go.AddComponent<PlayMakerFSM>();
        fsm.FsmName = name;
        foreach (var (state, actions) in states) fsm.Fsm.AddState(state, actions);
        return fsm;
    }

    [Fact]
    public void ConnectingSubscribesRegistersTheClubAndReadsItsPing()
    {
        BLEManager ble = MakeBluetooth();
        // Set before StartConnect; after the ping the device must report the left hand.
        Environment.SetEnvironmentVariable("CLUB_SENSOR_HAND", "left");
        ble.StartConnect(null, "TalvaTo-WE2", ClubAddress);
        // IsWinConnecting is true straight after the call, before any frame runs.
        Assert.True(ble.IsWinConnecting);
        Assert.True(Engine.RunUntil(() => ble.Connected, 120));
        Assert.True(ble.Subscribed);
        Assert.False(ble.isDisconnecting);
        Assert.Equal(ClubAddress, PlayerPrefs.GetString("UUID_Universal", ""));
        Assert.Equal(ClubAddress, ble.UUID_UniversalClub);
        Assert.Equal("", ble.UUID_Putter);

        // Ten more frames let the ping arrive, which sets pingCheck, the hand and the battery
        // level.
        Engine.Run(10);
        Assert.True(ble.asyncServer.pingCheck);
        Assert.Equal((int)HandType.Left, ble.Device.Hand);
        Assert.Equal(87, ble.battery);
        Assert.True(ble.lastDataTickCount >= ble.connectTickCount);   // the scanner's no-data watchdog stays quiet
    }

    [Fact]
    public void APingOfTwoBytesIsReadWithoutAClubInfo()
    {
        var server = new GameObject("Bluetooth").AddComponent<AsyncServer>();
        // The length argument matches the two-byte array: the ping command and one zero byte.
        server.NewPing(new byte[] { BLEDataParser.CMD_PING, 0 }, 2);
        Assert.False(server.pingCheck);
    }

    [Fact]
    public void ConnectingToNoSensorFailsAfterTheTimeout()
    {
        Environment.SetEnvironmentVariable("CLUB_SENSOR_OFF", "1");
        BLEManager ble = MakeBluetooth();
        bool failed = false;
        ble.Events.OnBLEConnectFailed += () => failed = true;
        ble.StartConnect(null, "TalvaTo-WE2", ClubAddress);
        // At 60 frames a second, as the 1 s comment below counts, the attempt is still running
        // after 4 s and has failed by 6 s, so the timeout falls between the two.
        Engine.Run(4 * 60);
        Assert.True(ble.IsWinConnecting);
        Engine.Run(2 * 60);
        Assert.True(failed);
        Assert.False(ble.IsWinConnecting);
        Assert.False(ble.Connected);
    }

    [Fact]
    public void DataOnStreamsThroughQtManagerAndDataOffStopsIt()
    {
        BLEManager ble = Connected();
        // NO REPLY is the event given for a missing answer; reaching Streaming instead means the
        // request finished.
        var on = new DataOnRequest { bleManagerOBJ = new FsmObject { Value = ble }, sendEvent = FsmEvent.GetFsmEvent("NO REPLY") };
        var off = new DataOffRequest { bleManagerOBJ = new FsmObject { Value = ble } };
        PlayMakerFSM fsm = Fsm("Data Request", ("On", new FsmStateAction[] { on }), ("Streaming", new FsmStateAction[0]),
                               ("Off", new FsmStateAction[] { off }), ("Idle", new FsmStateAction[0]), ("No Reply", new FsmStateAction[0]));
        fsm.Fsm.AddTransition("On", "FINISHED", "Streaming");
        fsm.Fsm.AddTransition("On", "NO REPLY", "No Reply");
        fsm.Fsm.AddTransition("Streaming", "STOP", "Off");
        fsm.Fsm.AddTransition("Off", "FINISHED", "Idle");

        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Streaming", 60));
        Assert.True(ble.DataOn);
        // Starts the sampling that fills quats1; processing must be true right after.
        QtManager.instance.taskTester1();
        Assert.True(ble.processing);
        Engine.Run(60);                                   // 1 s of a club at rest: 250 samples
        // Takes the 200th of the 250 samples one second gives at 0.004 s each (250 × 0.004 = 1 s).
        float[] sample = WaitForSample(200);
        Assert.Equal(11, sample.Length);
        Assert.Equal(0.004f, sample[4], 4);              // interval in seconds
        Assert.Equal(1f, sample[7], 3);                   // accel z: 1 g at rest
        Assert.Equal(0f, sample[8], 4);                   // no rotation
        Assert.Equal(1f, ble.addressAccelZ, 3);           // the address accel came with data on

        fsm.Fsm.Event("STOP");
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Idle", 60));
        Assert.False(ble.DataOn);
        int sent = ClubSensor.PacketsSent;
        Engine.Run(30);
        // The packet count stays put over 30 more frames, so the sensor stopped sending.
        Assert.Equal(sent, ClubSensor.PacketsSent);
        ble.processing = false;
    }

    /// <summary>
    /// Polls quats1 up to 400 times with 5 ms sleeps and returns the sample at position atLeast − 1
    /// from the oldest, e.g. atLeast 200 gives the 200th queued; each read, and the failure
    /// message, holds a lock on the queue itself.
    /// </summary>
    static float[] WaitForSample(int atLeast)
    {
        Queue<float[]> q = QtManager.instance.quats1;
        for (int i = 0; i < 400; i++)
        {
            lock (q) { if (q.Count >= atLeast) return q.ToArray()[atLeast - 1]; }
            Thread.Sleep(5);
        }
        lock (q) throw new Xunit.Sdk.XunitException($"only {q.Count} samples");
    }

    [Fact]
    public void DataOnRequestWithoutAReplyGivesUpAfterThreeTries()
    {
        BLEManager ble = MakeBluetooth();                 // nothing connected: requests go nowhere
        var on = new DataOnRequest { bleManagerOBJ = new FsmObject { Value = ble }, sendEvent = FsmEvent.GetFsmEvent("NO REPLY") };
        PlayMakerFSM fsm = Fsm("Data Request", ("On", new FsmStateAction[] { on }), ("Streaming", new FsmStateAction[0]), ("No Reply", new FsmStateAction[0]));
        fsm.Fsm.AddTransition("On", "FINISHED", "Streaming");
        fsm.Fsm.AddTransition("On", "NO REPLY", "No Reply");
        // Still in On after 5 s; the give-up must come within the next 2 s, between 5 and 7 s
        // after entry.
        Engine.Run(5 * 60);
        Assert.Equal("On", fsm.ActiveStateName);
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "No Reply", 2 * 60));
    }

    [Fact]
    public void AButtonDataRequestEnteredAgainWaitsItsOwnThreeTries()
    {
        BLEManager ble = MakeBluetooth();                 // nothing connected: requests go nowhere
        var on = new DataOnRequestButton { bleManagerOBJ = new FsmObject { Value = ble }, sendEvent = FsmEvent.GetFsmEvent("NO REPLY") };
        PlayMakerFSM fsm = Fsm("Data Request", ("On", new FsmStateAction[] { on }), ("Idle", new FsmStateAction[0]), ("No Reply", new FsmStateAction[0]));
        fsm.Fsm.AddTransition("On", "NO REPLY", "No Reply");
        fsm.Fsm.AddTransition("On", "CANCEL", "Idle");
        fsm.Fsm.AddTransition("Idle", "RETRY", "On");
        // Three seconds into the first entry the state is left and entered again, which must start
        // a fresh count.
        Engine.Run(3 * 60);
        fsm.Fsm.Event("CANCEL");
        fsm.Fsm.Event("RETRY");
        Engine.Run(4 * 60);                               // the first entry's 6 s are over
        // Seven seconds after the first entry but four after the second, the action still waits,
        // so the re-entry did not keep the earlier time; No Reply is then due within 3 s more.
        Assert.Equal("On", fsm.ActiveStateName);
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "No Reply", 3 * 60));
    }

    [Fact]
    public void TheResultLedHoldDelaysTheNextDataRequest()
    {
        BLEManager ble = Connected();
        // With the delegate saying no, a judge LED request gives red; the finally resets it to
        // null, after which the same request gives blue.
        BLEManager.ResultLedBlueAllowed = () => false;    // the carry rule says no
        try
        {
            ble.RequestJudgeLed(true);
            Engine.Run(3);
            Assert.Equal(BLEManager.LED_RED, ClubSensor.Led);
        }
        finally { BLEManager.ResultLedBlueAllowed = null; }
        ble.RequestJudgeLed(true);
        Engine.Run(3);
        Assert.Equal(BLEManager.LED_BLUE, ClubSensor.Led);

        var on = new DataOnRequestPutting { bleManagerOBJ = new FsmObject { Value = ble }, sendEvent = FsmEvent.GetFsmEvent("NO REPLY") };
        PlayMakerFSM fsm = Fsm("Data Request", ("On", new FsmStateAction[] { on }), ("Streaming", new FsmStateAction[0]));
        fsm.Fsm.AddTransition("On", "FINISHED", "Streaming");
        Engine.Run(90);                                   // 1.5 s: the LED still holds, no request yet
        Assert.Equal(0, ClubSensor.DataMode);
        // The putting request thus goes out between 1.5 and 2.5 s after the blue LED, sets the
        // putting mode and switches the LED off.
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Streaming", 60));
        Assert.Equal(BLEManager.MODE_PUTTING, ClubSensor.DataMode);
        Assert.Equal(BLEManager.LED_OFF, ClubSensor.Led);
    }

    [Fact]
    public void ResponseCheckSaysTrueForALiveClubAndFalseForNone()
    {
        BLEManager ble = Connected();
        var check = new ResponseCheck { BLEManagerOBJ = new FsmObject { Value = ble }, sendTrue = FsmEvent.GetFsmEvent("TRUE"), sendFalse = FsmEvent.GetFsmEvent("FALSE") };
        PlayMakerFSM fsm = Fsm("Check", ("Check", new FsmStateAction[] { check }), ("Alive", new FsmStateAction[0]), ("Dead", new FsmStateAction[0]));
        fsm.Fsm.AddTransition("Check", "TRUE", "Alive");
        fsm.Fsm.AddTransition("Check", "FALSE", "Dead");
        fsm.Fsm.AddTransition("Alive", "AGAIN", "Check");
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Alive", 60));
        Engine.Run(5);
        Assert.Equal(0, ClubSensor.DataMode);            // the check turns data off again

        // After the disconnect the transport must drop within 30 frames; AGAIN re-enters Check,
        // which must now end in Dead.
        ble.Disconnect();
        Assert.True(Engine.RunUntil(() => !ble.IsWinTransportConnected, 30));
        fsm.Fsm.Event("AGAIN");
        Assert.True(Engine.RunUntil(() => fsm.ActiveStateName == "Dead", 60));
    }

    // ---- packet parse and frame loss (BLEDataParser) ----

    static byte[] Packet124(short frame, short ax)
    {
        // A 124-byte data packet: command and length bytes, ten 12-byte samples from byte 2 (2 +
        // 10 × 12 = 122), then the frame number big-endian in bytes 122 and 123.
        var p = new byte[124];
        p[0] = BLEDataParser.CMD_DATA; p[1] = 124;
        // In each sample the first value (ax) is written high byte first, and the value at sample
        // offset 10 is 0x0102.
        for (int f = 0; f < 10; f++) { p[2 + f * 12] = (byte)(ax >> 8); p[3 + f * 12] = (byte)ax; p[12 + f * 12] = 0x01; p[13 + f * 12] = 0x02; }
        p[122] = (byte)(frame >> 8); p[123] = (byte)frame;
        return p;
    }

    [Fact]
    public void PacketParseReadsTenBigEndianSamplesAndCountsLostFramesOnlyWhileChecking()
    {
        var q = new Queue<short[]>();
        var parser = new BLEDataParser(q);
        // Each sample comes out as a short array: the six 16-bit values, the frame number at index
        // 6, and the 5f argument at index 9; here ax −2, 0x0102 at index 5 and frame 1.
        parser.Parse(Packet124(1, -2), 5f, true, true);
        Assert.Equal(10, q.Count);
        short[] s = q.Dequeue();
        Assert.Equal(-2, s[0]);
        Assert.Equal(0x0102, s[5]);
        Assert.Equal(1, s[6]);
        Assert.Equal(5, s[9]);
        Assert.Equal(0, parser.IntervalCount);            // not checking: gaps are not counted

        parser.SetConnectionFrameCheck(true);
        parser.Parse(Packet124(2, 0), 5f, true, true);
        parser.Parse(Packet124(6, 0), 5f, true, true);    // 3, 4, 5 lost
        // The jump from frame 2 to 6 adds the three missing numbers; FrameCount counts the two
        // packets parsed while checking, 2 × 10 = 20.
        Assert.Equal(3, parser.IntervalCount);
        Assert.Equal(20, parser.FrameCount);               // per sample

        q.Clear();
        parser.Parse(Packet124(7, 0), 5f, false, true);    // reception off: nothing queued
        Assert.Empty(q);

        bool gyroSat = false;
        parser.OnSaturationDetected += (g, a) => gyroSat = g;
        byte[] sat = Packet124(8, 0);
        sat[12 + 9 * 12] = 0x7F; sat[13 + 9 * 12] = 0xFF;   // last sample's gyro z at full scale
        // 0x7FFF is 32767, the largest positive short.
        parser.Parse(sat, 5f, true, true);
        Assert.True(gyroSat);
    }

    [Fact]
    public void APoorLinkShowsAsLostFramesInTheConnectionCheck()
    {
        Environment.SetEnvironmentVariable("CLUB_SENSOR_DROP", "5");
        BLEManager ble = Connected();
        ble.RequestDataOn();
        Engine.Run(5);
        // Checking starts only after data is flowing, so the 60 measured frames hold a steady
        // stream.
        ble.ConnectionFrameCheck = true;
        Engine.Run(60);                                   // 25 packets of 10 samples, every 5th lost
        ble.ConnectionFrameCheck = false;
        Assert.Equal(0x600D, ble.preframe);               // the current firmware's mark: counted by samples
        // 25 packets with every fifth lost leaves 20 received, and 20 × 10 = 200 samples counted.
        Assert.Equal(200, ble.FrameCount);
        Assert.True(ble.frameCheckStart);
    }

    // ---- AHRS (QtManager.MadgwickAHRSupdateIMU) ----

    [Fact]
    public void MadgwickIntegratesTheGyroAndPullsTowardsGravity()
    {
        var qt = new GameObject("QtManager").AddComponent<QtManager>();

        // 90 °/s about z for 1 s with no accel: a quarter turn about z
        Quaternion q = Quaternion.identity;
        Vector3 w = new Vector3(0f, 0f, 90f * Mathf.Deg2Rad);
        // 200 steps of 0.005 s make 1 s, so 90 °/s turns 90°.
        for (int i = 0; i < 200; i++) q = qt.MadgwickAHRSupdateIMU(w, Vector3.zero, 0.005f, q);
        Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, q), 0);
        // A quarter turn about z has z = sin(45°) ≈ 0.707, checked to 2 places.
        Assert.Equal(Mathf.Sin(45f * Mathf.Deg2Rad), q.z, 2);

        // at rest, tilted 30° about x: the estimate settles where gravity (0, 0, 1) in the earth frame
        // reads as the measured accel in the sensor frame
        Vector3 accel = new Vector3(0f, Mathf.Sin(30f * Mathf.Deg2Rad), Mathf.Cos(30f * Mathf.Deg2Rad));
        q = Quaternion.identity;
        // 4000 steps of 0.005 s give 20 s with zero gyro for the accel term to settle.
        for (int i = 0; i < 4000; i++) q = qt.MadgwickAHRSupdateIMU(Vector3.zero, accel, 0.005f, q);
        float qw = q.w, qx = q.x, qy = q.y, qz = q.z;
        // The earth-frame vertical (0, 0, 1) rotated into the sensor frame by q; since accel here
        // has length 1, at convergence the two match directly.
        var g = new Vector3(2f * (qx * qz - qw * qy), 2f * (qw * qx + qy * qz), qw * qw - qx * qx - qy * qy + qz * qz);
        Assert.Equal(accel.y, g.y, 2);
        Assert.Equal(accel.z, g.z, 2);
        Assert.Equal(30f, Quaternion.Angle(Quaternion.identity, q), 0);
    }
}
