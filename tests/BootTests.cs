// The start: booting Assembly-CSharp through the engine stand-in runs the game's own bootstraps.
using UnityEngine;
using Xunit;

public class BootTests : EngineTest
{
    [Fact]
    public void BootCreatesTheClubInitKickWhichKicksAStuckFsmOnLaterFrames()
    {
        Engine.Boot(typeof(PcClubInitKick).Assembly);
        GameObject kick = GameObject.Find("PcClubInitKick");
        Assert.NotNull(kick);
        Assert.NotNull(kick.GetComponent<PcClubInitKick>());

        var club = new GameObject("PlayerClub");
        var fsm = club.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "Check Information";
        fsm.Fsm.AddState("Start");
        fsm.Fsm.AddState("Check");
        fsm.Fsm.AddTransition("Start", "CHECkCLUB", "Check");

        Engine.Run(60);                       // 1 s: found, waiting in Start
        Assert.Equal("Start", fsm.ActiveStateName);
        Engine.Run(5 * 60);                   // past the 3 s wait: the kick was broadcast
        Assert.Equal("Check", fsm.ActiveStateName);
    }
}
