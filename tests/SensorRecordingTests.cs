// The recording start of a swing (InitialRecordingStart) in its FSM state, over the swing scene and the club sensor stand-in:
// a fresh start clears the last swing's data, a Try Again keeps it; both clear the swing flags and fill the empty globals.
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using Xunit;

/// <summary>
/// Dispose stops the scene and destroys every root object, inactive ones included, so objects built
/// in one test do not reach the next.
/// </summary>
public class SensorRecordingTests : SensorTestBase
{
    SwingScene scene;

    public override void Dispose()
    {
        scene?.Stop();
        foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t != null && t.parent == null) Object.DestroyImmediate(t.gameObject);
        base.Dispose();
    }

    /// <summary>
    /// The fsm name is the only difference between the theory's two cases, so it alone picks
    /// clearing or keeping; one frame then runs Start, which must finish into Recording.
    /// </summary>
    PlayMakerFSM Start(string fsmName, InitialRecordingStart action = null)
    {
        var fsm = new GameObject(fsmName).AddComponent<PlayMakerFSM>();
        fsm.FsmName = fsmName;
        fsm.Fsm.Name = fsmName;
        fsm.Fsm.AddState("Start", action ?? scene.DataRequest());
        fsm.Fsm.AddState("Recording");
        fsm.Fsm.AddTransition("Start", "FINISHED", "Recording");
        Engine.Frame();
        return fsm;
    }

    /// <summary>
    /// Sets values a fresh start resets: path angle, address accel X, sound check, the curve's top
    /// flag and ReplayEnd.
    /// </summary>
    void LastSwing()
    {
        scene.Analyser.pathAngle = 12f;
        scene.Ble.addressAccelX = 0.5f;
        scene.Analyser.soundCheck = true;
        scene.Curve.checkTop = true;
        SwingScene.Globals.FindFsmBool("ReplayEnd").Value = true;
    }

    [Theory]
    [InlineData("Recording Start", true)]
    [InlineData("Try Again", false)]
    public void TheRecordingStartClearsTheLastSwingUnlessItIsATryAgain(string fsmName, bool cleared)
    {
        scene = new SwingScene(true);
        // curve and mpu start empty while geometry already holds the Imu, so the asserts show
        // empty globals filled and a set one kept.
        SwingScene.Globals.AddVariable(new FsmObject("curve"));
        SwingScene.Globals.AddVariable(new FsmObject("mpu"));
        SwingScene.Globals.AddVariable(new FsmObject("geometry") { Value = scene.Imu });
        // A Universal child under Recording with an idle Recording Start FSM, which the start must
        // disable.
        var universal = new GameObject("Universal");
        universal.transform.SetParent(scene.Recording.transform, false);
        var waiting = universal.AddComponent<PlayMakerFSM>();
        waiting.FsmName = "Recording Start";
        waiting.Fsm.AddState("Wait");
        LastSwing();

        PlayMakerFSM fsm = Start(fsmName);

        Assert.Equal("Recording", fsm.ActiveStateName);
        Assert.Equal(cleared ? 0f : 12f, scene.Analyser.pathAngle);
        Assert.Equal(cleared ? 0f : 0.5f, scene.Ble.addressAccelX);
        Assert.False(scene.Analyser.soundCheck);
        Assert.False(scene.Curve.checkTop);
        Assert.False(SwingScene.Globals.FindFsmBool("ReplayEnd").Value);
        Assert.Same(scene.Curve, SwingScene.Globals.FindFsmObject("curve").Value);
        Assert.Same(scene.Imu, SwingScene.Globals.FindFsmObject("mpu").Value);
        Assert.Same(scene.Imu, SwingScene.Globals.FindFsmObject("geometry").Value);   // a set global is kept
        Assert.False(waiting.enabled);                                                   // the idle recording start is off
        Assert.False(scene.Ble.processing);                                              // only "Data Request" starts the sampling
    }

    [Fact]
    public void TheRecordingStartGoesOnWithNoSensorManagerSet()
    {
        scene = new SwingScene(true);
        LastSwing();
        InitialRecordingStart start = scene.DataRequest();
        // An FsmObject with no value leaves the action no sensor manager; it must still finish and
        // clear the top flag.
        start.BLEManager = new FsmObject();

        Assert.Equal("Recording", Start("Recording Start", start).ActiveStateName);
        Assert.False(scene.Curve.checkTop);
    }
}
