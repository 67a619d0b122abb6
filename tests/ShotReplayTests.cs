// The shot and the replay after a recorded swing (needs the swing cycle in the build; tests/Tests.csproj leaves it
// out until then, with SwingTests.cs whose SwingScene it builds on): SwingAnalyser launches the ball, MagnusPhysics
// flies it; SwingMapper replays the swing and the replay fixes (self-booted) act on it.
using System;
using System.Linq;
using System.Threading;
using HutongGames.PlayMaker;
using TalvaTo;
using TalvaTo.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShotReplayTests : EngineTest
{
    SwingScene scene;

    public override void Dispose()
    {
        scene?.Stop();
        foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (t != null && t.parent == null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        Thread.Sleep(10);
        base.Dispose();
    }

    // What the scene's Ball Manager FSM does on "Ball Move": the ball takes the club's loft and launches.
    class LaunchBall : FsmStateAction
    {
        public MagnusPhysics ball;
        public override void OnEnter()
        {
            ball.loftAngle = PlayerClub.instance.defaultClub.attack;
            ball.MakeVariableFromGolfVariable();
            ball.StartShot();
            Finish();
        }
    }

    MagnusPhysics Ball()
    {
        var ballGo = GameObject.Find("GolfBall");
        var mp = ballGo.GetComponent<MagnusPhysics>();
        mp.fbManager_ = GameObject.Find("FbManager").GetComponent<FbManager>();
        ballGo.transform.position = new Vector3(0, 0.03f, 0);
        var col = ballGo.GetComponent<SphereCollider>() ?? ballGo.AddComponent<SphereCollider>();
        col.radius = 0.02135f;
        mp.balldirection_x_Parameter = mp.balldirection_y_Parameter = mp.balldirection_z_Parameter = 1f;
        var ground = new GameObject("Fairway") { tag = "Fairway" };
        ground.transform.position = new Vector3(0, -0.5f, 300);
        ground.AddComponent<BoxCollider>().size = new Vector3(600, 1, 1000);
        return mp;
    }

    [Fact]
    public void SwingAnalyser_turns_the_recorded_swing_into_a_shot_that_lands()
    {
        scene = new SwingScene(true);
        MagnusPhysics mp = Ball();
        scene.BallManager.Fsm.AddState("Ball Move", new LaunchBall { ball = mp });
        scene.BallManager.Fsm.AddGlobalTransition("Ball Move", "Ball Move");
        // The sensor stand-in's synthetic swing comes back to impact about 30° off its address lie; the difficulty
        // table (a scene value) is widened so that its shot passes the impact-angle gate.
        PlayerInfo.instance.Casual.impactAngleGapParameter = 40f;
        scene.Analyser.ballspeedParameter = 7.5f;   // the range's speed tuning: this swing reads about 90 mph
        scene.PlayerClub.defaultClub.attack = 30f;   // the 7-iron's loft from the club table
        scene.RecordSwing(SwingScene.SensorFile(DataRoot, true, 0f, 0f, 1f));
        Assert.Equal("Ball Move", scene.BallManager.ActiveStateName);
        Assert.True(mp.clubHeadSpeed > 0f);
        Assert.True(Engine.RunUntil(() => mp.fbManager_.Landing_Ball, 60 * 30), $"the ball never landed: {mp.transform.position} v {mp.rb.linearVelocity} speed {mp.clubHeadSpeed} started {mp.StartedShoot}");
        Assert.True(mp.transform.position.z > 20f, "carry " + mp.transform.position);
    }

    static GameObject Path(string path, bool active = true)
    {
        Transform parent = null;
        GameObject go = null;
        foreach (string name in path.Split('/'))
        {
            Transform found = parent != null ? parent.Find(name) : GameObject.Find(name)?.transform;
            go = found != null ? found.gameObject : new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            parent = go.transform;
        }
        go.SetActive(active);
        return go;
    }

    [Fact]
    public void SwingMapper_replays_the_swing_and_the_replay_fixes_act_on_it()
    {
        Engine.Boot(typeof(SwingMapper).Assembly);   // the fixes make their own hidden holders
        Assert.NotNull(GameObject.Find("ReplayImpactContact"));
        Assert.NotNull(GameObject.Find("ImpactSpark"));
        Assert.NotNull(GameObject.Find("RecordReplayTrail"));
        Assert.NotNull(GameObject.Find("ClubTopLimit"));
        Assert.NotNull(GameObject.Find("ReplayTrailLateTick"));

        scene = new SwingScene(true);
        var head = new GameObject("Head");
        head.transform.SetParent(scene.ClubObj.transform, false);
        head.transform.localPosition = new Vector3(0f, -1f, 0.05f);
        GameObject spark = Path("Environment/FieldPlay/Spark", false);
        Path("UIManager/AnalysisUI/CamPanel/AnalysisLoadPanel");
        var ball = GameObject.Find("GolfBall");
        ball.transform.position = new Vector3(0.1f, 0.02f, 0.9f);
        ball.GetComponent<Rigidbody>().isKinematic = true;   // on the tee
        scene.RecordSwing(SwingScene.SensorFile(DataRoot, true, 0f, 0f, 1f));
        SwingCurve sc = scene.Curve;
        Assert.True(sc.dataEnabled);

        int snapped = ReplayImpactContact.SnappedFrames, fired = ImpactSpark.Fired;
        var poseTimes = new System.Collections.Generic.List<float>();
        scene.Mapper.ReplayShot = true;
        scene.Mapper.ReplayEnd = false;
        scene.Mapper.ReplayStart();
        Assert.True(scene.Mapper.isReplaying);
        Assert.True(Engine.RunUntil(() =>
        {
            if (ReplayImpactContact.PoseTimeFrame == Time.frameCount) poseTimes.Add(ReplayImpactContact.PoseTime);
            return !scene.Mapper.isReplaying;
        }, 60 * 10));
        Assert.True(PlayMakerGlobals.Instance.Variables.FindFsmBool("ReplayEnd").Value);

        // the contact: back at the address roll after the top, posed on its own frame
        Assert.InRange(ReplayImpactContact.ContactT, sc.topTime, sc.totalTime);
        Assert.Equal(sc.impactT, ReplayImpactContact.ContactT, 1);
        Assert.Equal(snapped + 1, ReplayImpactContact.SnappedFrames);
        Assert.Contains(ReplayImpactContact.ContactT, poseTimes);
        Assert.True(ReplayImpactContact.HasAddressBall);
        Assert.Equal(ball.transform.position, ReplayImpactContact.AddressBall);
        // the spark at impact, once
        Assert.Equal(fired + 1, ImpactSpark.Fired);
        Assert.True(spark.activeSelf);
        Assert.Equal("replay", ImpactSpark.LastFireBy);
        // the trail: green up to the top, red after it
        var trail = GameObject.Find("RecordReplayTrail_Up")?.GetComponent<LineRenderer>();
        var red = GameObject.Find("RecordReplayTrail_Down")?.GetComponent<LineRenderer>();
        Assert.NotNull(trail);
        Assert.True(trail.positionCount > 5, "green " + trail.positionCount);
        Assert.True(red.positionCount > 2, "red " + red.positionCount);
    }

    // A hand-made swing loaded into the curve: the club turns in its plane (about z; the head hangs 1 m below the
    // grip at address), up past the vertical, dips 20° below the horizontal just after the top (an overswing),
    // comes back down through the address at 1.0 s and finishes.
    static void LoadOverswing(SwingCurve sc)
    {
        (float t, float a)[] keys = { (0f, 0f), (0.6f, -200f), (0.8f, -270f), (0.85f, -290f), (0.9f, -200f), (1.0f, 0f), (1.2f, 60f) };
        sc.AngleList.Clear();
        sc.rollAngles = new AnimationCurve();
        sc.ReplayAngles = new AnimationCurve();
        for (int i = 1; i <= 120; i++)
        {
            float t = i * 0.01f;
            int k = 1;
            while (keys[k].t < t - 1e-5f) k++;
            float a = Mathf.Lerp(keys[k - 1].a, keys[k].a, (t - keys[k - 1].t) / (keys[k].t - keys[k - 1].t));
            sc.AngleList[t] = Quaternion.Euler(0f, 0f, a);
            sc.rollAngles.AddKey(new Keyframe(t, a));
        }
        sc.rollAngles.AddKey(new Keyframe(0f, 0f));
        sc.topTime = 0.8f;
        sc.impactTime = 1.0f;
        SwingScene.Set(sc, "_impactT", 1.0f);   // the analysis's impact time
        sc.totalTime = 1.2f;
        sc.dataEnabled = true;
    }

    [Fact]
    public void ClubTopLimit_holds_up_the_club_dipping_below_the_horizontal_at_the_top_of_the_replay()
    {
        Engine.Boot(typeof(SwingMapper).Assembly);
        scene = new SwingScene(true);
        var head = new GameObject("Head");
        head.transform.SetParent(scene.ClubObj.transform, false);
        head.transform.localPosition = new Vector3(0f, -1f, 0f);
        LoadOverswing(scene.Curve);
        Engine.Run(70);   // the fixes find the mapper (they look once a second)

        int before = ClubTopLimit.LimitedFrames, seen = before;
        float maxRaw = 0f, minRatio = 1f, maxRatio = 0f;
        scene.Mapper.ReplayStart();
        Assert.True(Engine.RunUntil(() =>
        {
            if (ClubTopLimit.LimitedFrames > seen) { seen = ClubTopLimit.LimitedFrames; maxRaw = Mathf.Max(maxRaw, ClubTopLimit.LastRawBelow);
                float r = ClubTopLimit.LastShownBelow / ClubTopLimit.LastRawBelow; minRatio = Mathf.Min(minRatio, r); maxRatio = Mathf.Max(maxRatio, r); }
            return !scene.Mapper.isReplaying;
        }, 60 * 5));
        Assert.True(ClubTopLimit.LimitedFrames > before, "never limited");
        Assert.InRange(maxRaw, 10f, 21f);              // the recorded dip below the horizontal
        // shown held up (at least a fifth kept, the whole of it near impact), never lower than recorded
        Assert.InRange(minRatio, ClubTopLimit.SOFT - 0.001f, 0.9f);
        Assert.True(maxRatio <= 1.0001f);
    }

    [Fact]
    public void DownswingFaceTurn_turns_the_club_face_on_the_way_down_in_the_replay()
    {
        Engine.Boot(typeof(SwingMapper).Assembly);
        scene = new SwingScene(true);
        var head = new GameObject("Head");
        head.transform.SetParent(scene.ClubObj.transform, false);
        head.transform.localPosition = new Vector3(0f, -1f, 0f);
        // the swing's animators: the avatar and the club model (ClubObj) it turns
        var avatar = new GameObject("Avatar");
        var sa = avatar.AddComponent<SwingAnimator>();
        sa.animator = avatar.AddComponent<Animator>();
        sa.ClubAni = scene.ClubObj.AddComponent<Animator>();
        sa.swingCurve = scene.Curve;
        scene.Mapper.largeShotAnimator = sa;
        LoadOverswing(scene.Curve);
        Engine.Run(70);

        int before = DownswingFaceTurn.AppliedFrames;
        float maxDeg = 0f, upDeg = 0f;
        scene.Mapper.ReplayStart();
        Assert.True(Engine.RunUntil(() =>
        {
            if (scene.Mapper._time < scene.Curve.topTime) upDeg = Mathf.Max(upDeg, Mathf.Abs(DownswingFaceTurn.LastDeg));
            maxDeg = Mathf.Max(maxDeg, DownswingFaceTurn.LastDeg);
            return !scene.Mapper.isReplaying;
        }, 60 * 5));
        Assert.True(DownswingFaceTurn.AppliedFrames > before, "never turned");
        Assert.Equal(0f, upDeg);                                  // nothing on the way back
        Assert.InRange(maxDeg, 30f, DownswingFaceTurn.TURN_DEG);   // a right-hander's face turns up to 60°
        // after the replay the model is handed back untouched
        Engine.Run(2);
        Assert.Equal(Quaternion.identity, scene.ClubObj.transform.localRotation);
    }

    // A humanoid avatar (hips, spine, chest, neck, head) for the swing animator, its face looking along +z.
    static SwingAnimator Avatar(SwingScene scene, Vector3 at)
    {
        var avatar = new GameObject("Avatar");
        avatar.transform.position = at;
        Transform parent = avatar.transform;
        var bones = new System.Collections.Generic.List<HumanBone>();
        foreach (var (bone, y) in new[] { ("Hips", 1.0f), ("Spine", 0.15f), ("Chest", 0.15f), ("Neck", 0.2f), ("Head", 0.1f) })
        {
            var b = new GameObject(bone);
            b.transform.SetParent(parent, false);
            b.transform.localPosition = new Vector3(0f, y, 0f);
            parent = b.transform;
            bones.Add(new HumanBone { humanName = bone, boneName = bone });
        }
        var anim = avatar.AddComponent<Animator>();
        anim.avatar = AvatarBuilder.BuildHumanAvatar(avatar, new HumanDescription { human = bones.ToArray() });
        var sa = avatar.AddComponent<SwingAnimator>();
        sa.animator = anim;
        sa.ClubAni = scene.ClubObj.AddComponent<Animator>();
        sa.swingCurve = scene.Curve;
        scene.Mapper.largeShotAnimator = sa;
        return sa;
    }

    [Fact]
    public void ReplayHeadFollow_turns_the_head_after_impact_to_follow_the_ball_down_the_line()
    {
        Engine.Boot(typeof(SwingMapper).Assembly);
        scene = new SwingScene(true);
        var ball = GameObject.Find("GolfBall");
        ball.GetComponent<Rigidbody>().isKinematic = true;
        ball.transform.position = new Vector3(0f, 0.02f, 0.6f);          // in front of the golfer's feet
        SwingAnimator sa = Avatar(scene, Vector3.zero);
        Transform head = sa.animator.GetBoneTransform(HumanBodyBones.Head);
        LoadOverswing(scene.Curve);
        Engine.Run(70);

        float maxW = 0f, wBeforeImpact = 0f;
        scene.Mapper.ReplayStart();
        Assert.True(Engine.RunUntil(() =>
        {
            if (scene.Mapper._time < scene.Curve.impactT) wBeforeImpact = Mathf.Max(wBeforeImpact, ReplayHeadFollow.LastWeight);
            maxW = Mathf.Max(maxW, ReplayHeadFollow.LastWeight);
            return !scene.Mapper.isReplaying;
        }, 60 * 5));
        Assert.Equal(0f, wBeforeImpact);
        Assert.True(maxW > 0.3f, "weight " + maxW);
        // the face turned away from the ball toward the target line
        Vector3 face = head.rotation * Vector3.forward;
        face.y = 0f;
        Assert.True(Vector3.Angle(face, new Vector3(0f, 0f, 1f)) > 20f, "face " + face);
    }

    [Fact]
    public void CoachReplayView_replays_the_shot_behind_the_golfer_when_the_coach_answers_and_holds_its_last_pose()
    {
        Engine.Boot(typeof(SwingMapper).Assembly);   // CoachReplayView makes its own hidden holder
        scene = new SwingScene(true);
        SwingScene.Globals.FindFsmInt("mode").Value = 2;   // the range
        LoadOverswing(scene.Curve);
        // the scene's places it looks up: the avatar, the ball, the back view spot and the app camera
        GameObject avatar = Path("GolfManager/PlayerClub/UMA/UMA_avatar");
        GameObject ball = GameObject.Find("GolfBall");
        ball.transform.SetParent(Path("Environment").transform, false);
        ball.GetComponent<Rigidbody>().isKinematic = true;
        ball.transform.position = new Vector3(0.1f, 0.02f, 0.6f);   // on the tee
        Path("Environment/FieldPlay/OptionView/BackviewPos(Right)").transform.position = new Vector3(0f, 1.5f, -4f);
        var main = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        main.transform.position = new Vector3(0f, 1.6f, -3f);
        // the coaching bubble (Canvas/CoachBubble with its message text), as the UI holds it
        var bubbleGo = Path("Canvas/CoachBubble", false);
        var rt = bubbleGo.AddComponent<RectTransform>();
        var message = new GameObject("Message").AddComponent<Text>();
        message.transform.SetParent(bubbleGo.transform, false);
        var bubble = bubbleGo.AddComponent<CoachBubble>();
        SwingScene.Set(bubble, "bubble", rt);
        SwingScene.Set(bubble, "message", message);
        SwingScene.Set(bubble, "group", bubbleGo.AddComponent<CanvasGroup>());
        bubbleGo.SetActive(true);
        Engine.Run(70);   // it finds the scene (it looks once a second), snapshots the address camera

        // the shot: the ball leaves the tee, the app camera follows it away, then turns to the top view
        ball.transform.position = new Vector3(0f, 0.02f, 60f);
        Engine.Frame();
        main.transform.position = new Vector3(0f, 30f, 40f);
        Engine.Run(2);
        Assert.False(CoachReplayView.Active);
        main.orthographic = true;
        bubble.SayCoaching("Keep your head down through impact.");
        Engine.Frame();
        Assert.True(CoachReplayView.Active, CoachReplayView.LogText);
        Assert.True(scene.Mapper.isReplaying);
        Camera view = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(c => c.name == "CoachReplayView Camera");
        Assert.True(view.enabled);
        Assert.False(view.orthographic);
        Assert.True(view.depth > main.depth);

        // past the swing's end it holds the last pose while the coach still speaks
        Engine.Run((int)(scene.Curve.totalTime * 60f) + 10);
        Assert.True(scene.Mapper.isReplaying);
        Assert.Equal(scene.Mapper.limitedTotalTime - 0.001f, scene.Mapper._time, 4);
        Assert.True(bubble.Speaking);
        // then lets the replay end and hands the view back
        Assert.True(Engine.RunUntil(() => !CoachReplayView.Active, 60 * 10), CoachReplayView.LogText);
        Engine.Frame();
        Assert.False(scene.Mapper.isReplaying);
        Assert.False(view.enabled);
        Assert.False(SwingScene.Globals.FindFsmBool("ReplayEnd").Value);   // the coach's replay is not the shot's
    }

    [Fact]
    public void SwingTopBlend_blends_the_avatar_through_the_top_of_the_replay()
    {
        Engine.Boot(typeof(SwingMapper).Assembly);
        scene = new SwingScene(true);
        SwingAnimator sa = Avatar(scene, Vector3.zero);
        // the avatar's hands (on the chest) and the club mover that holds the club in them
        Transform chest = sa.animator.GetBoneTransform(HumanBodyBones.Chest);
        var bones = new System.Collections.Generic.List<HumanBone>(sa.animator.avatar.humanDescription.human);
        foreach (var (hand, x) in new[] { ("LeftHand", 0.2f), ("RightHand", 0.25f) })
        {
            var h = new GameObject(hand);
            h.transform.SetParent(chest, false);
            h.transform.localPosition = new Vector3(x, -0.3f, 0.3f);
            bones.Add(new HumanBone { humanName = hand, boneName = hand });
        }
        sa.animator.avatar = AvatarBuilder.BuildHumanAvatar(sa.gameObject, new HumanDescription { human = bones.ToArray() });
        var mover = sa.gameObject.AddComponent<ClubMover>();
        mover.mapper = scene.Mapper;
        mover.club = scene.ClubObj.transform;
        mover.leftHand = sa.animator.GetBoneTransform(HumanBodyBones.LeftHand);
        mover.rightHand = sa.animator.GetBoneTransform(HumanBodyBones.RightHand);
        // the swing clip the animators hold ("Swing", 2 s)
        sa.swingClip = new AnimationClip { name = "Swing" };
        sa.swingClip.SetCurve("", typeof(Transform), "localPosition.x", AnimationCurve.Linear(0f, 0f, 2f, 0f));
        LoadOverswing(scene.Curve);
        Engine.Run(70);

        int before = SwingTopBlend.MixedFrames, clamped = SwingTopBlend.ClampedFrames;
        float first = -1f, last = -1f, maxMix = 0f;
        scene.Mapper.ReplayStart();
        Assert.True(Engine.RunUntil(() =>
        {
            if (SwingTopBlend.LastMix >= 0f)
            {
                if (first < 0f) first = scene.Mapper._time;
                last = scene.Mapper._time;
                maxMix = Mathf.Max(maxMix, SwingTopBlend.LastMix);
            }
            return !scene.Mapper.isReplaying;
        }, 60 * 5));
        Assert.True(SwingTopBlend.MixedFrames > before, "never blended");
        Assert.True(SwingTopBlend.ClampedFrames > clamped, "the upswing was never held under the cap");
        float top = scene.Curve.topTime;
        // on the upswing (held under the cap) and through the top, never past its window after the top
        // (the animator stand-in computes no pose, so what shows is that it acted, not the blended bones)
        Assert.True(first < top, "first " + first);
        Assert.InRange(last, top - SwingTopBlend.PRE, top + SwingTopBlend.POST);
        Assert.InRange(maxMix, 0.0001f, 1f);
    }
}
