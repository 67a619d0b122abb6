/*
 * Corrects club and avatar setup per club type during field play. It runs in LateUpdate and reads
 * the PlayMaker globals "mode" and "currentPlayer" to pick the human or bot UMA avatar and its
 * PlayerClub, then looks up that club's Entry. From the Entry it rewrites the ClubPosition lie
 * angle, reapplies lateral stance and ground offset, places the avatar at an absolute ball
 * distance, shifts the grip and bends the spine through an FBBIK OnPreRead hook. A separate fit
 * measures the club head's sole center against the ball and stores a stance correction per key. A
 * second OnPreRead hook resets the human Grounder's foot IK after the root jumps sideways. Scene
 * lookups are throttled to one per second on unscaled time, and both hooks are removed when the
 * avatar changes or the component is disabled.
 */
using System.Collections.Generic;
using UnityEngine;
using RootMotion.FinalIK;
using HutongGames.PlayMaker;

// 필드 클럽 차이 보정
//
// 연습장은 <클럽>Ani.fsm 이 ClubPosition localEulerAngles/위치를 매 어드레스 재적용한다.
// 필드는 Ani 씬이 없고 AnisetDriver.SetClub 이 호출되지 않아 옛 값이 남는다.
//   - 라이각(x): 클럽별 lieDelta / lieAbsolute 로 맞춘다.
//   - 서는 거리: 클럽별 stanceBack / rightToward(오른손) / ballDistance(절대 배치)로 맞춘다.
// 차이값은 실측 표에서 옮겨 온 정적 테이블이다.
// 표는 Inspector 에서 손볼 수 있도록 필드로 둔다.
public class IronClubTweak : MonoBehaviour
{
    // 스윙 자료 재생 중 ClubPosition 회전을 자료 첫 프레임 기준 라이각으로 교정한다.
    public static bool LieFreeOnSwingData = true;

    // 놓인(스윙 전) 퍼팅은 ClubPosition x 를 lieAbsolute 로 맞춘다.
    // false 면 일반 라이각 경로를 탄다.
    public static bool PutterRestLie = true;

    // SwingDataLie 가 마지막으로 정한 교정 회전(적용하지 않으면 identity).
    public static Quaternion SwingDataLieRot = Quaternion.identity;

    /// <summary>
    /// One row per ClubType. Current returns the first row whose club matches, so any later
    /// duplicate is ignored. A zero in lieAbsolute, ballDistance, spineBend or groundExtra means
    /// that adjustment is off.
    /// </summary>
    [System.Serializable]
    public class Entry
    {
        public ClubType club;
        [Tooltip("골퍼가 공에서 이만큼(m) 뒤로 물러선다.")]
        public float stanceBack;
        [Tooltip("라이각 변화(도). 음수면 샤프트가 눕는다(ClubPosition x 가 줄어든다).")]
        public float lieDelta;
        [Tooltip("오른손만: 공 쪽으로 이만큼(m) 더 당긴다. AvataPosSet 공식이 좌우 달라 오른손 아이언이 왼손보다 10~20cm 멀다(실측). 왼손 거리(+stanceBack)에 맞춘 값.")]
        public float rightToward;
        [Tooltip("0 이 아니면 ClubPosition x 를 이 절대값(도)으로 맞춘다(lieDelta 무시). 필드에서 FSM 이 다른 값(실측 드라이버 53)을 쓰는 것을 연습장과 같게 하려고. 분석 재생(기준값 <40)에는 손대지 않는다.")]
        public float lieAbsolute;
        [Tooltip("그립(손)을 골퍼 몸쪽으로 이만큼(m) 옮긴다. ClubMover 가 꺼진 퍼팅에서만 의미 있음. 실측 2026-09-08 퍼터 0.16.")]
        public float gripTowardBody;
        /// <summary>
        /// Values at or below 0.001 count as off. AbsoluteStanceActive, FitHeadCenter and the
        /// placement step in LateUpdate all use that cutoff.
        /// </summary>
        [Tooltip("0 이 아니면 어드레스 동안 아바타 루트를 공에서 이만큼(m) 떨어진 자리에 놓는다(FieldPlay 와 아바타를 같이 옮김, 좌우축=FieldPlay.right). 기준값 추적(stanceBack) 대신 쓴다 — 필드 실측 2026-09-08: 그린 진입 시 FSM 퍼터 배치가 재적용 뒤에 와서 루트–공 57cm 로 밀렸다(목표 27cm).")]
        public float ballDistance;
        [Tooltip("상체 숙임(도). FBBIK 가 자세를 읽기 전(OnPreRead)에 Spine 뼈를 공 쪽으로 이만큼 돌린다 — 손은 IK 가 다시 클럽에 붙이고 머리만 공 쪽·아래로 온다. 실측 2026-09-08 퍼터 10° → 허리 30.6→38.9°, 머리 공 쪽 15cm·아래 7cm. (골반 이펙터로는 몸 전체만 옮겨져 안 됐다)")]
        public float spineBend;
        [Tooltip("이 클럽일 때 FieldPlay 접지 오프셋에 더할 값(m). FieldPlayGround.extraY 로 넘겨 접지 계산 안에서 적용(밖에서 옮기면 재접지로 되돌아간다 — 실측). 퍼팅 배치는 발이 +8.5cm 뜸.")]
        public float groundExtra;
    }

    /// <summary>
    /// CurrentStanceExtra turns these rows into a lateral offset. For a right-handed Iron7 it
    /// returns 0.05 - 0.23 = -0.18 m, and a left-handed Iron7 gets just 0.05 m.
    /// </summary>
    public System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>
    {
        new Entry { club = ClubType.Iron3,   stanceBack = 0.05f,  lieDelta = -9f, rightToward = 0.100f },
        new Entry { club = ClubType.Iron4,   stanceBack = 0.05f,  lieDelta = -6f, rightToward = 0.153f },
        new Entry { club = ClubType.Iron5,   stanceBack = 0.05f,  lieDelta = -4f, rightToward = 0.170f },
        new Entry { club = ClubType.Iron6,   stanceBack = 0.05f,  lieDelta = -2f, rightToward = 0.180f },
        new Entry { club = ClubType.Iron7,   stanceBack = 0.05f,  lieDelta = 0f,  rightToward = 0.230f },
        new Entry { club = ClubType.Iron8,   stanceBack = 0.05f,  lieDelta = 0f,  rightToward = 0.240f },
        new Entry { club = ClubType.Iron9,   stanceBack = 0.05f,  lieDelta = 0f,  rightToward = 0.240f },
        new Entry { club = ClubType.Pitch,   stanceBack = 0.05f,  lieDelta = 0f,  rightToward = 0.210f },
        new Entry { club = ClubType.Driver,  stanceBack = 0.03f,  lieDelta = 0f,  rightToward = 0f, lieAbsolute = 42f },
        new Entry { club = ClubType.Putter, lieDelta = 0f, rightToward = 0f, stanceBack = 0f,
                    ballDistance = 0.27f, lieAbsolute = 79f,
                    spineBend = 10f, groundExtra = -0.085f },
        new Entry { club = ClubType.Wood2,   stanceBack = 0f, lieDelta = -2f, rightToward = 0.020f },
        new Entry { club = ClubType.Gap,     stanceBack = 0f, lieDelta = 0f, rightToward = 0.165f },
        new Entry { club = ClubType.Sand,    stanceBack = 0f, lieDelta = 0f, rightToward = 0.165f },
        new Entry { club = ClubType.Lob,     stanceBack = 0f, lieDelta = 0f, rightToward = 0.165f },
    };

    FieldPlayGround _ground;
    ClubType _lastClub;
    Transform _avatar;            // 지금 교정 대상 아바타(사람 또는 봇)
    Transform _avatarPos;         // FieldPlay 의 gameAvatarpos/AvatarPos
    /// <summary>
    /// LateUpdate sets this to two seconds ahead on an avatar or turn change, a club change, or a
    /// FieldPlay move of more than 5 cm. -1 turns the snapping off.
    /// </summary>
    float _fixUntil = -1f;        // 이 시각까지 아바타를 AvatarPos 에 맞춘다
    /// <summary>
    /// Last FieldPlay position, used to detect a jump larger than 5 cm (squared distance 0.0025)
    /// between frames.
    /// </summary>
    Vector3 _fpLast;
    bool _fpHas;

    /// <summary>
    /// TrackHumanRootJump compares the squared horizontal step against 0.0009, which is this
    /// distance squared.
    /// </summary>
    const float FEET_RECAPTURE_JUMP = 0.03f;   // 루트가 한 프레임에 이보다 많이 움직이면 도약으로 본다
    /// <summary>
    /// While the swing is not at rest, RecaptureFeetIfStale waits this long after a jump before
    /// forcing one Grounder Reset.
    /// </summary>
    const float FEET_RECAPTURE_WAIT = 3f;      // 도약 뒤 이만큼 지나도 안 잡히면 강제로 다시 잡는다

    Transform _feetRoot;          // 추적 중인 UMA_avatar
    Vector3 _feetRootLast;
    bool _feetRootHas;
    /// <summary>
    /// Set by TrackHumanRootJump and cleared by RecaptureFeetIfStale once a Reset has been done at
    /// rest or has thrown.
    /// </summary>
    bool _feetStale;              // 루트가 도약했고 판정 전
    float _feetStaleAt;
    bool _feetFallbackDone;       // 강제 판정(Reset)까지 마쳤는가
    FullBodyBipedIK _humanIk;     // 사람 아바타의 FBBIK
    GrounderFBBIK _humanGrounder;
    bool _feetHooked;
    /// <summary>
    /// Tracks the Grounder's on/off edge so that _grEnabledAt only records the moment it switched
    /// back on.
    /// </summary>
    bool _grWasOn;                // 지난 판정에서 Grounder 가 켜져 있었는가
    float _grEnabledAt = -10f;    // Grounder 가 다시 켜진 시각

    /// <summary>
    /// Accumulated stance correction in metres per HcKey. CurrentStanceExtra adds it on human turns
    /// only. Entries persist, so returning to a club and mode reuses the earlier fit.
    /// </summary>
    readonly Dictionary<int, float> _hcCorr = new Dictionary<int, float>();
    /// <summary>
    /// -1 means no fit in progress. A new key or a FieldPlay move restarts the settle timer, the
    /// try count and the sample history.
    /// </summary>
    int _hcKey = -1;
    int _hcTries;
    float _hcSettleFrom = -1f;
    Vector3 _hcFpRef;
    bool _hcDone;
    /// <summary>
    /// NaN means no previous sample. A correction needs two consecutive errors within HC_AGREE of
    /// each other.
    /// </summary>
    float _hcPrevErr = float.NaN;
    public static float HC_TOL      = 0.010f;  // 정착 기준
    public static float HC_MAX_CORR = 0.15f;   // 보정 절대 상한
    public static float HC_MAX_ERR  = 0.15f;   // 오차가 이보다 크면 공을 못 찾는 값으로 보고 손대지 않는다
    public static float HC_SETTLE   = 0.35f;   // 발이 멈춘 뒤 이만큼 가만히 있어야 측정한다
    public static float HC_SOLE_BAND= 0.06f;   // 밑면 밴드 높이(m)
    public static float HC_AGREE    = 0.005f;  // 연속 샘플 일치
    public static bool  HeadCenterFit = true;
    public static string LastHeadCenterNote = "";  // 진단표시

    Transform _hcBall;               // GolfBall
    MeshFilter _hcMf;                // 클럽 헤드 MeshFilter
    Mesh _hcMesh; Vector3[] _hcVerts;// 정점(로컬)
    float _hcNextFind;

    // ===== 마지막 결과(진단표시) =====
    public static float LastHeadCenterErr;
    /// <summary>
    /// Starts at -9, the same value Mode returns when the globals or the variable are missing.
    /// </summary>
    static int _hcStickyMode = -9;

    /// <summary>
    /// The FieldPlayGround is taken from the same GameObject. Without it, lateral reapply,
    /// regrounding and the head-center fit are all skipped.
    /// </summary>
    void Awake()
    {
        _ground = GetComponent<FieldPlayGround>();
    }

    /// <summary>
    /// Looks the global FsmInt up on every call and returns -9 when PlayMakerGlobals or the
    /// variable is absent, so callers treat a missing mode as non-positive.
    /// </summary>
    static int Mode()
    {
        var globals = PlayMakerGlobals.Instance;
        if (globals == null) return -9;
        FsmInt mode = globals.Variables.FindFsmInt("mode");
        if (mode == null) return -9;
        return mode.Value;
    }

    /// <summary>
    /// Caches the "currentPlayer" FsmInt on first success. Any nonzero value counts as the bot's
    /// turn, and it reads false until the variable is found.
    /// </summary>
    public bool BotTurn
    {
        get
        {
            if (_cpVar == null)
            {
                var globals = PlayMakerGlobals.Instance;
                if (globals != null) _cpVar = globals.Variables.FindFsmInt("currentPlayer");
            }
            return _cpVar != null && _cpVar.Value != 0;
        }
    }

    /// <summary>
    /// Bot turns always use the right-handed path. A human is left-handed only when the PlayerPrefs
    /// "Handed" string equals "Left".
    /// </summary>
    public bool LeftHand
    {
        get { return !BotTurn && PlayerPrefs.GetString("Handed") == "Left"; }
    }

    /// <summary>
    /// Scans every loaded Transform, including inactive ones. It keeps only objects in a valid
    /// scene, which filters out assets, named UMA_avatar with a grandparent named owner, and
    /// returns the first match or null.
    /// </summary>
    static Transform FindAvatar(string owner)
    {
        foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
        {
            if (t.gameObject.scene.IsValid() && t.name == "UMA_avatar"
                && t.parent != null && t.parent.parent != null && t.parent.parent.name == owner)
                return t;
        }
        return null;
    }

    // 이번 턴의 아바타(사람/봇)를 고르고, 바뀌면 봇 Grounder·IK 훅을 정리한다
    Transform Av()
    {
        bool bot = BotTurn;
        if (_avatarMain == null) _avatarMain = FindAvatar("PlayerClub");
        // The bot avatar search is throttled by _nextBotFind, one second apart, and only runs
        // during a bot turn.
        if (bot && _avatarBot == null && Time.unscaledTime >= _nextBotFind)
        {
            _nextBotFind = Time.unscaledTime + 1f;
            _avatarBot = FindAvatar("Opponent");
        }
        Transform av = bot && _avatarBot != null ? _avatarBot : _avatarMain;
        // On an avatar or turn change the bot's Grounder copies the human's layers, weight,
        // maxStep and heightOffset and is enabled. On the human's turn it is restored to its
        // original enabled state. That state is saved only once, so later bot turns do not
        // overwrite it with the forced value.
        if (av != _avatar || bot != _botTurn)
        {
            _botTurn = bot;
            if (_avatarBot != null)
            {
                var botGr = _avatarBot.GetComponent<GrounderFBBIK>();
                if (botGr != null)
                {
                    if (bot)
                    {
                        if (!_botGrounderSaved)
                        {
                            _botGrounderSaved = true;
                            _botGrounderWas = botGr.enabled;
                        }
                        var mainGr = _avatarMain != null ? _avatarMain.GetComponent<GrounderFBBIK>() : null;
                        if (mainGr != null)
                        {
                            botGr.solver.layers = mainGr.solver.layers;
                            botGr.weight = mainGr.weight;
                            botGr.solver.maxStep = mainGr.solver.maxStep;
                            botGr.solver.heightOffset = mainGr.solver.heightOffset;
                        }
                        botGr.enabled = true;
                    }
                    else if (_botGrounderSaved)
                    {
                        botGr.enabled = _botGrounderWas;
                    }
                }
            }
            // BendSpine is unhooked from the previous avatar's IK so it stops bending that body.
            // LateUpdate re-hooks the new avatar's IK and re-reads its spine bone after _ik is
            // nulled.
            if (_ik != null && _preReadHooked)
            {
                _ik.solver.OnPreRead -= BendSpine;
                _preReadHooked = false;
            }
            _ik = null;
            _spineBone = null;
            _swing = null;
            // Gives the new avatar two seconds of snapping to AvatarPos and allows one more bot
            // grounding pass.
            _fixUntil = Time.unscaledTime + 2f;
            _botGroundDone = false;
            _avatar = av;
        }
        return _avatar;
    }

    /// <summary>
    /// True when the current club uses absolute ball-distance placement instead of the stanceBack
    /// offset.
    /// </summary>
    public bool AbsoluteStanceActive
    {
        get
        {
            Entry e = Current();
            return e != null && e.ballDistance > 0.001f;
        }
    }

    /// <summary>
    /// Left-handed returns stanceBack, and right-handed returns stanceBack minus rightToward. On
    /// human turns it also adds the fitted correction for the current key. It returns 0 when there
    /// is no matching Entry.
    /// </summary>
    public float CurrentStanceExtra(bool left)
    {
        Entry e = Current();
        if (e == null) return 0f;
        float corr = 0f;
        if (HeadCenterFit && !_botTurn) _hcCorr.TryGetValue(HcKey(e, left), out corr);
        return (left ? e.stanceBack : e.stanceBack - e.rightToward) + corr;
    }

    // 모드가 잠시 0 이하로 떨어져도 마지막 양수 모드를 키로 쓴다
    static int HcMode()
    {
        // Example: mode 3 followed by mode 0 still yields 3. Until any positive mode has been
        // seen, the raw mode, possibly -9, is returned.
        int mode = Mode();
        if (mode > 0) _hcStickyMode = mode;
        if (_hcStickyMode <= 0) return mode;
        return _hcStickyMode;
    }

    static int HcKey(Entry e, bool left)
    {
        // Example: mode 2, club enum value 5, left-handed gives 2000 + 10 + 1 = 2011. Each mode,
        // club and hand combination keeps its own correction.
        return HcMode() * 1000 + (int)e.club * 2 + (left ? 1 : 0);
    }

    /// <summary>
    /// Runs one measurement step per frame. It first waits for the feet to stay still for HC_SETTLE
    /// and requires no swing, mapping, replay, recording or moving ball. It then needs two agreeing
    /// samples of the sideways error between the head's sole center and the ball. The error is
    /// added into _hcCorr and the lateral placement is reapplied, at most three times per settle
    /// cycle.
    /// </summary>
    void FitHeadCenter(Entry e)
    {
        // Absolute-placement clubs, bot turns and mode 1 are excluded, and the key is cleared so
        // the next eligible frame starts fresh.
        if (!HeadCenterFit || e == null || e.ballDistance > 0.001f || _ground == null || _avatar == null || _botTurn || Mode() == 1)
        { _hcKey = -1; return; }

        bool left = LeftHand;
        int key = HcKey(e, left);
        // 발 위치(FieldPlay)가 옮겨지면 참조점을 다시 잡는다
        Vector3 fp = transform.position;
        // 0.0025 is 5 cm squared. A larger FieldPlay move invalidates earlier samples because the
        // feet have moved.
        if (key != _hcKey || (fp - _hcFpRef).sqrMagnitude > 0.0025f)
        {
            _hcKey = key; _hcFpRef = fp; _hcSettleFrom = Time.unscaledTime; _hcTries = 0; _hcDone = false;
            _hcPrevErr = float.NaN;
        }
        // Stops once the fit is finished or the feet have not been still long enough since the
        // last reset or correction.
        if (_hcDone || Time.unscaledTime - _hcSettleFrom < HC_SETTLE) return;
        if (SwingTime() > 0.001f) return;                 // 동작 중엔 측정 안 함
        if (_mapper == null && Time.unscaledTime >= _nextMapperFind)
        {
            _nextMapperFind = Time.unscaledTime + 1f;
            _mapper = UnityEngine.Object.FindFirstObjectByType<TalvaTo.SwingMapper>();
        }
        // 매핑·재생·기록 중에는 손대지 않는다
        if (_mapper == null) return;
        var cv = _mapper.swingCurve;
        var sr = TalvaTo.SwingRecord.instance;
        // Returning here also forgets the previous sample, so a sample taken before mapping or
        // recording cannot pair with one taken after.
        if (_mapper.realtimeMapping || _mapper.isReplaying
            || (cv != null && (cv.onMapping || cv.isRecording))
            || (sr != null && sr.OnRecording))
        { _hcPrevErr = float.NaN; return; }
        if (!HcResolve()) return;
        // 공이 움직이는 동안엔 측정 보류
        var bb = _hcBall.GetComponent<Rigidbody>();
        // A kinematic ball is measured regardless of its velocity.
        if (bb != null && !bb.isKinematic && bb.linearVelocity.sqrMagnitude > 0.0001f) return;

        if (!HcSoleCenter(out Vector3 c)) return;

        // The measuring axis follows handedness, so a positive error always means the head center
        // lies past the ball toward the target side.
        Vector3 w = left ? -transform.right : transform.right;
        w.y = 0f;
        if (w.sqrMagnitude < 1e-6f) return;
        w.Normalize();

        // Example: head center 3 cm past the ball along w gives err = 0.03.
        float err = Vector3.Dot(c - _hcBall.position, w);   // >0: 가운데가 공보다 바깥(타깃 쪽)
        LastHeadCenterErr = err;

        // Errors beyond 15 cm end the fit without changing anything and leave a diagnostic note.
        if (Mathf.Abs(err) > HC_MAX_ERR) { _hcDone = true;  // 공/헤드 못 찾는 값 — 손대지 않음
            LastHeadCenterNote = e.club.ToString() + " 헤드 가운데–공 " + (err * 100f).ToString("0") + " cm(너무 큼) — 손대지 않음"; return; }
        if (Mathf.Abs(err) < HC_TOL) { _hcDone = true; return; }  // 이미 안쪽 — 보정 없음
        // 연속 두 샘플이 일치해야 보정한다
        if (float.IsNaN(_hcPrevErr) || Mathf.Abs(err - _hcPrevErr) > HC_AGREE) { _hcPrevErr = err; return; }
        _hcPrevErr = float.NaN;
        _hcCorr.TryGetValue(key, out float store);
        // 누적형: 저장값에 현재 오차를 더한다
        float nc = Mathf.Clamp(store + err, -HC_MAX_CORR, HC_MAX_CORR);
        _hcCorr[key] = nc;
        // 좌우 축으로만 옮긴다
        Vector3 d = _ground.ReapplyLateral();
        if (d.sqrMagnitude <= 1e-8f) { _hcCorr[key] = store; _hcDone = true; // 좌우 배치가 아직 안 잡힘 — 보정값을 쌓지 않는다
            LastHeadCenterNote = e.club.ToString() + " — 좌우 배치 전(옮겨지지 않음) — 보정 안 쌓음"; return; }
        _avatar.position += d;
        LastHeadCenterNote = e.club.ToString() + (left ? " 왼손" : " 오른손") + " 모드 " + Mode()
            + " — 헤드 가운데가 공보다 바깥 " + (err * 100f).ToString("+0.0;-0.0") + " cm → 서는 거리 보정 " + (nc * 100f).ToString("+0.0;-0.0") + " cm";
        // The current FieldPlay position becomes the new reference so this move does not count as
        // an outside jump that would restart the fit.
        _hcFpRef = transform.position;  // 방금 옮긴 발 위치를 기준으로
        _hcSettleFrom = Time.unscaledTime;  // 옮긴 자세 반영 후 다시 정착을 기다린다
        if (++_hcTries >= 3) _hcDone = true;
    }

    // 공과 클럽 헤드 MeshFilter 를 찾는다(1초 간격)
    bool HcResolve()
    {
        // Once both the ball and the head mesh are cached, no further search is done.
        if (_hcBall != null && _hcMf != null) return true;
        if (Time.unscaledTime < _hcNextFind) return false;
        _hcNextFind = Time.unscaledTime + 1f;
        if (_hcBall == null)
        {
            var bg = GameObject.Find("Environment/GolfBall");
            if (bg != null) _hcBall = bg.transform;
        }
        if (_hcMf == null)
        {
            // SwingMapper 의 큰 샷 애니메이터 클럽 우선
            var anim = (_mapper != null && _mapper.largeShotAnimator != null) ? _mapper.largeShotAnimator.ClubAni : null;
            // The SwingMapper's large-shot club is preferred. The ClubManager club path is only
            // tried if that yields no MeshFilter.
            if (anim != null) _hcMf = anim.GetComponent<MeshFilter>();
            // 없으면 ClubManager 의 클럽
            if (_hcMf == null)
            {
                var club = GameObject.Find("GolfManager/ClubManager/Club");
                if (club != null) _hcMf = club.GetComponentInChildren<MeshFilter>();
            }
        }
        // Reports success only when both the ball and a head mesh are available.
        return _hcBall != null && _hcMf != null;
    }

    // 헤드 가운데 = 밑면 밴드(바닥에서 HC_SOLE_BAND 이내 정점)의 좌우축 범위 중점
    bool HcSoleCenter(out Vector3 c)
    {
        c = Vector3.zero;
        var mesh = _hcMf.sharedMesh;
        // Vertices of a mesh that is not CPU-readable cannot be read, so the measurement is
        // skipped.
        if (mesh == null || !mesh.isReadable) return false;    // 읽기 불가 메시
        // The vertex array is copied only when the shared mesh changes, for example on a club
        // swap.
        if (_hcMesh != mesh) { _hcVerts = mesh.vertices; _hcMesh = mesh; }
        if (_hcVerts == null || _hcVerts.Length == 0) return false;
        var l2w = _hcMf.transform.localToWorldMatrix;
        // The sideways axis is FieldPlay's right flattened to horizontal. Its sign does not affect
        // the midpoint.
        Vector3 axis = transform.right; axis.y = 0f;
        if (axis.sqrMagnitude < 1e-6f) return false;           // 축 없음
        axis.Normalize();
        float minY = float.MaxValue;
        for (int i = 0; i < _hcVerts.Length; i++)              // 월드 바닥 = 정점 Y 최솟값
        {
            float y = l2w.MultiplyPoint3x4(_hcVerts[i]).y;
            if (y < minY) minY = y;
        }
        float lo = float.MaxValue, hi = float.MinValue; Vector3 sum = Vector3.zero; int n = 0;
        for (int i = 0; i < _hcVerts.Length; i++)              // 밑면 밴드(바닥선 + HC_SOLE_BAND) 정점 검색
        {
            var pw = l2w.MultiplyPoint3x4(_hcVerts[i]);
            // Only vertices within HC_SOLE_BAND (6 cm) above the lowest world vertex form the sole
            // band.
            if (pw.y > minY + HC_SOLE_BAND) continue;
            float s = Vector3.Dot(pw, axis);
            if (s < lo) lo = s; if (s > hi) hi = s;
            sum += pw; n++;
        }
        // Fewer than three band vertices give no usable sole.
        if (n < 3) return false;                               // 밑면 없음 — 측정 불가
        Vector3 mean = sum / n;
        // Keeps the band mean off the axis but replaces its position along the axis with the
        // midpoint of the extent. Example: lo 0.10, hi 0.20, mean at 0.14 shifts the point +0.01
        // along the axis.
        c = mean + axis * ((lo + hi) * 0.5f - Vector3.Dot(mean, axis));
        return true;
    }


    /// <summary>
    /// Returns the Entry for the active club, using the Opponent PlayerClub on bot turns when it
    /// has a default club and the human's otherwise. It returns null when no club or no row
    /// matches.
    /// </summary>
    IronClubTweak.Entry Current()
    {
        // 사람은 PlayerClub, 봇 턴은 Opponent 의 클럽 값을 쓴다
        if (_player == null && Time.unscaledTime >= _nextFind)
        {
            // Shares the _nextFind timer with the ClubPosition search in LateUpdate, so both retry
            // at most once a second.
            _nextFind = Time.unscaledTime + 1f;
            foreach (var pc in Resources.FindObjectsOfTypeAll<PlayerClub>())
                if (pc.gameObject.scene.IsValid() && pc.gameObject.name == "PlayerClub") _player = pc;
        }
        if (_botTurn && _playerBot == null && Time.unscaledTime >= _nextBotFind)
        {
            foreach (var pc in Resources.FindObjectsOfTypeAll<PlayerClub>())
                if (pc.gameObject.scene.IsValid() && pc.gameObject.name == "Opponent") _playerBot = pc;
        }
        // A bot club with no defaultClub falls back to the human's club, so the bot then gets the
        // human's table row.
        PlayerClub p = _botTurn && _playerBot != null && _playerBot.defaultClub != null ? _playerBot : _player;
        if (p == null || p.defaultClub == null) return null;
        var t = p.defaultClub.clubType;
        for (int i = 0; i < entries.Count; i++)
            if (entries[i].club == t) return entries[i];
        return null;
    }

    /// <summary>
    /// Order matters. The avatar and club are resolved first, then club-change reapply, ground
    /// offset, move detection, head-center fit, snapping and bot grounding run. Foot tracking, lie
    /// angle, absolute placement, grip and the IK hook follow, so later steps see the positions set
    /// by earlier ones.
    /// </summary>
    void LateUpdate()
    {
        // In mode 1 only the human root jump is tracked. No stance, lie or grip changes are made.
        if (Mode() == 1)
        {
            if (_avatarMain == null) _avatarMain = FindAvatar("PlayerClub");
            TrackHumanRootJump();
            return;
        }
        Av();
        Entry e = Current();
        // Resetting _lastClub to none makes the first frame after the mode becomes positive behave
        // as a club change and reapply lateral placement.
        if (Mode() <= 0)
        {
            _lastClub = ClubType.none;
            _fixUntil = -1f;
            return;
        }

        // 클럽이 바뀌면 좌우 배치를 다시 적용하고 잠시 아바타를 AvatarPos 에 맞춘다
        ClubType clubType = e != null ? e.club : default(ClubType);
        if (clubType != _lastClub)
        {
            _lastClub = clubType;
            if (_ground != null)
            {
                Vector3 d = _ground.ReapplyLateral();
                if (d.sqrMagnitude > 1e-8f && _avatar != null) _avatar.position += d;
                _fixUntil = Time.unscaledTime + 2f;
            }
        }
        if (_ground != null)
        {
            float extra = e != null ? e.groundExtra : 0f;
            // Only a change of more than 0.5 mm triggers a regrounding. Reground returns the
            // vertical delta, which is copied onto the avatar.
            if (Mathf.Abs(extra - _ground.extraY) > 0.0005f)
            {
                _ground.extraY = extra;
                float dy = _ground.Reground();
                if (Mathf.Abs(dy) > 0.0005f && _avatar != null) _avatar.position += Vector3.up * dy;
            }
        }
        Vector3 fp = transform.position;
        // A FieldPlay move of more than 5 cm restarts snapping and allows one more bot grounding
        // pass.
        if (_fpHas && (fp - _fpLast).sqrMagnitude > 0.0025f)
        {
            _fixUntil = Time.unscaledTime + 2f;
            _botGroundDone = false;
        }
        _fpLast = fp;
        _fpHas = true;

        FitHeadCenter(e);

        if (Time.unscaledTime < _fixUntil)
        {
            if (_avatarPos == null) _avatarPos = transform.Find("gameAvatarpos/AvatarPos");
            if (_avatarPos != null && _avatar != null)
            {
                Vector3 target = _avatarPos.position;
                Vector3 cur = _avatar.position;
                // On human turns outside mode 1 only x and z are snapped, and the avatar keeps its
                // own height.
                bool withY = _botTurn || Mode() == 1;
                if (Mathf.Abs(target.x - cur.x) > 0.005f || Mathf.Abs(target.z - cur.z) > 0.005f
                    || (withY && Mathf.Abs(target.y - cur.y) > 0.005f))
                    _avatar.position = new Vector3(target.x, withY ? target.y : cur.y, target.z);

                // 봇 턴: 발바닥이 지면에 닿도록 접지 오프셋을 한 번 더한다
                if ((_botTurn || Mode() == 1) && !_botGroundDone && _ground != null)
                {
                    Animator anim = _avatar.GetComponent<Animator>();
                    if (anim != null && anim.isHuman)
                    {
                        Transform footL = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                        Transform footR = anim.GetBoneTransform(HumanBodyBones.RightFoot);
                        if (footL != null && footR != null)
                        {
                            // The lower of the two foot bones is taken as the reference height.
                            float footY = Mathf.Min(footL.position.y, footR.position.y);
                            float groundY = float.NaN;
                            // Casts from 100 m above the avatar down 300 m and ignores anything
                            // under an Animator or named with "Ball". The highest remaining hit is
                            // taken as the ground.
                            foreach (var hit in Physics.RaycastAll(_avatar.position + Vector3.up * 100f, Vector3.down, 300f))
                            {
                                if (hit.collider.GetComponentInParent<Animator>() != null || hit.collider.name.Contains("Ball")) continue;
                                if (float.IsNaN(groundY) || hit.point.y > groundY) groundY = hit.point.y;
                            }
                            if (!float.IsNaN(groundY))
                            {
                                // Example: ground at 0, foot bone at 0.05 and footBoneToSole 0.092
                                // give a lift of 0.042 m.
                                float lift = groundY + footBoneToSole - footY;
                                // Lifts under 1 cm are not needed, and lifts of 50 cm or more are
                                // treated as bad readings and skipped.
                                if (Mathf.Abs(lift) > 0.01f && Mathf.Abs(lift) < 0.5f)
                                {
                                    if (_botTurn) _ground.botExtraY += lift;
                                    else _ground.humanMatchExtraY += lift;
                                    float dy = _ground.Reground();
                                    _avatar.position += Vector3.up * dy;
                                }
                                // Marked done once ground is found, even if the lift was out of
                                // range, so each placement gets a single attempt.
                                _botGroundDone = true;
                            }
                        }
                    }
                }
            }
        }

        TrackHumanRootJump();

        // Until ClubPosition is found, the rest of the frame, including lie, placement, grip and
        // the spine hook, is skipped.
        if (_clubPos == null)
        {
            if (Time.unscaledTime < _nextFind) return;
            GameObject clubGo = GameObject.Find("Club");
            if (clubGo == null) return;
            Transform cp = clubGo.transform.Find("ClubPosition");
            if (cp == null) return;
            _clubPos = cp;
        }

        // Three exclusive lie paths run in turn: a resting putter gets the absolute angle,
        // swing-data playback gets a rotation correction, and everything else gets a
        // base-plus-delta x angle.
        if (PutterRestLie && PutterAtRest(e))
        {
            Vector3 eu = _clubPos.localEulerAngles;
            if (Mathf.Abs(Mathf.DeltaAngle(eu.x, e.lieAbsolute)) > 0.01f)
                _clubPos.localEulerAngles = new Vector3(e.lieAbsolute, eu.y, eu.z);
            _lieBase = e.lieAbsolute;
            _lieApplied = e.lieAbsolute;
            _lieHas = true;
            // Clearing the written rotation makes SwingDataLie treat the next playback pose as
            // foreign and apply its correction again.
            _dataWroteHas = false;
            SwingDataLieRot = Quaternion.identity;
        }
        else if (SwingDataLie(e))
        {
            _lieHas = false;
        }
        else
        {
            float x = _clubPos.localEulerAngles.x;
            // When x differs from the value last written, another writer set it and it becomes the
            // new base. Example: base 60 with lieDelta -4 writes 56. Next frame x reads 56, the
            // base stays 60 and the delta does not compound.
            if (!_lieHas || Mathf.Abs(Mathf.DeltaAngle(x, _lieApplied)) > 0.01f) _lieBase = x;
            float nx = _lieBase + (e != null ? e.lieDelta : 0f);
            // The absolute value is used only when the base is at least 40 degrees. Example: a
            // Driver base of 53 becomes 42, while a base of 35 is left as base plus lieDelta.
            if (e != null && Mathf.Abs(e.lieAbsolute) > 0.01f && _lieBase >= 40f) nx = e.lieAbsolute;
            if (Mathf.Abs(Mathf.DeltaAngle(x, nx)) > 0.01f)
            {
                Vector3 eu = _clubPos.localEulerAngles;
                _clubPos.localEulerAngles = new Vector3(nx, eu.y, eu.z);
            }
            _lieApplied = nx;
            _lieHas = true;
        }

        if (_clubRoot == null) _clubRoot = _clubPos.parent;

        // 절대 배치: 아바타 루트를 공에서 ballDistance 만큼 떨어진 자리에 놓는다
        float st = SwingTime();
        // Only at address: a swing in progress or mode 1 leaves the placement alone.
        if (e != null && e.ballDistance > 0.001f && st <= 0.001f && Mode() != 1)
        {
            GameObject ball = GameObject.Find("GolfBall");
            if (_avatar != null && ball != null)
            {
                Vector3 side = LeftHand ? -transform.right : transform.right;
                Vector3 off = _avatar.position - ball.transform.position;
                float along = Vector3.Dot(off, side);
                // Only acts when the avatar is within 0.3 m of the ball front-to-back and 1 m
                // sideways, so a far-off avatar is not dragged across the course.
                if (Mathf.Abs(Vector3.Dot(off, transform.forward)) < 0.3f && Mathf.Abs(along) < 1f)
                {
                    // Example: along = -0.57 with ballDistance 0.27 gives move = 0.30, so the
                    // avatar ends 0.27 m from the ball on the negative side.
                    float move = -e.ballDistance - along;
                    if (Mathf.Abs(move) > 0.005f)
                    {
                        // FieldPlay, the avatar and the club root all move by the same shift so
                        // their relative layout is kept.
                        Vector3 shift = side * move;
                        transform.position += shift;
                        _avatar.position += shift;
                        if (_clubRoot == null)
                        {
                            GameObject clubGo = GameObject.Find("Club");
                            if (clubGo != null) _clubRoot = clubGo.transform;
                        }
                        if (_clubRoot != null) _clubRoot.position += shift;
                    }
                }
            }
        }

        // 그립을 몸쪽으로 옮긴다(gripTowardBody)
        if (_clubRoot != null)
        {
            Vector3 rootPos = _clubRoot.position;
            // The same rebase rule as the lie angle applies: a position not written here becomes
            // the new base, so the offset is not added twice.
            if (!_gripHas || (rootPos - _gripApplied).sqrMagnitude > 1e-6f) _gripBase = rootPos;
            float toward = e != null ? e.gripTowardBody : 0f;
            Vector3 grip = _gripBase;
            if (Mathf.Abs(toward) > 0.0005f)
            {
                GameObject ball = GameObject.Find("GolfBall");
                if (_avatar != null && ball != null)
                {
                    Vector3 right = transform.right;
                    // The sign picks the side of the ball the avatar stands on, so a positive
                    // gripTowardBody moves the grip toward the avatar along FieldPlay's right
                    // axis.
                    float sign = Mathf.Sign(Vector3.Dot(_avatar.position - ball.transform.position, right));
                    grip = _gripBase + right * sign * toward;
                }
            }
            if ((grip - rootPos).sqrMagnitude > 1e-6f) _clubRoot.position = grip;
            _gripApplied = grip;
            _gripHas = true;
        }

        // After Av clears _ik on an avatar change, this re-reads the IK and spine bone of the new
        // avatar.
        if (_avatar != null && _ik == null)
        {
            _ik = _avatar.GetComponent<FullBodyBipedIK>();
            Animator anim = _avatar.GetComponent<Animator>();
            if (anim != null && anim.isHuman) _spineBone = anim.GetBoneTransform(HumanBodyBones.Spine);
            _preReadHooked = false;
        }
        if (_ik != null && !_preReadHooked)
        {
            _ik.solver.OnPreRead += BendSpine;
            _preReadHooked = true;
        }
    }

    // 스윙 진행도(0 = 어드레스). SwingAnimator 와 아바타 Animator 중 큰 값
    float SwingTime()
    {
        // Falls back to the tracked human root when no avatar is selected, which lets foot
        // recapture call this in mode 1.
        Transform root = _avatar != null ? _avatar : _feetRoot;
        if (root == null) return 0f;
        if ((_swing == null || _swing.Length == 0) && Time.unscaledTime >= _nextSwingFind)
        {
            _nextSwingFind = Time.unscaledTime + 1f;
            // Searches the avatar's grandparent (or the root itself) for SwingAnimator components,
            // including inactive ones, at most once a second while none are found.
            Transform owner = root.parent != null && root.parent.parent != null ? root.parent.parent : root;
            _swing = owner.GetComponentsInChildren<TalvaTo.SwingAnimator>(true);
        }
        float t = 0f;
        if (_swing != null)
        {
            for (int i = 0; i < _swing.Length; i++)
                if (_swing[i] != null && _swing[i].enabled && _swing[i].normalizedTime > t) t = _swing[i].normalizedTime;
        }
        // Re-fetches the Animator whenever the root changes.
        if (_avatarAnim == null || _avatarAnim.transform != root) _avatarAnim = root.GetComponent<Animator>();
        if (_avatarAnim != null && _avatarAnim.isActiveAndEnabled && _avatarAnim.runtimeAnimatorController != null)
        {
            var clips = _avatarAnim.GetCurrentAnimatorClipInfo(0);
            if (clips.Length != 0 && clips[0].clip != null)
            {
                string clipName = clips[0].clip.name;
                // Pre-Putt and Idle clips count as rest. Any other clip reports its normalized
                // time clamped to 0..1.
                if (!clipName.Contains("Pre-Putt") && !clipName.Contains("Idle"))
                {
                    float nt = Mathf.Clamp01(_avatarAnim.GetCurrentAnimatorStateInfo(0).normalizedTime);
                    // The floor of 0.001 still passes the callers' "<= 0.001" at-rest checks.
                    if (nt < 0.001f) nt = 0.001f;
                    if (nt > t) t = nt;
                }
            }
        }
        return t;
    }

    /// <summary>
    /// Both OnPreRead hooks are removed so the IK solvers stop calling into a disabled component.
    /// </summary>
    void OnDisable()
    {
        if (_ik != null && _preReadHooked)
        {
            _ik.solver.OnPreRead -= BendSpine;
            _preReadHooked = false;
        }
        if (_humanIk != null && _feetHooked)
        {
            _humanIk.solver.OnPreRead -= RecaptureFeetIfStale;
            _feetHooked = false;
        }
    }

    // 사람 아바타 루트가 수평으로 도약했는지 본다 — 도약하면 발 IK 를 다시 잡게 표시
    void TrackHumanRootJump()
    {
        // When the human avatar changes, the hook on the old FBBIK is removed and the IK and
        // Grounder are re-read. Position history restarts so the switch itself is not taken as a
        // jump.
        if (_feetRoot != _avatarMain)
        {
            if (_humanIk != null && _feetHooked) _humanIk.solver.OnPreRead -= RecaptureFeetIfStale;
            _feetRoot = _avatarMain;
            _feetRootHas = false;
            _feetHooked = false;
            _humanIk = _feetRoot != null ? _feetRoot.GetComponent<FullBodyBipedIK>() : null;
            _humanGrounder = _feetRoot != null ? _feetRoot.GetComponent<GrounderFBBIK>() : null;
        }
        if (_feetRoot == null) return;
        if (_humanIk != null && !_feetHooked)
        {
            _humanIk.solver.OnPreRead += RecaptureFeetIfStale;
            _feetHooked = true;
        }
        Vector3 pos = _feetRoot.position;
        if (_feetRootHas)
        {
            Vector3 step = pos - _feetRootLast;
            step.y = 0f;
            // 0.0009 is 3 cm squared. Only the horizontal step counts, so regrounding moves do not
            // mark the feet stale.
            if (step.sqrMagnitude > 0.0009f)
            {
                _feetStale = true;
                _feetStaleAt = Time.unscaledTime;
                _feetFallbackDone = false;
            }
        }
        _feetRootLast = pos;
        _feetRootHas = true;
    }

    /// <summary>
    /// Runs from the human FBBIK's OnPreRead, before the solver reads the pose, and decides whether
    /// to reset the Grounder's foot targets.
    /// </summary>
    void RecaptureFeetIfStale()
    {
        int mode = Mode();
        // Bot turns and non-positive modes are skipped. The Grounder on/off edge below is only
        // tracked when this check passes.
        if (mode <= 0 || BotTurn) return;
        bool grOn = _humanGrounder != null && _humanGrounder.isActiveAndEnabled;
        if (grOn && !_grWasOn) _grEnabledAt = Time.unscaledTime;
        _grWasOn = grOn;
        if (!grOn) return;

        bool atRest = SwingTime() <= 0.001f;
        bool nearRest = SwingTime() <= 0.02f;
        bool justEnabled = Time.unscaledTime - _grEnabledAt < 0.3f;
        // Near rest (swing time up to 0.02) or within 0.3 s of the Grounder turning on, feet more
        // than 12 cm off the animation are reset at once, and any pending jump is cleared.
        if ((nearRest || justEnabled) && FeetOffAnimation(_humanGrounder))
        {
            try { _humanGrounder.solver.Reset(); } catch (System.Exception) { }
            _feetStale = false;
            return;
        }
        // In mode 1 a jump is only handled by the immediate reset above.
        if (!_feetStale || mode == 1) return;
        // Mid-swing, a jump gets one forced Reset after FEET_RECAPTURE_WAIT. At rest the Reset
        // happens right away.
        if (!atRest && (_feetFallbackDone || Time.unscaledTime - _feetStaleAt < FEET_RECAPTURE_WAIT)) return;
        try
        {
            _humanGrounder.solver.Reset();
        }
        catch (System.Exception)
        {
            _feetStale = false;
            return;
        }
        // At rest the Reset settles the jump. Mid-swing it is only marked done, so the stale flag
        // stays for a later at-rest pass.
        if (atRest)
        {
            _feetStale = false;
            return;
        }
        _feetFallbackDone = true;
    }

    // 발 IK 위치가 애니메이션 발에서 수평으로 12cm 넘게 벗어났는가
    public static bool FeetOffAnimation(GrounderFBBIK g)
    {
        try
        {
            var legs = g != null && g.solver != null ? g.solver.legs : null;
            if (legs == null) return false;
            for (int i = 0; i < legs.Length; i++)
            {
                var leg = legs[i];
                if (leg == null || leg.transform == null) continue;
                // Compares each leg's IK target with its bone position horizontally. 0.0144 is 12
                // cm squared.
                Vector3 off = leg.IKPosition - leg.transform.position;
                off.y = 0f;
                if (off.sqrMagnitude > 0.0144f) return true;
            }
        }
        catch (System.Exception) { }
        // A null Grounder, missing legs or any exception all read as feet not off.
        return false;
    }

    // OnPreRead: Spine 뼈를 공 쪽으로 spineBend 만큼 숙인다(스윙 시작과 함께 풀린다)
    void BendSpine()
    {
        // Skipped for non-positive modes and mode 1, matching where LateUpdate applies stance
        // changes.
        if (Mode() <= 0 || Mode() == 1) return;
        Entry e = Current();
        if (e == null || Mathf.Abs(e.spineBend) < 0.01f || _spineBone == null || _avatar == null) return;
        GameObject ball = GameObject.Find("GolfBall");
        if (ball == null) return;
        Vector3 toBall = ball.transform.position - _avatar.position;
        toBall.y = 0f;
        if (toBall.sqrMagnitude < 1e-6f) return;
        toBall.Normalize();
        // Example: swing time 0.075 gives weight 0.5, half the bend. The bend is fully gone at
        // 0.15.
        float weight = 1f - Mathf.Clamp01(SwingTime() / 0.15f);
        if (weight <= 0.001f) return;
        // The axis up × toBall is horizontal and perpendicular to the ball direction, so a
        // positive angle tips the spine toward the ball. The rotation is applied before the solver
        // reads the pose.
        _spineBone.rotation = Quaternion.AngleAxis(e.spineBend * weight, Vector3.Cross(Vector3.up, toBall)) * _spineBone.rotation;
    }

    // 이 타석이 교정으로 처리되는 퍼팅인가 (스윙 전 배치 중)
    bool PutterAtRest(Entry e)
    {
        // Only a Putter row with a nonzero lieAbsolute outside mode 1 qualifies.
        if (e == null || e.club != ClubType.Putter || Mathf.Abs(e.lieAbsolute) < 0.01f
            || Mode() == 1) return false;
        if (_mapper == null && Time.unscaledTime >= _nextMapperFind)
        {
            _nextMapperFind = Time.unscaledTime + 1f;
            _mapper = UnityEngine.Object.FindFirstObjectByType<TalvaTo.SwingMapper>();
        }
        var mp = _mapper;
        var cv = mp != null ? mp.swingCurve : null;
        // 매핑·재생 씬 중에는 기록·교정 경로를 건드리지 않는다
        if (mp != null && (mp.isReplaying || mp.realtimeMapping || mp._isAI)) return false;
        if (cv != null && (cv.onMapping || cv.isRecording)) return false;
        var sr = TalvaTo.SwingRecord.instance;
        if (sr != null && sr.OnRecording) return false;
        // Only while the swing is at rest.
        return SwingTime() <= 0.001f;
    }

    // 스윙 자료 재생 중 ClubPosition 회전에 자료 첫 프레임 기준 라이각 교정 회전을 곱한다
    Quaternion _cRot = Quaternion.identity; // 곡선별로 캐시된 교정 회전
    /// <summary>
    /// Cache key: the correction is recomputed when the curve's top, total or impact time changes,
    /// or when the Entry changes.
    /// </summary>
    float _cTop = -1f, _cTot = -1f, _cImp = -1f;
    Entry _cEntry;
    /// <summary>
    /// Returns true while ClubPosition shows a swing-data pose and multiplies the cached lie
    /// correction into it. The correction is applied once per pose the data writes.
    /// </summary>
    bool SwingDataLie(Entry e)
    {
        if (!LieFreeOnSwingData || _clubPos == null) { _dataWroteHas = false; return false; }
        if (_mapper == null && Time.unscaledTime >= _nextMapperFind)
        {
            _nextMapperFind = Time.unscaledTime + 1f;
            _mapper = UnityEngine.Object.FindFirstObjectByType<TalvaTo.SwingMapper>();
        }
        var mp = _mapper;
        var cv = mp != null ? mp.swingCurve : null;
        // Applies only with the mapper's curve data enabled, no rotate correction type, and not in
        // AI mode.
        if (mp == null || cv == null || mp._isAI
            || !cv.dataEnabled || cv.correctionType != TalvaTo.SwingCurve.RotateCorrectionType.none)
        { _dataWroteHas = false; return false; }
        Quaternion cur = _clubPos.localRotation;
        // Compares components exactly, so only the exact rotation written last frame counts as
        // this component's own value.
        bool ourWrite = _dataWroteHas && cur.x == _dataWrote.x && cur.y == _dataWrote.y
            && cur.z == _dataWrote.z && cur.w == _dataWrote.w;
        bool scoped = mp.isReplaying;
        if (!scoped)
        {
            var rec = TalvaTo.SwingRecord.instance;
            if (mp.realtimeMapping || cv.onMapping || cv.isRecording
                || (rec != null && rec.OnRecording))
            { _dataWroteHas = false; return false; }   // 기록·리매핑 중 — 자료가 바뀔 수 있다
            // Outside replay, the pose counts as swing data when it is this component's own write
            // or lies within 0.05° of the curve at the mapper's current time.
            scoped = ourWrite || Quaternion.Angle(cur,
                    cv.EvaluateQuaternion(mp.time)) < 0.05f; // 스윙 자료 자세인가
        }
        if (!scoped) { _dataWroteHas = false; return false; }
        if (_cTop != cv.topTime || _cTot != cv.totalTime || _cImp != cv.impactT || _cEntry != e)
        {
            _cTop = cv.topTime; _cTot = cv.totalTime; _cImp = cv.impactT; _cEntry = e;
            _cRot = Quaternion.identity;
            if (e != null)
            {
                // Example: a first-frame x of 60 with lieDelta -4 targets 56. rot is then the
                // about 4° rotation from the first-frame pose to the target.
                Quaternion dR = cv.EvaluateQuaternion(0f);
                Vector3 dE = dR.eulerAngles;
                float nx = dE.x + e.lieDelta;
                // As in LateUpdate, lieAbsolute replaces the delta only when the first-frame x is
                // at least 40 degrees.
                if (Mathf.Abs(e.lieAbsolute) > 0.01f && dE.x >= 40f) nx = e.lieAbsolute;
                Quaternion rot = Quaternion.Euler(nx, dE.y, dE.z) * Quaternion.Inverse(dR);
                // Corrections larger than 15° are dropped and identity is kept.
                if (Quaternion.Angle(Quaternion.identity, rot) <= 15f) _cRot = rot;
            }
        }
        SwingDataLieRot = _cRot;
        // Skipping an unchanged rotation prevents the correction from compounding when the data
        // did not write a new pose.
        if (!ourWrite)
        {
            _clubPos.localRotation = _cRot * cur;
            _dataWrote = _clubPos.localRotation;
            _dataWroteHas = true;
        }
        return true;
    }
    Quaternion _dataWrote; bool _dataWroteHas;   // 직전에 쓴 회전(같으면 다시 곱하지 않는다)

    /// <summary>
    /// Cached ClubPosition under the scene object "Club", found once.
    /// </summary>
    Transform _clubPos;
    float _lieBase;      // 보정하지 않았을 때 x
    float _lieApplied;   // 직전에 쓴 x
    bool _lieHas;
    PlayerClub _player;
    /// <summary>
    /// Shared retry timer for the PlayerClub and ClubPosition searches.
    /// </summary>
    float _nextFind;
    TalvaTo.SwingMapper _mapper;
    float _nextMapperFind;
    // 클럽 루트(ClubPosition 의 부모)
    Transform _clubRoot;
    Vector3 _gripBase, _gripApplied;
    bool _gripHas;
    FullBodyBipedIK _ik;
    Transform _spineBone;                  // UMA Spine 뼈 - 상체 숙임용
    bool _preReadHooked;
    bool _botTurn;
    // 봇 턴: 봇 아바타·Opponent 를 따로 잡아 두고 currentPlayer!=0 동안 교정 대상을 봇으로 넘긴다.
    Transform _avatarMain, _avatarBot;
    PlayerClub _playerBot;
    /// <summary>
    /// Cached "currentPlayer" global read by BotTurn.
    /// </summary>
    FsmInt _cpVar;
    float _nextBotFind;
    [Tooltip("발 뼈(Foot)에서 발바닥까지(m). 사람·봇 UMA 모두 실측 9.1~9.2cm. 봇 턴 접지에 쓴다.")]
    public float footBoneToSole = 0.092f;
    bool _botGroundDone;          // 한 배치에 접지 오프셋을 한 번만 더한다
    /// <summary>
    /// Set on the first bot turn so that _botGrounderWas keeps the Grounder's state from before any
    /// forcing.
    /// </summary>
    bool _botGrounderSaved;
    bool _botGrounderWas;
    /// <summary>
    /// SwingAnimators under the avatar's owner, re-searched once a second while empty. Av clears
    /// them on an avatar change.
    /// </summary>
    TalvaTo.SwingAnimator[] _swing;
    float _nextSwingFind;
    Animator _avatarAnim;

    /// <summary>
    /// Matches the 12 cm limit that FeetOffAnimation checks as 0.0144 squared.
    /// </summary>
    const float FEET_MISMATCH = 0.12f;   // 주사가 벌어졌다고 볼 거리(m)
}
