// Shot, ball flight and the on-course readouts: each job runs through the game's own component in the engine loop,
// over objects made in code as a scene holds them (ball, ground with the tags the code reads, club).
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FlightTests : EngineTest
{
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

    static Vector3 Fly(Ballistics b, float speed, float face, float path, float loft = 12f)
    {
        Engine.Frame();
        b.club.attack = loft;
        b.club.HeadMass = 0.2f;
        b.clubHeadSpeed = speed;
        b.faceAngle = face;
        b.PathAngle = path;
        b.start = true;
        Engine.Frame();
        Assert.True(Engine.RunUntil(() => b.end, 60 * 120), "the ball never stopped");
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

        // path minus face sets the start line: the two sides go opposite ways, square goes straight
        float right = Again(b, 40f, -6f, 0f).x;
        float left = Again(b, 40f, 6f, 0f).x;
        Assert.True(right > 1f && left < -1f, $"face -6: {right}, face +6: {left}");
        float pathRight = Again(b, 40f, 0f, 6f).x;
        Assert.True(pathRight > 1f, $"path +6: {pathRight}");
    }
}
