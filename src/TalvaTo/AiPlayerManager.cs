/*
 * Controls the computer opponent in a local golf round and corrects scene state each frame so the
 * human and bot turns keep consistent visuals and numbers. SetSwingAnimation picks a swing type
 * from shot speed or a putting flag. Setting isAimapping to true then reloads the matching curve
 * JSON into SwingCurve_ and restarts SwingMapper_ replay, and ShotBallEvent sends the shot event
 * into the Add_Force FSM. Update runs a fixed sequence of per-frame steps, several of which read
 * the PlayMaker global "currentPlayer": 0 is treated as the human turn and any other value as the
 * bot turn. Most scene objects and FSM variables are found lazily, and failed searches are retried
 * only after a 60-frame countdown so costly Find calls do not run every frame.
 */
using HutongGames.PlayMaker;
using Photon.Pun;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace TalvaTo
{
    public partial class AiPlayerManager : MonoBehaviour
    {
        public int rollindex;
        public int clubindex;
        public float HoleDistance;

        public bool IsBunker = false;
        public bool IsPutting = false;

        /// <summary>
        /// 디스턴스에 의한 애니메이션 경로 값
        /// </summary>
        float Speed_ = 0f; //속도
        float Face_ = 0f; //페이스각
        float Path_ = 0f; //패스각
        float LoftAngle_ = 0f; //로프트각

        /// <summary>
        /// 애니메이션 경로 값을 계산했는가?
        /// </summary>
        public bool IsAiMapping_ = false;

        /// <summary>
        /// FSM that receives the AI shot event; ShotBallEvent dereferences it without a check, so
        /// it must be assigned.
        /// </summary>
        public PlayMakerFSM Add_Force;

        /// <summary>
        /// PlayMaker matches SendEvent by name, so this must equal an event defined on the
        /// Add_Force FSM character for character.
        /// </summary>
        const string AI_SHOT_EVENT = "ONLINE / Ai SHOT"; // 원본 "ONLINE / Ai SHOT" 이벤트 명

        public ClubGeometry Geometry_;
        public SwingAnimator ShotAnimator_;
        public SwingMapper SwingMapper_;

        // AI 애니메이션 리뉴얼
        public SwingCurve SwingCurve_;
        /// <summary>
        /// Raw swing curve JSON. Start parses all three, and the isAimapping setter and
        /// SetSwingAnimation reload them into SwingCurve_, so none may be left unassigned.
        /// </summary>
        public TextAsset LargeSwingData;
        public TextAsset SmallSwingData;
        public TextAsset PuttingData;
        /// <summary>
        /// Attached in Start to the parsed swing data, pairing each JSON curve with its animation
        /// clip.
        /// </summary>
        public AnimationClip LargeClip;
        public AnimationClip SmallClip;
        public AnimationClip PuttingClip;

        /// <summary>
        /// Built and filled in Start from the matching TextAsset before any swing is played.
        /// </summary>
        AiSwingData LargeSwing;
        AiSwingData SmallSwing;
        AiSwingData PuttingSwing;

        /// <summary>
        /// Written only by SetSwingAnimation and read by the isAimapping setter to decide which
        /// JSON to reload.
        /// </summary>
        SwingType SwingType_;

        /// <summary>
        /// Cached PlayMaker globals "Hand", "Hand2" and "currentPlayer", looked up on first use.
        /// _currentPlayerVar is shared by the hand, stance, aim-UI and turn-FSM steps.
        /// </summary>
        FsmBool _handVar;
        FsmBool _hand2Var;
        FsmInt _currentPlayerVar;

        // TalvaTo (UMA 통합 필드/우선 턴 계산)
        public bool farthestPlaysTurn;
        bool _stopWritten;
        bool _teeReset;
        FsmFloat _mainDistVar;
        FsmFloat _oppoDistVar;
        PlayMakerFSM _userDistFsm;
        GreenCheck _greenCheck;
        GameObject _activeBall;
        FsmGameObject _holepointVar;
        int _cpFrames;
        int _gdStable;
        int _ballCooldown;
        // 이번 홀에 상대가 기권했는가(다음 홀부터만 상대 공을 정상 표시)
        bool _userConcededThisHole;
        // 이번 홀에 내가 기권했는가 — 상대 공을 숨김
        bool _botConcededThisHole;
        int _stableCount;
        static string _turnLogPath;
        Text _userDistText;
        Text _botDistText;
        int _nameplateCooldown;
        int _userHudStill;

        // --- TalvaTo: 중앙 전광판(타수 테이블) ---
        FsmInt _holeNumVar;
        FsmInt _mainScoreVar;
        FsmInt _oppoScoreVar;
        Text[] _userCells;     // UI/Image/UserLike/Table/style3/...  index = hole-1
        Text[] _botCells;      // UI/Image/BotLike/Table/style3/...
        Text _userTotalText;
        Text _botTotalText;
        int _sbCooldown;
        // 상대 차례 시작을 관측했는가
        bool _sawOpponentTurn;

        // TalvaTo:엔진 리셋 감사(왜 파 결과에 점수 FSM이 안 깔리는지 관찰용 — 이벤트를 돌리지 않음)
        PlayMakerFSM _obFsm;
        int _obFindCd;
        string _lastObState;
        // 가장 최근 '비-OB 정상 지점'을 기억해 두었는가
        bool _haveSafePos;
        bool _obCheckedThisRest = false; // 정착당 OB 판정을 딱 1회(경계에서 Die↔Putting_Replay 떨림 차단)
        bool _haveShotStart = false;
        float _maxReach = 0f;
        // 재작성: 현재 샷 중 공이 실제 지표에서 떨어졌는가. OB 판정/짧은 샷 보정은 이 플래그 뒤에서만.
        bool _shotFlew = false;
        bool _prevBallValid = false;
        bool _obDroppedThisOb = false; // OB 드롭(Drop)은 '한 번'만. 떨림 방지.
        int _obHoldFrames = 0;
        int _obRelocCount = 0;
        PlayMakerFSM _setPosFsm;
        int _setPosFindCd;
        string _lastSetPosState;
        /// <summary>
        /// Every "Show Distance" FSM's distance variable. It stays null until at least one is
        /// found; after that WatchTurnFsm writes the current turn's distance into all of them each
        /// frame.
        /// </summary>
        FsmFloat[] _showDistVars;
        int _showDistFindCd;
        Terrain _lastGlareTerrain;
        bool _glareLogged;
        OnlineManager _onlineMgr;
        int _onlineMgrCd;
        bool _haveBotBallPos;
        bool _obBallFlew;
        bool _playerObLieActive;
        int _playerObLieTtl;
        FsmVector3 _ballCurrPosVar;
        FsmVector3 _mainPosVar;
        FsmVector3 _oppoPosVar;
        FsmVector3 _startShotBallPoint;
        int _startShotFindCd;
        // '공이 움직이는 중'인가(양쪽 타수표 리셋 차단용 칩으로만 사용).
        bool _botShotInFlight;

        float Time_;
        const float MAPPING_TIME_UNIT = 0.004f;
        float Rollangle;
        int index;
        bool checkRollZero;

        // 봇 손 강제
        bool _botForcing;
        /// <summary>
        /// Hand value from before the bot turn, captured once when _botForcing turns on and written
        /// back when it turns off.
        /// </summary>
        bool _savedHand;
        /// <summary>
        /// True while ForceBotClubHand is holding SwingCurve_.clubHand on for the bot and keeping
        /// the earlier value for restoring.
        /// </summary>
        bool _clubHandForcing;

        // 봇 어드레스 위치 강제
        PlayMakerFSM _stanceFsm;
        /// <summary>
        /// Frame countdowns for retrying failed scene searches. A value of 0 lets the next call
        /// search at once, after which it is reset to 60.
        /// </summary>
        int _stanceFindCd;
        int _anchorFindCd;
        FsmGameObject _fieldAvatarPosVar;
        FsmGameObject _fieldClubPosVar;
        GameObject _rightAvatarPos;
        GameObject _rightClubPos;
        /// <summary>
        /// Anchors the stance FSM held before the bot turn, put back when the human turn returns.
        /// </summary>
        GameObject _savedAvatarPos;
        GameObject _savedClubPos;
        /// <summary>
        /// True from the first forced bot frame until the restore on the human turn; it gates both
        /// the one-time save and the restore.
        /// </summary>
        bool _stanceForcing;

        GameObject _onlineChatBtn;
        int _onlineChatFindCd;

        DragRotation _dragRot;
        GameObject _rotTarget;
        int _dragRotFindCd;
        PlayMakerFSM _rotCtrlFsm;
        int _rotCtrlFindCd;
        int _dragSentCd;

        TouchNotice _touchNotice;
        Transform _umaAvatar;
        int _umaFindCd;
        int _obFaceFrames;
        bool _botObAimPending;
        GameObject _botObAimHole;
        Transform _fieldPlayTr;
        const float OB_GREEN_ZONE = 60f;
        const float OB_FAIRWAY_CORRIDOR = 40f;
        DrawBoard _drawBoard;
        int _drawBoardFindCd;
        bool _gridStateLogged;
        int _gridSampleCd;
        bool _userHoled;
        bool _botHoled;
        /// <summary>
        /// Distinct powers of two, so they can be combined and tested as bit flags within one byte.
        /// </summary>
        const byte NF_GROUND = 1;
        const byte NF_TREE = 2;
        const byte NF_AVATAR = 4;
        bool _boardClearedThisMatch;
        int _curHoleIdx;
        FsmInt _hudModeVar;
        int _treeRestFrames;
        int _floatFrames;
        float _cupHoverTime;
        Transform[] _marks;
        GameObject _marksMap;
        Text _hudUserScoreText;
        Text _hudBotScoreText;
        int _hudScoreFindCd;
        Text _userNameLabel;
        Text _botNameLabel;
        Text _hudNickText;
        Text _hudOppoText;
        FsmString _nickVar;
        FsmString _oppoVar;
        GameObject _sbRoot;
        int _sbActivations;
        bool _sbWasActive;
        PlayMakerFSM _fieldResultFsm;
        int _obShowFrames;
        Text _botNickText;
        int _botNameFindCd;
        PlayMakerFSM _scoreMgrFsm;
        PlayMakerFSM _groundTagFsm;
        int _auditFindCd;
        Text _shotInfoText;
        bool _auditHeader;
        int _groundTagFindCd;
        int _obPenaltyPending;
        int _obPenaltyCp;
        int _obPenaltyTtl;
        int _obPenaltyMsAtDetect;
        const int OB_SHOT_TOTAL = 3;
        System.Collections.Generic.List<Transform> _teeMarkers;
        int _teeScanCd;
        bool _camNudging;
        Vector3 _camLastSet;
        Vector3 _camApplied;
        Terrain _camTerr;
        bool _sbShown;
        const float SB_WAIT_TIMEOUT = 25f;
        float _sbFirstPopTime;
        bool _sbShownByTimeout;
        bool _continueHooked;
        bool _continuePending;
        PlayMakerFSM _fieldPlayFsm;
        int _lastClubInitF;
        int _lastStrokeF;
        GameObject _playerNameplate;
        GameObject _concedePrompt;
        int _botConcedeFindCd;
        int _botConcedeCd;
        int _obFaceCd;
        int _coursePrefabId;
        int _courseCheckCd;

        [Header("- 진단 로그  // TalvaTo")]
        public bool writeTurnTraceLog;

        const float NEXT_HOLE_RELOAD_WINDOW = 15f;
        float _nextHoleReloadUntil;
        PlayMakerFSM _terrainFsm;
        const string GREEN_MAP_PATH = "UIManager/Popup/NP Ui/MapUIs/SinglePlay UI/Image/MIddle/GreenMapUI";
        GameObject _greenMapUi;
        GameObject _greenField;
        float _greenFindAt;

        public void SetSwingAnimation(float speed, bool putting)
        {
            // Putting wins over speed. Otherwise the threshold is strict, so speed 70 gives
            // SmallSwing and 70.5 gives LargeSwing.
            if (putting == true)
            {
                SwingType_ = SwingType.Putting;
            }
            else if (speed > 70f)
            {
                SwingType_ = SwingType.LargeSwing;
            }
            else
            {
                SwingType_ = SwingType.SmallSwing;
            }

            // Every case restarts SwingMapper_ replay and clears IsAiMapping_. Only the putting
            // case also loads its JSON into SwingCurve_ here; the other curves are loaded by the
            // isAimapping setter.
            switch (SwingType_)
            {
                case SwingType.LargeSwing:
                    SwingMapper_.AIReplayStart();
                    this.IsAiMapping_ = false;
                    break;
                case SwingType.SmallSwing:
                    SwingMapper_.AIReplayStart();
                    this.IsAiMapping_ = false;
                    break;
                case SwingType.Putting:
                    SwingCurve_.LoadJson(PuttingData.text);
                    SwingMapper_.AIReplayStart();
                    this.IsAiMapping_ = false;
                    break;
            }
        }

        public void ShotBallEvent()
        {
            _botShotInFlight = true; // 이 후 공이 정착할 때까지 타수표 리셋 차단
            if (_botObAimPending) AimBotAtHoleAfterOb(true); // OB 후 샷 이벤트 직전 확정 조준
            // Sent last, so the flight flag and any post-OB aim correction are already in place
            // when the FSM receives the event.
            Add_Force.SendEvent(AI_SHOT_EVENT);
        }

        void ClearAISwingData()
        {

            // Zeroes the per-swing mapping values, timer, index and roll tracking so the next
            // mapping starts blank. It touches only fields, not SwingCurve_ or SwingMapper_.
            Speed_ = 0f;//속도
            Face_ = 0f; //페이스각
            Path_ = 0f; //패스각
            LoftAngle_ = 0f; //로프트각
            Time_ = 0f;
            index = 0;
            Rollangle = 0f;
            this.IsAiMapping_ = false;
            checkRollZero = false;
        }





        private void Start()
        {
            // The three swing records are filled before InitHandEnforcer runs. An unassigned
            // TextAsset throws at its .text access and stops Start before the hand preference is
            // cached.
            LargeSwing = new AiSwingData();
            SmallSwing = new AiSwingData();
            PuttingSwing = new AiSwingData();

            AiAnimationJson(LargeSwingData.text, LargeSwing);
            AiAnimationJson(SmallSwingData.text, SmallSwing);
            AiAnimationJson(PuttingData.text, PuttingSwing);

            LargeSwing.swingClip = LargeClip;
            SmallSwing.swingClip = SmallClip;
            PuttingSwing.swingClip = PuttingClip;

            InitHandEnforcer(); // TalvaTo: 플레이어 손 선호 캐시(강제 타이밍은 EnforceBotHand가 결정)
        }

        /// <summary>
        /// The getter returns the flag. Setting true reloads the JSON for the current SwingType_
        /// into SwingCurve_ and restarts replay, leaving the flag false; setting false does
        /// nothing.
        /// </summary>
        public bool isAimapping
        {
            get
            {
                return this.IsAiMapping_;
            }
            set
            {
                if (value == true)
                {
                    switch (SwingType_)
                    {
                        case SwingType.LargeSwing:
                            SwingCurve_.LoadJson(LargeSwingData.text);
                            SwingMapper_.AIReplayStart();
                            this.IsAiMapping_ = false;
                            break;
                        case SwingType.SmallSwing:
                            SwingCurve_.LoadJson(SmallSwingData.text);
                            SwingMapper_.AIReplayStart();
                            this.IsAiMapping_ = false;
                            break;
                        case SwingType.Putting:
                            SwingCurve_.LoadJson(PuttingData.text);
                            SwingMapper_.AIReplayStart();
                            this.IsAiMapping_ = false;
                            break;
                    }
                }
            }
        }

        // 플레이어 클럽 손 설정(1 = 해당 손 타입, 그 외 0)
        void InitHandEnforcer()
        {
            // Any stored value other than 1 maps to 0, including a missing key, because
            // PlayerPrefs.GetInt returns 0 by default.
            _playerHand = PlayerPrefs.GetInt("DefaultClub_HandType") == 1 ? 1 : 0;
        }

        // 봇 차례에는 Hand/Hand2 글로벌을 켜고, 플레이어 차례로 돌아오면 Hand를 원래 값으로 되돌린다.
        void EnforceBotHand()
        {
            // Nothing is forced, cached or restored unless forceBotRightHanded is on and the
            // PlayMaker globals exist.
            if (!forceBotRightHanded) return;
            var gv = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (gv == null) return;
            if (_handVar == null) _handVar = gv.FindFsmBool("Hand");
            if (_hand2Var == null) _hand2Var = gv.FindFsmBool("Hand2");
            if (_currentPlayerVar == null) _currentPlayerVar = gv.FindFsmInt("currentPlayer");
            // Hand2 is optional. Without Hand or currentPlayer the step gives up for this frame,
            // and the lookups are retried on the next call.
            if (_handVar == null || _currentPlayerVar == null) return;

            // A non-zero currentPlayer is the bot turn. The original Hand is saved only on the
            // first bot frame, so later frames never overwrite it with the forced true.
            if (_currentPlayerVar.Value != 0)
            {
                if (!_botForcing)
                {
                    _savedHand = _handVar.Value;
                    _botForcing = true;
                }
                // Rewritten on every bot frame, so anything that flips it during the bot turn is
                // overridden on the next Update.
                _handVar.Value = true;
                if (_hand2Var != null) _hand2Var.Value = true;
                ForceBotClubHand(true);
                return;
            }
            // Runs once on the first human frame after a bot turn, restoring Hand and releasing
            // the club-hand override.
            if (_botForcing)
            {
                _handVar.Value = _savedHand;
                _botForcing = false;
                ForceBotClubHand(false);
            }
        }

        // 스탠스 강제가 꺼져 있을 때만 SwingCurve의 클럽 손을 봇 차례 동안 강제한다.
        void ForceBotClubHand(bool botTurn)
        {
            // When stance forcing is on, EnforceBotStance saves and forces clubHand itself. This
            // method stands aside so only one saved value exists.
            if (forceBotRightStance) return;
            if (SwingCurve_ == null) return;
            if (botTurn)
            {
                // Same save-once pattern as Hand. The write below is skipped when clubHand is
                // already true.
                if (!_clubHandForcing)
                {
                    _savedClubHandForHand = SwingCurve_.clubHand;
                    _clubHandForcing = true;
                }
                if (!SwingCurve_.clubHand) SwingCurve_.clubHand = true;
            }
            else if (_clubHandForcing)
            {
                SwingCurve_.clubHand = _savedClubHandForHand;
                _clubHandForcing = false;
            }
        }

        // 봇 차례에는 어드레스 위치(아바타/클럽 앵커)를 오른손 기준으로 바꾸고, 플레이어 차례에 원래대로 복구한다.
        void EnforceBotStance()
        {
            // The steps must succeed in order: the currentPlayer global, the "Rotation Control"
            // FSM on GolfManager/PlayerClub/UMA, its two anchor variables, then the right-side
            // anchor objects. Any missing piece ends this frame's work.
            if (!forceBotRightStance) return;
            if (_currentPlayerVar == null)
            {
                var gv = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
                if (gv == null) return;
                _currentPlayerVar = gv.FindFsmInt("currentPlayer");
                if (_currentPlayerVar == null) return;
            }
            if (_stanceFsm == null)
            {
                // While the FSM is missing, the cached variables and the forcing flag are cleared
                // so a newly found FSM starts fresh instead of restoring stale anchors.
                _fieldAvatarPosVar = null;
                _fieldClubPosVar = null;
                _stanceForcing = false;
                // The check uses a post-decrement. With the counter at 0 the search runs now and
                // sets it to 60; the next 60 calls return early, so a failing search repeats once
                // every 61 frames.
                if (_stanceFindCd-- > 0) return;
                _stanceFindCd = 60;
                var uma = GameObject.Find("GolfManager/PlayerClub/UMA");
                if (uma != null)
                {
                    foreach (var f in uma.GetComponents<PlayMakerFSM>())
                    {
                        if (f != null && f.FsmName == "Rotation Control") { _stanceFsm = f; break; }
                    }
                }
                if (_stanceFsm == null) return;
            }
            if (_fieldAvatarPosVar == null)
            {
                _fieldAvatarPosVar = _stanceFsm.FsmVariables.GetFsmGameObject("fieldAvatarpos");
                _fieldClubPosVar = _stanceFsm.FsmVariables.GetFsmGameObject("fieldClubpos");
                if (_fieldAvatarPosVar == null || _fieldClubPosVar == null) return;
            }
            if (_rightAvatarPos == null || _rightClubPos == null)
            {
                // Same countdown for the anchor objects; only the ones still null are searched
                // again.
                if (_anchorFindCd-- > 0) return;
                _anchorFindCd = 60;
                if (_rightAvatarPos == null) _rightAvatarPos = GameObject.Find("Environment/FieldPlay/gameAvatarpos");
                if (_rightClubPos == null) _rightClubPos = GameObject.Find("Environment/FieldPlay/right/gameClubPos");
            }
            if (_rightAvatarPos == null || _rightClubPos == null) return;

            if (_currentPlayerVar.Value != 0)
            {
                // The current anchors and clubHand are captured once at the start of a bot turn.
                // On every bot frame they are then forced to the right-side anchors, writing only
                // when a value differs.
                if (!_stanceForcing)
                {
                    _savedAvatarPos = _fieldAvatarPosVar.Value;
                    _savedClubPos = _fieldClubPosVar.Value;
                    if (SwingCurve_ != null) _savedClubHand = SwingCurve_.clubHand;
                    _stanceForcing = true;
                    TurnLog("[STANCE] bot turn -> force right stance (was " + (_savedAvatarPos != null ? _savedAvatarPos.name : "null") + ", clubHand was " + _savedClubHand + ")");
                }
                if (_fieldAvatarPosVar.Value != _rightAvatarPos) _fieldAvatarPosVar.Value = _rightAvatarPos;
                if (_fieldClubPosVar.Value != _rightClubPos) _fieldClubPosVar.Value = _rightClubPos;
                if (SwingCurve_ != null && !SwingCurve_.clubHand) SwingCurve_.clubHand = true;
            }
            else if (_stanceForcing)
            {
                // Only non-null saved anchors are written back; clubHand is restored whenever
                // SwingCurve_ exists. Clearing the flag rearms the one-time save for the next bot
                // turn.
                if (_savedAvatarPos != null) _fieldAvatarPosVar.Value = _savedAvatarPos;
                if (_savedClubPos != null) _fieldClubPosVar.Value = _savedClubPos;
                if (SwingCurve_ != null) SwingCurve_.clubHand = _savedClubHand;
                _stanceForcing = false;
                TurnLog("[STANCE] human turn -> restored " + (_savedAvatarPos != null ? _savedAvatarPos.name : "null") + ", clubHand=" + _savedClubHand);
            }
        }

        private void Update()
        {
            // Runs in this fixed order each frame. The hand step precedes the stance step, and
            // when stance forcing is on the stance step owns clubHand instead of ForceBotClubHand.
            ResetMatchStateOnCourseChange();
            RelieveBallOnTree();
            SettleFloatingBall();
            EnforceBotHand(); // TalvaTo: 봇 턴에만 손 설정 강제
            EnforceBotStance(); // TalvaTo(Write HAND 계통): 봇 턴에만 어드레스 위치를 오른손 기준으로 강제
            KeepTurnDistances(); // 상대 공 표시 유지 + 턴 순서용 거리 캡처(봇 재스냅 보정)
            KeepBotBallPosition(); // TalvaTo: 상대 공 위치 유지
            UpdateNameplates();
            UpdateScoreboard();
            WatchBotConcede();
            HandleOB();
            FixGridCup();
            DisableOnlineChat(); // 로컬 전용인데 '상대 채팅' FSM이 켜져 있으면 채팅바가 뜸 — 어디서 켜지든 끔
            // The OB facing countdown ticks only while an OB hold is active, so it pauses rather
            // than drains once _obHoldFrames reaches 0.
            if (_obFaceFrames > 0 && _obHoldFrames > 0) { _obFaceFrames--; FacePlayerTowardHole(); }
            if (_botObAimPending) AimBotAtHoleAfterOb(false);
            KillLiveGlare();
            WatchTurnFsm();
            DiagSample();
        }

        void DisableOnlineChat()
        {
            // Once found, the button is switched off on any frame it is active, so anything that
            // re-enables it is undone on the next Update.
            if (_onlineChatBtn != null)
            {
                if (_onlineChatBtn.activeSelf)
                {
                    _onlineChatBtn.SetActive(false);
                    TurnLog("[CHAT] OnlineChattingButton -> off");
                }
                return;
            }
            if (_onlineChatFindCd-- > 0) return;
            _onlineChatFindCd = 60;
            // The search includes inactive objects, so the button is found even while hidden.
            // Matching is by exact GameObject name, and the first match wins.
            var all = FindObjectsOfType<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t != null && t.name == "OnlineChattingButton")
                {
                    _onlineChatBtn = t.gameObject;
                    _onlineChatBtn.SetActive(false);
                    TurnLog("[CHAT] OnlineChattingButton disabled (local game)");
                    return;
                }
            }
        }

        // 플레이어 차례 조준 중(라운드 중, 공 정지, 퍼터/그린 아님)에만 DragRotation(회전 버튼 + 조준 화살표)을 켜고,
        // 라운드 밖에서는 끈다. target은 원본이 비운 경우에만 마지막으로 본 값으로 되살린다.
        // Rotation Control FSM이 조준 중 State에 머물면 DRAG를 보내 Check로 돌린다.
        void EnableShotUi()
        {
            if (_dragRot == null)
            {
                if (_dragRotFindCd-- > 0) return; // 프리팹이 없거나 FSM disabled일 때 매 프레임 FindObjectOfType 방지
                _dragRotFindCd = 60;
                _dragRot = FindObjectOfType<DragRotation>(true);
                if (_dragRot == null) return;
            }
            // Remembers the last non-null target so it can be put back if the target is cleared.
            if (_dragRot.target != null) _rotTarget = _dragRot.target;
            int cp = _currentPlayerVar != null ? _currentPlayerVar.Value : -1;
            var rb = _activeBall != null ? _activeBall.GetComponent<Rigidbody>() : null;
            // A missing ball or rigidbody reads as speed 0, that is, as at rest.
            float spd = rb != null ? rb.linearVelocity.magnitude : 0f;
            // Counted as in a round only while the holepoint global references an object that is
            // active in the hierarchy.
            bool inRound = _holepointVar != null && _holepointVar.Value != null && _holepointVar.Value.activeInHierarchy;
            bool putter = PlayerClub.instance != null && PlayerClub.instance.defaultClub != null && PlayerClub.instance.defaultClub.clubType == ClubType.Putter;
            // A putter, or a ball lying on the "Green" texture, counts as putting. A failing
            // texture lookup is swallowed and leaves putter unchanged.
            if (!putter && _activeBall != null)
            {
                try { putter = DragTable.GetMainTexture(_activeBall.transform.position) == "Green"; } catch { }
            }
            // Aiming needs all of these: in a round, an active ball, currentPlayer 0, speed below
            // 2, and not putting. Example: the human on the fairway with the ball at 1.5 turns the
            // arrows on; speed 3 or a putter does not.
            bool aim = inRound && _activeBall != null && _activeBall.activeInHierarchy && cp == 0 && spd < 2f && !putter;
            if (aim)
            {
                if (_dragRot.target == null && _rotTarget != null) _dragRot.target = _rotTarget;
                if (!_dragRot.enabled)
                {
                    _dragRot.enabled = true;
                    TurnLog("[ROT] enabled DragRotation (player tee/aim) -> arrows on");
                }
            }
            else if (!inRound && _dragRot.enabled)
            {
                // Only leaving the round turns it off. Within a round, a non-aim frame keeps
                // whatever enabled state it already had.
                _dragRot.enabled = false;
                TurnLog("[ROT] disabled DragRotation (menu) -> arrows off");
            }
            // Written only when the diagnostic string changes, so a steady state produces one
            // line.
            if (writeTurnTraceLog)
            {
                var diag = "target=" + (_dragRot.target != null ? _dragRot.target.name : "NULL") + " en=" + _dragRot.enabled + " inRound=" + inRound + " cp=" + cp + " aim=" + aim;
                if (diag != _rotDiag) { _rotDiag = diag; TurnLog("[ROT] " + diag); }
            }
            // FSM 복구(타이 + 밖 나옴 + State일 때)
            if (_rotCtrlFsm == null)
            {
                if (_rotCtrlFindCd-- > 0) return; // 미발견 시 60프레임 간격 재검색(매프레임 FindObjectsOfType 방지)
                _rotCtrlFindCd = 60;
                foreach (var f in FindObjectsOfType<PlayMakerFSM>(true))
                {
                    if (f != null && f.FsmName == "Rotation Control" && f.gameObject.name == "UMA")
                    {
                        _rotCtrlFsm = f;
                        TurnLog("[ROTCTRL] found UMA Rotation Control (state=" + f.ActiveStateName + ")");
                        break;
                    }
                }
            }
            else
            {
                // Logs each state change of the cached FSM once; the lookup above requires both
                // the FSM name and a GameObject named "UMA".
                var st = _rotCtrlFsm.ActiveStateName;
                if (st != _rotCtrlState) { _rotCtrlState = st; TurnLog("[ROTCTRL] state -> " + st + " (cp=" + cp + " aim=" + aim + ")"); }
            }
            // 조준 중 State에 머물러 있으면 DRAG로 Check 상태에 보낸다(30프레임 간격).
            if (aim && _rotCtrlFsm != null && _rotCtrlFsm.ActiveStateName == "State" && _dragSentCd-- <= 0)
            {
                // Because && short-circuits, the countdown moves only while parked in State during
                // aiming. The first DRAG goes out as soon as parking is seen, then every 31 such
                // frames.
                _dragSentCd = 30;
                _rotCtrlFsm.SendEvent("DRAG");
                TurnLog("[ROTCTRL] tee: parked in State -> sent DRAG to reach Check (avatar rotation)");
            }
        }

        // 'Set Player Position' FSM을 찾아 두고, 차례에 맞춰 'Show Distance'의 distance 값을 고정하며,
        // 진단 모드에서는 상태 전이를 기록한다.
        void WatchTurnFsm()
        {
            if (_setPosFsm == null)
            {
                // Everything below, including the distance pinning, waits until the Set Player
                // Position FSM has been found.
                if (_setPosFindCd-- > 0) return;
                _setPosFindCd = 60;
                foreach (var f in FindObjectsOfType<PlayMakerFSM>(true))
                {
                    if (f != null && f.FsmName == "Set Player Position") { _setPosFsm = f; break; }
                }
                if (_setPosFsm == null) return;
                TurnLog("[SPP] found 'Set Player Position' on '" + _setPosFsm.gameObject.name + "'");
            }
            // 'Show Distance' FSM의 distance 변수를 찾아 현재 차례의 uDist/bDist로 고정
            if (fixOppoDistance && _currentPlayerVar != null)
            {
                if (_showDistVars == null)
                {
                    // Although written as <= 0, the timing matches the other lookups: search now,
                    // then once every 61 frames while nothing is found.
                    if (_showDistFindCd-- <= 0) // 못 찾으면 60프레임마다만 재시도
                    {
                        _showDistFindCd = 60;
                        var vs = new System.Collections.Generic.List<FsmFloat>();
                        foreach (var f in FindObjectsOfType<PlayMakerFSM>(true))
                        {
                            if (f != null && f.FsmName == "Show Distance" && f.FsmVariables != null)
                            {
                                var fv = f.FsmVariables.GetFsmFloat("distance");
                                if (fv != null) vs.Add(fv);
                            }
                        }
                        if (vs.Count > 0) { _showDistVars = vs.ToArray(); TurnLog("[SHOWDIST] found " + _showDistVars.Length + " 'Show Distance'.distance vars"); }
                    }
                }
                if (_showDistVars != null)
                {
                    // The human turn shows _userDist and the bot turn _botDist. A value of 0 or
                    // less is treated as not yet known, and the FSM values are left untouched.
                    // Example: a bot turn with _botDist 0 changes nothing, while 152.3 writes
                    // 152.3 into every variable.
                    float d = _currentPlayerVar.Value == 0 ? _userDist : _botDist;
                    if (d > 0f) { foreach (var d0 in _showDistVars) if (d0 != null) d0.Value = d; }
                }
            }
            string state = _setPosFsm.ActiveStateName;
            // An empty state clears the last logged line, so the next non-empty state is logged
            // even if it matches the one before the gap.
            if (string.IsNullOrEmpty(state)) { _lastSetPosState = ""; return; }
            // Everything below is trace-only; the lookup and distance pinning above run
            // regardless.
            if (!writeTurnTraceLog) return; // 전이 추적은 진단 모드 전용
            int cp = _currentPlayerVar != null ? _currentPlayerVar.Value : -9;
            float md = _mainDistVar != null ? _mainDistVar.Value : -1f, od = _oppoDistVar != null ? _oppoDistVar.Value : -1f;
            float sd = (_showDistVars != null && _showDistVars.Length > 0 && _showDistVars[0] != null) ? _showDistVars[0].Value : -1f;
            // Compared with the last line, so each distinct combination of state and distances is
            // logged once.
            var line = "[SPP] " + state + " | cp=" + cp + " main=" + md.ToString("F1") + " oppo=" + od.ToString("F1") + " shD=" + sd.ToString("F1") + " uDist=" + _userDist.ToString("F1") + " bDist=" + _botDist.ToString("F1");
            if (line != _lastSetPosState) { _lastSetPosState = line; TurnLog(line); }
        }

        void DiagSample()
        {
            if (!writeTurnTraceLog) return;
            // Throttled on unscaled time to at most one line per half second, so sampling
            // continues while timeScale is 0.
            if (Time.unscaledTime - _lastDiagTime < 0.5f) return;
            _lastDiagTime = Time.unscaledTime;
            // Missing lookups are retried on each sample, so they run at most twice a second.
            if (_touchNotice == null) _touchNotice = FindObjectOfType<TouchNotice>(true);
            if (_greenCheck == null) _greenCheck = FindObjectOfType<GreenCheck>(true);
            float thd = _touchNotice != null ? _touchNotice.holeDistance : -1f;
            float ghd = _greenCheck != null ? _greenCheck.holeDistance : -1f;
            float fsmD = GetActiveDistance();
            // Each value stays -1 when its PlayMaker global is missing.
            int ch = -1, ms = -1, os = -1, cp = -1;
            var gv = PlayMakerGlobals.Instance != null ? PlayMakerGlobals.Instance.Variables : null;
            if (gv != null)
            {
                var ch0 = gv.FindFsmInt("CurrentHoleNumber"); if (ch0 != null) ch = ch0.Value;
                var ms0 = gv.FindFsmInt("mainScore"); if (ms0 != null) ms = ms0.Value;
                var os0 = gv.FindFsmInt("opponentScore"); if (os0 != null) os = os0.Value;
                var c0 = gv.FindFsmInt("currentPlayer"); if (c0 != null) cp = c0.Value;
            }
            TurnLog("[DIAG] cp=" + cp + " touchHD=" + thd.ToString("F1") + " greenHD=" + ghd.ToString("F1") + " fsmDist=" + fsmD.ToString("F1") + " hole=" + ch + " ms=" + ms + " os=" + os);
        }
    }
}
