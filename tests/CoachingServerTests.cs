// Coaching against the server stand-ins: lesson videos fetched into the cache and played, the remote switch, and the
// lessons/shots sync with a Firebase account.
using System;
using System.Collections.Generic;
using System.IO;
using TalvaTo.Coaching;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CoachingTests;

public class CoachingServerTests : EngineTest
{
    const string Storage = "firebasestorage.googleapis.com";
    const string LessonVideo = "v0/b/YOUR_BUCKET.appspot.com/o/Lesson/v1/";

    public CoachingServerTests()
    {
        GameServer.Start();
        GameServer.Reset();
    }

    /// <summary>A minimal MP4: ftyp, then moov with a version-0 movie header of the given length.</summary>
    internal static byte[] Mp4(double seconds)
    {
        var ms = new MemoryStream();
        void U32(uint v) { ms.WriteByte((byte)(v >> 24)); ms.WriteByte((byte)(v >> 16)); ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        void Tag(string t) { foreach (char c in t) ms.WriteByte((byte)c); }
        U32(16); Tag("ftyp"); Tag("isom"); U32(0);
        U32(8 + 8 + 100); Tag("moov");
        U32(8 + 100); Tag("mvhd");
        U32(0); U32(0); U32(0); U32(1000); U32((uint)(seconds * 1000));
        for (int i = 0; i < 80; i++) ms.WriteByte(0);
        return ms.ToArray();
    }

    [Fact]
    public void ALessonVideoIsFetchedIntoTheCacheThenPlaysItsClipAndLoops()
    {
        GameServer.PutFileForTest(Storage, LessonVideo + "en/05.mp4", Mp4(60));
        GameObject canvas = CoachingTests.Canvas();
        RectTransform area = CoachUi.Box(canvas.transform, "Video", 0f, 0f, 864f, 486f);
        CoachVideo video = CoachVideo.Attach(area, new[] { new TalvaTo.Coaching.VideoClip(5, 33.1f, 35.1f) }, null);
        int finished = 0;
        video.Finished += () => finished++;

        Text notice = area.Find("Notice").GetComponent<Text>();
        Assert.StartsWith("Loading video", notice.text);
        Assert.Equal(-1d, video.PlayTime);

        string cached = Path.Combine(Application.temporaryCachePath, "coachvideo_v1", "en_05.mp4");
        Assert.True(Engine.RunUntil(() => File.Exists(cached), 600));
        Assert.False(File.Exists(cached + ".part"));
        Assert.True(Engine.RunUntil(() => video.PlayTime >= 33.1, 120));
        Assert.Equal(string.Empty, notice.text);

        // Two seconds of clip, then the list is finished once and starts again from the clip's start.
        Assert.True(Engine.RunUntil(() => finished == 1, 60 * 4));
        Engine.Run(3);
        Assert.InRange(video.PlayTime, 33.1, 33.6);

        // Stop is final until the next Play.
        video.Stop();
        double at = video.PlayTime;
        Engine.Run(30);
        Assert.True(video.PlayTime <= at);
    }

    [Fact]
    public void AVideoTheServerDoesNotHaveShowsTheNoticeAndLeavesNoFile()
    {
        GameObject canvas = CoachingTests.Canvas();
        RectTransform area = CoachUi.Box(canvas.transform, "Video", 0f, 0f, 864f, 486f);
        CoachVideo.Attach(area, new[] { new TalvaTo.Coaching.VideoClip(9, 16.1f, 28.2f) }, null);
        Text notice = area.Find("Notice").GetComponent<Text>();
        Assert.True(Engine.RunUntil(() => notice.text == CoachTexts.Ui("video_none"), 600));
        string dir = Path.Combine(Application.temporaryCachePath, "coachvideo_v1");
        Assert.Empty(Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0]);
    }
}
