/*
 * In practice-range mode, this watches the ball leave the tee to detect a shot. When the coach
 * bubble then speaks a coaching line, it plays the swing mapper's replay through its own
 * perspective camera, drawn above the app camera. LateUpdate drives a small state machine: Idle,
 * then Bridging (a post-shot camera snapshot covers the switch to the top view), then Playing,
 * then Ending, and back to Idle through Stop. Camera settings captured at address time shape the
 * replay camera, whose height and pitch FrameForSwing searches so the feet and swing lines fit.
 * PlayMaker state-change hooks on the follow camera and the record button start the bridge and end
 * the replay.
 */
using HutongGames.PlayMaker;
using TalvaTo.Coaching;
using TalvaTo.UI;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace TalvaTo
{
    public sealed class CoachReplayView : MonoBehaviour
    {
        /// <summary>
        /// Checked first in every LateUpdate, where false stops any running view. OnSaid and
        /// TryBridge also refuse while it is false.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Minimum seconds spent in Ending before Stop can fire, even if the bubble is already
        /// silent.
        /// </summary>
        public static float HOLD_END = 0.6f;
        /// <summary>
        /// Once Ending has lasted this long, Stop fires even if the bubble is still speaking.
        /// </summary>
        public static float END_MAX = 6f;
        /// <summary>
        /// Seconds after a shot during which a coaching line or a bridge may still start.
        /// </summary>
        public static float SHOT_WINDOW = 90f;
        /// <summary>
        /// Seconds Bridging waits for a coaching line before dropping back to Idle.
        /// </summary>
        public static float BRIDGE_MAX = 0.6f;
        public static float SIDE_SHIFT = 0.6f;   // BackviewPos 기준 오른쪽으로 밂
        public static float ORBIT_DEG = 20f;     // 엉덩이 둘레로 굴림 — 0이면 옆으로만 밂
        public static bool  HoldLastFrame = true;
        public static bool  ForLeftHand = true;  // 꺼지면 왼손(clubHand=false) 스윙은 리플레이 안 함
        public static bool  FrameSwing = true;
        public static float FEET_Y_MIN = 0.14f, FEET_Y_MAX = 0.24f;   // 발 뷰포트 높이 — 이 띠 안에 들어오는 자리만 씀
        /// <summary>
        /// Height offsets in metres, searched in 0.1 m steps around the base position.
        /// FRAME_PITCH_MAX bounds the pitch search in 0.5 degree steps.
        /// </summary>
        public static float FRAME_DH_MIN = -0.8f, FRAME_DH_MAX = 1.2f;
        public static float FRAME_PITCH_MAX = 12f;
        public static float FRAME_LATE = 1.2f;                        // 재생 시작 뒤 이 시간 동안만 구도 보정
        /// <summary>
        /// When false, TrailStart and TrailTick do nothing, but TrailClear still runs on every
        /// hide.
        /// </summary>
        public static bool  ReplayTrail = true;

        /// <summary>
        /// Rolling log. Log drops the oldest entry once 40 are held.
        /// </summary>
        static readonly List<string> _log = new List<string>(40);

        /// <summary>
        /// Value of the global PlayMaker int "mode" that enables all of this. Any other value stops
        /// the view and clears pending shot state.
        /// </summary>
        const int   MODE_RANGE = 2;
        /// <summary>
        /// Bit cleared from the replay camera's culling mask in both ShowView and ShowHold.
        /// </summary>
        const int   UI_LAYER = 5;
        /// <summary>
        /// Horizontal metres: the ball counts as teed within TEE_M and as shot past FAR_M. The app
        /// camera within CAM_NEAR_M of the avatar counts as the address view.
        /// </summary>
        const float FAR_M = 5f, TEE_M = 1.5f, CAM_NEAR_M = 12f;
        const float REPLAY_FOV = 30f;   // 리플레이 카메라만
        // 씬에 이미 있는 BackviewPos 자리만 씀. 새 오브젝트는 만들지 않음.
        const string BACKVIEW_PARENT = "Environment/FieldPlay/OptionView";

        /// <summary>
        /// Looked up with GameObject.Find in Resolve, at most once a second while missing.
        /// </summary>
        const string AVATAR_PATH = "GolfManager/PlayerClub/UMA/UMA_avatar";
        const string BALL_PATH = "Environment/GolfBall";

        // 레디 복귀 신호 — 녹화 버튼 FSM
        const string BUTTON_GO = "Start";
        /// <summary>
        /// FSM name matched on the Start child in HookButton.
        /// </summary>
        const string BUTTON_FSM = "Button Click";

        /// <summary>
        /// Guard so Boot creates only one instance across scene loads.
        /// </summary>
        static CoachReplayView _inst;
        /// <summary>
        /// True while Bridging, Playing or Ending. Every path back to Idle clears it.
        /// </summary>
        public static bool Active { get; private set; }

        enum St { Idle, Bridging, Playing, Ending }
        St _st = St.Idle;
        /// <summary>
        /// Unscaled times: _endStart is when Ending began, _endAt is the earliest Stop, and
        /// _bridgeUntil is the bridge deadline.
        /// </summary>
        float _endAt, _endStart;
        float _bridgeUntil;

        // 아바타 Hips 위치 — 없으면 false
        bool OrbitPivot(out Vector3 pivot)
        {
            // Pivot stays zero when false. A humanoid animator on the mapper's large-shot animator
            // is required.
            pivot = Vector3.zero;
            var a = _mapper ? _mapper.largeShotAnimator : null;
            var u = a && a.animator && a.animator.isHuman ? a.animator.GetBoneTransform(HumanBodyBones.Hips) : null;
            if (u == null) return false;
            pivot = u.position;
            return true;
        }

        /// <summary>
        /// Set when a post-shot perspective snapshot (_last*) exists. TryBridge requires it, and
        /// each new shot clears it.
        /// </summary>
        bool _have3D;
        /// <summary>
        /// Limits the bridge to once per shot. It is reset when TrackShot detects a new shot.
        /// </summary>
        bool _bridged;
        /// <summary>
        /// Address-time snapshot of the app camera, used by ShowView for the replay camera.
        /// </summary>
        int _camMask = -1;
        CameraClearFlags _camClear = CameraClearFlags.Skybox;
        float _camNear = 0.3f, _camFar = 1000f;
        /// <summary>
        /// Last far perspective pose of the app camera after the shot, used by ShowHold.
        /// </summary>
        Vector3 _lastPos;
        Quaternion _lastRot;
        float _lastFov = 60f, _lastNear = 0.3f, _lastFar = 1000f;
        int _lastMask = -1;
        CameraClearFlags _lastClear = CameraClearFlags.Skybox;

        PlayMakerFSM _camFsm;
        /// <summary>
        /// The Fsm instance actually subscribed. If the component's Fsm changes, HookCamera
        /// re-hooks, and this same delegate is unsubscribed.
        /// </summary>
        Fsm _hookedCamFsm;
        Action<FsmState> _onCamState;
        float _nextCamFind;
        /// <summary>
        /// Set by the first address snapshot and never cleared. Begin and TryBridge refuse without
        /// it.
        /// </summary>
        bool _haveSnap;

        float _nextResolve, _nextButtonFind;
        FixedResolution _fr;
        float _nextFrFind;

        FsmInt _mode;
        SwingMapper _mapper;
        Transform _avatar, _ball;
        CoachBubble _bubble;
        Camera _view;

        /// <summary>
        /// _ballAtTee latches once the ball is within TEE_M. _ballFar is set when it then passes
        /// FAR_M. _usedThisShot blocks a second replay for that shot.
        /// </summary>
        bool _ballAtTee, _ballFar, _usedThisShot;
        bool _stopLogged;
        float _ballStillSince;
        Vector3 _prevBall;
        /// <summary>
        /// Negative means no shot seen yet. OnSaid and TryBridge require it to be non-negative.
        /// </summary>
        float _shotAt = -1f;
        /// <summary>
        /// Previous frame's recording flag, used to detect the start of a new recording.
        /// </summary>
        bool _wasRec;
        /// <summary>
        /// Set by OnSaid and consumed by LateUpdate, so playback always starts inside the frame
        /// loop.
        /// </summary>
        bool _wantStart;
        /// <summary>
        /// _playUntil is a safety deadline for Playing. _playStart times the FRAME_LATE framing
        /// window.
        /// </summary>
        float _playUntil, _playStart;

        PlayMakerFSM _buttonFsm;
        Action<FsmState> _onButtonState;

        /// <summary>
        /// HoldTime is max(0, _mapEnd - HOLD_EPS). For example, an end of 2.5 s gives a hold at
        /// 2.499 s.
        /// </summary>
        const float HOLD_EPS = 0.001f;
        bool _holding;        // 붙잡는 중 — 다른 리플레이가 시작되면 손 떼고 물러남
        float _mapEnd;        // ReplayStart 시점의 limitedTotalTime

        // 구도 탐색의 기준 자세
        Vector3 _baseP;
        Vector3 _framedSig;   // 이미 맞춘 궤적선의 끝점 합 — 같으면 다시 찾지 않음
        Quaternion _baseR;
        float _nextLineFind;
        string _frameMiss;       // 같은 이유로 못 맞추면 한 줄만 찍는다 — 매 프레임 찍으면 로그가 묻힘

        /// <summary>
        /// Reused point buffer, cleared at the start of each FrameForSwing.
        /// </summary>
        readonly List<Vector3> _framePts = new List<Vector3>();
        /// <summary>
        /// Slot 0 holds UpSwingLine and slot 1 holds DownSwingLine, cached once found.
        /// </summary>
        readonly LineRenderer[] _swingLines = new LineRenderer[2];
        readonly ReplaySwingTrail _trail = new ReplaySwingTrail("CoachReplayTrail");

        /// <summary>
        /// Runs after the first scene load and creates a hidden, persistent object carrying this
        /// component.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_inst != null) return;
            var go = new GameObject("CoachReplayView");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _inst = go.AddComponent<CoachReplayView>();
        }

        /// <summary>
        /// Subscriptions are paired with OnDisable, which also stops any view and removes both FSM
        /// hooks.
        /// </summary>
        void OnEnable()
        {
            CoachBubble.Said += OnSaid;
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        void OnDisable()
        {
            CoachBubble.Said -= OnSaid;
            SceneManager.activeSceneChanged -= OnSceneChanged;
            Stop("꺼짐");
            Unhook();
        }

        /// <summary>
        /// Any active-scene change ends the current view.
        /// </summary>
        void OnSceneChanged(Scene a, Scene b) { Stop("씬 바뀜"); }

        // FixedResolution 의 메인 카메라, 없으면 Camera.main
        Camera AppCam()
        {
            if (_fr == null && Time.unscaledTime >= _nextFrFind)
            {
                _nextFrFind = Time.unscaledTime + 1f;
                _fr = FindFirstObjectByType<FixedResolution>();
            }
            var c = _fr != null ? _fr.maincamera : null;
            return c != null ? c : Camera.main;
        }

        void LateUpdate()
        {
            // With the feature off, Stop runs every frame, but it returns immediately while Idle.
            if (!Enabled) { Stop("꺼짐"); return; }
            // Missing references end any active view. Nothing else is evaluated this frame.
            if (!Resolve()) { if (_st != St.Idle) Stop("참조 사라짐"); return; }

            var rec = SwingRecord.instance;
            bool recording = rec != null && rec.OnRecording;
            float now = Time.unscaledTime;

            // 녹화가 시작되면 리플레이 종료
            if (recording && _st != St.Idle) { Stop("녹화 시작"); _stoppedForRecAt = now; _mappingChecked = false; }

            // 녹화 중 꺼진 매핑 감시
            CheckDroppedMapping(recording, now);

            // 새 녹화가 시작되면 이전 샷 상태를 비운다 — 아니면 같은 샷을 두 번 리플레이
            if (recording && !_wasRec) { _ballFar = false; _usedThisShot = false; _wantStart = false; }
            // Stored after the rising-edge check, so the per-shot reset happens only on the first
            // recording frame.
            _wasRec = recording;

            // ---- 연습장 판정 ----
            bool range = _mode != null && _mode.Value == MODE_RANGE;
            // Outside range mode, TrackShot is skipped, so shot tracking pauses until range mode
            // returns.
            if (!range) { if (_st != St.Idle) Stop("연습장 아님"); _ballFar = false; _wantStart = false; return; }

            // Runs before the bridge and start checks so they see this frame's shot and snapshot
            // flags.
            TrackShot(now);

            // ---- 직교 진입 감지 ----
            var main2 = AppCam();
            // Second bridge trigger next to the TopView FSM hook. _bridged keeps the two from
            // bridging twice.
            if (_st == St.Idle && !_bridged && main2 != null && main2.orthographic) TryBridge("직교 감지");

            // 리플레이는 코치가 대답한 뒤에만 시작
            if (_wantStart && (_st == St.Bridging || (_st == St.Idle && main2 != null && main2.orthographic)))
            { _wantStart = false; Begin(now); }

            switch (_st)
            {
                case St.Bridging:
                    // Bridge timed out with no coaching line. _usedThisShot stays false, so a
                    // later coaching line within SHOT_WINDOW can still start from Idle while the
                    // app camera is orthographic.
                    if (now >= _bridgeUntil) { HideView(); _st = St.Idle; Active = false; Log("코칭 없음 — 2D 궤적으로"); }
                    break;

                case St.Playing:
                    // Framing runs only during the first FRAME_LATE seconds, and it searches again
                    // only when the swing lines' endpoints change.
                    TrailTick();
                    if (FrameSwing && now - _playStart < FRAME_LATE) FrameForSwing();
                    if (now > _playUntil) { Stop("시간 초과"); break; }
                    // The mapper ended its replay on its own, so the clock is not pinned.
                    if (!_mapper.isReplaying) { _st = St.Ending; _holding = false; _endStart = now; _endAt = now + HOLD_END; Log("리플레이 끝 — 말풍선 기다림"); break; }
                    // With hold on, the mapper clock is pinned at HoldTime from here and re-pinned
                    // every frame in Ending.
                    if (HoldLastFrame && _mapEnd > 0f && _mapper._time >= HoldTime())
                    {
                        _holding = true;
                        _mapper._time = HoldTime();
                        _st = St.Ending; _endStart = now; _endAt = now + HOLD_END;
                        Log("리플레이 끝 — 마지막 자세로 붙잡고 말풍선 기다림");
                    }
                    break;

                case St.Ending:
                    // If the clock falls more than 0.1 s below the hold, another replay has
                    // started. This path leaves without Stop, so that replay is not stopped.
                    if (_holding && _mapper.isReplaying)
                    {
                        // 다른 리플레이가 이미 시작됨 — 시계가 되돌아갔으면 물러남
                        if (_mapper._time < HoldTime() - 0.1f) { _holding = false; HideView(); _st = St.Idle; Active = false; Log("다른 리플레이가 시작돼 물러남"); break; }
                        _mapper._time = HoldTime();
                    }
                    bool speaking = _bubble != null && _bubble.Speaking;
                    // With defaults, a silent bubble ends after 0.6 s, speech ending at 2 s ends
                    // at 2 s, and speech still running ends at 6 s.
                    if (now >= _endAt && (!speaking || now - _endStart >= END_MAX)) Stop("끝");
                    break;
            }
        }

        float HoldTime() { return Mathf.Max(0f, _mapEnd - HOLD_EPS); }

        /// <summary>
        /// _mode is looked up every call until found, while the other lookups run once a second
        /// while any is missing. The bubble is optional for the result, and both hooks are
        /// refreshed on every call.
        /// </summary>
        bool Resolve()
        {
            if (_mode == null && PlayMakerGlobals.Instance != null)
                _mode = PlayMakerGlobals.Instance.Variables.FindFsmInt("mode");
            if ((_mapper == null || _avatar == null || _ball == null || _bubble == null) && Time.unscaledTime >= _nextResolve)
            {
                _nextResolve = Time.unscaledTime + 1f;
                if (_mapper == null) _mapper = FindFirstObjectByType<SwingMapper>();
                if (_avatar == null) { var o = GameObject.Find(AVATAR_PATH); if (o != null) _avatar = o.transform; }
                if (_ball == null) { var o = GameObject.Find(BALL_PATH); if (o != null) _ball = o.transform; }
                if (_bubble == null) _bubble = FindFirstObjectByType<CoachBubble>();
            }
            HookButton();
            HookCamera();
            return _mode != null && _mapper != null && _avatar != null && _ball != null;
        }

        // ---- 샷 추적 ----
        // 공이 티(아바타 곁)를 떠나 멀어지면 샷.
        void TrackShot(float now)
        {
            // All distances here ignore height, through Flat.
            Vector3 av = _avatar.position;
            Vector3 bp = _ball.position;
            float ballFlat = Flat(bp - av);

            // 앱 카메라가 아바타 근처면 어드레스 시점
            var main = AppCam();
            bool near = main != null && Vector3.Distance(main.transform.position, av) < CAM_NEAR_M;
            // Logs only on change. _prevCamNear starts true, so the first far frame is logged.
            if (near != _prevCamNear) { Log(near ? "앱 카메라 아바타 근처로" : "앱 카메라 멀리(위 시점 등)"); _prevCamNear = near; }

            // 어드레스 때 카메라 설정 스냅샷 — 리플레이 카메라가 씀
            if (_st == St.Idle && near && ballFlat < TEE_M && main != null)
            { _camMask = main.cullingMask; _camClear = main.clearFlags; _camNear = main.nearClipPlane; _camFar = main.farClipPlane; _haveSnap = true; }
            // The snapshot above is taken only while Idle, at address with the ball teed.
            if (ballFlat < TEE_M) _ballAtTee = true;

            // For example, the ball at 1 m latches the tee, and a later 5.2 m counts as a shot.
            // The ball must return within TEE_M before another shot can register.
            if (_ballAtTee && ballFlat > FAR_M)
            {
                _ballAtTee = false; _ballFar = true; _usedThisShot = false;
                _shotAt = now; _stopLogged = false;
                _have3D = false; _bridged = false;
                Log("샷 — 공 출발");
            }

            // 샷 뒤 멀리 있는 원근 카메라 — 브리지 화면이 씀
            if (_ballFar && !_usedThisShot && _st == St.Idle
                && main != null && !main.orthographic && !near)
            {
                // Refreshed every qualifying frame, so it keeps the last perspective pose before
                // the camera turns orthographic or returns near the avatar.
                var m = main.transform;
                _lastPos = m.position; _lastRot = m.rotation; _lastFov = main.fieldOfView;
                _lastNear = main.nearClipPlane; _lastFar = main.farClipPlane;
                _lastMask = main.cullingMask; _lastClear = main.clearFlags;
                _have3D = true;
            }

            // Movement above 1 mm resets the stillness timer.
            if ((bp - _prevBall).sqrMagnitude > 1e-6f) _ballStillSince = now;
            // Logs the stop once per shot, after the ball has been still for 0.5 s beyond FAR_M.
            if (_ballFar && !_stopLogged && ballFlat > FAR_M && now - _ballStillSince > 0.5f)
            { _stopLogged = true; Log("공 멈춤 " + ballFlat.ToString("0") + "m"); }
            _prevBall = bp;
        }

        /// <summary>
        /// For example, (3, 4, 4) gives 5, because the y component is dropped.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        // ---- 코칭 말풍선 표시 ----
        void OnSaid(CoachBubble.Kind kind, string text)
        {
            // Only requests a start. LateUpdate begins only while Bridging, or while Idle with an
            // orthographic app camera.
            if (kind != CoachBubble.Kind.Coaching) return;
            if (!Enabled || _mode == null || _mode.Value != MODE_RANGE) return;
            float now = Time.unscaledTime;
            // A true _prevCamNear means the app camera is still near the avatar, so the replay is
            // refused.
            if (!_ballFar || _usedThisShot || _shotAt < 0f || now - _shotAt > SHOT_WINDOW || _prevCamNear)
            {
                Log("코칭 — 샷 뒤 위 시점이 아니라 리플레이 안 함(공 멀리 " + _ballFar + " · 앱 카메라 근처 " + _prevCamNear + ")");
                return;
            }
            if (SwingRecord.instance != null && SwingRecord.instance.OnRecording) return;
            if (LessonHub.InLesson) { Log("코칭 — 레슨 중이라 리플레이 안 함"); return; }
            Log("코칭 말풍선 — 리플레이 요청");
            _wantStart = true;
        }

        // ---- 재생 ----
        void Begin(float now)
        {
            // Marked first, so a failed attempt is not retried for the same shot.
            _usedThisShot = true;
            var main = AppCam();
            var pose = BackviewPose();

            if (!_haveSnap || main == null || pose == null)
            { Fail("리플레이 못 함 — " + (pose == null ? "BackviewPos 없음" : "어드레스 카메라 모름")); return; }
            if (_mapper.swingCurve == null || !_mapper.swingCurve.dataEnabled)
            { Fail("리플레이 못 함 — 스윙 기록 없음"); return; }
            if (_mapper.isReplaying || _mapper.realtimeMapping)
            { Fail("리플레이 안 함 — 앱이 리플레이·매핑 중"); return; }

            if (!_mapper.swingCurve.clubHand && !ForLeftHand)
            { Fail("리플레이 안 함 — 왼손(ForLeftHand 꺼짐)"); return; }

            // The view is shown before ReplayStart, so a start that fails must hide it again
            // below.
            ShowView(main, pose);

            // These mapper flags are set before ReplayStart. isReplaying then confirms that the
            // replay actually started.
            _mapper.ReplayShot = false;
            _mapper.ReplayEnd = true;
            _mapper.ReplayStart();

            if (!_mapper.isReplaying)
            {
                HideView();
                Fail("리플레이 못 함 — ReplayStart 가 안 켜짐");
                return;
            }

            _holding = false;
            // The mapper's length is captured once, and HoldTime and the deadline derive from it.
            _mapEnd = _mapper.limitedTotalTime;
            // For example, a 2.5 s swing gives a deadline 5.5 s out, and a 0.4 s one gives 4 s.
            _playUntil = now + Mathf.Max(1f, _mapEnd) + 3f;
            _st = St.Playing; Active = true;
            _playStart = now;
            TrailStart();
            Log("리플레이 시작 — 길이 " + _mapper.swingCurve.totalTime.ToString("0.00") + "초");
        }

        /// <summary>
        /// Only undoes a bridge. From Idle it just logs.
        /// </summary>
        void Fail(string why)
        {
            Log(why);
            if (_st == St.Bridging) { HideView(); _st = St.Idle; Active = false; }
        }

        // 위 시점으로 넘어가는 순간 샷 뒤 카메라 스냅샷으로 덮어 둠
        void TryBridge(string why)
        {
            // Mirrors Begin's checks so a bridge is not shown for a shot that cannot replay.
            if (!Enabled || _st != St.Idle || _bridged) return;
            if (_mode == null || _mode.Value != MODE_RANGE || _mapper == null) return;
            var now = Time.unscaledTime;
            if (!_ballFar || _usedThisShot || !_have3D || _shotAt < 0f || now - _shotAt > SHOT_WINDOW) return;
            if (SwingRecord.instance != null && SwingRecord.instance.OnRecording) return;
            var c = _mapper.swingCurve;
            if (c == null || !c.dataEnabled || (!c.clubHand && !ForLeftHand) || !_haveSnap || BackviewPose() == null) return;
            if (_mapper.isReplaying || _mapper.realtimeMapping) return;
            if (LessonHub.InLesson) return;
            var main = AppCam();
            if (main == null) return;

            ShowHold(main);
            _bridged = true;
            _st = St.Bridging;
            Active = true;
            _bridgeUntil = now + BRIDGE_MAX;
            Log("위 시점 전환(" + why + ") — 3D 화면으로 덮고 코칭 기다림");
        }

        void Stop(string why)
        {
            // Does nothing while Idle, so it can be called every frame.
            if (_st == St.Idle) return;
            // The mapper is touched only if this view owns its replay: Playing, or Ending with
            // hold.
            if (_mapper != null && _mapper.isReplaying
                && (_st == St.Playing || _holding))
            {
                // A normal end while holding moves the clock to the full length and leaves the
                // replay running. Any other reason calls ReplayStop.
                if (why == "끝" && _holding) _mapper._time = _mapEnd;
                else _mapper.ReplayStop();
            }
            _holding = false;
            HideView();
            _st = St.Idle;
            Active = false;
            Log(why == "끝" ? "끝 — 위 시점(2D 궤적)으로" : "중단: " + why);
        }

        /// <summary>
        /// Negative means no stop for recording has happened yet.
        /// </summary>
        float _stoppedForRecAt = -1f;
        /// <summary>
        /// Starts true, so the check stays disarmed until a stop for recording sets it false.
        /// </summary>
        bool _mappingChecked = true;
        /// <summary>
        /// Starts true, so OnSaid refuses until TrackShot has seen the camera away from the avatar.
        /// </summary>
        bool _prevCamNear = true;

        // 녹화 때문에 리플레이를 멈춘 뒤 매핑이 꺼진 채 녹화가 이어지면 매핑을 다시 켠다
        void CheckDroppedMapping(bool recording, float now)
        {
            // One-shot check, run 0.5 s after a stop for recording, only while recording
            // continues.
            if (_mappingChecked || _stoppedForRecAt < 0f) return;
            if (!recording) { _mappingChecked = true; return; }       // 녹화가 이미 끝남 — 보지 않음
            if (now - _stoppedForRecAt < 0.5f) return;
            _mappingChecked = true;
            if (_mapper != null && !_mapper.realtimeMapping && !_mapper.isReplaying)
            {
                _mapper.realtimeMapping = true;
                Log("경고 — 녹화 중 매핑이 꺼져 있어 다시 켬");
            }
        }

        // ---- 리플레이 시점 ----
        // 왼손 = BackviewPos(Left), 오른손 = BackviewPos(Right). Handed=="Left" 가 왼손.
        static Transform BackviewPose()
        {
            // Searched on every call without caching. A PlayerPrefs error falls back to the
            // right-hand pose.
            var op = GameObject.Find(BACKVIEW_PARENT);
            if (op == null) return null;
            bool left = false;
            try { left = PlayerPrefs.GetString("Handed", "") == "Left"; } catch (Exception) { }
            return op.transform.Find(left ? "BackviewPos(Left)" : "BackviewPos(Right)");
        }
        void ShowView(Camera main, Transform pose)
        {
            SetupView(main);

            _view.nearClipPlane = _camNear;
            _view.farClipPlane = _camFar;
            // For example, mask -1 gives every layer except 5.
            _view.cullingMask = _camMask & ~(1 << UI_LAYER);
            _view.clearFlags = _camClear;

            // Shifted SIDE_SHIFT metres along the pose's own right axis.
            var pos = pose.position + pose.rotation * Vector3.right * SIDE_SHIFT;
            var rot = pose.rotation;

            // 아바타 둘레로 굴림 — 왼손이면 반대 방향
            Vector3 pivot;
            if (ORBIT_DEG != 0f && OrbitPivot(out pivot))
            {
                bool left = false;
                try { left = PlayerPrefs.GetString("Handed", "") == "Left"; } catch (Exception) { }
                // Levelled to the camera height so the orbit is horizontal. The same rotation
                // turns position and orientation alike, so the view direction swings with it.
                pivot.y = pos.y;
                var orbit = Quaternion.AngleAxis(left ? -ORBIT_DEG : ORBIT_DEG, Vector3.up);
                pos = pivot + orbit * (pos - pivot);
                rot = orbit * rot;
            }

            _view.fieldOfView = REPLAY_FOV;
            // _baseP and _baseR are the search origin. Zeroing _framedSig forces a fresh search.
            _baseP = pos; _baseR = rot;
            _framedSig = Vector3.zero; _frameMiss = null;
            _view.transform.SetPositionAndRotation(pos, rot);

            // 궤적선 기준으로 자리 맞추기
            FrameForSwing();

            // Enabled only after framing, so the pre-search pose is never rendered.
            _view.enabled = true;
        }

        /// <summary>
        /// Logs only when the reason changes, and always returns false.
        /// </summary>
        bool FrameMiss(string why)
        {
            if (why != _frameMiss) { _frameMiss = why; Log("구도 못 맞춤 — " + why); }
            return false;
        }
        bool FrameForSwing()
        {
            if (!FrameSwing || _view == null) return false;

            // 앱의 스윙 궤적선(UpSwingLine/DownSwingLine)에서 점을 모음
            _framePts.Clear();
            Vector3 sig = Vector3.zero;
            // While either line is missing, a search runs every 0.25 s. FindObjectsOfTypeAll
            // includes inactive objects, and the scene check skips ones not in a scene.
            if (_swingLines[0] == null || _swingLines[1] == null)
            {
                if (Time.unscaledTime >= _nextLineFind)
                {
                    _nextLineFind = Time.unscaledTime + 0.25f;
                    foreach (var lr in Resources.FindObjectsOfTypeAll<LineRenderer>())
                    {
                        if (lr == null || !lr.gameObject.scene.IsValid()) continue;
                        if (lr.name == "UpSwingLine") _swingLines[0] = lr;
                        else if (lr.name == "DownSwingLine") _swingLines[1] = lr;
                    }
                }
            }
            foreach (var lr in _swingLines)
            {
                if (lr == null || lr.positionCount < 2) continue;
                // Every third point is sampled. For example, 30 positions give indices 0 through
                // 27, which is 10 points.
                for (int i = 0; i < lr.positionCount; i += 3) _framePts.Add(lr.GetPosition(i));
                // The endpoint sum acts as the signature. Unchanged lines skip the costly search.
                sig += lr.GetPosition(0) + lr.GetPosition(lr.positionCount - 1);
            }
            // _framedSig is not updated here, so the search is retried on later calls.
            if (_framePts.Count < 8) return FrameMiss("궤적선 없음");
            if ((sig - _framedSig).sqrMagnitude < 1e-6f) return true;

            SwingAnimator ac = _mapper ? _mapper.largeShotAnimator : null;
            Animator an = ac ? ac.animator : null;
            if (an == null || !an.isHuman) return FrameMiss("아바타 애니메이터 없음");
            Transform lt = an.GetBoneTransform(HumanBodyBones.LeftFoot);
            Transform rt = an.GetBoneTransform(HumanBodyBones.RightFoot);
            if (lt == null || rt == null) return FrameMiss("발 본 없음");

            // Target point 0.08 m below the midpoint between the feet. Both lowered feet also join
            // the points that must stay in view.
            Vector3 feet = (lt.position + rt.position) * 0.5f + Vector3.down * 0.08f;
            _framePts.Add(lt.position + Vector3.down * 0.08f);
            _framePts.Add(rt.position + Vector3.down * 0.08f);

            // Only yaw is kept from the base rotation. A straight-down view returns false.
            var fwd = _baseR * Vector3.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f) return false;
            fwd.Normalize();
            var look = Quaternion.LookRotation(fwd, Vector3.up);
            // Pitch in degrees, positive when looking up. It uses the same sign as da, because
            // Euler(-da) tilts up for positive da.
            float basePitch = Mathf.Asin(Mathf.Clamp((_baseR * Vector3.forward).y, -1f, 1f)) * Mathf.Rad2Deg;

            var tr = _view.transform;
            // Restored when no candidate passes.
            var keepP = tr.position; var keepR = tr.rotation;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            float best = float.MaxValue;
            Vector3 bestP = _baseP; Quaternion bestR = _baseR;
            bool found = false;
            // 수평 방향은 고정 — 높이와 내림각만 움직임
            for (float da = -FRAME_PITCH_MAX; da <= FRAME_PITCH_MAX + 0.01f; da += 0.5f)
            for (float dh = FRAME_DH_MIN; dh <= FRAME_DH_MAX + 0.01f; dh += 0.1f)
            {
                var r = look * Quaternion.Euler(-da, 0f, 0f);
                var p = _baseP + Vector3.up * dh;
                tr.SetPositionAndRotation(p, r);
                // 발이 뷰포트 띠 안에 있어야 하고, 궤적선 전체가 잘리면 안 됨 — z 가 카메라 앞이어야 함
                var vp = _view.WorldToViewportPoint(feet);
                // The feet must land in the lower viewport band.
                if (vp.y < FEET_Y_MIN || vp.y > FEET_Y_MAX) continue;
                bool allIn = true;
                for (int i = 0; i < _framePts.Count; i++)
                {
                    var v = _view.WorldToViewportPoint(_framePts[i]);
                    // Each point must be in front of the camera and inside the margins.
                    if (v.z <= 0.3f || v.x < 0.06f || v.x > 0.97f || v.y < 0.13f || v.y > 0.985f) { allIn = false; break; }
                }
                if (!allIn) continue;
                // Prefers the pose closest to the base pitch and height. For example, da 5,
                // basePitch 2 and dh 0.3 cost 3.3.
                float cost = Mathf.Abs(da - basePitch) + Mathf.Abs(dh);
                if (cost < best) { best = cost; bestP = p; bestR = r; found = true; }
            }
            tr.SetPositionAndRotation(found ? bestP : keepP, found ? bestR : keepR);
            // Recorded even on failure, so identical lines are not searched again.
            _framedSig = sig;
            Log((found ? "구도 — 발 아래·궤적 전체 (높이 " + (bestP.y - _baseP.y).ToString("0.0") + " m)" : "구도 — 맞는 자리 없음, 지금 자리 유지")
                + " " + sw.ElapsedMilliseconds + "ms");
            return found;
        }

        // 브리지 — 샷 뒤 앱 카메라 스냅샷 그대로
        void ShowHold(Camera main)
        {
            // Shares SetupView with ShowView but applies the post-shot snapshot unchanged.
            SetupView(main);
            _view.nearClipPlane = _lastNear;
            _view.farClipPlane = _lastFar;
            _view.cullingMask = _lastMask & ~(1 << UI_LAYER);
            _view.clearFlags = _lastClear;
            _view.transform.SetPositionAndRotation(_lastPos, _lastRot);
            _view.fieldOfView = _lastFov;
            _view.enabled = true;
        }

        /// <summary>
        /// Creates the camera once, hidden and persistent, and keeps it disabled until shown. Its
        /// projection is reset on each call.
        /// </summary>
        void SetupView(Camera main)
        {
            if (_view == null)
            {
                var go = new GameObject("CoachReplayView Camera");
                DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideInHierarchy;
                _view = go.AddComponent<Camera>();
                _view.enabled = false;
            }
            // main 은 직교일 수 있음 — 원근으로 되돌림
            _view.orthographic = false;
            _view.ResetWorldToCameraMatrix(); _view.ResetProjectionMatrix(); _view.ResetCullingMatrix();
            _view.usePhysicalProperties = false;

            _view.backgroundColor = main.backgroundColor;
            _view.allowHDR = main.allowHDR;
            _view.allowMSAA = main.allowMSAA;
            _view.targetDisplay = main.targetDisplay;
            _view.rect = main.rect;
            _view.targetTexture = null;
            // Drawn after, and so over, the app camera.
            _view.depth = main.depth + 0.5f;     // main 위에 그림

            // URP 카메라 설정을 main 에서 복사
            var mainData = main.GetUniversalAdditionalCameraData();
            var ourData = _view.GetUniversalAdditionalCameraData();
            // URP settings are copied only when both cameras carry URP data.
            if (mainData != null && ourData != null)
            {
                ourData.renderType = CameraRenderType.Base;
                ourData.renderPostProcessing = mainData.renderPostProcessing;
                ourData.antialiasing = mainData.antialiasing;
                ourData.volumeLayerMask = mainData.volumeLayerMask;
                ourData.renderShadows = mainData.renderShadows;
            }
        }

        void HideView()
        {
            if (_view != null) _view.enabled = false;
            TrailClear();
        }

        /// <summary>
        /// Begin returns an error string when the trail cannot be drawn, and it is only logged.
        /// </summary>
        void TrailStart() { if (!ReplayTrail) return; var err = _trail.Begin(); if (err != null) Log("선 못 그림 — " + err); }
        void TrailTick() { if (ReplayTrail) _trail.Tick(_mapper); }
        void TrailClear() { _trail.Clear(); }

        // ---- 위 시점 전환 감지 ----
        // 카메라 FSM 이 TopView 로 들어가면 브리지 시도
        void HookCamera()
        {
            // Returns early while still hooked to the same Fsm. Otherwise it unhooks and searches
            // again at most once a second.
            if (_camFsm != null && _camFsm.Fsm != null && _camFsm.Fsm == _hookedCamFsm) return;
            UnhookCamera();
            if (Time.unscaledTime < _nextCamFind) return;
            _nextCamFind = Time.unscaledTime + 1f;
            var mp = FindFirstObjectByType<MagnusPhysics>();
            if (mp == null || mp.Camera_Follow == null) return;
            foreach (var f in mp.Camera_Follow.gameObject.GetComponents<PlayMakerFSM>())
            {
                if (f == null || f.FsmName != "Camera Control" || f.Fsm == null) continue;
                _camFsm = f; _hookedCamFsm = f.Fsm;
                _onCamState = OnCamState; f.Fsm.StateChanged += _onCamState;
                return;
            }
        }

        void OnCamState(FsmState st)
        {
            // Exceptions are swallowed so an error here cannot break the FSM's state change.
            try { if (st != null && st.Name == "TopView") TryBridge("TopView"); } catch (Exception) { }
        }

        // ---- 레디 복귀 신호 ----
        // 녹화 버튼 FSM 이 레디 상태로 돌아가면 리플레이를 끝냄
        void HookButton()
        {
            // Stays hooked while the component and its Fsm exist.
            if (_buttonFsm != null && _buttonFsm.Fsm != null) return;
            UnhookButton();
            if (Time.unscaledTime < _nextButtonFind) return;
            _nextButtonFind = Time.unscaledTime + 1f;
            var rec = GameObject.Find("GameManager/RecordingManager/Recording");
            var go = rec != null ? rec.transform.Find(BUTTON_GO) : null;
            if (go == null) return;
            foreach (var f in go.GetComponents<PlayMakerFSM>())
            {
                if (f == null || f.FsmName != BUTTON_FSM || f.Fsm == null) continue;
                _buttonFsm = f;
                _onButtonState = OnButtonState;
                f.Fsm.StateChanged += _onButtonState;
                return;
            }
        }

        void Unhook()
        {
            UnhookButton();
            UnhookCamera();
        }

        void UnhookButton()
        {
            // The stored delegate is removed, so the same instance that was added is unsubscribed.
            if (_buttonFsm != null && _buttonFsm.Fsm != null && _onButtonState != null) _buttonFsm.Fsm.StateChanged -= _onButtonState;
            _buttonFsm = null;
        }

        void UnhookCamera()
        {
            if (_hookedCamFsm != null && _onCamState != null) _hookedCamFsm.StateChanged -= _onCamState;
            _hookedCamFsm = null; _camFsm = null;
        }

        void OnButtonState(FsmState st)
        {
            try
            {
                // Ignored while Idle. Any of these states ends the active view.
                if (_st == St.Idle || st == null) return;
                var n = st.Name;
                if (n == "Check Main" || n == "Init Swing" || n == "Off SwingLine/Particle") Stop("레디(" + st.Name + ")");
            }
            catch (Exception) { }
        }

        static void Log(string s)
        {
            // For example, the 41st entry evicts the first.
            if (_log.Count >= 40) _log.RemoveAt(0);
            // Each entry is prefixed with unscaled time to two decimals.
            _log.Add(Time.unscaledTime.ToString("0.00") + " " + s);
        }

        /// <summary>
        /// The current log lines, oldest first, one per line.
        /// </summary>
        public static string LogText
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var l in _log) sb.AppendLine(l);
                return sb.ToString();
            }
        }
    }
}
