// High-speed capture jobs: reason text by language, config load/create, video-file capture to frames, the
// pre-capture quality check and the SgCam helper self-test, on small images and a small video made here.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Lean.Localization;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using TalvaTo.HighSpeedCapture;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test builds its inputs under DataRoot and checks the outputs and events of one part of the
/// capture pipeline.
/// </summary>
public class HighSpeedJobsTests : EngineTest
{
    [Fact]
    public void ReasonText_FollowsTheCurrentLanguage_KeepingNumbers()
    {
        // The Korean text carries 120, 30 and 25%, and each translation must keep these numbers
        // unchanged.
        const string ko = "120장 중 30장에서만 몸이 잡혔습니다(25%).";
        LeanLocalization.CurrentLanguage = "English";
        Assert.Equal("Your body was detected in only 30 of 120 frames (25%).", CaptureReasonText.Tr(ko));
        // A whole-message row translates exactly.
        Assert.Equal("Detected", CaptureReasonText.Tr("정상 검출"));
        Assert.Equal("정상 검출 중", CaptureReasonText.Tr("정상 검출 중"));   // anchored row: no partial match
        LeanLocalization.CurrentLanguage = "Japanese";
        Assert.Equal("120枚中30枚でのみ体が検出されました（25%）。", CaptureReasonText.Tr(ko));
        LeanLocalization.CurrentLanguage = "French";                      // no column: English
        Assert.Equal("Detected", CaptureReasonText.Tr("정상 검출"));
        // With Korean selected, the text is returned as is.
        LeanLocalization.CurrentLanguage = "Korean";
        Assert.Equal(ko, CaptureReasonText.Tr(ko));
    }

    [Fact]
    public void Config_IsCreatedWithDefaults_ThenOldFilesAreRaisedToTheFloors()
    {
        string p = HighSpeedCaptureConfigIO.ConfigPath;
        // The test needs a data root with no config file yet, so the first load must create one.
        Assert.False(File.Exists(p));
        CaptureConfig c = HighSpeedCaptureConfigIO.LoadOrCreate();
        Assert.True(File.Exists(p));
        Assert.Equal(120, c.fps);
        Assert.Equal(600, c.MaxFrames);                                   // 8 s x 120 fps capped at 600

        // The file mimics an older config. endTailSeconds 0.2, keepFps 10 and hardMaxSeconds 2 are
        // below their floors and come back as 0.6, 30 and 8, while fps 240 stays.
        File.WriteAllText(p, "{\"fps\":240,\"endTailSeconds\":0.2,\"keepFps\":10,\"impactWindowRadius\":90,\"hardMaxSeconds\":2}");
        c = HighSpeedCaptureConfigIO.LoadOrCreate();
        Assert.Equal(240, c.fps);
        Assert.Equal(0.6f, c.endTailSeconds);
        Assert.Equal(30, c.keepFps);
        Assert.Equal(90, c.impactWindowRadius);                           // above its floor: kept
        Assert.Equal(8, c.hardMaxSeconds);
        Assert.Contains("\"keepFps\": 30", File.ReadAllText(p));          // written back

        // JSON that cannot be parsed falls back to defaults instead of throwing.
        File.WriteAllText(p, "not json");
        Assert.Equal(120, HighSpeedCaptureConfigIO.LoadOrCreate().fps);   // unreadable: defaults
    }

    /// <summary>
    /// Writes a 30 fps MJPG file of 64x48 frames with OpenCvSharp, giving frame i a blue of 20i so
    /// the frames differ.
    /// </summary>
    static string MakeVideo(string path, int frames)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var w = new OpenCvSharp.VideoWriter(path, OpenCvSharp.FourCC.MJPG, 30, new OpenCvSharp.Size(64, 48));
        // IsOpened is false when no MJPG writer can be opened, so the test fails here with a clear
        // cause.
        Assert.True(w.IsOpened());
        for (int i = 0; i < frames; i++)
        {
            using var m = new OpenCvSharp.Mat(48, 64, OpenCvSharp.MatType.CV_8UC3, new OpenCvSharp.Scalar(20 * i, 100, 50));
            w.Write(m);
        }
        return path;
    }

    [Fact]
    public void VideoFileCapture_SavesTheImpactWindowAndStrideFramesWithTimestamps()
    {
        string video = MakeVideo(Path.Combine(DataRoot, "swing.avi"), 12);
        string folder = Path.Combine(DataRoot, "Persistent", "SavedMotion", "SwingVideo", "hispeed");
        // The range asks for frames 2 to 40 of a 12-frame file, so the checks below expect the end
        // to be clamped to 11.
        var cap = new VideoFileProCapture { VideoPath = video, rangeStartFrame = 2, rangeEndFrame = 40 };
        int opened = 0, closed = -1, saved = -1; string failed = null;
        cap.OnOpened += () => opened++;
        cap.OnClosed += n => closed = n;
        cap.OnStoppedAndSaved += n => saved = n;
        cap.OnFailed += e => failed = e;
        // fps 240 sets the actualFps and timestamp spacing in the saved CSV, not the file's own 30
        // fps.
        var cfg = new CaptureConfig { fps = 240 };

        cap.StartAnalysisCapture(cfg, folder);
        Assert.Null(failed);
        Assert.Equal(1, opened);
        Assert.Equal(12, cap.TotalVideoFrames);
        Assert.Equal(2, cap.EffRangeLo);
        Assert.Equal(11, cap.EffRangeHi);                                 // end clamped to the file
        cap.StopAnalysisCapture();
        // closed reports 10, the number of frames in the range 2 to 11.
        Assert.Equal(10, closed);

        // Saved frames are cropped to a centred 32x32 square, as the frame_0006 check shows.
        cap.SetCenterSquare(32);
        // The stride frames expected are 4 and 8, the multiples of 4 inside 2 to 11, not 2 and 10.
        cap.SaveSelected(6, 1, 4);                                        // 5,6,7 near impact; 4,8 on stride
        Assert.Null(failed);
        Assert.Equal(5, saved);
        var names = Directory.GetFiles(folder, "frame_*.jpg").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "frame_0004.jpg", "frame_0005.jpg", "frame_0006.jpg", "frame_0007.jpg", "frame_0008.jpg" }, names);
        using (var sq = Imgcodecs.imread(Path.Combine(folder, "frame_0006.jpg")))
        {
            Assert.Equal(32, sq.cols());
            Assert.Equal(32, sq.rows());
        }
        string[] csv = File.ReadAllLines(Path.Combine(folder, "timestamps.csv"));
        Assert.Equal("impactIndex,6,actualFps,240", csv[1]);
        Assert.Contains("6,24999996,1", csv);                             // 6 x (long)(1e9/240) ns, impact flag
        // 8 × 4166666 = 33333328, and the flag is 0 because frame 8 is not the impact.
        Assert.Contains("8,33333328,0", csv);

        // A missing file is reported through OnFailed with a video-not-found prefix.
        var missing = new VideoFileProCapture { VideoPath = Path.Combine(DataRoot, "none.mp4") };
        missing.OnFailed += e => failed = e;
        missing.StartAnalysisCapture(cfg, folder);
        Assert.StartsWith("video-not-found:", failed);
    }

    // 33 landmarks of a standing body in a 320x240 frame: box x 140..180, y 60..200, all present.
    static string PoseJsonOneFrame()
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("{\n\"frames\": [\n{\"i\":0,\"ts\":0,\"lm\":[");
        for (int k = 0; k < 33; k++)
        {
            if (k > 0) sb.Append(',');
            // (7k mod 41) keeps x within 140 to 180, and y rises linearly from 60 at k=0 to 200 at
            // k=32.
            float x = 140 + (k * 7) % 41, y = 60 + k * 140f / 32f;
            sb.Append('[').Append(x.ToString("F2", inv)).Append(',').Append(y.ToString("F2", inv)).Append(",0.00,0.990,0.990]");
        }
        sb.Append("]}\n]\n}\n");
        return sb.ToString();
    }

    [Fact]
    public void PreCaptureCheck_WarnsOfAMissingClubAndOfAClutteredBackground()
    {
        Directory.CreateDirectory(DataRoot);
        string pose = Path.Combine(DataRoot, "pose.json");
        File.WriteAllText(pose, PoseJsonOneFrame());
        string plain = Path.Combine(DataRoot, "plain.png"), busy = Path.Combine(DataRoot, "busy.png");
        // The plain frame is uniform grey with no edges. The busy one has black vertical lines
        // every 6 pixels across the full width, so the background is full of edges.
        using (var m = new Mat(240, 320, CvType.CV_8UC3, new Scalar(128, 128, 128))) Imgcodecs.imwrite(plain, m);
        using (var m = new Mat(240, 320, CvType.CV_8UC3, new Scalar(128, 128, 128)))
        {
            for (int x = 0; x < 320; x += 6) Imgproc.line(m, new OpenCVForUnity.CoreModule.Point(x, 0), new OpenCVForUnity.CoreModule.Point(x, 239), new Scalar(0, 0, 0), 2);
            Imgcodecs.imwrite(busy, m);
        }

        // A plain background gives high=False with only the missing-club message.
        string r = PreCaptureQualityCheck.CheckFromFiles(plain, pose, 0);
        Assert.StartsWith("ok=False clubVisible=False", r);
        Assert.Contains("high=False msg=클럽 헤드가 화면에 보이지 않습니다.", r);

        r = PreCaptureQualityCheck.CheckFromFiles(busy, pose, 0);
        // The busy frame raises high to True and switches to the message that also names the
        // cluttered background.
        Assert.Contains("high=True msg=클럽이 화면에 보이지 않고 배경이 복잡합니다.", r);

        // The pose file has only frame 0, so frame 3 is an error. Errors come back as text
        // starting with ERR, not as exceptions.
        Assert.Equal("ERR frame 3 not in pose.json", PreCaptureQualityCheck.CheckFromFiles(plain, pose, 3));
        Assert.Equal("ERR file missing", PreCaptureQualityCheck.CheckFromFiles(plain, Path.Combine(DataRoot, "x.json"), 0));
        Assert.True(PreCaptureQualityCheck.Check(null, null, new CaptureConfig()).ok);   // nothing to judge: never blocks
    }

    [Fact]
    public void SgCamSelfTest_ShowsLiveFramesThenCleansUp()
    {
        string cam = Path.Combine(DataRoot, "cam");
        Directory.CreateDirectory(cam);
        for (int i = 0; i < 3; i++)
        {
            // Scalar is BGR, so red is 200 in every frame, which the pixel check below reads back.
            using var m = new Mat(48, 64, CvType.CV_8UC3, new Scalar(0, 40 * i, 200));
            Imgcodecs.imwrite(Path.Combine(cam, $"f{i}.png"), m);
        }
        Environment.SetEnvironmentVariable("UNITY_WEBCAM_FOLDER", cam);
        try
        {
            var go = new GameObject("SelfTest");
            var st = go.AddComponent<SgCamWebCamHelperSelfTest>();
            // autoStartOnPlay starts the self-test without a call, and runSeconds limits how long
            // it runs before cleaning up.
            st.autoStartOnPlay = true;
            st.runSeconds = 0.5f;
            // Waits, up to the limit of 60, for the self-test to create its RawImage object.
            Engine.RunUntil(() => GameObject.Find("SgCam_SelfTest_RawImage") != null, 60);
            var raw = GameObject.Find("SgCam_SelfTest_RawImage").GetComponent<RawImage>();
            var tex = (Texture2D)raw.texture;
            Assert.Equal(48, tex.width);                                  // the helper's square frame
            Assert.Equal(200, ((Color32)tex.GetPixel(5, 5)).r);
            // Runs on past runSeconds so the self-test has time to destroy its objects.
            Engine.Run(60);
            Assert.Null(GameObject.Find("SgCam_SelfTest_RawImage"));
            Assert.Null(GameObject.Find("SgCam_SelfTest_Helper"));
        }
        finally { Environment.SetEnvironmentVariable("UNITY_WEBCAM_FOLDER", null); }
    }
    [Fact]
    public void PhoneLanes_AreUnsupportedHere_ButParseTheirNativeEvents()
    {
        // Both phone lanes share the IProCapture interface and go through the same checks in the
        // same order.
        foreach (IProCapture cap in new IProCapture[] { new AndroidProCapture("SGHighSpeedCapture"), new IOSProCapture("SGHighSpeedCapture") })
        {
            Assert.False(cap.IsSupported);
            string failed = null; int opened = 0, closed = -1, saved = -1;
            cap.OnFailed += e => failed = e;
            cap.OnOpened += () => opened++;
            cap.OnClosed += n => closed = n;
            cap.OnStoppedAndSaved += n => saved = n;
            // On this platform, starting a capture fails at once with unsupported-platform.
            cap.StartAnalysisCapture(new CaptureConfig(), "x");
            Assert.Equal("unsupported-platform", failed);

            // An opened event carries WxH@fps, and the number after @ becomes ActualFps.
            cap.HandleNativeEvent("opened:1920x1080@240");
            Assert.Equal(1, opened);
            Assert.Equal(240, cap.ActualFps);
            cap.HandleNativeEvent("opened:640x480@fast");                // a bad rate keeps the last one
            Assert.Equal(2, opened);
            Assert.Equal(240, cap.ActualFps);
            // closed and saved events carry a count after the colon.
            cap.HandleNativeEvent("closed:480");
            Assert.Equal(480, closed);
            cap.HandleNativeEvent("saved:n/a");                          // an unreadable count is 0
            Assert.Equal(0, saved);
            cap.HandleNativeEvent("full");                               // not a failure
            Assert.Equal("unsupported-platform", failed);
            // An error event passes the text after the colon to OnFailed.
            cap.HandleNativeEvent("error:camera-busy");
            Assert.Equal("camera-busy", failed);
        }
    }
}
