// Club/stance tweak: IronClubTweak sets the lie angle of ClubPosition per club in play.
using HutongGames.PlayMaker;
using UnityEngine;
using Xunit;

public class ClubTweakTests : EngineTest
{
    static PlayerClub MakePlayerClub()
    {
        var go = new GameObject("PlayerClub");
        go.SetActive(false);
        var pc = go.AddComponent<PlayerClub>();
        for (int i = 0; i < pc.ClubList.Length; i++) pc.ClubList[i] = new Club();
        go.SetActive(true);
        return pc;
    }

    [Fact]
    public void LieAngleFollowsTheClubInPlay()
    {
        PlayMakerGlobals.Instance.Variables.AddVariable(new FsmInt("mode") { Value = 2 });
        var pc = MakePlayerClub();
        pc.defaultClub.clubType = ClubType.Iron3;
        var club = new GameObject("Club");
        var clubPos = new GameObject("ClubPosition");
        clubPos.transform.SetParent(club.transform, false);
        clubPos.transform.localEulerAngles = new Vector3(60f, 0f, 0f);
        var fieldPlay = new GameObject("FieldPlay");
        fieldPlay.AddComponent<IronClubTweak>();

        Engine.Run(70);                                   // the club is looked up once a second
        Assert.Equal(51f, clubPos.transform.localEulerAngles.x, 2);   // Iron3: 9° flatter

        Engine.Run(3);
        Assert.Equal(51f, clubPos.transform.localEulerAngles.x, 2);   // not stacked each frame

        // The FSM sets a driver address of 53°: the driver's absolute lie 42° replaces it.
        pc.defaultClub.clubType = ClubType.Driver;
        clubPos.transform.localEulerAngles = new Vector3(53f, 0f, 0f);
        Engine.Run(3);
        Assert.Equal(42f, clubPos.transform.localEulerAngles.x, 2);

        // An analysis pose under 40° keeps its own lie with the driver.
        clubPos.transform.localEulerAngles = new Vector3(30f, 0f, 0f);
        Engine.Run(3);
        Assert.Equal(30f, clubPos.transform.localEulerAngles.x, 2);

        // Out of play (mode 0) nothing is corrected.
        PlayMakerGlobals.Instance.Variables.FindFsmInt("mode").Value = 0;
        pc.defaultClub.clubType = ClubType.Iron3;
        clubPos.transform.localEulerAngles = new Vector3(60f, 0f, 0f);
        Engine.Run(3);
        Assert.Equal(60f, clubPos.transform.localEulerAngles.x, 2);
    }
}
