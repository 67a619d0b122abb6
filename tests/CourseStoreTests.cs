// Course list, map download, course load, licences, credits and rankings against the game server stand-in.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class CourseStoreTests : EngineTest
{
    public CourseStoreTests()
    {
        GameServer.Start();
        GameServer.Reset();
    }

    static UnityWebRequest Fetch(string url)
    {
        var req = UnityWebRequest.Get(url);
        var op = req.SendWebRequest();
        Engine.RunUntil(() => op.isDone, 600);
        return req;
    }

    [Fact]
    public void ServerRefusesAMapPurchaseAndKeepsNoLicence()
    {
        var buy = Fetch("https://golfserver.example/UpdateMapLicense/u1/k_1_18/2026-01-01T00:00:00");
        Assert.Equal(402, buy.responseCode);
        var list = Fetch("https://golfserver.example/GetMapLicense/u1");
        Assert.Equal("{\"MapLimitList\":[]}", list.downloadHandler.text);
    }
}
