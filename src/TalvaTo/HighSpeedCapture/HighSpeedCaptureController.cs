/*
 * Watches the screen recorder's recording flag and the BLE DataOn flag every frame. On a rising
 * edge it runs a coroutine that takes the camera from the live preview, records a high-speed burst
 * through an AndroidProCapture, hands the camera back, picks an impact frame, asks the native side
 * to save a window of frames, writes meta.json, and can then run batch analysis and replay setup.
 * Native capture callbacks only set flags and counts, which the coroutine polls with time-bounded
 * waits. Swing-end events and app pause set endRequested to shorten capture. A sequence starts
 * only from Idle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;
using UnityEngine.Events;

namespace TalvaTo.HighSpeedCapture
{
    /// <summary>
    /// 고속 촬영 레인 최상위 조정자.
    ///
    /// 흐름 (Android):
    ///   SwingRecord 에지(또는 DataOn 에지) → 프리뷰에 카메라 양보 요청
    ///   → 고속 캡처 시작 → 스윙 종료 에지/타임아웃까지 촬영(+ endTailSeconds 여분)
    ///   → 캡처 중단 → 프리뷰 재개 → 임팩트 프레임 판별/저장 → (선택) 분석.
    ///
    /// 안전장치:
    ///  - 스윙 종료·기록 시간 종료·앱 일시정지 에지가 오면 촬영을 일찍 끝낸다.
    ///  - 촬영기(IProCapture) 개방 타임아웃/실패 시 웹캠은 재개된다.
    /// </summary>
    public class HighSpeedCaptureController : MonoBehaviour
    {
        const string GoName = "SGHighSpeedCapture";
        const string Tag = "[HSC] ";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
        /// the most recent Awake wins.
        /// </summary>
        public static HighSpeedCaptureController Instance { get; private set; }

        public enum LaneState
        {
            Idle,
            Stopping15,     // 15fps 중단 중
            Capture60,      // 고속 촬영 진행 중
            Stopping60,     // 고속 촬영 중단 중
            Resuming15,     // 웹캠 재개 중
            Analyzing       // 촬영 후 분석
        }

        /// <summary>
        /// Written by the capture coroutine and Resume15. Update reads it to decide whether a
        /// rising edge starts a sequence or only drops a start mark.
        /// </summary>
        public LaneState State { get; private set; } = LaneState.Idle;
        /// <summary>
        /// Set to the current capture's stamp each time a sequence starts.
        /// </summary>
        public static string LastStamp { get; internal set; }
        // 촬영 세션 스탬프 — 캡처 시작 시 한 번 발급해 전 구간에서 공유.
        static string saveStamp;
        /// <summary>
        /// Realtime clock value at which saveStamp was issued; SaveStamp uses it to expire the
        /// stamp after SAVE_STAMP_MAX_AGE seconds.
        /// </summary>
        static float saveStampAt;

        /// <summary>캡처가 발급한 세션 스탬프를 선점한다.
        /// 캡처 시작 시 한 번만 호출. 폴더명/이미지 파일키/앵커 매칭의 기준이 된다.</summary>
        internal static void MarkCaptureStamp(string stamp)
        {
            // Overwrites any pending stamp and restarts its age clock, so SaveStamp readers during
            // this swing get the capture's own stamp.
            saveStamp = stamp;
            saveStampAt = Time.realtimeSinceStartup;
        }
        const float SAVE_STAMP_MAX_AGE = 60f;

        public static string SaveStamp
        {
            get
            {
                // Expiry example: a stamp issued at 100 s and read at 161 s is 61 s old, which
                // exceeds 60, so it is dropped and a fresh one is made below.
                if (!string.IsNullOrEmpty(saveStamp)
                    && Time.realtimeSinceStartup - saveStampAt > SAVE_STAMP_MAX_AGE)
                    saveStamp = null;
                if (string.IsNullOrEmpty(saveStamp))
                {
                    // Issues a stamp lazily from local time when none is pending. It has
                    // one-second resolution, so two issues within the same second give the same
                    // string.
                    saveStamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                    saveStampAt = Time.realtimeSinceStartup;
                }
                return saveStamp;
            }
        }
        /// <summary>스탬프 소비(다음 스윙부터 새로 발급).</summary>
        public static void SaveStampUsed()
        {
            // The next SaveStamp read issues a new stamp from the clock.
            saveStamp = null;
        }
        /// <summary>촬영 완료 라벨–스탬프 페어링.</summary>
        public static string PendingResultStamp { get; set; }

        private static void CamLog(string msg) => Debug.Log(Tag + msg);

        // ---------- 구성 ----------
        void Awake()
        {
            Instance = this;
            // The config is loaded or created only if none is assigned yet.
            if (cfg == null) cfg = HighSpeedCaptureConfigIO.LoadOrCreate();
            capture = new AndroidProCapture(GoName);
            // Frame 0's sensor time is taken from the MPU clock at open. It stays -1 without an
            // MPU, which disables the fallback impact-frame calculation.
            capture.OnOpened += () => { openedFlag = true; offset0Imu = mpu != null ? mpu.time : -1f; }; // 프레임 카운팅 시작점(프레임0)
            // closedCount is the number of captured frames. The impact and save stage runs only
            // when it is above zero.
            capture.OnClosed += n => { closedFlag = true; closedCount = n; };
            capture.OnStoppedAndSaved += n => { savedFlag = true; savedCount = n; };
            // Any non-null message ends every wait in the capture sequence that checks failedMsg.
            capture.OnFailed += msg => { failedMsg = msg; };
            State = LaneState.Idle;
        }

        public void OnNativeEvent(string msg)
        {
            // Passes native message strings on to the capture object. Messages are dropped before
            // Awake has created it.
            if (capture != null) capture.HandleNativeEvent(msg);
        }

        // ---------- 에지 감지 ----------
        void Update()
        {
            // Reference lookup is throttled inside AcquireRefs to once per second. Until the
            // recorder and webcam helper are found, no edges are processed.
            AcquireRefs();
            if (screenRecorder == null || webcamHelper == null) return;

            bool recNow = screenRecorder.isRecording;
            bool dataOn = DataOnSafe();
            // The first sample only records a baseline, so a flag that is already true at startup
            // is not mistaken for a rising edge.
            if (!firstRecSampled) { prevRec = recNow; prevDataOn = dataOn; firstRecSampled = true; return; }

            // 대기 에지(DataOn false→true) — 버튼 누른 순간부터 촬영해 시작 트리거 없이도 구간 확보
            if (dataOn && !prevDataOn && State == LaneState.Idle && webcamHelper.IsPlaying() && capture.IsSupported
                && capture is AndroidProCapture)
            {
                // Standby run: the sequence will wait up to 14 s for a swing start mark and
                // discard everything if none arrives. This path requires an AndroidProCapture,
                // because marks come from it.
                preStartTrigger = true;
                StartCoroutine(CaptureSequence());
            }
            if (recNow && !prevRec)   // SWING_RECORDING 상승 에지
            {
                // Replay readiness is cleared at every swing-recording start. It is set again only
                // after analysis loads replay textures.
                WebCamLiveCaptureController.SetBoneReplayReady(false);
                // When a standby capture is already running, no second sequence starts. The edge
                // only records the start frame and times as an anchor. In other busy states, such
                // as Stopping60, the edge is ignored.
                if (State == LaneState.Capture60 || State == LaneState.Stopping15)
                {
                    // 이미 촬영 중(스탠바이 촬영으로 시작됨) → 시작 트리거는 마크만 발사
                    var ac = capture as AndroidProCapture;
                    if (ac != null)
                    {
                        // markIdx anchors the save range and impact calculation. tStartEdgeLocal
                        // restarts the maxSeconds window from this moment.
                        markIdx = ac.MarkStart();
                        tStartEdgeLocal = Time.realtimeSinceStartup;
                        float nowMark = mpu != null ? mpu.time : -1f;
                        // A non-negative sensor time is kept as the mark time; anything else
                        // is stored as -1 so the offset0 fallback path is used instead.
                        tMarkImu = nowMark >= 0f ? nowMark : -1f;
                    }
                }
                else if (State == LaneState.Idle && webcamHelper.IsPlaying() && capture.IsSupported)
                {
                    // Direct start from the swing edge: there is no standby wait, and markIdx
                    // stays -1 unless a later edge sets it.
                    preStartTrigger = false;
                    StartCoroutine(CaptureSequence());
                }
            }
            // Stored for the next frame's edge comparison.
            prevRec = recNow;
            prevDataOn = dataOn;
        }

        void AcquireRefs()
        {
            // Uses unscaled time, so the once-per-second scan continues even when the time scale
            // is zero.
            if (Time.unscaledTime < nextRefScan) return;
            nextRefScan = Time.unscaledTime + 1f;
            if (screenRecorder == null)
                screenRecorder = FindFirstObjectByType<ScreenRecorder>(FindObjectsInactive.Include);
            if (webcamHelper == null)
            {
                // "WebCamQuad" 의 헬퍼를 우선, 없으면 첫 번째 헬퍼
                var all = FindObjectsByType<WebCamTextureToMatHelper>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                // A helper on an object named WebCamQuad is preferred. Otherwise the first one
                // found is used.
                foreach (var h in all) { if (h.gameObject.name == "WebCamQuad") { webcamHelper = h; break; } }
                if (webcamHelper == null && all.Length > 0) webcamHelper = all[0];
            }
            if (mpu == null) mpu = FindFirstObjectByType<MPU9250>(FindObjectsInactive.Include);
            // 임팩트 판별용: AnalysisLoadPanel 객체의 impactTime FSM var
            if (impactVarFsm == null)
            {
                try
                {
                    foreach (var f in FindObjectsByType<PlayMakerFSM>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        // Both the object name and the FSM name must match.
                        if (f == null || f.gameObject.name != "AnalysisLoadPanel" || f.FsmName != "Load Set Analysis Ui") continue;
                        var v = f.FsmVariables != null ? f.FsmVariables.FindFsmFloat("impactTime") : null;
                        // If the matching FSM lacks the variable, the search stops instead of
                        // checking further FSMs, and it is retried on the next scan.
                        if (v == null) break;
                        impactVarFsm = v;
                        break;
                    }
                }
                catch { }
            }

            // 스윙 종료 에지 훅
            var curves = FindObjectsByType<SwingCurve>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // This rescans every second, so curves and records that appear later still get hooked.
            // The hash sets keep a listener from being added twice to the same object.
            foreach (var c in curves)
            {
                if (c == null || hookedCurves.Contains(c)) continue;
                if (c.OnRecordingStopped != null) c.OnRecordingStopped.AddListener(OnSwingEndSignal);
                if (c.OnRecordingTimeEnd != null) c.OnRecordingTimeEnd.AddListener(OnSwingEndSignal);
                hookedCurves.Add(c);
            }
            var records = FindObjectsByType<SwingRecord>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var rec in records)
            {
                if (rec == null || hookedRecords.Contains(rec)) continue;
                if (rec.onRecordingStopped != null) rec.onRecordingStopped.AddListener(OnSwingEndSignal);
                hookedRecords.Add(rec);
            }
        }

        /// <summary>BLEManager.DataOn. 접근 불가 시 false 폴백.</summary>
        static bool DataOnSafe()
        {
            // Any exception while reading the BLE state counts as data off.
            try { return BLEManager.instance != null && BLEManager.instance.DataOn; }
            catch { return false; }
        }

        /// <summary>스윙 종료 에지 — 촬영 단계면 이른 종료 요청.</summary>
        void OnSwingEndSignal()
        {
            // End signals in any other state are ignored, so a stray signal cannot cut short the
            // stopping or analysis stages.
            if (State == LaneState.Capture60 || State == LaneState.Stopping15)
                endRequested = true;
        }

        void OnApplicationPause(bool paused)
        {
            if (paused && (State == LaneState.Capture60 || State == LaneState.Stopping15))
                endRequested = true;   // 백그라운드 — 촬영 종료
        }

        // ---------- 촬영 시퀀스 ----------
        IEnumerator CaptureSequence()
        {
            // Live inference stays off for the whole sequence. Each exit path below sets it back
            // to false.
            SgCamLiveGate.SkipLiveInference = true;   // 촬영 동안 라이브 추론 중단
            // Per-run flags are reset because callbacks from the previous run left them set.
            openedFlag = false; closedFlag = false; savedFlag = false;
            failedMsg = null; endRequested = false;
            closedCount = 0; savedCount = 0;
            offset0Imu = -1f;
            markIdx = -1; tMarkImu = -1f; tStartEdgeLocal = -1f;
            // Baseline impactTime value. Later, only a value that differs from it counts as this
            // swing's impact. It is NaN when the FSM variable was not found.
            preVarSnapshot = (impactVarFsm != null) ? impactVarFsm.Value : float.NaN;
            // Baseline head speed, compared in SnapHeadSpeed to tell whether the reading changed
            // during this swing.
            headSpeedPreSnap = ReadHeadSpeedMph();
            headSpeedMphSnap = -1f;
            // ① 체형유지 게이트
            bodyGateOk = SwingBodyGate.Evaluate(Tag, out bodyGateCov, out bodyGateSamples);
            // One stamp names the folder, the last stamp, the save stamp and the pending result,
            // so all of them match for this swing.
            currentStamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
            LastStamp = currentStamp;
            MarkCaptureStamp(currentStamp);                  // 한 스윙 = 한 스탬프
            PendingResultStamp = currentStamp;               // 촬영 완료 라벨–스탬프 페어링
            currentFolder = System.IO.Path.Combine(SgPaths.PersistentDataPath, "SavedMotion", "Swing" + currentStamp, "hispeed");
            State = LaneState.Stopping15;

            CamLog("스윙 시작 — 프리뷰에 카메라 양보 요청");
            // The coroutine waits until the preview reports release, until the preview is gone, or
            // until 1.5 s pass. A timeout does not stop the capture from being opened.
            SgCamOwner.RequestRelease(Tag);
            // 양보 후 프리뷰가 실제로 멈출 때까지만 대기, 상한 1.5초.
            float t0 = Time.realtimeSinceStartup;
            yield return new WaitUntil(() => SgCamOwner.PreviewReleased || !SgCamOwner.PreviewAlive || Time.realtimeSinceStartup - t0 > 1.5f);
            CamLog($"카메라 양보 확인 released={SgCamOwner.PreviewReleased} previewAlive={SgCamOwner.PreviewAlive} ({Time.realtimeSinceStartup - t0:F2}s)");
            // Two more frames pass before the end check and the capture open.
            yield return null; yield return null;

            // If the swing already ended during the handover, the camera is returned and the
            // sequence ends without opening a capture or writing meta.
            if (endRequested) { yield return Resume15(); SgCamLiveGate.SkipLiveInference = false; State = LaneState.Idle; yield break; }

            // 전면 카메라 여부를 webcamHelper 디바이스명으로 보강
            try
            {
                if (webcamHelper != null)
                {
                    var dev = webcamHelper.GetWebCamDevice();
                    string nm = (dev.name ?? "").ToLowerInvariant();
                    if (nm.Contains("front")) cfg.frontFacing = true;
                    else if (nm.Contains("back") || nm.Contains("rear")) cfg.frontFacing = false;
                    else cfg.frontFacing = dev.isFrontFacing;
                }
            }
            catch (Exception) { }

            capture.StartAnalysisCapture(cfg, currentFolder);
            t0 = Time.realtimeSinceStartup;
            // The capture has up to 4 s to report open. On failure or timeout it is stopped, the
            // preview resumes, and nothing is saved.
            yield return new WaitUntil(() => openedFlag || failedMsg != null || Time.realtimeSinceStartup - t0 > 4f);
            if (!openedFlag)
            {
                capture.StopAnalysisCapture();
                yield return Resume15();
                SgCamLiveGate.SkipLiveInference = false;
                State = LaneState.Idle;
                yield break;
            }

            State = LaneState.Capture60;

            // 스탠바이 트리거: 버튼(DataOn 에지)으로 촬영 시작 — SWING_RECORDING 오면 MarkStart 로 앵커, 타임아웃/연결끊김이면 저장 생략
            if (preStartTrigger && markIdx < 0)
            {
                float r0 = Time.realtimeSinceStartup;
                yield return new WaitUntil(() => markIdx >= 0 || endRequested || failedMsg != null
                    || Time.realtimeSinceStartup - r0 >= 14f || !DataOnSafe());
                // The standby wait ends on a start mark, an end request, a failure, 14 s, or
                // DataOn dropping.
                bool gotSwing = markIdx >= 0;
                // Frames are discarded only when no mark, end or failure occurred. An end request
                // without a mark continues to the normal save path with a range starting at frame
                // 0.
                if (!gotSwing && !endRequested && failedMsg == null)
                {
                    capture.StopAnalysisCapture();
                    t0 = Time.realtimeSinceStartup;
                    yield return new WaitUntil(() => closedFlag || Time.realtimeSinceStartup - t0 > 6f);
                    var acA = capture as AndroidProCapture;
                    // A range start beyond any frame index makes the following save keep no frames
                    // while still closing the session.
                    if (acA != null) acA.SetSaveRangeStart(int.MaxValue);  // 전부 버림
                    capture.SaveSelected(-1, 0, 1);                         // 저장 0장(세션 정리만)
                    yield return Resume15();
                    SgCamLiveGate.SkipLiveInference = false;
                    State = LaneState.Idle;
                    yield break;
                }
            }

            // 스윙 구간 촬영 — 종료 에지 또는 maxSeconds, 하드캡 안전
            float cap0 = Time.realtimeSinceStartup;
            yield return new WaitUntil(() =>
                endRequested || failedMsg != null || (tStartEdgeLocal > 0
                    ? Time.realtimeSinceStartup - tStartEdgeLocal >= cfg.maxSeconds
                    : Time.realtimeSinceStartup - cap0 >= cfg.maxSeconds)
                || Time.realtimeSinceStartup - cap0 >= cfg.hardMaxSeconds);

            // 스윙 종료 후 추가 촬영 구간 — endTailSeconds 동안 캡처(최대 hardMaxSeconds 까지)
            if (failedMsg == null)
            {
                // The tail ends at whichever comes first: now plus endTailSeconds, or the hard
                // cap. For example, if the loop ends at cap0+4 with a 1.5 s tail and a 5 s hard
                // cap, the tail lasts 1 s. When the hard cap ended the loop, there is no tail.
                float tailEnd = Mathf.Min(Time.realtimeSinceStartup + cfg.endTailSeconds, cap0 + cfg.hardMaxSeconds);
                yield return new WaitUntil(() => failedMsg != null || Time.realtimeSinceStartup >= tailEnd);
            }

            State = LaneState.Stopping60;
            // An end request takes precedence over a failure. Timeout covers both the maxSeconds
            // limit and the hard cap.
            stopReason = endRequested ? "BLE-End" : (failedMsg != null ? "error" : "timeout");
            capture.StopAnalysisCapture();
            t0 = Time.realtimeSinceStartup;
            // If close is not reported within 6 s, closedCount stays 0 and the impact and save
            // stage below is skipped.
            yield return new WaitUntil(() => closedFlag || Time.realtimeSinceStartup - t0 > 6f);
            yield return Resume15();   // 카메라 반납 → 프리뷰 재개

            // ---------- 임팩트 프레임 판별 ----------
            // 우선: ImpactVar(값 변경 에지). 폴백: SwingCurve.ImpactTime.
            int impactIdx = -1;
            string impactSrc = "none";
            float impactVal = -1f;
            float startCam = 0f;
            // The rate reported by the device is used when positive; otherwise the configured fps
            // is used.
            int fpsA = (capture.ActualFps > 0) ? capture.ActualFps : cfg.fps;

            if (closedCount > 0)
            {
                float w0 = Time.realtimeSinceStartup;
                // Polls once per frame for up to impactVarWaitSeconds. A positive value equal to
                // the pre-swing snapshot is treated as a leftover from the previous swing.
                while (Time.realtimeSinceStartup - w0 < cfg.impactVarWaitSeconds)
                {
                    if (impactVarFsm != null && impactVarFsm.Value > 0f)
                    {
                        if (float.IsNaN(preVarSnapshot) || !Mathf.Approximately(impactVarFsm.Value, preVarSnapshot))
                        { impactVal = impactVarFsm.Value; impactSrc = "var"; break; }
                    }
                    yield return null;
                }
                // If no fresh FSM value arrived, the curve's ImpactTime is used, provided it is
                // positive.
                if (impactSrc == "none")
                {
                    try
                    {
                        var sc = SwingCurve.instance;
                        if (sc != null)
                        {
                            float itSec = sc.ImpactTime;
                            if (itSec > 0f) { impactVal = itSec; impactSrc = "curve"; }
                        }
                    }
                    catch (Exception) { }
                }

                // 임팩트 순간 헤드스피드 스냅
                SnapHeadSpeed(impactSrc);

                try
                {
                    var sc2 = SwingCurve.instance;
                    // startCam stays 0 when no curve exists. Both index formulas below add it to
                    // the impact time.
                    if (sc2 != null) startCam = sc2.startTimeForCamera;
                }
                catch { }

                // 앵커 우선: 시작 마크(MarkStart) 기준으로 임팩트 시각을 프레임으로 환산
                // 임팩트 절대시각 = startTimeForCamera + impactTime
                // idx = markIdx + round((tAbs − tMarkImu) × fps)
                if (impactVal > 0f && markIdx >= 0 && tMarkImu >= 0f)
                {
                    float tAbs = startCam + (float)impactVal;
                    impactIdx = markIdx + Mathf.RoundToInt((tAbs - tMarkImu) * fpsA);
                    impactIdx = Mathf.Clamp(impactIdx, 0, closedCount - 1);
                    impactSrc += "+mark";
                }
                else if (impactVal > 0f && offset0Imu >= 0f)
                {
                    // 폴백: offset0(프레임0 imu 시각) 기준으로 프레임 계산
                    float tAbs = startCam + (float)impactVal;
                    // Example: offset0Imu 10.0 and tAbs 11.2 at 240 fps give round(1.2 × 240) =
                    // 288 frames after frame 0, then clamped.
                    impactIdx = Mathf.RoundToInt((tAbs - offset0Imu) * fpsA);
                    impactIdx = Mathf.Clamp(impactIdx, 0, closedCount - 1);
                }
                // impactIdx 를 못 구하면 -1

                // 저장 윈도우 파라미터 → 네이티브
                int before = 1;
                int after = cfg.impactWindowSeconds > 0f
                    ? Mathf.Max(1, Mathf.RoundToInt(cfg.impactWindowSeconds * fpsA))
                    : cfg.impactWindowRadius;
                // Cleared so that the wait below sees only this save's completion.
                savedFlag = false;

                var ac = capture as AndroidProCapture;
                // The save range starts half a second before the mark, floored at 0. For example,
                // markIdx 300 at 240 fps gives 180. Without a mark, it starts at frame 0.
                if (ac != null)
                    ac.SetSaveRangeStart(markIdx >= 0
                        ? Mathf.Max(0, markIdx - Mathf.RoundToInt(0.5f * fpsA))   // 시작 마크 0.5초 앞부터 저장
                        : 0);
                capture.SaveSelected(impactIdx, after, before);

                t0 = Time.realtimeSinceStartup;
                // The save may take up to 90 s. If the wait times out, savedCount stays 0 and
                // analysis is skipped.
                yield return new WaitUntil(() => savedFlag || Time.realtimeSinceStartup - t0 > 90f);
            }

            // Runs even when no frames were captured. WriteMeta writes nothing if the folder does
            // not exist.
            WriteMeta(impactIdx, impactSrc, impactVal, startCam, fpsA);

            if (cfg.analyzeAfterCapture && savedCount > 0)
            {
                State = LaneState.Analyzing;
                // The batch analysis runs to completion before the emitters read the folder.
                yield return HighSpeedBatchAnalyzer.Analyze(cfg, currentFolder);
                // Emitter failures are swallowed so that they cannot stop the replay setup or the
                // state reset that follows.
                try { HighSpeedKeypointEmitter.Emit(currentFolder); }
                catch (System.Exception) { }

                // 재생 캔버스 연결: 고속 촬영 프레임을 정확한 스탬프 폴더로 ScreenRecorder 에 먹인다
                int keyCount = 0;
                try { keyCount = HighSpeedReplayFrameEmitter.Emit(currentFolder); }
                catch (System.Exception) { }
                try
                {
                    if (keyCount > 0 && screenRecorder != null)
                    {
                        // Parent of the hispeed folder, which is the Swing-plus-stamp directory
                        // name that the recorder loads.
                        string stampName = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(currentFolder));
                        screenRecorder.LoadTextures(stampName);
                        try
                        {   // 뷰어 총시간 = SwingCurve 총시간
                            var swg = SwingCurve.instance;
                            if (swg != null && swg.totalTime > 0f) screenRecorder.totalTime = swg.totalTime;
                        }
                        catch { }
                        // Replay is marked ready only after keyframes were emitted and the
                        // recorder loaded them.
                        WebCamLiveCaptureController.SetBoneReplayReady(true);
                    }
                }
                catch (System.Exception) { }
            }

            // 체형유지 판정 저장
            SwingBodyGate.MarkResult(currentFolder, bodyGateOk, bodyGateCov, Tag);
            SgCamLiveGate.SkipLiveInference = false;   // 라이브 추론 재개
            State = LaneState.Idle;
        }

        IEnumerator Resume15()
        {
            State = LaneState.Resuming15;
            CamLog("촬영 종료 — 프리뷰에 카메라 반납");
            // The preview owner is always told to take the camera back, even when the waits below
            // are skipped.
            SgCamOwner.ReturnToPreview(Tag);
            // 프리뷰가 살아 있지 않으면 반납 요청만 남기고 넘어간다.
            if (!SgCamOwner.PreviewAlive || webcamHelper == null)
            {
                CamLog($"resume 요청만 남김 — 비디오 패널이 닫혀 있음(열릴 때 OnEnable 이 복구) helper={webcamHelper != null}");
                yield break;
            }
            float t0 = Time.realtimeSinceStartup;
            // Waits up to 8 s for the webcam to play again. A timeout only shows up in the log.
            yield return new WaitUntil(() => webcamHelper.IsPlaying() || !SgCamOwner.PreviewAlive || Time.realtimeSinceStartup - t0 > 8f);
            CamLog($"ALIGN_15 resumed, playing={webcamHelper.IsPlaying()} previewAlive={SgCamOwner.PreviewAlive} ({Time.realtimeSinceStartup - t0:F2}s)");
        }

        void WriteMeta(int impactIdx, string impactSrc, float impactVal, float startCam, int fpsA)
        {
            try
            {
                // If the native side never created the folder, no meta file is written.
                if (!System.IO.Directory.Exists(currentFolder)) return;
                // Invariant culture keeps decimal points as dots, so the hand-built JSON stays
                // parseable under any locale.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var sb = new System.Text.StringBuilder(768);
                sb.Append("{\n");
                sb.Append("  \"stamp\": \"").Append(currentStamp).Append("\",\n");
                sb.Append("  \"capturedFrames\": ").Append(closedCount).Append(",\n");
                sb.Append("  \"savedFrames\": ").Append(savedCount).Append(",\n");
                sb.Append("  \"requestedFps\": ").Append(cfg.fps).Append(",\n");
                sb.Append("  \"actualFps\": ").Append(fpsA).Append(",\n");
                sb.Append("  \"shutterNs\": ").Append(cfg.shutterNs).Append(",\n");
                sb.Append("  \"iso\": ").Append(cfg.iso).Append(",\n");
                sb.Append("  \"frontFacing\": ").Append(cfg.frontFacing ? "true" : "false").Append(",\n");
                sb.Append("  \"offset0Imu\": ").Append(offset0Imu.ToString("F4", inv)).Append(",\n");
                sb.Append("  \"stopReason\": \"").Append(stopReason).Append("\",\n");
                sb.Append("  \"endTailSeconds\": ").Append(cfg.endTailSeconds.ToString("F2", inv)).Append(",\n");
                // Example: 500 captured frames with impact at 372 give 127 frames after impact. It
                // is -1 when no impact index was found.
                sb.Append("  \"framesAfterImpact\": ").Append(impactIdx >= 0 ? (closedCount - 1 - impactIdx) : -1).Append(",\n");
                sb.Append("  \"startIndex\": ").Append(markIdx).Append(",\n");
                sb.Append("  \"tMarkImu\": ").Append(tMarkImu.ToString("F4", inv)).Append(",\n");
                // ready marks a standby run started by DataOn; start marks a run started by the
                // swing-record edge.
                sb.Append("  \"trigger\": \"").Append(preStartTrigger ? "ready" : "start").Append("\",\n");
                sb.Append("  \"startTimeForCamera\": ").Append(startCam.ToString("F4", inv)).Append(",\n");
                sb.Append("  \"impactTime\": ").Append(impactVal.ToString("F4", inv)).Append(",\n");
                sb.Append("  \"impactSource\": \"").Append(impactSrc).Append("\",\n");
                sb.Append("  \"impactIndex\": ").Append(impactIdx).Append(",\n");
                sb.Append("  \"impactWindowRadius\": ").Append(cfg.impactWindowRadius).Append(",\n");
                sb.Append("  \"headSpeedMph\": ").Append(headSpeedMphSnap.ToString("F1", inv)).Append(",\n");
                sb.Append("  \"keepFps\": ").Append(cfg.keepFps).Append("\n");
                sb.Append("}\n");
                System.IO.File.WriteAllText(System.IO.Path.Combine(currentFolder, "meta.json"), sb.ToString());
            }
            catch (Exception) { }
        }

        // ---------- 헤드스피드 스냅(임팩트 순간) ----------
        internal static float ReadHeadSpeedMph()
        {
            try
            {
                // Returns -1 for putter swings, for a missing SwingInfo, or on any exception.
                var curve = SwingCurve.instance;
                // 퍼팅 경로의 헤드스피드는 meta 에 싣지 않는다(-1 = 없음).
                if (curve != null && curve.IMU != null && curve.IMU.Putter) return -1f;
                var info = SwingInfo.instance;
                return info != null ? info.HeadSpeed : -1f;
            }
            catch { return -1f; }
        }
        void SnapHeadSpeed(string impactSrc)
        {
            float cur = ReadHeadSpeedMph();
            // A reading counts as this swing's value if the impact came from the FSM variable, or
            // if the head speed changed since the capture-start snapshot.
            bool byVar = impactSrc == "var" || (!float.IsNaN(headSpeedPreSnap) && !Mathf.Approximately(cur, headSpeedPreSnap));
            // Only 0 < speed < 130 is kept. For example, 95 against a baseline of 88 is stored,
            // while 88 equal to the baseline with a curve-sourced impact gives -1.
            headSpeedMphSnap = (cur > 0f && cur < 130f && byVar) ? cur : -1f;
        }

        void OnDestroy()
        {
            // Removes the listeners from each hooked object that still exists; destroyed ones are
            // skipped as null.
            foreach (var c in hookedCurves)
            {
                if (c == null) continue;
                if (c.OnRecordingStopped != null) c.OnRecordingStopped.RemoveListener(OnSwingEndSignal);
                if (c.OnRecordingTimeEnd != null) c.OnRecordingTimeEnd.RemoveListener(OnSwingEndSignal);
            }
            foreach (var rec in hookedRecords)
            {
                if (rec == null) continue;
                if (rec.onRecordingStopped != null) rec.onRecordingStopped.RemoveListener(OnSwingEndSignal);
            }
            if (Instance == this) Instance = null;
        }

        // ---------- 상태 ----------
        CaptureConfig cfg;
        IProCapture capture;
        ScreenRecorder screenRecorder;
        WebCamTextureToMatHelper webcamHelper;
        MPU9250 mpu;
        /// <summary>
        /// The impactTime variable on the analysis panel's FSM. It is looked up once and then
        /// reused.
        /// </summary>
        FsmFloat impactVarFsm;
        bool prevRec;
        bool firstRecSampled;
        bool openedFlag;
        bool closedFlag;
        bool savedFlag;
        int closedCount;
        int savedCount;
        string failedMsg;
        bool endRequested;
        /// <summary>
        /// Unscaled time before which AcquireRefs skips its scan.
        /// </summary>
        float nextRefScan;
        bool prevDataOn;
        bool preStartTrigger;
        float preVarSnapshot;
        string currentFolder;
        string currentStamp;
        int bodyGateSamples;

        /// <summary>
        /// Objects that already carry the end-signal listener, kept so the listeners can be removed
        /// on destroy.
        /// </summary>
        readonly HashSet<SwingCurve> hookedCurves = new HashSet<SwingCurve>();
        readonly HashSet<SwingRecord> hookedRecords = new HashSet<SwingRecord>();
        /// <summary>
        /// Sensor time at capture open (frame 0), or -1 without an MPU or before the capture opens.
        /// </summary>
        float offset0Imu = -1f;
        // 저장범위 앵커 상태
        int markIdx = -1;            // 시작 마크 프레임 인덱스 — 저장 범위 시작 = markIdx − 0.5s
        float tMarkImu = -1f;        // 시작 마크의 imu 시각(−1 = 폴백 경로)
        string stopReason = "";      // "BLE-End" | "error" | "timeout" — meta.json stopReason
        float tStartEdgeLocal = -1f; // 시작 에지 로컬시각(Time.realtimeSinceStartup) — maxSeconds 는 여기서부터 잰다

        bool bodyGateOk = true;      // 체형유지 게이트 판정
        float bodyGateCov = -1f;
        float headSpeedPreSnap = float.NaN;  // 촬영 시작 시점 SwingInfo.HeadSpeed 스냅
        float headSpeedMphSnap = -1f;        // 임팩트 순간 SwingInfo.HeadSpeed 스냅 → meta.json headSpeedMph
    }
}
