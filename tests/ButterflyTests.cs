// Butterflies: the director booted with the game spawns them over the avatar at the main menu (longer for a
// premium member) and on each new hole.
using System;
using System.Reflection;
using DynamoDB;
using HutongGames.PlayMaker;
using UMA.CharacterSystem;
using UnityEngine;
using Xunit;

public class ButterflyTests : EngineTest
{
    const string Uid = "uid-butterfly-01";

    public ButterflyTests()
    {
        GameServer.Start();
        GameServer.Reset();
        // The director's once-per-app main-menu welcome and its cooldown start fresh, as in a new app.
        typeof(ButterflyDirector).GetField("_mainMenuShown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(ButterflyDirector).GetField("_lastWelcomeAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -999f);
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmBool("isPremiumUser"));
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmBool("isGIS"));
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmGameObject("holepoint"));
    }

    // The scene: the signed-in account, the DB manager (its premium look-up answered) and the UMA avatar.
    static DynamicCharacterAvatar Scene()
    {
        var go = new GameObject("FbManager");
        go.SetActive(false);
        FbManager fb = go.AddComponent<FbManager>();
        fb.settingManager = new GameObject("SettingManager");
        go.SetActive(true);
        fb.uid = Uid;
        fb.fbTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
        ddbManager db = new GameObject("DB Manager").AddComponent<ddbManager>();
        Engine.RunUntil(() => db.premiumLoaded || db.premiumFailed, 900);

        var player = new GameObject("PlayerClub");
        var av = new GameObject("UMA_avatar");
        av.transform.SetParent(player.transform, false);
        var anim = av.AddComponent<Animator>();
        anim.runtimeAnimatorController = new RuntimeAnimatorController { name = "SwingAnimation" };
        var uma = av.AddComponent<DynamicCharacterAvatar>();
        Engine.Frame();                                   // the director finds the avatar
        uma.BuildCharacter();                             // its mesh is made
        return uma;
    }

    static ButterflyEffect[] Effects() => UnityEngine.Object.FindObjectsOfType<ButterflyEffect>();

    [Fact]
    public void MainMenuWelcomeIsOneButterflyForThreeSeconds()
    {
        Engine.Boot(typeof(ButterflyDirector).Assembly);
        Scene();
        Assert.True(Engine.RunUntil(() => Effects().Length > 0, 60 * 8));
        Assert.Single(Effects());
        Assert.Equal(1, Effects()[0].count);
        Assert.Equal(4.5f, Effects()[0].maxLifetime, 3);  // 3 s + 1.5 s fade
        Engine.Run(60 * 5);
        Assert.Empty(Effects());                          // gone after its lifetime
        Engine.Run(60 * 10);
        Assert.Empty(Effects());                          // once per app
    }

    [Fact]
    public void MainMenuWelcomeRunsSixSecondsForAPremiumMember()
    {
        GameServer.GrantPremiumForTest(Uid, DateTime.UtcNow.AddDays(30));
        Engine.Boot(typeof(ButterflyDirector).Assembly);
        Scene();
        Assert.True(Engine.RunUntil(() => Effects().Length > 0, 60 * 8));
        Assert.Equal(7.5f, Effects()[0].maxLifetime, 3);  // 6 s + 1.5 s fade
    }

    [Fact]
    public void ANewHoleBringsTwoButterfliesAndAGisCourseThree()
    {
        Engine.Boot(typeof(ButterflyDirector).Assembly);
        Scene();
        var hole = new GameObject("HolePoint");
        PlayMakerGlobals.Instance.Variables.FindFsmGameObject("holepoint").Value = hole;
        var ball = new GameObject("GolfBall");
        ball.transform.position = new Vector3(0f, 0f, -300f);
        PlayMakerGlobals.Instance.Variables.FindFsmBool("isGIS").Value = true;

        Assert.True(Engine.RunUntil(() => Effects().Length > 0, 60 * 4));
        Assert.Equal(3, Effects()[0].count);              // first hole of a GIS course: the swarm
        Engine.Run(60 * 9);                               // it flies off and the director is free again
        Assert.Empty(Effects());

        ball.transform.position = new Vector3(0f, 0f, -20f);   // holed out near the pin
        Engine.Run(60 * 2);
        Assert.Empty(Effects());
        ball.transform.position = new Vector3(0f, 0f, -400f);  // next tee: the distance jumps
        Assert.True(Engine.RunUntil(() => Effects().Length > 0, 60 * 3));
        Assert.Equal(2, Effects()[0].count);
        Assert.Equal(6.9f, Effects()[0].maxLifetime, 3);
    }
}
