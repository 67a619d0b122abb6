/*
 * Runs one end-to-end exercise of the SgCam camera helper in Play mode. A coroutine builds the
 * helper on a child object and counts its lifecycle events. It waits for playback, then mirrors
 * live frames into a corner overlay for runSeconds before disposing everything. The running flag
 * allows one run at a time. Cleanup is the single teardown used at the normal end, on the startup
 * timeout and in OnDisable, which records an interrupted run in resumeRun so OnEnable can start it
 * again.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// SgCamWebCamHelper(SgCam 네이티브 헬퍼) 셀프테스트(Editor Play).
    /// 헬퍼 생성 → Initialize → 라이프사이클 콜백(onInitialized/onDisposed/onErrorOccurred) 집계 →
    /// 재생 대기 → runSeconds 동안 라이브 프레임을 오버레이에 표시 → 정리.
    /// </summary>
    public class SgCamWebCamHelperSelfTest : MonoBehaviour
    {
        const string T = "[SGCAM-SELFTEST] ";
        [Header("SgCam 네이티브 헬퍼 셀프테스트 (Editor Play / Windows)")]
        public bool autoStartOnPlay = false;
        /// <summary>프레임 수집/표시 시간(초).</summary>
        [Tooltip("프레임 수집/표시 시간(초).")]
        public float runSeconds = 6f;
        public int requestedWidth = 640;
        public int requestedHeight = 480;
        public bool frontFacing = true;
        /// <summary>화면 오버레이로 라이브 프레임을 표시(색상/방향 시각확인).</summary>
        [Tooltip("화면 오버레이로 라이브 프레임을 표시(색상/방향 시각확인).")]
        public bool showOnScreen = true;

        SgCamWebCamHelper helper;
        Canvas canvas;
        RawImage raw;
        Texture2D tex;
        int initFired, disposedFired, errorFired;
        string lastError;
        /// <summary>
        /// True from the start of Run until its final teardown; RunNow refuses to start a second
        /// coroutine while it is set.
        /// </summary>
        bool running;
        bool resumeRun;

        void Start()
        {
            if (autoStartOnPlay) RunNow();
        }

        [ContextMenu("Run Now")]
        public void RunNow()
        {
            // Coroutines and the camera helper need the player loop, so the context menu does
            // nothing outside Play mode.
            if (!Application.isPlaying) return;
            if (running) return;
            StartCoroutine(Run());
        }

        System.Collections.IEnumerator Run()
        {
            running = true;

            // 1) 헬퍼 구성(라이프사이클 콜백 지연생성 — 엔진 addListener NRE 회피)
            var go = new GameObject("SgCam_SelfTest_Helper");
            go.transform.SetParent(transform, false);
            helper = go.AddComponent<SgCamWebCamHelper>();
            helper.requestedWidth = requestedWidth;
            helper.requestedHeight = requestedHeight;
            helper.requestedIsFrontFacing = frontFacing;
            // RGBA output matches the four-channel RGBA32 texture created in SetupOverlay.
            helper.outputColorFormat = WebCamTextureToMatHelper.ColorFormat.RGBA;
            if (helper.onInitialized == null) helper.onInitialized = new UnityEngine.Events.UnityEvent();
            if (helper.onDisposed == null) helper.onDisposed = new UnityEngine.Events.UnityEvent();
            if (helper.onErrorOccurred == null) helper.onErrorOccurred = new WebCamTextureToMatHelper.ErrorUnityEvent();
            helper.onInitialized.AddListener(() => { initFired++; });
            helper.onDisposed.AddListener(() => { disposedFired++; });
            helper.onErrorOccurred.AddListener((ec) => { errorFired++; lastError = ec.ToString(); });

            // 2) Initialize
            helper.Initialize();

            float t0 = Time.realtimeSinceStartup;
            // The realtime clock ignores Time.timeScale; the wait ends when the camera plays, when
            // an error event fires, or after 8 seconds, whichever comes first.
            yield return new WaitUntil(() => helper.IsPlaying() || errorFired > 0 || (Time.realtimeSinceStartup - t0) > 8f);

            // On timeout or error, the helper is torn down and the overlay is never built.
            if (!helper.IsPlaying())
            {
                Cleanup();
                running = false;
                yield break;
            }

            // 3) 초기 Mat
            Mat m0 = helper.GetMat();

            // 4) 오버레이 텍스처
            if (showOnScreen) SetupOverlay(m0);

            // 5) 라이브 프레임 표시
            float cap0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - cap0 < runSeconds)
            {
                // DidUpdateThisFrame limits copying to new frames, so a stalled camera leaves the
                // last image on screen.
                if (helper.IsPlaying() && helper.DidUpdateThisFrame())
                {
                    Mat mv = helper.GetMat();
                    if (mv != null && !mv.empty()) { if (showOnScreen && tex != null) OpenCVForUnity.UnityIntegration.OpenCVMatUnityUtils.MatToTexture2D(mv, tex); }
                }
                yield return null;
            }

            // Disposing first and waiting one frame gives onDisposed a chance to fire before
            // Cleanup destroys the helper object; Cleanup's own Dispose call is wrapped in try.
            helper.Dispose();
            // 한 프레임 대기 후 정리
            yield return null;
            Cleanup();
            running = false;
        }

        void SetupOverlay(Mat m)
        {
            var cgo = new GameObject("SgCam_SelfTest_Canvas");
            cgo.transform.SetParent(transform, false);
            canvas = cgo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32760;

            var riGo = new GameObject("SgCam_SelfTest_RawImage");
            riGo.transform.SetParent(cgo.transform, false);
            raw = riGo.AddComponent<RawImage>();
            var rt = raw.rectTransform;
            // Anchors span 0.62 to 0.98 with zero offsets, so the image fills a top-right box 36%
            // of screen width and height, 2% from the edges.
            rt.anchorMin = new Vector2(0.62f, 0.62f);
            rt.anchorMax = new Vector2(0.98f, 0.98f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;   // 우상단

            // The texture takes the size of the first Mat, and later frames are copied into this
            // same texture.
            tex = new Texture2D(m.cols(), m.rows(), TextureFormat.RGBA32, false);
            OpenCVForUnity.UnityIntegration.OpenCVMatUnityUtils.MatToTexture2D(m, tex);
            raw.texture = tex;
        }

        void Cleanup()
        {
            // Exceptions from Dispose are ignored so the object destruction still runs, which
            // matters because Run has already called Dispose once.
            if (helper != null) { try { helper.Dispose(); } catch { } if (helper.gameObject != null) Object.Destroy(helper.gameObject); helper = null; }
            if (canvas != null) { Object.Destroy(canvas.gameObject); canvas = null; raw = null; }
            if (tex != null) { Object.Destroy(tex); tex = null; }
        }

        /// <summary>
        /// Releases the camera and UI even when the object is disabled in the middle of a run;
        /// the run starts again when it is enabled.
        /// </summary>
        void OnDisable() { resumeRun = running; StopAllCoroutines(); Cleanup(); running = false; }

        /// <summary>
        /// Restarts only a run that OnDisable cut short; resumeRun is cleared first so the restart
        /// happens once.
        /// </summary>
        void OnEnable() { if (resumeRun) { resumeRun = false; RunNow(); } }
    }
}
