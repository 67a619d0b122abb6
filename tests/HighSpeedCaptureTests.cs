// High-speed capture: the batch analyzer, the keypoint and replay emitters, the body gate, the QR helper and the
// webcam helper fallback, on small images made here (64x48).
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils.Helper;
using TalvaTo;
using TalvaTo.HighSpeedCapture;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test writes its inputs into its own swing folder under DataRoot and runs the capture code
/// to completion on the test thread. Folder names differ per test, so outputs from different tests
/// never mix.
/// </summary>
public class HighSpeedCaptureTests : EngineTest
{
    /// <summary>
    /// Returns Persistent/SavedMotion/&lt;name&gt;/hispeed under DataRoot and creates it, so frames
    /// can be written at once. Its parent is the swing folder, which the keypoint and replay
    /// emitters write into.
    /// </summary>
    string Folder(string name)
    {
        string f = Path.Combine(DataRoot, "Persistent", "SavedMotion", name, "hispeed");
        Directory.CreateDirectory(f);
        return f;
    }

    // A frame: grey background, a dark slanted bar (the "club") that turns with i.
    internal static void WriteFrame(string path, int i)
    {
        // A Mat is rows by cols, so this is a 64-wide, 48-tall BGR image. The `using` frees the
        // native buffer when the method ends.
        using var m = new Mat(48, 64, CvType.CV_8UC3, new Scalar(180, 180, 180));
        // The bar runs from the fixed point (32,10) to (10+4i,44). Frame 0 ends at x=10 and frame
        // 5 at x=30, so the slant shifts 4 pixels per frame.
        Imgproc.line(m, new OpenCVForUnity.CoreModule.Point(32, 10), new OpenCVForUnity.CoreModule.Point(10 + 4 * i, 44), new Scalar(20, 20, 20), 2);
        // imwrite returns false when it cannot encode or write the file. Asserting here stops a
        // test from analyzing a folder with a missing frame.
        Assert.True(Imgcodecs.imwrite(path, m));
    }

    /// <summary>
    /// Drives a coroutine by calling MoveNext until it returns false, ignoring whatever it yields.
    /// The 1 ms sleep lets wall-clock time pass between steps.
    /// </summary>
    static void Run(IEnumerator e) { while (e.MoveNext()) System.Threading.Thread.Sleep(1); }

    [Fact]
    public void BatchAnalyzer_WritesPoseJsonPhasesAndClubTrack_WithNoPersonWhenModelsAreMissing()
    {
        string f = Folder("Swing2025-01-01-10-00-00");
        // The 0000 format names the six frames frame_0000 to frame_0005.
        for (int i = 0; i < 6; i++) WriteFrame(Path.Combine(f, $"frame_{i:0000}.jpg"), i);
        // The first line holds key,value pairs, and the second gives impact index 3 and 120 fps.
        // The remaining index,timestamp rows cover only two of the six frames.
        File.WriteAllText(Path.Combine(f, "timestamps.csv"), "orientation,90,x,1\nimpactIndex,3,fps,120\n0,0\n1,8333\n");
        // With the default config, the rotation comes from the CSV, as the 270 checked below
        // shows.
        var cfg = HighSpeedCaptureConfigIO.LoadOrCreate();

        Run(HighSpeedBatchAnalyzer.Analyze(cfg, f));

        string pose = File.ReadAllText(Path.Combine(f, "pose.json"));
        // Front camera with orientation 90 and no sensor/disp: rotation is 360 - 90.
        Assert.Contains("\"rotateDeg\": 270", pose);
        Assert.Contains("\"impactIndex\": 3", pose);
        Assert.Contains("\"actualFps\": 120", pose);
        // With the models missing, no body keyframe is found, so address is written as -1.
        Assert.Contains("\"bodyKf\": {\"address\": -1", pose);
        Assert.DoesNotContain("{\"i\":", pose);                       // no person → no posed frame
        Assert.True(File.Exists(Path.Combine(f, "analyze_phases.txt")));
        // club_track.csv is written with its header row even when no person is found.
        Assert.StartsWith("slot,idx,found", File.ReadAllLines(Path.Combine(f, "club_track.csv"))[0]);
        // This run is expected to write no overlay images.
        Assert.Empty(Directory.GetFiles(f, "overlay_*.png"));
    }

    [Fact]
    public void BatchAnalyzer_ConfigRotationOverridesTheCsv()
    {
        string f = Folder("Swing2025-01-01-10-00-01");
        WriteFrame(Path.Combine(f, "frame_0000.jpg"), 0);
        // Here x is 0 and both sensor and disp are given, so the rotation is sensor minus disp: 90
        // - 0 = 90.
        File.WriteAllText(Path.Combine(f, "timestamps.csv"), "orientation,90,x,0,sensor,90,disp,0\n");
        var cfg = HighSpeedCaptureConfigIO.LoadOrCreate();
        Run(HighSpeedBatchAnalyzer.Analyze(cfg, f));
        Assert.Contains("\"rotateDeg\": 90", File.ReadAllText(Path.Combine(f, "pose.json")));   // back camera: sensor - disp
        // Once set, the config value takes precedence over the CSV. The same folder is analyzed
        // again, so pose.json is overwritten on each run.
        cfg.rotateDegrees = 450;
        Run(HighSpeedBatchAnalyzer.Analyze(cfg, f));
        Assert.Contains("\"rotateDeg\": 90", File.ReadAllText(Path.Combine(f, "pose.json")));   // 450 folds to 90
        // 180 differs from the CSV's 90, so this result can only come from the config.
        cfg.rotateDegrees = 180;
        Run(HighSpeedBatchAnalyzer.Analyze(cfg, f));
        Assert.Contains("\"rotateDeg\": 180", File.ReadAllText(Path.Combine(f, "pose.json")));
    }

    // A pose.json as the analyzer writes it, with landmarks on frames 0..7 and body keyframes 0,2,3,4,5,7.
    internal static string PoseJson(int rotateDeg)
    {
        // InvariantCulture keeps a dot as the decimal separator on any machine culture, so the
        // numbers read back as JSON numbers.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // The keyframes point at frames 0, 2, 3, 4 and 7, while follow is -1. That leaves one of
        // the six slots with no frame, which the emitter test expects to be skipped.
        sb.Append("{\n\"rotateDeg\": ").Append(rotateDeg).Append(",\n\"impactIndex\": 4,\n\"actualFps\": 120,\n\"lRef\": 30.0,\n\"docV2\": true")
          .Append(",\n\"bodyKf\": {\"address\": 0, \"top\": 2, \"down\": 3, \"impact\": 4, \"follow\": -1, \"finish\": 7}")
          .Append(",\n\"frames\": [\n");
        for (int i = 0; i < 8; i++)
        {
            if (i > 0) sb.Append(",\n");
            // Only frame 4 is flagged as impact and has a found club, with grip (30,20) and head
            // (20,40). len 22.4 is the distance between them: sqrt(10² + 20²) ≈ 22.36.
            sb.Append("{\"i\":").Append(i).Append(",\"ts\":0,\"impact\":").Append(i == 4 ? "true" : "false").Append(",\"conf\":0.900,\"club\":");
            sb.Append(i == 4 ? "{\"found\":true,\"gx\":30.0,\"gy\":20.0,\"hx\":20.0,\"hy\":40.0,\"len\":22.4}" : "{\"found\":false}");
            sb.Append(",\"lm\":[");
            // Each of the 33 landmarks is five numbers, and the fifth is the presence read by
            // ReadLmPresent. Landmark 0 gets 0.1 there, so it reads as absent.
            for (int k = 0; k < 33; k++)
            {
                if (k > 0) sb.Append(',');
                // x is 30 plus the frame index, with landmark 7 three pixels left and landmark 8
                // three pixels right. On frame i their midpoint is 30+i, and on frame 5 landmark 0
                // sits at 35. Landmarks 0 to 8 share y=8, and the rest spread over y 20 to 29.
                float x = 30 + (k == 7 ? -3 : k == 8 ? 3 : 0) + i, y = k <= 8 ? 8 : 20 + k % 10;
                sb.Append('[').Append(x.ToString("F2", inv)).Append(',').Append(y.ToString("F2", inv)).Append(",0.00,0.990,")
                  .Append(k == 0 ? "0.100" : "0.990").Append(']');
            }
            sb.Append("]}");
        }
        sb.Append("\n]\n}\n");
        return sb.ToString();
    }

    [Fact]
    public void KeypointEmitter_WritesStillsAndMeta_ThenReplayFramesFollow()
    {
        string f = Folder("Swing2025-01-01-11-00-00");
        for (int i = 0; i < 8; i++) WriteFrame(Path.Combine(f, $"frame_{i:0000}.jpg"), i);
        // A rotation of 90 turns each 64x48 frame into a still 48 wide and 64 tall.
        File.WriteAllText(Path.Combine(f, "pose.json"), PoseJson(90));
        // actualFps divided by keepFps sets the replay stride used below.
        File.WriteAllText(Path.Combine(f, "meta.json"), "{\n  \"actualFps\": 120,\n  \"keepFps\": 60\n}\n");

        // The return value counts the stills written: five of the six keyframes, since follow has
        // no frame.
        Assert.Equal(5, HighSpeedKeypointEmitter.Emit(f));

        // Stills and their meta.json go into a keypoints folder beside hispeed, inside the swing
        // folder.
        string kp = Path.Combine(Directory.GetParent(f).FullName, "keypoints");
        string meta = File.ReadAllText(Path.Combine(kp, "meta.json"));
        Assert.Contains("\"swing\": \"Swing2025-01-01-11-00-00\"", meta);
        Assert.Contains("{\"name\": \"5_follow\", \"frameIndex\": -1, \"found\": false", meta);
        // clubFound follows the club entry of the keyframe's own frame. Only frame 4 has a found
        // club, so top reports false.
        Assert.Contains("{\"name\": \"4_impact\", \"frameIndex\": 4, \"found\": true, \"clubFound\": true}", meta);
        Assert.Contains("{\"name\": \"2_top\", \"frameIndex\": 2, \"found\": true, \"clubFound\": false}", meta);
        // A keyframe without a frame gets a meta entry but no image.
        Assert.False(File.Exists(Path.Combine(kp, "5_follow.png")));
        using (Mat still = Imgcodecs.imread(Path.Combine(kp, "1_address.png")))
        {
            Assert.Equal(64, still.rows());        // rotated 90° to display: 48x64
            Assert.Equal(48, still.cols());
        }

        // Replay frames: stride 120/60 = 2 → sources 0,2,4,6 → frame_0..3.png next to hispeed/
        Assert.Equal(4, HighSpeedReplayFrameEmitter.Emit(f));
        string swing = Directory.GetParent(f).FullName;
        Assert.True(File.Exists(Path.Combine(swing, "frame_3.png")));
        // Source 8 does not exist, so the output stops at frame_3.
        Assert.False(File.Exists(Path.Combine(swing, "frame_4.png")));
    }

    [Fact]
    public void ReplayFrames_PlayBackInSourceOrderPastTheTenth()
    {
        string f = Folder("Swing2025-01-01-11-30-00");
        // Each frame is a flat grey of value 20*i, from 0 to 220, so a pixel read back tells which
        // source frame is on screen.
        for (int i = 0; i < 12; i++)
            using (var m = new Mat(48, 64, CvType.CV_8UC3, new Scalar(20 * i, 20 * i, 20 * i))) Imgcodecs.imwrite(Path.Combine(f, $"frame_{i:0000}.jpg"), m);
        // A stride of 1 keeps every source frame.
        File.WriteAllText(Path.Combine(f, "meta.json"), "{\n  \"stride\": 1\n}\n");
        Assert.Equal(12, HighSpeedReplayFrameEmitter.Emit(f));          // frame_0..11.png

        var rec = new GameObject("ScreenRecorder").AddComponent<ScreenRecorder>();
        rec.screen = new GameObject("Screen").AddComponent<UnityEngine.UI.RawImage>();
        // A text sort would put frame_10 and frame_11 before frame_2. The per-frame checks below
        // pass only if frames are taken in numeric order.
        rec.LoadTextures("Swing2025-01-01-11-30-00");
        for (int i = 0; i < 12; i++)
        {
            // Each sample falls in the middle of its twelfth of totalTime, for example
            // totalTime/24 for i=0, which keeps it clear of frame boundaries.
            rec.ShowTime((i + 0.5f) / 12f * rec.totalTime);
            // JPEG compression can shift the grey slightly, hence the ±3 range.
            Assert.InRange(((Color32)((Texture2D)rec.screen.texture).GetPixel(1, 1)).r, 20 * i - 3, 20 * i + 3);
        }
    }

    [Fact]
    public void AddressReference_ReadsEarsAndPresence()
    {
        string pose = PoseJson(0);
        // On frame 0 the two landmarks sit at 27 and 33, so the head X is their midpoint, 30.
        var r = HighSpeedKeypointEmitter.BuildAddressReference(pose, 0);
        Assert.True(r.hasHead);
        Assert.Equal(30f, r.headX, 3);
        float[] x = new float[33], y = new float[33]; bool[] p = new bool[33];
        // Fills x, y and presence for frame 5 and returns true because that frame exists.
        Assert.True(HighSpeedKeypointEmitter.ReadLmPresent(pose, 5, x, y, p));
        Assert.Equal(35f, x[0], 3);
        Assert.False(p[0]);                  // presence 0.1
        Assert.True(p[7]);
        // The JSON has only frames 0 to 7, so both readers report frame 9 as absent.
        Assert.False(HighSpeedKeypointEmitter.ReadLmPresent(pose, 9, x, y, p));
        Assert.Null(HighSpeedKeypointEmitter.BuildAddressReference(pose, 9));
    }

    [Fact]
    public void BodyGate_FailsOnLowCoverage_AndMarksMetaOnce()
    {
        // Three full samples and three at half give a mean coverage of (3·1 + 3·0.5)/6 = 0.75,
        // which the gate rejects.
        for (int i = 0; i < 6; i++) SgCamBodyFraming.RecordSample(i < 3 ? 1f : 0.5f);
        // Epoch is read first so the test can check that one failing evaluation raises it by
        // exactly one.
        int epoch = SgCamBodyFraming.Epoch;
        Assert.False(SwingBodyGate.Evaluate("[t] ", out float cov, out int n));
        Assert.Equal(0.75f, cov, 3);
        Assert.Equal(6, n);
        Assert.True(SgCamBodyFraming.ReadyGateFailed);
        Assert.Equal(epoch + 1, SgCamBodyFraming.Epoch);
        // Too few samples: not measured, passes.
        Assert.True(SwingBodyGate.Evaluate("[t] ", out cov, out n));
        // This second call gets -1 with no new samples, so the first evaluation must have used up
        // the six recorded ones.
        Assert.Equal(-1f, cov);

        string f = Folder("Swing2025-01-01-12-00-00");
        // Writes keypoints/meta.json for the swing with an empty points list and the gate's
        // result.
        SwingBodyGate.MarkResult(f, false, 0.75f, "[t] ");
        string mp = Path.Combine(Directory.GetParent(f).FullName, "keypoints", "meta.json");
        string meta = File.ReadAllText(mp);
        Assert.Contains("\"bodyGateFailed\": true", meta);
        Assert.Contains("\"bodyCoverage\": 0.75", meta);
        Assert.Contains("\"points\": []", meta);
        // A second call leaves the file byte for byte unchanged, so the first recorded result
        // stands.
        SwingBodyGate.MarkResult(f, true, 1f, "[t] ");
        Assert.Equal(meta, File.ReadAllText(mp));
    }

    [Fact]
    public void QrHelper_MakesAQuietZonedCodeTexture()
    {
        // The arguments 4 and 8 give 4 pixels per module and an 8-pixel quiet zone on each side,
        // hence the width minus 16 below.
        Texture2D tex = QrCodeHelper.GenerateQrTexture("https://golfserver.example/pair?id=42", 4, 8);
        Assert.NotNull(tex);
        Assert.Equal(tex.width, tex.height);
        Assert.Equal(0, (tex.width - 16) % 4);
        int modules = (tex.width - 16) / 4;
        // QR symbols grow from 21 modules by 4 per version, so any valid module count is 21 + 4k.
        Assert.True(modules >= 21 && (modules - 21) % 4 == 0);
        // Texture rows count from the bottom: the top-left finder pattern's corner is dark, the quiet zone white.
        Color32 corner = tex.GetPixel(8, tex.height - 9);
        // (2, 2 from the top) lies inside the 8-pixel quiet zone, while the corner pixel above is
        // the first dark module.
        Color32 quiet = tex.GetPixel(2, tex.height - 3);
        Assert.Equal(0, corner.r);
        Assert.Equal(255, quiet.r);
        // Empty text yields no texture.
        Assert.Null(QrCodeHelper.GenerateQrTexture(""));
    }

    [Fact]
    public void SgCamHelper_FallsBackToTheWebcamAndGivesSquareFrames()
    {
        // UNITY_WEBCAM_FOLDER points the webcam at these image files. Clearing it in finally keeps
        // it from reaching other tests.
        string cam = Path.Combine(DataRoot, "cam");
        Directory.CreateDirectory(cam);
        for (int i = 0; i < 3; i++)
        {
            // Scalar is BGR here, so every frame has red 200 and a blue of 40i.
            using var m = new Mat(48, 64, CvType.CV_8UC3, new Scalar(40 * i, 0, 200));
            Imgcodecs.imwrite(Path.Combine(cam, $"f{i}.png"), m);
        }
        Environment.SetEnvironmentVariable("UNITY_WEBCAM_FOLDER", cam);
        try
        {
            var go = new GameObject("WebCamQuad");
            var h = go.AddComponent<SgCamWebCamHelper>();
            h.outputColorFormat = WebCamTextureToMatHelper.ColorFormat.RGBA;
            int inits = 0;
            // The event is created here so the counter can check that Initialize raises it once.
            h.onInitialized = new UnityEngine.Events.UnityEvent();
            h.onInitialized.AddListener(() => inits++);
            h.Initialize();
            Engine.RunUntil(() => h.IsPlaying(), 20);
            Assert.True(h.IsPlaying());
            Assert.Equal(1, inits);
            Assert.Equal(48, h.GetWidth());                  // square preview: the shorter side
            Mat mat = h.GetMat();
            Assert.Equal(48, mat.cols());
            Assert.Equal(48, mat.rows());
            // RGBA output has four channels.
            Assert.Equal(4, mat.channels());
            Assert.Equal(200, mat.get(10, 10)[0]);           // RGBA: a BGR(.., 0, 200) image file reads as red 200
            // Dispose stops playback.
            h.Dispose();
            Assert.False(h.IsPlaying());
        }
        finally { Environment.SetEnvironmentVariable("UNITY_WEBCAM_FOLDER", null); }
    }
}
