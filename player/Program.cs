// The start: does the Unity player's part for Assembly-CSharp. It boots the game's
// [RuntimeInitializeOnLoadMethod] bootstraps through the engine stand-in (BeforeSceneLoad, the empty scene,
// AfterSceneLoad), then ticks the frames asked for; the game's log goes to the console.
using System;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 600;
        if (Environment.GetEnvironmentVariable("GAME_SERVER") == "1") Console.Out.WriteLine("player: game server stand-in on 127.0.0.1:" + GameServer.Start());
        Engine.Boot(typeof(global::Debug).Assembly);
        for (int i = 0; i < frames && !Application.QuitRequested; i++) Engine.Frame();
        Engine.Quit();
        Console.Out.WriteLine($"player: ran {Time.frameCount} frames ({Time.time:F2} s)");
        return 0;
    }
}
