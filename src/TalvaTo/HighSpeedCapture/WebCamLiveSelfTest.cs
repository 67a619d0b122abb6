/*
 * Runs a one-shot end-to-end capture test from a live webcam. It opens a camera through the OpenCV
 * helper and feeds its frames into WebCamProCapture for captureSeconds, then stops to measure the
 * real frame rate. Next it picks an impact frame from the swing curve's timing and saves the
 * impact window plus a thinned grid of frames. Finally it runs the batch analyzer and the keypoint
 * and replay emitters on the saved folder. The sequence is one coroutine: the running flag blocks
 * a second run until it ends, and Cleanup releases the buffered frames and the helper's
 * GameObject.
 */
using System.Collections;
using System.IO;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 라이브 카메라 → WebCamProCapture → 임팩트 윈도우 선발·저장 → HighSpeedBatchAnalyzer → 키포인트/replay 방출.
    /// useProductPath=true 면 SavedMotion/Swing{stamp}/hispeed 에 저장하고 HighSpeedCaptureController.LastStamp 갱신,
    /// false 면 WebCamSelfTest/Swing{stamp}/hispeed 격리 폴더.
    /// </summary>
    public class WebCamLiveSelfTest : MonoBehaviour
    {
        [Header("라이브 카메라 셀프테스트 (Editor Play / Windows). BLE·앱 카메라패널 불필요.")]
        public bool autoStartOnPlay = true;
        [Tooltip("라이브 프레임을 모을 시간(초). 30fps면 약 captureSeconds×30 프레임.")]
        public float captureSeconds = 5f;
        public int requestedWidth = 640;
        public int requestedHeight = 480;
        public int requestedFps = 30;
        [Tooltip("-1=기본(전면 선호→없으면 devices[0]). 0/1/...=WebCamTexture.devices 인덱스 고정.")]
        public int requestedDeviceIndex = -1;
        [Tooltip("true=제품 경로 SavedMotion/Swing{stamp}/ (키포인트·replay·LastStamp까지 제품 레이아웃 검증). false=WebCamSelfTest/ 격리 폴더.")]
        public bool useProductPath = true;

        private const string T = "[WCAP-SELFTEST] ";
        private WebCamTextureToMatHelper helper;
        private WebCamProCapture capture;
        private bool running;

        private void Start()
        {
            if (autoStartOnPlay) RunNow();
        }

        [ContextMenu("Run Now")]
        public void RunNow()
        {
            if (!Application.isPlaying) { return; }
            // Checked before starting, so a second Run Now while a run is active does nothing; Run
            // clears the flag on each of its exits.
            if (running) { return; }
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            running = true;

            // 0) 카메라 확보 (Unity WebCamTexture + OpenCVForUnity helper)
            WebCamDevice[] devs = WebCamTexture.devices;
            // With no camera the run ends before any helper object is created, so there is nothing
            // to clean up.
            if (devs.Length == 0)
            {
                running = false; yield break;
            }

            GameObject hgo = new GameObject("WCAP_SelfTest_Helper");
            hgo.transform.SetParent(transform, false);
            helper = hgo.AddComponent<WebCamTextureToMatHelper>();
            if (requestedDeviceIndex >= 0 && requestedDeviceIndex < devs.Length)
            {
                helper.requestedDeviceName = requestedDeviceIndex.ToString();
            }
            helper.requestedIsFrontFacing = false;
            helper.requestedWidth = requestedWidth;
            helper.requestedHeight = requestedHeight;
            helper.requestedFPS = requestedFps;
            helper.outputColorFormat = WebCamTextureToMatHelper.ColorFormat.RGBA;
            helper.Initialize();

            float t0 = Time.realtimeSinceStartup;
            // Waits at most 10 seconds of real time for the camera to start. If it still isn't
            // playing, the helper is torn down and the run ends without capturing.
            yield return new WaitUntil(() => helper.IsPlaying() || (Time.realtimeSinceStartup - t0) > 10f);
            if (!helper.IsPlaying())
            {
                Cleanup();
                running = false; yield break;
            }
            helper.GetMat(); // 첫 프레임

            // 1) 캡처 시작
            CaptureConfig cfg = HighSpeedCaptureConfigIO.LoadOrCreate();
            cfg.analyzeAfterCapture = true;
            cfg.rotateDegrees = 0;
            cfg.detectClub = true;
            cfg.saveOverlay = true;
            cfg.analyzeDelayMs = 0;

            string stamp = System.DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
            string folder = useProductPath
                ? Path.Combine(SgPaths.PersistentDataPath, "SavedMotion", "Swing" + stamp, "hispeed")
                : Path.Combine(SgPaths.PersistentDataPath, "WebCamSelfTest", "Swing" + stamp, "hispeed");
            if (useProductPath) { HighSpeedCaptureController.LastStamp = stamp; }

            capture = new WebCamProCapture();
            // Caps the buffer at 600 frames with orientation 0 and not front-facing;
            // StartAnalysisCapture replaces this cap with cfg.MaxFrames when that is positive.
            capture.Configure(600, 0, false);
            capture.StartAnalysisCapture(cfg, folder);

            MPU9250 mpu = FindFirstObjectByType<MPU9250>(FindObjectsInactive.Include);
            float cap0 = Time.realtimeSinceStartup;
            int grabbed = 0;
            while ((Time.realtimeSinceStartup - cap0) < captureSeconds)
            {
                // Only frames the camera actually refreshed are grabbed, so the same image isn't
                // buffered twice across Unity frames.
                if (helper.IsPlaying() && helper.DidUpdateThisFrame())
                {
                    Mat m = helper.GetMat();
                    if (m != null && !m.empty())
                    {
                        // Without an MPU9250 in the scene every frame gets IMU time -1.
                        // NearestIndexToImuSec then finds no stamped frame, impactIdx stays -1,
                        // and only grid frames are saved.
                        float imuSec = mpu != null ? mpu.time : -1f;
                        capture.GrabFrame(m, helper.outputColorFormat, imuSec, Time.realtimeSinceStartup);
                        grabbed++;
                    }
                }
                yield return null;
            }

            // 2) 선발·저장
            capture.StopAnalysisCapture();
            int actual = capture.ActualFps;
            int impactIdx = -1;
            try
            {
                SwingCurve sc = SwingCurve.instance;
                if (sc != null)
                {
                    float impactT = sc.ImpactTime;
                    // The impact time is moved onto the IMU clock by adding the curve's camera
                    // start time. A non-positive impact time means no impact, and any exception
                    // also leaves impactIdx at -1.
                    if (impactT > 0f)
                        impactIdx = capture.NearestIndexToImuSec(sc.startTimeForCamera + impactT);
                }
            }
            catch (System.Exception) { }
            // Thins non-impact frames to about 15 per second: 30 fps gives stride 2 and 240 fps
            // gives 16, while anything under 23 fps rounds to stride 1 and keeps every frame.
            int stride = Mathf.Max(1, Mathf.RoundToInt(actual / 15f));
            capture.SaveSelected(impactIdx, cfg.impactWindowRadius, stride);

            // 3) 분석기
            yield return HighSpeedBatchAnalyzer.Analyze(cfg, folder);

            // 4) 키포인트/리플레이 보조 산출
            try { HighSpeedKeypointEmitter.Emit(folder); }
            catch (System.Exception) { }
            try { HighSpeedReplayFrameEmitter.Emit(folder); }
            catch (System.Exception) { }

            // SaveSelected has already emptied the frame buffer, so Cleanup here mainly stops the
            // camera and destroys the helper object.
            Cleanup();
            running = false;
        }

        private void Cleanup()
        {
            if (capture != null) { capture.ClearRing(); capture = null; }
            if (helper != null)
            {
                try { helper.Stop(); } catch { }
                if (helper.gameObject != null) { Destroy(helper.gameObject); }
                helper = null;
            }
        }

        private void OnDisable() { Cleanup(); }
    }
}
