/*
 * Watches the screen recorder's recording flag and, when recording starts, runs one capture
 * session per swing. During the session, webcam frames are fed from Update, or a native
 * short-exposure burst is pulled afterwards. The capture ends on a swing-end signal, a failure or
 * a time limit. The impact time is then mapped to a frame index, a window of frames is saved on a
 * background Task, meta.json is written, and optionally the folder is analyzed, keypoints and
 * replay frames are emitted and replay textures are loaded. State moves Idle, Capturing, Saving,
 * optionally Analyzing, then back to Idle. Capture event callbacks only set flags and counts,
 * which the session coroutine reads later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HutongGames.PlayMaker;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;
using UnityEngine.Events;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 스윙 녹화 구간 동안 웹캠 고속 프레임(또는 네이티브 단축노출 버스트)을 확보하고,
    /// 임팩트 시점 주변 프레임 저장 → 분석 → keypoints/재생 프레임 생성까지 이어가는 세션 조율자.
    /// </summary>
    public class WebCamLiveCaptureController : MonoBehaviour
    {
        private const string GoName = "SGWebCamLiveCapture";
        private const string Tag = "[WCAP] ";
        public const int CROP_OUT_SIZE = 480; // 1:1 해석 프레임 한 변(px)
        /// <summary>
        /// Idle is the only state in which a new session starts and the self-heal check runs.
        /// Capturing is the only state in which Update feeds frames and end signals take effect.
        /// </summary>
        public enum LaneState { Idle, Capturing, Saving, Analyzing }
        public static WebCamLiveCaptureController Instance { get; private set; }
        public LaneState State { get; private set; } = LaneState.Idle;
        /// <summary>
        /// Set it through SetBoneReplayReady so the PlayMaker global of the same name is updated
        /// with it.
        /// </summary>
        public static bool BoneReplayReady { get; private set; }

        /// <summary>
        /// Components that already carry the OnSwingEndSignal listener. AcquireRefs rescans every
        /// second, and these sets stop the same listener from being added twice. OnDestroy walks
        /// them to remove it.
        /// </summary>
        private readonly HashSet<SwingCurve> hookedCurves = new HashSet<SwingCurve>();
        private readonly HashSet<SwingRecord> hookedRecords = new HashSet<SwingRecord>();
        private CaptureConfig cfg;
        private WebCamProCapture capture;
        private ScreenRecorder screenRecorder;
        private WebCamTextureToMatHelper webcamHelper;
        private MPU9250 mpu;
        /// <summary>
        /// The impactTime float of the analysis panel FSM. It is read before and after a capture,
        /// and a value counts as this swing's impact only if it changed between the two reads.
        /// </summary>
        private FsmFloat impactVarFsm;
        private bool prevRec;
        /// <summary>
        /// Makes the first Update that finds a recorder only sample isRecording. A recorder that is
        /// already recording at startup is therefore not treated as a rising edge.
        /// </summary>
        private bool firstRecSampled;
        /// <summary>
        /// Written by the WebCamProCapture event callbacks and read by CaptureSequence, which
        /// resets them at the start of every session.
        /// </summary>
        private bool openedFlag, closedFlag, savedFlag;
        private int closedCount, savedCount;
        /// <summary>
        /// A non-null value ends the capture wait early and cuts the end tail short.
        /// </summary>
        private string failedMsg;
        private bool endRequested;
        /// <summary>
        /// Unscaled-time deadlines that limit AcquireRefs to once per second and the self-heal
        /// check to once every 10 seconds.
        /// </summary>
        private float nextRefScan, nextEmitHeal;
        private float preVarSnapshot;
        /// <summary>
        /// Folders for which a self-heal has been launched, so each folder is retried at most once
        /// per process.
        /// </summary>
        private readonly HashSet<string> emitHealTried = new HashSet<string>();

        // 레벨게이트 판정 변수
        private float offset0Imu = -1f;           // Opened 시점 IMU clk(초)
        /// <summary>
        /// Head speed read at session start, and NaN before the first session. After capture it is
        /// compared with a fresh reading to decide whether headSpeedMphSnap gets a value.
        /// </summary>
        private float headSpeedPreSnap = float.NaN;
        private float headSpeedMphSnap = -1f;     // 캡처 전후 값이 변했을 때만 채움
        /// <summary>
        /// Result of SwingBodyGate.Evaluate at session start. It is passed to MarkResult together
        /// with the coverage and sample count when the session ends.
        /// </summary>
        private bool bodyGateOk = true;
        private float bodyGateCov = -1f;
        private int bodyGateSamples;

        // 버스트 셔터
        private bool nativeMode;                  // SgCamNative 단축노출 경로로 캡처 중인지
        /// <summary>
        /// Starts at a fixed size and is replaced by a larger array whenever the native call
        /// reports that it needs more room. The larger array is kept for later sessions.
        /// </summary>
        private byte[] nativeBuf;                 // 버스트 회수 버퍼(재사용)
        /// <summary>
        /// IMU time at burst start. Each recovered frame gets this time plus its timestamp offset
        /// from the first accepted frame.
        /// </summary>
        private float burstStartImu;              // 버스트 시작 시점의 IMU clk

        // 현재 캡처 세션의 폴더·스탬프
        private string currentFolder;
        private string currentStamp;

        // 무거운 작업(회수·저장·emit)을 돌리는 백그라운드 Task
        private volatile Task bgTask;
        /// <summary>
        /// Folder name (Swing plus stamp) of a pending self-heal. While it is non-null, Update
        /// polls for the heal task to finish.
        /// </summary>
        private string healStagingHint;

        /// <summary>
        /// Runs once after the first scene loads. It creates the persistent controller only when a
        /// config loads and no instance exists. Any exception leaves the controller uncreated and
        /// is not reported.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            try
            {
                CaptureConfig loaded = HighSpeedCaptureConfigIO.LoadOrCreate();
                if (loaded == null) return;
                if (Instance != null) return;
                GameObject go = new GameObject(GoName);
                DontDestroyOnLoad(go);
                // AddComponent runs Awake before cfg is assigned here, so Awake loads its own
                // config, and this assignment then replaces it.
                WebCamLiveCaptureController ctrl = go.AddComponent<WebCamLiveCaptureController>();
                ctrl.cfg = loaded;
                Instance = ctrl;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Subscribes to the capture events before any session can start. OnOpened also records the
        /// IMU clock, which is -1 without an MPU9250, so meta.json can report offset0Imu.
        /// </summary>
        private void Awake()
        {
            if (cfg == null) cfg = HighSpeedCaptureConfigIO.LoadOrCreate();
            capture = new WebCamProCapture();
            capture.OnOpened += () => { openedFlag = true; offset0Imu = mpu != null ? mpu.time : -1f; };
            capture.OnClosed += n => { closedFlag = true; closedCount = n; };
            capture.OnStoppedAndSaved += n => { savedFlag = true; savedCount = n; };
            capture.OnFailed += msg => failedMsg = msg;
            State = LaneState.Idle;
        }

        private void Update()
        {
            // Throttled internally, so this costs a real scene search at most once per second.
            AcquireRefs();
            if (screenRecorder == null || webcamHelper == null) return;

            bool rec = screenRecorder.isRecording;
            // Returns on the first sampled frame so that the edge tests below always compare
            // against a real previous value.
            if (!firstRecSampled) { prevRec = rec; firstRecSampled = true; return; }
            // Rising edge of recording. Replay readiness is cleared for every new recording. A
            // session starts only when the controller is idle, the webcam is playing and the
            // capture reports support; otherwise this recording gets no high-speed capture.
            if (rec && !prevRec)
            {
                SetBoneReplayReady(false);
                if (State == LaneState.Idle && webcamHelper.IsPlaying() && capture.IsSupported)
                    StartCoroutine(CaptureSequence());
            }
            // Falling edge while capturing counts as an end signal, just like the SwingCurve and
            // SwingRecord events.
            if (!rec && prevRec && State == LaneState.Capturing && !endRequested)
                endRequested = true;
            prevRec = rec;

            // 'emit 놓침 자가복구': 유휴 상태에서 10초마다 최근 폴더를 점검한다.
            if (State == LaneState.Idle && UnityEngine.Time.unscaledTime >= nextEmitHeal)
            {
                // The deadline is moved before the check, so a check that returns early or throws
                // still waits 10 seconds before the next try.
                nextEmitHeal = UnityEngine.Time.unscaledTime + 10f;
                TryHealMissedEmit();
            }
            // Polled every frame in any state until the heal task completes.
            if (healStagingHint != null) PollHealStaging();

            // 해석 스트림: capturing 구간 동안 프레임 공급.
            if (State == LaneState.Capturing && capture.IsCapturing &&
                !nativeMode && webcamHelper.IsPlaying() && webcamHelper.DidUpdateThisFrame())
            {
                // Frames are fed only in webcam mode, only while capturing, and only when the
                // camera delivered a new frame this Update, so each camera frame is grabbed once.
                // In native mode the frames come from the burst instead.
                Mat m = webcamHelper.GetMat();
                if (m != null && !m.empty())
                {
                    // Each frame is tagged with the IMU clock (-1 without an MPU) and
                    // realtimeSinceStartup. Later, NearestIndexToImuSec can locate the impact
                    // frame from these tags.
                    float imu = mpu != null ? mpu.time : -1f;
                    capture.GrabFrame(m, webcamHelper.outputColorFormat, imu,
                        Time.realtimeSinceStartup);
                }
            }
        }

        /// <summary>'emit 놓침 자가복구' — 가장 최근 Swing* 폴더에 hispeed/pose.json은 있는데
        /// keypoints/meta.json이 없으면(10분 이내) keypoints·재생 프레임 emit을 백그라운드로 1회 재시도한다.
        /// </summary>
        private void TryHealMissedEmit()
        {
            try
            {
                string dataRoot = Path.Combine(SgPaths.PersistentDataPath, "SavedMotion");
                if (!Directory.Exists(dataRoot)) return;
                // 가장 최근 Swing* 폴더만 본다.
                string best = null;
                // Stamps use fixed-width yyyy-MM-dd-HH-mm-ss fields, so ordinal comparison of the
                // folder names picks the most recent one.
                foreach (string cand in Directory.GetDirectories(dataRoot, "Swing*"))
                    if (best == null ||
                        string.CompareOrdinal(Path.GetFileName(cand), Path.GetFileName(best)) > 0)
                        best = cand;
                // Only the newest folder is considered, so an older folder that lacks keypoints is
                // never healed.
                if (best == null || emitHealTried.Contains(best)) return;
                string posePath = Path.Combine(best, "hispeed", "pose.json");
                string metaPath = Path.Combine(best, "keypoints", "meta.json");
                // A pose without keypoints meta marks a session whose analysis finished but whose
                // emit did not.
                if (!File.Exists(posePath) || File.Exists(metaPath)) return; // 이미 정상 처리됨
                // Poses last written more than 10 minutes ago by UTC write time are left alone.
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(posePath)).TotalMinutes > 10.0) return;
                // Marked before the task starts, so a launch that fails is not retried either.
                emitHealTried.Add(best); // 이번 실행 1회 한정

                string hsFolder = Path.Combine(best, "hispeed");
                string stamp = Path.GetFileName(best);
                // The keypoint and replay emitters are each wrapped separately, so a keypoint
                // failure still lets replay frames be attempted. A failed step reports 0 in the
                // returned pair.
                Task<int[]> task = Task.Run(() =>
                {
                    System.Threading.ThreadPriority prev = Thread.CurrentThread.Priority;
                    try
                    {
                        // The thread is lowered for the run and restored in finally. Failures to
                        // change priority are ignored.
                        Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                    }
                    catch { }
                    try
                    {
                        int jl = 0;
                        try { jl = HighSpeedKeypointEmitter.Emit(hsFolder); } catch (System.Exception) { }
                        int frames = 0;
                        try { frames = HighSpeedReplayFrameEmitter.Emit(hsFolder); } catch (System.Exception) { }
                        return new[] { jl, frames };
                    }
                    finally
                    {
                        try { Thread.CurrentThread.Priority = prev; } catch { }
                    }
                });
                // PollHealStaging watches whatever task bgTask holds. OnDestroy also waits on it.
                bgTask = task;
                // Holds the full folder name, including the Swing prefix.
                healStagingHint = stamp;
            }
            catch (System.Exception) { }
        }

        /// <summary>자가복구 백그라운드 작업 완료 폴링 — 재생 프레임이 있고 스탬프가 맞으면
        /// 재생 텍스처를 로드하고 BoneReplayReady를 켠다.</summary>
        private void PollHealStaging()
        {
            // Returns until the task finishes. The hint is cleared before any further work, so a
            // completed heal is handled only once.
            if (healStagingHint == null || bgTask == null || !bgTask.IsCompleted) return;
            string stamp = healStagingHint;
            healStagingHint = null;
            try
            {
                // Replay readiness depends on frame_0.png in the Swing folder itself, not in its
                // hispeed subfolder.
                bool hasFrames = File.Exists(Path.Combine(Path.Combine(
                    SgPaths.PersistentDataPath, "SavedMotion", stamp), "frame_0.png"));
                // LastStamp holds the stamp without the Swing prefix, so the folder must equal
                // Swing plus LastStamp. An empty LastStamp accepts any folder.
                bool stampOk = ("Swing" + HighSpeedCaptureController.LastStamp == stamp) ||
                               string.IsNullOrEmpty(HighSpeedCaptureController.LastStamp);
                if (string.IsNullOrEmpty(HighSpeedCaptureController.LastStamp))
                    HighSpeedCaptureController.LastStamp = stamp.Substring(5);
                if (hasFrames && stampOk && screenRecorder != null)
                {
                    screenRecorder.LoadTextures(stamp);
                    try
                    {
                        // SwingCurve.totalTime이 있으면 재생 길이로 사용.
                        SwingCurve sc0_ = SwingCurve.instance;
                        // Any failure reading the curve keeps the recorder's existing totalTime.
                        if (sc0_ != null && sc0_.totalTime > 0f) screenRecorder.totalTime = sc0_.totalTime;
                    }
                    catch { }
                    SetBoneReplayReady(true);
                }
            }
            catch (System.Exception) { }
        }

        private bool NativeCameraActive()
        {
            // The type test short-circuits, so the native state is queried only for the
            // SgCamWebCamHelper subclass. It then requires state bit value 2 to be set.
            return webcamHelper is SgCamWebCamHelper &&
                   (SgCamWinrt.SgCamGetState() & 2) != 0;
        }

        private void AcquireRefs()
        {
            // Each reference is searched only while null, and inactive objects are included. A
            // destroyed Unity object compares equal to null, so it is looked up again.
            if (Time.unscaledTime < nextRefScan) return;
            nextRefScan = Time.unscaledTime + 1f;
            if (screenRecorder == null)
                screenRecorder = FindFirstObjectByType<ScreenRecorder>(FindObjectsInactive.Include);
            if (webcamHelper == null)
            {
                WebCamTextureToMatHelper[] whs =
                    FindObjectsByType<WebCamTextureToMatHelper>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                // Prefers the helper on an object named WebCamQuad. If none has that name, the
                // first helper found is used.
                foreach (WebCamTextureToMatHelper w in whs)
                    if (w.gameObject.name == "WebCamQuad") { webcamHelper = w; break; }
                if (webcamHelper == null && whs.Length > 0) webcamHelper = whs[0];
            }
            if (mpu == null)
                mpu = FindFirstObjectByType<MPU9250>(FindObjectsInactive.Include);
            if (impactVarFsm == null)
            {
                try
                {
                    // Stops at the first AnalysisLoadPanel FSM named Load Set Analysis Ui even if
                    // it lacks impactTime. That pass then leaves impactVarFsm null, and the next
                    // pass searches again.
                    foreach (PlayMakerFSM fsm in FindObjectsByType<PlayMakerFSM>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (fsm == null || fsm.gameObject.name != "AnalysisLoadPanel") continue;
                        if (fsm.FsmName != "Load Set Analysis Ui") continue;
                        FsmFloat v = fsm.FsmVariables != null ? fsm.FsmVariables.FindFsmFloat("impactTime") : null;
                        if (v != null) impactVarFsm = v;
                        break;
                    }
                }
                catch { }
            }
            // Curves and records are scanned on every pass, so components created later still get
            // the end-signal listener.
            SwingCurve[] curves = FindObjectsByType<SwingCurve>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (SwingCurve sc in curves)
            {
                if (sc == null || hookedCurves.Contains(sc)) continue;
                if (sc.OnRecordingStopped != null) sc.OnRecordingStopped.AddListener(OnSwingEndSignal);
                if (sc.OnRecordingTimeEnd != null) sc.OnRecordingTimeEnd.AddListener(OnSwingEndSignal);
                hookedCurves.Add(sc);
            }
            SwingRecord[] recs = FindObjectsByType<SwingRecord>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (SwingRecord sr in recs)
            {
                if (sr == null || hookedRecords.Contains(sr)) continue;
                // Only the stop event is hooked on SwingRecord. SwingCurve also has its time-end
                // event hooked.
                if (sr.onRecordingStopped != null) sr.onRecordingStopped.AddListener(OnSwingEndSignal);
                hookedRecords.Add(sr);
            }
        }

        private void OnSwingEndSignal()
        {
            // Ignored outside Capturing, so signals that arrive after saving has begun have no
            // effect.
            if (State == LaneState.Capturing) endRequested = true;
        }

        private void OnApplicationPause(bool paused)
        {
            // 촬영 중 앱이 백그라운드로 가면 즉시 종료 요청해 저장 단계로 넘어간다.
            if (paused && State == LaneState.Capturing) endRequested = true;
        }

        /// <summary>
        /// Started only from Update when Idle. It owns State until it sets Idle at the end and has
        /// no early exit. Each stage appends its duration to stageLog, which is written to
        /// capture_phases.txt.
        /// </summary>
        private IEnumerator CaptureSequence()
        {
            // Clears results from the previous session, so stale callbacks cannot end or count
            // this one.
            openedFlag = closedFlag = savedFlag = false;
            failedMsg = null;
            endRequested = false;
            closedCount = savedCount = 0;
            offset0Imu = -1f;
            SetBoneReplayReady(false);

            // ── 레벨게이트 진입 판정 — 캡처 시작 순간의 IMU 편차로 자세 진입 확인.
            bodyGateOk = SwingBodyGate.Evaluate(Tag, out bodyGateCov, out bodyGateSamples);

            // NaN when the FSM variable was not found. The later check then accepts any positive
            // value.
            preVarSnapshot = impactVarFsm != null ? impactVarFsm.Value : float.NaN;
            headSpeedPreSnap = HighSpeedCaptureController.ReadHeadSpeedMph();
            headSpeedMphSnap = -1f;
            // Local time at one-second resolution. The fixed-width format keeps folder names
            // sorted by time.
            currentStamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
            HighSpeedCaptureController.LastStamp = currentStamp;
            HighSpeedCaptureController.MarkCaptureStamp(currentStamp);
            // LastStamp is compared again after emit, so textures load only for the latest stamp.
            HighSpeedCaptureController.PendingResultStamp = currentStamp;
            currentFolder = Path.Combine(SgPaths.PersistentDataPath, "SavedMotion", "Swing" + currentStamp, "hispeed");
            capture.Configure(cfg.MaxFrames, 0, webcamHelper.requestedIsFrontFacing);
            capture.SetCenterSquare(CROP_OUT_SIZE);

            // 버스트 셔터 — 단축셔터 설정이고 네이티브 카메라가 캡처 중일 때만 동작.
            bool shortShutter = cfg.useShortShutter && NativeCameraActive();
            // Cleared first, so the Update frame feed runs unless the burst path below is taken.
            nativeMode = false;
            burstStartImu = -1f;
            if (shortShutter)
            {
                nativeMode = true;
                // Uses 0 rather than -1 when no MPU is present, so burst frame IMU times start
                // from zero.
                burstStartImu = mpu != null ? mpu.time : 0f;
                // 회수용 바이트 버퍼는 재사용.
                if (nativeBuf == null) nativeBuf = new byte[1920 * 1080 * 4];
                // Exposure is set from the config before the burst of MaxFrames begins. It is
                // returned to automatic after recovery or in OnDestroy.
                SgCamWinrt.SgCamSetExposure(cfg.shutterNs, cfg.iso);
                SgCamWinrt.SgCamBeginBurst(cfg.MaxFrames);
                // Live inference stays off until after saving, and it is switched back on for
                // every session outcome.
                SgCamLiveGate.SkipLiveInference = true;
            }

            capture.StartAnalysisCapture(cfg, currentFolder);
            float tSeq0 = Time.realtimeSinceStartup;
            float tStage = tSeq0;
            System.Text.StringBuilder stageLog = new System.Text.StringBuilder(160);
            State = LaneState.Capturing;

            // 촬영 종료: 스윙 종료 신호, 실패, 또는 최대 촬영 시간 경과.
            float cap0 = Time.realtimeSinceStartup;
            // The limit is at least one second; for example, webcamMaxSeconds of 0 gives 1 s.
            float limit = Mathf.Max(1f, cfg.webcamMaxSeconds);
            yield return new WaitUntil(() => endRequested || failedMsg != null ||
                                             Time.realtimeSinceStartup - cap0 >= limit);
            // After an end request the capture keeps running for endTailSeconds, so frames after
            // the end signal are kept. A failure skips the tail.
            if (failedMsg == null)
            {
                float tailEnd = Time.realtimeSinceStartup + cfg.endTailSeconds;
                yield return new WaitUntil(() => failedMsg != null || Time.realtimeSinceStartup >= tailEnd);
            }
            // Covers both waits, because tStage still equals tSeq0 here.
            float captureSec = Time.realtimeSinceStartup - tStage;
            tStage = Time.realtimeSinceStartup;
            stageLog.Append("촬영+테일 ").Append((captureSec * 1000f).ToString("F0")).Append("ms");

            // ── 버스트 회수: 완료된 프레임을 백그라운드 Task에서 회수한다.
            if (nativeMode)
            {
                // n stays 0 if ending or counting throws, and then no frames are recovered.
                int n = 0; // 버스트 포착 건수
                try { SgCamWinrt.SgCamEndBurst(); n = SgCamWinrt.SgCamBurstCount(); }
                catch (System.Exception) { }
                try
                {
                    SgCamWinrt.SgCamSetExposure(0, 0); // 노출 자동 제어로 복귀
                }
                catch { }
                // Copied so the pool thread reads a fixed count.
                int bnLocal = n;
                var recoverTask = Task.Run(() =>
                {
                    System.Threading.ThreadPriority prevP = Thread.CurrentThread.Priority;
                    try { Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal; } catch { }
                    try
                    {
                        int got = 0;
                        long firstTs = 0;
                        for (int i = 0; i < bnLocal; i++)
                        {
                            try
                            {
                                long ts; int sw, sh;
                                int need = SgCamWinrt.SgCamGetBurstFrame(i, nativeBuf, nativeBuf.Length,
                                    out ts, out sw, out sh);
                                // A negative return is the required size. The buffer is grown to
                                // -need and the same frame is requested once more.
                                if (need < 0) // 버퍼 부족 — 필요한 크기로 다시 할당 후 재시도
                                {
                                    nativeBuf = new byte[-need];
                                    need = SgCamWinrt.SgCamGetBurstFrame(i, nativeBuf, nativeBuf.Length,
                                        out ts, out sw, out sh);
                                }
                                // Frames with a failed read or a zero size are skipped, and got
                                // counts only accepted frames.
                                if (need <= 0 || sw <= 0 || sh <= 0) continue;
                                if (got == 0) firstTs = ts;
                                // Timestamps are in nanoseconds, relative to the first accepted
                                // frame. A frame 4,000,000 ns after it gets imu = burstStartImu +
                                // 0.004 and relSec 0.004.
                                float imu = burstStartImu + (ts - firstTs) * 1e-9f; // 펌 타임스탬프 → IMU clk
                                float relSec = (float)((ts - firstTs) * 1e-9);      // 첫 프레임 기준 간격
                                capture.GrabBgra(nativeBuf, sw, sh, imu, relSec);
                                got++;
                            }
                            catch (System.Exception) { }
                        }
                        // The burst is cleared on the pool thread after every index has been
                        // tried.
                        try { SgCamWinrt.SgCamClearBurst(); } catch { }
                        return got;
                    }
                    finally { try { Thread.CurrentThread.Priority = prevP; } catch { } }
                });
                bgTask = recoverTask;
                while (!recoverTask.IsCompleted) yield return null;
                // Result is read only for a task that did not fault. Touching Exception marks any
                // fault as observed.
                int recovered = recoverTask.IsFaulted ? 0 : recoverTask.Result;
                _ = recoverTask.Exception;
                float burstSec = Time.realtimeSinceStartup - tStage;
                tStage = Time.realtimeSinceStartup;
                // Per-frame time shows - when nothing was recovered, which avoids dividing by
                // zero.
                stageLog.Append(" / 버스트회수 ").Append((burstSec * 1000f).ToString("F0")).Append("ms(")
                    .Append(recovered).Append("장, 장당 ")
                    .Append(recovered > 0 ? (burstSec * 1000f / recovered).ToString("F0") : "-").Append("ms)");
            }

            // Leaving Capturing stops the Update frame feed and makes end signals no-ops.
            State = LaneState.Saving;
            capture.StopAnalysisCapture();
            // Falls back to 30 when the capture reports no positive rate.
            int fpsA = capture.ActualFps > 0 ? capture.ActualFps : 30;

            // ── 임팩트 앵커 해석: PlayMaker 변수 우선 → SwingCurve.ImpactTime 폴백.
            // 해석 불가면 impactIndex=-1.
            int impactIdx = -1;
            string impactSrc = "none";
            float impactVal = -1f;
            float startCam = 0f;
            // With no closed frames, impact resolution and saving are skipped. savedCount stays 0,
            // so analysis is skipped too.
            if (closedCount > 0)
            {
                // The FSM value is accepted only if it is positive and differs from the
                // pre-capture snapshot. For example, 1.25 before and 1.25 after is rejected, and
                // the curve fallback is tried.
                if (impactVarFsm != null && impactVarFsm.Value > 0f &&
                    (float.IsNaN(preVarSnapshot) || !Mathf.Approximately(impactVarFsm.Value, preVarSnapshot)))
                {
                    impactVal = impactVarFsm.Value; impactSrc = "var";
                }
                if (impactSrc == "none")
                {
                    try
                    {
                        SwingCurve sc = SwingCurve.instance;
                        if (sc != null && sc.ImpactTime > 0f) { impactVal = sc.ImpactTime; impactSrc = "curve"; }
                    }
                    catch (System.Exception) { }
                }
                // 헤드스피드는 이번 캡처에서 값이 갱신된 경우에만 기록.
                float hsNow = HighSpeedCaptureController.ReadHeadSpeedMph();
                // Head speed is recorded when the impact came from the FSM or when the reading
                // changed. It is kept only inside (0, 130), otherwise -1.
                if (impactSrc == "var" ||
                    (!float.IsNaN(headSpeedPreSnap) && !Mathf.Approximately(hsNow, headSpeedPreSnap)))
                    headSpeedMphSnap = (hsNow > 0f && hsNow < 130f) ? hsNow : -1f;
                try
                {
                    SwingCurve sc2 = SwingCurve.instance;
                    if (sc2 != null) startCam = sc2.startTimeForCamera;
                }
                catch { }
                // Needs an MPU because frames are indexed by IMU seconds. With startCam 2.0 and
                // impact 0.8, the frame nearest IMU 2.8 s is chosen.
                if (impactVal > 0f && mpu != null)
                {
                    float camClk = startCam + impactVal;
                    impactIdx = capture.NearestIndexToImuSec(camClk);
                }

                // For example, fpsA 240 with keepFps 60 keeps every 4th frame. fpsA 30 with
                // keepFps 60 gives 0.5, which rounds to 0 and is clamped to 1. A keepFps of 0 or
                // less is treated as 1.
                int stride = Mathf.Max(1, Mathf.RoundToInt((float)fpsA / Mathf.Max(1, cfg.keepFps)));
                savedFlag = false;
                // Locals are captured so the pool thread sees fixed values.
                int saveImpact = impactIdx;
                int saveRadius = cfg.impactWindowRadius;
                int saveStride = stride;
                Task saveTask = Task.Run(() =>
                {
                    System.Threading.ThreadPriority prevS = Thread.CurrentThread.Priority;
                    try { Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal; } catch { }
                    try
                    {
                        capture.SaveSelected(saveImpact, saveRadius, saveStride);
                    }
                    finally { try { Thread.CurrentThread.Priority = prevS; } catch { } }
                });
                bgTask = saveTask;
                while (!saveTask.IsCompleted) yield return null;
                // Marks any save fault as observed. savedCount comes from the OnStoppedAndSaved
                // callback, not from the task.
                _ = saveTask.Exception;
                float saveSec = Time.realtimeSinceStartup - tStage;
                tStage = Time.realtimeSinceStartup;
                stageLog.Append(" / 임팩트해석+저장 ").Append((saveSec * 1000f).ToString("F0")).Append("ms(")
                    .Append(savedCount).Append("장)");
            }

            SgCamLiveGate.SkipLiveInference = false;
            // Meta is written even when nothing closed, provided the capture folder exists.
            WriteMeta(impactIdx, impactSrc, impactVal, startCam, fpsA);

            // ── 분석 → keypoints·재생 프레임 생성 → 재생 텍스처 로드
            if (cfg.analyzeAfterCapture && savedCount > 0)
            {
                State = LaneState.Analyzing;
                // The analyzer runs as a nested coroutine on the main thread before emit starts.
                yield return HighSpeedBatchAnalyzer.Analyze(cfg, currentFolder);
                float analyzeSec = Time.realtimeSinceStartup - tStage;
                tStage = Time.realtimeSinceStartup;
                stageLog.Append(" / 분석 ").Append((analyzeSec * 1000f).ToString("F0")).Append("ms");

                string emFolder = currentFolder;
                // Same emit pair as the self-heal, run at lowered priority.
                var emitTask = Task.Run(() =>
                {
                    System.Threading.ThreadPriority prev = Thread.CurrentThread.Priority;
                    try { Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal; } catch { }
                    try
                    {
                        int jl = 0;
                        try { jl = HighSpeedKeypointEmitter.Emit(emFolder); } catch (System.Exception) { }
                        int frames = 0;
                        try { frames = HighSpeedReplayFrameEmitter.Emit(emFolder); } catch (System.Exception) { }
                        return new[] { jl, frames };
                    }
                    finally { try { Thread.CurrentThread.Priority = prev; } catch { } }
                });
                bgTask = emitTask;
                while (!emitTask.IsCompleted) yield return null;
                int replayFrames = 0;
                // Replay frame count is index 1 of the pair. Emit timing is logged only when the
                // task did not fault.
                if (emitTask.Exception == null && emitTask.Result != null)
                {
                    replayFrames = emitTask.Result[1];
                    float emitSec = Time.realtimeSinceStartup - tStage;
                    tStage = Time.realtimeSinceStartup;
                    stageLog.Append(" / 키포인트+재생합성 ").Append((emitSec * 1000f).ToString("F0")).Append("ms");
                }

                // Textures load only while LastStamp still equals this session's stamp.
                bool stampOk = HighSpeedCaptureController.LastStamp == currentStamp;
                if (replayFrames > 0 && screenRecorder != null && stampOk)
                {
                    try
                    {
                        // Loads by the full Swing folder name, matching the form PollHealStaging
                        // uses.
                        screenRecorder.LoadTextures("Swing" + currentStamp);
                        // SwingCurve.totalTime이 있으면 재생 길이로 사용.
                        try
                        {
                            SwingCurve sc0 = SwingCurve.instance;
                            if (sc0 != null && sc0.totalTime > 0f) screenRecorder.totalTime = sc0.totalTime;
                        }
                        catch { }
                        SetBoneReplayReady(true);
                    }
                    catch (System.Exception) { }
                }
            }

            // ── 레벨게이트 결과 기록
            SwingBodyGate.MarkResult(currentFolder, bodyGateOk, bodyGateCov, Tag);

            // 다음 세션의 stale 완료 폴링 차단.
            bgTask = null;
            // bgTask was nulled just above and nativeMode is cleared here, so OnDestroy neither
            // waits on nor ends work that has already finished. Idle re-enables new sessions and
            // the self-heal.
            nativeMode = false;
            State = LaneState.Idle;
            string segDump = "총 " + ((Time.realtimeSinceStartup - tSeq0) * 1000f).ToString("F0") +
                             "ms  [" + stageLog + "]";
            // Write failures are ignored, and a missing folder just means no phase file.
            try { File.WriteAllText(Path.Combine(currentFolder, "capture_phases.txt"), segDump); } catch { }
        }

        /// <summary>
        /// Mirrors the flag into the PlayMaker global bool of the same name when that global
        /// exists.
        /// </summary>
        public static void SetBoneReplayReady(bool v)
        {
            BoneReplayReady = v;
            try
            {
                PlayMakerGlobals g = PlayMakerGlobals.Instance;
                FsmBool b = g != null && g.Variables != null ? g.Variables.FindFsmBool("BoneReplayReady") : null;
                if (b != null) b.Value = v;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Builds the JSON by hand. Numbers use the invariant culture, so decimals always use a
        /// dot. Unresolved values appear as -1, and impactSource is none, var or curve. Nothing is
        /// written if the capture folder does not exist.
        /// </summary>
        private void WriteMeta(int impactIdx, string impactSrc, float impactVal, float startCam, int fpsA)
        {
            try
            {
                if (!Directory.Exists(currentFolder)) return;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var sb = new System.Text.StringBuilder(768);
                sb.Append("{\n");
                sb.Append("  \"lane\": \"webcam\",\n");
                sb.Append("  \"stamp\": \"").Append(currentStamp).Append("\",\n");
                sb.Append("  \"capturedFrames\": ").Append(closedCount).Append(",\n");
                sb.Append("  \"savedFrames\": ").Append(savedCount).Append(",\n");
                sb.Append("  \"actualFps\": ").Append(fpsA).Append(",\n");
                sb.Append("  \"frontFacing\": ").Append(webcamHelper != null && webcamHelper.requestedIsFrontFacing ? "true" : "false").Append(",\n");
                sb.Append("  \"offset0Imu\": ").Append(offset0Imu.ToString("F4", inv)).Append(",\n");
                sb.Append("  \"startTimeForCamera\": ").Append(startCam.ToString("F4", inv)).Append(",\n");
                sb.Append("  \"impactTime\": ").Append(impactVal.ToString("F4", inv)).Append(",\n");
                sb.Append("  \"impactSource\": \"").Append(impactSrc).Append("\",\n");
                sb.Append("  \"impactIndex\": ").Append(impactIdx).Append(",\n");
                sb.Append("  \"impactWindowRadius\": ").Append(cfg.impactWindowRadius).Append(",\n");
                sb.Append("  \"headSpeedMph\": ").Append(headSpeedMphSnap.ToString("F1", inv)).Append(",\n");
                sb.Append("  \"keepFps\": ").Append(cfg.keepFps).Append("\n");
                sb.Append("}\n");
                File.WriteAllText(Path.Combine(currentFolder, "meta.json"), sb.ToString());
            }
            catch (System.Exception) { }
        }

        private void OnDestroy()
        {
            // 실행 중인 백그라운드 작업은 최대 2초까지 기다린다.
            Task bg = bgTask;
            // Waits at most 2 s. Wait rethrows a task fault, and that is swallowed here.
            if (bg != null) { try { bg.Wait(2000); } catch { } }
            // 버스트 중이었다면 버스트 정리 후 노출을 자동 제어로 되돌린다.
            if (nativeMode)
            {
                try
                {
                    // Only when a session was still in burst mode: end and clear the burst, then
                    // return exposure to automatic.
                    SgCamWinrt.SgCamEndBurst();
                    SgCamWinrt.SgCamClearBurst();
                    SgCamWinrt.SgCamSetExposure(0, 0);
                }
                catch { }
            }
            SgCamLiveGate.SkipLiveInference = false;
            BoneReplayReady = false;
            // Removes the listener from every hooked component. Destroyed components compare null
            // and are skipped.
            foreach (SwingCurve sc in hookedCurves)
            {
                if (sc == null) continue;
                if (sc.OnRecordingStopped != null) sc.OnRecordingStopped.RemoveListener(OnSwingEndSignal);
                if (sc.OnRecordingTimeEnd != null) sc.OnRecordingTimeEnd.RemoveListener(OnSwingEndSignal);
            }
            foreach (SwingRecord sr in hookedRecords)
            {
                if (sr == null) continue;
                if (sr.onRecordingStopped != null) sr.onRecordingStopped.RemoveListener(OnSwingEndSignal);
            }
            if (capture != null) capture.ClearRing();
            // Cleared only when this object is the registered instance.
            if (Instance == this) Instance = null;
        }
    }
}
