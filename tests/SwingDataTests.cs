// Saved swings without the recorder: GroupingData's daily averages over Recordings/Swing*.json.
using System;
using System.Globalization;
using System.IO;
using TalvaTo;
using UnityEngine;
using Xunit;

public class SwingDataTests : EngineTest
{
    static string SavedSwing(float speed, float face, float path, float smash, float addressX, float impactX)
    {
        var data = new SwingDataClass();
        data.createKFDS(0);
        data.SwingDataReset("offline", 1, 0, 170f, 70f, 0, 7, "7", 0.8f, 1.0f, 1.1f, "x", face, path, speed, 0f, 0f, smash, 3f, "-",
            addressX, 90f, 0f, impactX, 0f, 150f, 140f);
        return JsonUtility.ToJson(data);
    }

    [Fact]
    public void GroupingDataAveragesSpeedAndAccuracyPerDay()
    {
        string dir = Path.Combine(Application.persistentDataPath, "Recordings");
        Directory.CreateDirectory(dir);
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // two swings today, one the day before (names carry the save stamp, as SaveAnalysisData writes them)
        File.WriteAllText(Path.Combine(dir, "Swing" + today + "-10-00-00.json"), SavedSwing(80f, 1f, 1f, 1.5f, 50f, 50f));
        File.WriteAllText(Path.Combine(dir, "Swing" + today + "-10-05-00.json"), SavedSwing(90f, 3f, 0f, 1.2f, 50f, 48f));
        string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        File.WriteAllText(Path.Combine(dir, "Swing" + yesterday + "-09-00-00.json"), SavedSwing(70f, 0f, 0f, 1.5f, 50f, 50f));
        // a recording older than a week is deleted first
        string old = Path.Combine(dir, "Swing2000-01-01-00-00-00.json");
        File.WriteAllText(old, SavedSwing(60f, 0f, 0f, 1.5f, 50f, 50f));
        File.SetLastWriteTime(old, DateTime.Today.AddDays(-10));

        var grouping = new GameObject("GroupingData").AddComponent<GroupingData>();
        grouping.StartGroupdata();
        Assert.True(Engine.RunUntil(() => grouping.GroupingEnd, 60));

        string key = today.Substring(2);          // the group key is the yy-MM-dd part of the name
        Assert.Equal(2, grouping.GroupDataCountOut(key));
        Assert.Equal(85f, grouping.GroupDataSpeedOut(key), 3);
        // accuracy: face-path gap (100 at ±1°, −1 per degree more), smash (50 at 1.5), address-impact gaps (25 each)
        float first = (100f * 1.01f + 50f + 25f * 1.1f + 25f * 1.1f) / 2f;                           // gaps 0, smash 1.5
        float second = (100f * (1f - 2f * 0.01f) + 50f * (1f - 0.3f / 1.5f) + 25f * (1f - 1f * 0.1f) + 25f * 1.1f) / 2f;
        Assert.Equal((first + second) / 2f, grouping.GroupDataAccuracydOut(key), 2);
        Assert.Equal(1, grouping.GroupDataCountOut(yesterday.Substring(2)));
        Assert.Equal(70f, grouping.GroupDataSpeedOut(yesterday.Substring(2)), 3);
        Assert.False(File.Exists(old));
        Assert.Equal(0, grouping.GroupDataCountOut("00-01-01"));

        // an unreadable recording of a day already grouped is skipped, and the grouping still ends
        File.WriteAllText(Path.Combine(dir, "Swing" + today + "-10-10-00.json"), "not json");
        grouping.GroupingEnd = false;
        grouping.StartGroupdata();
        Assert.True(Engine.RunUntil(() => grouping.GroupingEnd, 60));
    }
}
