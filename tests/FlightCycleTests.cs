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
}
