// High-speed capture lanes: the webcam capture bootstrap started on the recording edge, the keyframe viewer with its
// stills and status dots, the webcam lane self-test and the stamp helpers that SwingRecord and ddbManager use.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.UnityUtils.Helper;
using TalvaTo.HighSpeedCapture;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test drives frames through the Engine helpers, or calls the viewer directly, and checks the
/// folders a lane or the emitter writes under Application.persistentDataPath.
/// </summary>
public class HighSpeedLaneTests : EngineTest
{
    /// <summary>
    /// Writes the given number of solid-colour PNG frames, 48 rows by 64 columns with three 8-bit
    /// channels, into DataRoot/cam and returns that folder for the UNITY_WEBCAM_FOLDER variable.
    /// </summary>
    string Camera(int frames)
    {
        string cam = Path.Combine(DataRoot, "cam");
        Directory.CreateDirectory(cam);
        for (int i = 0; i < frames; i++)
        {
            // Only the first channel changes, by 30 per frame, so neighbouring frames differ; six
            // frames top out at 150, within a byte.
            using var m = new Mat(48, 64, CvType.CV_8UC3, new Scalar(30 * i, 90, 160));
            // Two-digit names keep name order equal to frame order.
            Imgcodecs.imwrite(Path.Combine(cam, $"f{i:00}.png"), m);
        }
        return cam;
    }

    /// <summary>
    /// Runs one engine frame and sleeps 1 ms between checks, for at most the given number of
    /// frames; the closing check lets a condition that turns true during the last frame still
    /// count.
    /// </summary>
    static bool Until(Func<bool> cond, int frames)
    {
        for (int i = 0; i < frames && !cond(); i++) { Engine.Frame(); Thread.Sleep(1); }
        return cond();
    }

    [Fact]
    public void WebCamLane_BootstrapCapturesOnTheRecordingEdge_AndWritesTheHispeedFolder()
    {
        // The finally block clears the variable so later tests do not read this folder.
        Environment.SetEnvironmentVariable("UNITY_WEBCAM_FOLDER", Camera(6));
        try
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            // The config is on disk before Engine.Boot, with analysis after capture switched off
            // so the hispeed folder is checked as the capture left it.
            File.WriteAllText(HighSpeedCaptureConfigIO.ConfigPath, JsonUtility.ToJson(new CaptureConfig { analyzeAfterCapture = false, webcamMaxSeconds = 3 }));
            // Booting must create the lane by itself: the test never adds it, yet expects Instance
            // to be set on an object named SGWebCamLiveCapture.
            Engine.Boot(typeof(WebCamLiveCaptureController).Assembly);
            var lane = WebCamLiveCaptureController.Instance;
            Assert.NotNull(lane);
            Assert.Equal("SGWebCamLiveCapture", lane.gameObject.name);

            var quad = new GameObject("WebCamQuad").AddComponent<WebCamTextureToMatHelper>();
            quad.Initialize();
            var recorder = new GameObject("ScreenRecorder").AddComponent<ScreenRecorder>();
            Assert.True(Until(() => quad.IsPlaying(), 30));
            Engine.Run(90);                                           // the lane finds the recorder and the camera
            Assert.Equal(WebCamLiveCaptureController.LaneState.Idle, lane.State);

            recorder.isRecording = true;                              // the swing recording starts
            Engine.Run(2);
            Assert.Equal(WebCamLiveCaptureController.LaneState.Capturing, lane.State);
            string stamp = HighSpeedCaptureController.LastStamp;
            // Six dash-separated numbers with a four-digit first field, the same shape the Swing
            // folder names carry.
            Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d-\d\d-\d\d$", stamp);
            Assert.Equal(stamp, HighSpeedCaptureController.SaveStamp);   // the swing saved next pairs with this capture
            Engine.Run(60);
            recorder.isRecording = false;                             // ...and stops: the tail, then saving
            // Up to 600 frames are allowed for the tail and the save to end back in Idle.
            Assert.True(Until(() => lane.State == WebCamLiveCaptureController.LaneState.Idle, 600));

            // The capture is saved under the swing folder named after the stamp taken at the
            // recording edge, which pairs the two.
            string hs = Path.Combine(Application.persistentDataPath, "SavedMotion", "Swing" + stamp, "hispeed");
            string[] frames = Directory.GetFiles(hs, "frame_*.jpg");
            Assert.NotEmpty(frames);
            using (Mat f0 = Imgcodecs.imread(frames.OrderBy(x => x).First()))
                Assert.Equal(WebCamLiveCaptureController.CROP_OUT_SIZE, f0.cols());   // the 1:1 analysis crop
            string[] csv = File.ReadAllLines(Path.Combine(hs, "timestamps.csv"));
            Assert.StartsWith("orientation,", csv[0]);
            // Only rows opening with two integers count, which skips the header; their number must
            // equal the JPEG count, one row per frame.
            Assert.Equal(frames.Length, csv.Count(l => Regex.IsMatch(l, @"^\d+,\d+")));
            string meta = File.ReadAllText(Path.Combine(hs, "meta.json"));
            // These are text matches, so they rely on each key being followed by a colon and one
            // space.
            Assert.Contains("\"lane\": \"webcam\"", meta);
            Assert.Contains("\"stamp\": \"" + stamp + "\"", meta);
            Assert.Contains("\"savedFrames\": " + frames.Length, meta);
            Assert.Contains("\"impactIndex\": -1", meta);             // no sensor clock: no impact anchor

            HighSpeedCaptureController.SaveStampUsed();
            string next = HighSpeedCaptureController.SaveStamp;        // consumed: a new one is issued and kept
            Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d-\d\d-\d\d$", next);
            // A second read gives the same value, so reading SaveStamp does not itself issue a
            // stamp.
            Assert.Equal(next, HighSpeedCaptureController.SaveStamp);
        }
        finally { Environment.SetEnvironmentVariable("UNITY_WEBCAM_FOLDER", null); }
    }

    // The viewer as the capture screen holds it: the still, six keyframe buttons with their status dots, the reason panel.
    static (KeypointDisplay kd, Image cam, Image[] dots, Button[] btns, Text reason) MakeViewer()
    {
        var root = new GameObject("KeyframeViewer");
        // The root stays inactive until every child exists, so any Awake or OnEnable of
        // KeypointDisplay runs only once the still, the buttons and the reason panel are in place.
        root.SetActive(false);
        var kd = root.AddComponent<KeypointDisplay>();
        var cam = new GameObject("CamImage").AddComponent<Image>();
        cam.transform.SetParent(root.transform, false);
        // Index order is address, top, down, impact, follow, finish; the tests read dots[1] for
        // top, dots[3] for impact and dots[4] for follow.
        string[] names = { "AddressBtn", "TopBtn", "DownBtn", "ImpactBtn", "FollowBtn", "FinishBtn" };
        var dots = new Image[6];
        var btns = new Button[6];
        for (int i = 0; i < 6; i++)
        {
            var b = new GameObject(names[i]);
            b.transform.SetParent(root.transform, false);
            b.AddComponent<Image>();
            btns[i] = b.AddComponent<Button>();
            var d = new GameObject("StatusDot");
            d.transform.SetParent(b.transform, false);
            dots[i] = d.AddComponent<Image>();
        }
        var panel = new GameObject("ReasonPanel");
        panel.transform.SetParent(root.transform, false);
        var title = new GameObject("ReasonTitle").AddComponent<Text>();
        title.transform.SetParent(panel.transform, false);
        var text = new GameObject("ReasonText").AddComponent<Text>();
        text.transform.SetParent(panel.transform, false);
        root.SetActive(true);
        return (kd, cam, dots, btns, text);
    }

    [Fact]
    public void KeyframeViewer_ShowsTheStillOfAClickedKeyframe_AndColoursTheStatusDots()
    {
        string swing = "Swing2025-02-02-09-00-00";
        string hs = Path.Combine(Application.persistentDataPath, "SavedMotion", swing, "hispeed");
        Directory.CreateDirectory(hs);
        for (int i = 0; i < 8; i++) HighSpeedCaptureTests.WriteFrame(Path.Combine(hs, $"frame_{i:0000}.jpg"), i);
        File.WriteAllText(Path.Combine(hs, "pose.json"), HighSpeedCaptureTests.PoseJson(90));
        File.WriteAllText(Path.Combine(hs, "meta.json"), "{\n  \"actualFps\": 120,\n  \"keepFps\": 60\n}\n");
        // Five keyframes go with the follow phase having none, as its dot and reason show below.
        Assert.Equal(5, HighSpeedKeypointEmitter.Emit(hs));

        var v = MakeViewer();
        // Set before SetSwing and before any reason is shown, so the reasons come out in English.
        Lean.Localization.LeanLocalization.CurrentLanguage = "English";
        v.kd.SetSwing(swing);
        Assert.Equal(v.kd.dotOkColor, v.dots[3].color);               // impact: club found
        Assert.Equal(v.kd.dotWrongColor, v.dots[1].color);            // top: club not found
        Assert.Equal(v.kd.dotWrongColor, v.dots[4].color);            // follow: no keyframe
        Assert.True(v.kd.HasReason("5_follow"));

        v.btns[0].onClick.Invoke();                                   // address
        Assert.NotNull(v.cam.sprite);
        Assert.Equal(48, v.cam.sprite.texture.width);                 // the still, rotated to display
        Assert.Equal(64, v.cam.sprite.texture.height);
        Assert.Equal(v.kd.selectedTint, v.btns[0].GetComponent<Image>().color);

        v.btns[4].onClick.Invoke();                                   // follow: no still, a grey placeholder
        // The 8-pixel width marks the placeholder, apart from the 48-pixel still.
        Assert.Equal(8, v.cam.sprite.texture.width);
        Assert.False(string.IsNullOrEmpty(v.reason.text));
        Assert.DoesNotMatch("[가-힣]", v.reason.text);                 // the reason in the current language
    }

    [Fact]
    public void KeyframeViewer_ShowsTheReasonsOfAMissingAndAnUnreadableFrameInEnglish()
    {
        string swing = "Swing2025-02-02-09-30-00";
        string hs = Path.Combine(Application.persistentDataPath, "SavedMotion", swing, "hispeed");
        Directory.CreateDirectory(hs);
        for (int i = 0; i < 8; i++) HighSpeedCaptureTests.WriteFrame(Path.Combine(hs, $"frame_{i:0000}.jpg"), i);
        File.Delete(Path.Combine(hs, "frame_0002.jpg"));                              // top: no frame image
        File.WriteAllText(Path.Combine(hs, "frame_0003.jpg"), "not a picture");      // down: no still made
        File.WriteAllText(Path.Combine(hs, "pose.json"), HighSpeedCaptureTests.PoseJson(0));
        Assert.Equal(3, HighSpeedKeypointEmitter.Emit(hs));

        var v = MakeViewer();
        Lean.Localization.LeanLocalization.CurrentLanguage = "English";
        v.kd.SetSwing(swing);
        // Reasons are looked up by phase keys such as 2_top and 3_downswing, and their exact
        // English wording is checked.
        v.kd.ShowReason("2_top");
        Assert.Equal("There is no frame image for this phase.", v.reason.text);
        v.kd.ShowReason("3_downswing");
        Assert.Equal("This keyframe image could not be made.", v.reason.text);
    }

    [Fact]
    public void KeyframeViewer_WithoutAChosenSwing_ShowsPendingDotsUntilAResultIsPaired()
    {
        string swing = "Swing2025-02-02-10-00-00";
        string hs = Path.Combine(Application.persistentDataPath, "SavedMotion", swing, "hispeed");
        Directory.CreateDirectory(hs);
        for (int i = 0; i < 8; i++) HighSpeedCaptureTests.WriteFrame(Path.Combine(hs, $"frame_{i:0000}.jpg"), i);
        File.WriteAllText(Path.Combine(hs, "pose.json"), HighSpeedCaptureTests.PoseJson(0));
        HighSpeedKeypointEmitter.Emit(hs);

        // An empty pending stamp means no capture result is paired.
        HighSpeedCaptureController.PendingResultStamp = "";
        var v = MakeViewer();                                         // latest swing, but no result paired yet
        Assert.All(v.dots, d => Assert.Equal(v.kd.dotPendingColor, d.color));

        v.kd.SetSwing(swing);                                         // chosen explicitly: its own result
        Assert.Equal(v.kd.dotOkColor, v.dots[3].color);
    }
    [Fact]
    public void WebCamSelfTest_CapturesAnalysesAndEmitsIntoItsOwnFolder()
    {
        Environment.SetEnvironmentVariable("UNITY_WEBCAM_FOLDER", Camera(4));
        try
        {
            var go = new GameObject("WebCamSelfTest");
            // Inactive until its fields are set, so the half-second capture and the switch off the
            // product path hold from the first activation.
            go.SetActive(false);
            var st = go.AddComponent<WebCamLiveSelfTest>();
            st.captureSeconds = 0.5f;
            st.useProductPath = false;
            go.SetActive(true);
            Assert.True(Until(() => GameObject.Find("WCAP_SelfTest_Helper") != null, 10));
            Assert.True(Until(() => GameObject.Find("WCAP_SelfTest_Helper") == null, 600));   // done and cleaned up

            string root = Path.Combine(Application.persistentDataPath, "WebCamSelfTest");
            // Single fails unless exactly one Swing folder was written.
            string hs = Directory.GetDirectories(root, "Swing*").Single();
            hs = Path.Combine(hs, "hispeed");
            Assert.NotEmpty(Directory.GetFiles(hs, "frame_*.jpg"));
            Assert.True(File.Exists(Path.Combine(hs, "timestamps.csv")));
            Assert.Contains("\"bodyKf\"", File.ReadAllText(Path.Combine(hs, "pose.json")));   // analysed
            // With useProductPath off, no SavedMotion folder may exist at all.
            Assert.False(Directory.Exists(Path.Combine(Application.persistentDataPath, "SavedMotion")));
        }
        finally { Environment.SetEnvironmentVariable("UNITY_WEBCAM_FOLDER", null); }
    }
}
