using System.Collections;
using DynamoDB;
using HutongGames.PlayMaker;
using UMA;
using UMA.CharacterSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// 나비 연출 '기획 레이어'.
/// 물리·경로 구현은 ButterflyScreenFlight/ButterflyEffect가 하고,
/// 여기는 "지금은 뭘 틀지"만 결정한다. 1초 폴링으로 화면 상태를 재는 감시 방식.
/// </summary>
public class ButterflyDirector : MonoBehaviour
{
    const float POLL_INTERVAL = 1.0f;                  // 화면 폴링 주기
    const float SETTLE_AFTER_SEEN = 4.5f;              // 제목이 보이고 N초 지나야 연출 시작
    /// <summary>
    /// A new hole is assumed when the ball-to-hole distance grows by more than this between two
    /// polls. For example, 20 followed by 130 counts as a new hole, while 20 followed by 110 does
    /// not.
    /// </summary>
    const float HOLE_JUMP_THRESHOLD = 100f;            // 공-홀 거리가 이만큼 넘게 늘면 '새 홀'

    const bool TARGET_GAME_ENABLED = true;

    const bool DRIVING_RANGE_ENABLED = false;

    public static bool Enabled = true;                 // 전원 스위치 (Bootstrap에서)
    public static string Diag = "(아직 폴링 안 함)";    // HUD 진단

    static bool _mainMenuShown;                        // 앱 생애 1회
    /// <summary>
    /// Starting far in the past lets the first welcome pass the cooldown check.
    /// </summary>
    static float _lastWelcomeAt = -999f;               // 마지막 환영 연출 시각

    // ---------- 뷰포트 좌표 ----------
    static readonly Vector2 ENTRY_RIGHT = new Vector2(1.18f, 0.86f), EXIT_RIGHT = new Vector2(1.45f, -0.55f);
    static readonly Vector2 ENTRY_LEFT = new Vector2(-0.18f, 0.88f), HOVER_BOARD = new Vector2(0.16f, 0.68f),
                            EXIT_LEFT = new Vector2(-0.45f, 0.35f);

    bool _approachShownThisVisit, _targetGameShownThisVisit, _premiumSwarmShownThisCourse;

    // ---------- 상태 ----------
    Transform _avatar;                                 // PlayerClub
    Animator _avatarAnimator;
    DynamicCharacterAvatar _avatarUma;                 // PlayerClub가 UMA 캐릭터일 때
    bool _umaListenerAttached;
    float _avatarMeshReadyAt = -1f;                    // 메쉬가 실제로 생긴 시각
    float _nextPoll;

    bool _modeTitlesResolved;                          // 제목 오브젝트를 이름으로 한 번 찾아둔다
    GameObject _titleApproach, _titleTarget, _titlePutt, _titleDriving;
    float _approachSeenAt = -1f, _targetGameSeenAt = -1f;
    bool _approachModePrev, _targetGameModePrev;       // 새 진입을 잡기 위한 이전 상태

    GameObject _ball;                                  // 라운드 중 'GolfBall' (홀 경계 감지용)
    float _prevLiveDist = -1f;                         // 공-홀 거리 스냅샷
    bool _holeTrackingArmed;
    Camera _cam;
    bool _busy;                                        // 연출 진행 중(겹치기 방지)

    string _lastScreen;                                // 직전 폴에서 본 화면 (전환 감지 → 이전 화면 연출 즉시 정리)

    const float MAINMENU_SECONDS_FREE = 3f, MAINMENU_SECONDS_PREMIUM = 6f;
    const float WELCOME_COOLDOWN = 120f;               // 환영 연출은 120초에 한 번만

    // 머리 충돌 방지: 아바타 머리 뼈에서 이만큼(미터) 위를 기준점으로
    const float HEAD_CLEARANCE_M = 0.55f;

    // ---------- 기동 ----------
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Bootstrap()
    {
        if (!Enabled) return;
        // Guards against a second director, since this one survives scene loads.
        if (FindObjectOfType<ButterflyDirector>() != null) return;
        var go = new GameObject("ButterflyDirector");
        DontDestroyOnLoad(go);
        go.AddComponent<ButterflyDirector>();
    }

    void Update()
    {
        if (!Enabled) return;               // 가드는 매 프레임 유지(스위치를 런타임에 바꿀 수 있음)
        FindAvatar();
        if (Time.unscaledTime < _nextPoll) return;   // 1초 폴링
        _nextPoll = Time.unscaledTime + POLL_INTERVAL;

        ResolveModeTitles();
        string scr = CurrentScreenKey();
        if (scr != _lastScreen)             // 화면 전환: 이전 화면 나비 정리
        {
            // On the very first poll there is no previous screen, so nothing is cleared.
            if (_lastScreen != null) KillLiveEffects("화면 전환(" + _lastScreen + "→" + scr + ")");
            _lastScreen = scr;
        }

        // 드라이빙 레인지에서는 나비 전면 차단
        if (_titleDriving != null && _titleDriving.activeInHierarchy)
        {
            // Runs on every poll while the range title is active, so effects spawned by any path
            // are removed within a second.
            KillLiveEffects("드라이빙 레인지 진입");
            Diag = "드라이빙 레인지 — 나비 전면 차단";
            return;
        }

        if (!_mainMenuShown) PollMainMenu();
        PollShortGame();
        PollHole();
    }

    // ---------- 메인메뉴 환영 ----------
    void PollMainMenu()
    {
        if (!AvatarReady() || _busy)
        {
            Diag = !AvatarReady() ? "아바타 메시 대기중" : "다른 연출 재생중";
            return;
        }
        if (Time.unscaledTime < _avatarMeshReadyAt + SETTLE_AFTER_SEEN)
        { Diag = "settle 대기 " + (_avatarMeshReadyAt + SETTLE_AFTER_SEEN - Time.unscaledTime).ToString("F1") + "초"; return; }
        var ddb = ddbManager.Instance;
        if (ddb == null)
        {
            Diag = "ddbManager 아직 없음(로그인 전) → 메인메뉴 환영 대기";
            return;
        }
        // Waits until the subscription lookup either succeeds or fails, so the free or premium
        // length is chosen from a settled answer.
        if (!ddb.premiumLoaded && !ddb.premiumFailed)   // 구독 조회 응답까지 대기
        {
            Diag = "구독 조회 응답 대기중 → 메인메뉴 환영 대기";
            return;
        }
        // A live GolfBall means a round is in progress.
        if (GameObject.Find("GolfBall") != null) { Diag = "라운드 중 → 메인메뉴 환영 보류"; return; }
        // 연습 모드 화면(드라이빙 레인지/어프로치/타겟게임/퍼팅)에서는 보류
        if ((_titleDriving != null && _titleDriving.activeInHierarchy) ||
            (_titleApproach != null && _titleApproach.activeInHierarchy) ||
            (_titleTarget != null && _titleTarget.activeInHierarchy) ||
            (_titlePutt != null && _titlePutt.activeInHierarchy))
        { Diag = "연습 모드 화면 → 메인메뉴 환영 보류"; return; }
        bool prem = IsPremiumUser();
        Diag = "메인메뉴 환영 재생(" + (prem ? "프리미엄 6초" : "일반 3초") + ")";
        // This flag is set before the cooldown check in PlayScreenWelcome. If the cooldown blocks
        // playback, the main menu welcome is still spent for the app's lifetime.
        _mainMenuShown = true;
        PlayScreenWelcome(prem ? MAINMENU_SECONDS_PREMIUM : MAINMENU_SECONDS_FREE);
    }

    /// <summary>화면 키 — 화면 전환 감지용.</summary>
    string CurrentScreenKey()
    {
        // The order matters when several titles are active. The driving range wins, then target
        // game before approach.
        if (_titleDriving != null && _titleDriving.activeInHierarchy) return "드라이빙레인지";
        if (_titleTarget != null && _titleTarget.activeInHierarchy) return "타겟게임";
        if (_titleApproach != null && _titleApproach.activeInHierarchy) return "어프로치";
        if (_titlePutt != null && _titlePutt.activeInHierarchy) return "퍼팅";
        if (GameObject.Find("GolfBall") != null) return "코스";
        return "메인메뉴";
    }

    /// <summary>진행 중 나비 전부 파괴 — 화면 전환·드라이빙 레인지 진입 시 호출.</summary>
    void KillLiveEffects(string why)
    {
        var all = FindObjectsOfType<ButterflyEffect>();
        if (all.Length == 0) return;
        for (int i = 0; i < all.Length; i++) if (all[i] != null) Destroy(all[i].gameObject);
        // Destroyed effects release the lock right away. A pending ClearBusyAfter still fires
        // later and sets it false again.
        _busy = false;
        Diag = "진행 중 나비 " + all.Length + "마리 제거 — " + why;
    }

    // ---------- 어프로치(퍼팅 포함)/타겟게임 ----------
    void PollShortGame()
    {
        ResolveModeTitles();
        if (!_modeTitlesResolved) return;               // 제목을 아직 못 찾음 — 다음 폴까지 대기

        bool drv = _titleDriving != null && _titleDriving.activeInHierarchy;
        // Driving range overrides the other titles in case several are active at once.
        bool appr = !drv && ((_titleApproach != null && _titleApproach.activeInHierarchy) ||
                    (_titlePutt != null && _titlePutt.activeInHierarchy));   // 퍼팅은 어프로치와 같이 취급
        bool tgt = !drv && _titleTarget != null && _titleTarget.activeInHierarchy;
        // Only the transition from off to on stamps the entry time and re-enables the welcome.
        // Staying on the screen never replays it.
        if (appr && !_approachModePrev) { _approachSeenAt = Time.unscaledTime; _approachShownThisVisit = false; }
        _approachModePrev = appr;
        if (tgt && !_targetGameModePrev) { _targetGameSeenAt = Time.unscaledTime; _targetGameShownThisVisit = false; }
        _targetGameModePrev = tgt;
        // Edge tracking above still runs while busy or not ready, so entry times stay accurate.
        if (!AvatarReady() || _busy) return;

        float needSeen = _avatarMeshReadyAt + SETTLE_AFTER_SEEN;
        // 어프로치 — 진입마다 환영 1회
        if (appr && !_approachShownThisVisit && Time.unscaledTime >= Mathf.Max(needSeen, _approachSeenAt + SETTLE_AFTER_SEEN))
        { _approachShownThisVisit = true; PlayScreenWelcome(5.4f); return; }
        // 타겟게임 — 진입마다 1회
        if (tgt && !_targetGameShownThisVisit && Time.unscaledTime >= Mathf.Max(needSeen, _targetGameSeenAt + SETTLE_AFTER_SEEN))
        { _targetGameShownThisVisit = true; PlayTargetGameWander(); }
    }

    /// <summary>
    /// 제목 오브젝트를 이름으로 찾음(비활성 포함). 하나라도 찾으면 확정.
    /// </summary>
    void ResolveModeTitles()
    {
        if (_modeTitlesResolved) return;
        // FindObjectsOfTypeAll also returns inactive objects, so titles hidden at startup are
        // found.
        foreach (var tr in Resources.FindObjectsOfTypeAll<Transform>())
        {
            switch (tr.name)
            {
                case "DrivingRangeTitle": _titleDriving = tr.gameObject; break;
                case "ApproachTitle": _titleApproach = tr.gameObject; break;
                case "TargetGameTitle": _titleTarget = tr.gameObject; break;
                case "PuttTItle": _titlePutt = tr.gameObject; break;
            }
        }
        // Resolution stops once any one title is found. Titles that appear later are never looked
        // up again.
        if (_titleDriving != null || _titleApproach != null || _titleTarget != null || _titlePutt != null)
            _modeTitlesResolved = true;
    }

    // ---------- 새 홀 감지 (공-홀 거리 변화) ----------
    void PollHole()
    {
        // 연습 모드 화면에서는 홀 감지 정지
        if ((_titleDriving != null && _titleDriving.activeInHierarchy) ||
            (_titleApproach != null && _titleApproach.activeInHierarchy) ||
            (_titleTarget != null && _titleTarget.activeInHierarchy) ||
            (_titlePutt != null && _titlePutt.activeInHierarchy)) return;
        _ball = GameObject.Find("GolfBall");
        if (_ball == null)
        {
            // Leaving the course disarms tracking, so the first sample on the next course is
            // treated as a new hole.
            _holeTrackingArmed = false; _prevLiveDist = -1f;
            // The GIS swarm is limited per course visit, not per app session.
            _premiumSwarmShownThisCourse = false;    // 나갔다 다시 들어오면 프리미엄 스웜 재생 허용
            return;                                   // 코스 아님
        }

        var gv = PlayMakerGlobals.Instance;
        if (gv == null || gv.Variables == null) return;
        var hp = gv.Variables.FindFsmGameObject("holepoint");
        if (hp == null || hp.Value == null) return;               // 아직 없으면 다음 폴에
        float dist = Vector3.Distance(_ball.transform.position, hp.Value.transform.position);
        // Zero distance means the ball and the hole point share coordinates. That sample is
        // skipped without arming tracking or updating the snapshot.
        if (dist <= 0f) return;                                   // 초기화 중(동일좌표) → 건너뜀

        bool newHole = false;
        if (!_holeTrackingArmed) newHole = true;                  // 코스 들어온 첫 관측
        else if (_prevLiveDist > 0f && dist > _prevLiveDist + HOLE_JUMP_THRESHOLD) newHole = true;
        _holeTrackingArmed = true;
        _prevLiveDist = dist;

        if (newHole) OnNewHole();
    }

    void OnNewHole()
    {
        if (_busy || !AvatarReady()) return;
        // This plays only on the first new hole of a GIS course. Later holes fall through to the
        // premium or free variants.
        if (GetGlobalBool("isGIS") && !_premiumSwarmShownThisCourse)   // GIS 코스: 코스당 1회 나비 3마리
        { _premiumSwarmShownThisCourse = true; PlayPremiumCourseSwarm(); return; }
        // 프리미엄: 나비 2마리
        if (IsPremiumUser()) { PlayCourseTeeDuo(); return; }
        // 일반: 나비 2마리 릴레이
        PlayCourseRelay();
    }

    /// <summary>공용 스폰: 화면 경로 설정 + busy 잠금(totalSeconds + 2초 뒤 해제).</summary>
    ButterflyEffect SpawnSwarm(int count, Vector2 entry, Vector2 exit, System.Action<ButterflyEffect> extra = null, float totalSeconds = 5.4f)
    {
        if (_avatar == null) return null;
        var sw = ButterflyEffect.Create(_avatar, count);
        if (sw == null) return null;
        sw.useScreenPath = true; sw.entryVp = entry; sw.exitVp = exit;
        // The phases split the total as 32% approach, 20% hover and 48% exit. For 5.4 s that is
        // about 1.73, 1.08 and 2.59 s, with maxLifetime at 6.9 s.
        sw.approachSeconds = totalSeconds * 0.32f; sw.hoverSeconds = totalSeconds * 0.20f; sw.exitSeconds = totalSeconds * 0.48f;
        sw.maxLifetime = totalSeconds + 1.5f;
        sw.sideMeters = 0.9f; sw.riseMeters = 0.25f;
        sw.heightMin = 1.2f; sw.heightMax = 2.1f; sw.spreadMin = 0.4f; sw.spreadMax = 1.1f;
        // Overrides run after the defaults and before Build, so they take effect in the built
        // swarm.
        extra?.Invoke(sw);  // 연출별 값 덮어쓰기
        sw.Build();         // 수동 조립
        _busy = true;
        // The busy lock outlasts the effect's own lifetime by 0.5 s. At 5.4 s it clears at 7.4 s.
        StartCoroutine(ClearBusyAfter(totalSeconds + 2f));
        return sw;
    }

    /// <summary>
    /// 화면 환영 — 나비 1마리, 쿨다운 동안 반복 차단.
    /// </summary>
    void PlayScreenWelcome(float totalSeconds = 5.4f)
    {
        // This cooldown is shared by the main menu and approach welcomes. An approach visit within
        // 120 s of the last welcome gets nothing, yet its per-visit flag is still set.
        if (Time.unscaledTime - _lastWelcomeAt < WELCOME_COOLDOWN)
        { Diag = "환영 쿨다운 중 — 반복 차단"; return; }
        _lastWelcomeAt = Time.unscaledTime;
        // 짧은 연출은 approachReach를 머리 여유값으로
        float reach = totalSeconds < SETTLE_AFTER_SEEN ? HEAD_CLEARANCE_M : 1f;
        SpawnSwarm(1, ENTRY_RIGHT, EXIT_RIGHT, sw => { sw.approachReach = reach; }, totalSeconds);
    }

    /// <summary>
    /// 타겟게임 연출 — 나비 1마리가 왼쪽에서 들어와 표지판 쪽에 머문 뒤 왼쪽으로 나감.
    /// </summary>
    void PlayTargetGameWander()
    {
        SpawnSwarm(1, ENTRY_LEFT, EXIT_LEFT, sw =>
        {
            sw.useScreenHover = true; sw.hoverVp = HOVER_BOARD;
            sw.hoverSeconds = 1.8f;
            sw.spreadMin = 0.6f; sw.spreadMax = 1.6f; sw.sideMeters = 0f;
        });
    }

    /// <summary>
    /// 프리미엄 코스 — 나비 2마리.
    /// </summary>
    void PlayCourseTeeDuo()
    {
        SpawnSwarm(2, ENTRY_RIGHT, EXIT_RIGHT, null, 5.4f);
    }

    /// <summary>GIS 코스 — 나비 3마리.</summary>
    void PlayPremiumCourseSwarm()
    {
        SpawnSwarm(3, ENTRY_RIGHT, EXIT_RIGHT, null, 5.4f);
    }

    // ---------- 일반회원 코스 ----------

    /// <summary>
    /// 일반회원 코스 — 나비 2마리 릴레이.
    /// </summary>
    void PlayCourseRelay()
    {
        SpawnSwarm(2, ENTRY_RIGHT, EXIT_RIGHT);
    }

    /// <summary>
    /// 키프레임 경로로 화면 비행 스폰.
    /// </summary>
    void Spawn(System.Collections.Generic.List<ScreenKeyframe> path)
    {
        ButterflyScreenFlight.Spawn(path, GetAvatarViewportAnchor, GetAvatarDepth,
                                    0.64f);
    }

    IEnumerator SpawnDelayed(System.Collections.Generic.List<ScreenKeyframe> path, float delay)
    {
        yield return new WaitForSeconds(delay);
        Spawn(path);
    }

    IEnumerator ClearBusyAfter(float t)
    {
        yield return new WaitForSeconds(t);
        _busy = false;
    }

    // ---------- 좌표/깊이 변환 ----------

    /// <summary>아바타 머리 위(머리 여유 포함)를 뷰포트로.</summary>
    Vector2? GetAvatarViewportAnchor()
    {
        var cam = ResolveCamera();
        if (cam == null || _avatar == null) return null;
        // 머리 뼈(없으면 루트 + 1.65m) 위로 머리 여유만큼 올림
        Vector3 p;
        var head = (_avatarAnimator != null && _avatarAnimator.isHuman) ? _avatarAnimator.GetBoneTransform(HumanBodyBones.Head) : null;
        // Falls back to the root plus 1.65 m when the animator is not humanoid or has no head
        // bone.
        p = (head != null ? head.position : _avatar.position + Vector3.up * 1.65f) + Vector3.up * HEAD_CLEARANCE_M;
        Vector3 v = cam.WorldToViewportPoint(p);
        // A point behind the camera (z ≤ 0) has no valid viewport position, so null is returned.
        return v.z > 0f ? new Vector2(v.x, v.y) : (Vector2?)null;
    }

    /// <summary>깊이 = 카메라 전방 축 위 투영(너무 가깝거나 뒤면 5m)</summary>
    float GetAvatarDepth()
    {
        var cam = ResolveCamera();
        if (cam == null || _avatar == null) return 5f;
        float d = Vector3.Dot(_avatar.position - cam.transform.position, cam.transform.forward);
        // Depths of 0.5 m or less, including positions behind the camera, use 5 m.
        return d > 0.5f ? d : 5f;
    }

    Camera ResolveCamera()
    {
        // The cached camera is reused only while it is active and enabled. Otherwise it is looked
        // up again by name.
        if (_cam != null && _cam.isActiveAndEnabled) return _cam;
        var go = GameObject.Find("Main Camera");
        _cam = go != null ? go.GetComponent<Camera>() : null;
        return _cam;
    }

    // ---------- 재생 가능 주체 ----------

    /// <summary>'메쉬가 실제로 생긴 시점' 이후에만 재생</summary>
    bool AvatarReady() { return _avatarMeshReadyAt > 0f; }

    void FindAvatar()
    {
        if (_avatar == null)
        {
            // 경로에 PlayerClub이 들어 있고 컨트롤러가 "SwingAnimation"인 Animator를 아바타로 본다
            foreach (var a in Object.FindObjectsOfType<Animator>())
            {
                Transform t = a.transform; string path = "";
                // Builds the full hierarchy path, root first and joined with '>', so PlayerClub
                // matches on any ancestor.
                while (t != null) { path = t.name + (path.Length == 0 ? "" : ">" + path); t = t.parent; }
                if (path.IndexOf("PlayerClub") >= 0 && a.runtimeAnimatorController != null &&
                    a.runtimeAnimatorController.name == "SwingAnimation")
                {
                    _avatar = a.transform;
                    _avatarAnimator = a;
                    _avatarUma = a.GetComponent<DynamicCharacterAvatar>();
                    break;
                }
            }
            // No avatar yet means this is retried every frame until one is found.
            if (_avatar == null) return;
        }
        // The ready time is recorded only once, and the settle windows are measured from it.
        if (_avatarMeshReadyAt > 0f) return;
        // UMA 아바타는 첫 렌더러의 메쉬가 생길 때까지 대기(생성 이벤트로도 확정)
        if (_avatarUma != null)
        {
            // The listener is attached only once, even though this runs every frame until the mesh
            // is ready.
            if (!_umaListenerAttached) { _avatarUma.CharacterCreated.AddListener(OnAvatarMeshCreated); _umaListenerAttached = true; }
            // Polling covers the case where the character was already built before the listener
            // was attached.
            if (_avatarUma.umaData != null && _avatarUma.umaData.rendererCount > 0 &&
                _avatarUma.umaData.GetRenderers()[0] != null && _avatarUma.umaData.GetRenderers()[0].sharedMesh != null)
                _avatarMeshReadyAt = Time.unscaledTime;
        }
        else
        {
            int rends = 0;
            foreach (var r in _avatar.GetComponentsInChildren<Renderer>(true))
                if (r.enabled && r.gameObject.activeInHierarchy) rends++;
            if (rends > 0) _avatarMeshReadyAt = Time.unscaledTime;
        }
    }

    void OnAvatarMeshCreated(UMAData d)
    {
        // Keeps the earlier timestamp if polling already saw the mesh.
        if (_avatarMeshReadyAt < 0f) _avatarMeshReadyAt = Time.unscaledTime;
        // Readiness is one-shot, so the listener is removed after the first event.
        if (_avatarUma != null) _avatarUma.CharacterCreated.RemoveListener(OnAvatarMeshCreated);
    }

    // ---------- 조건 ----------

    static bool IsPremiumUser()
    {
        var ddb = ddbManager.Instance;
        // Either the subscription record or the PlayMaker global can grant premium.
        if (ddb != null && ddb.premiumActive) return true;
        return GetGlobalBool("isPremiumUser");
    }

    static bool GetGlobalBool(string name)
    {
        var gv = PlayMakerGlobals.Instance;
        if (gv == null || gv.Variables == null) return false;
        var v = gv.Variables.FindFsmBool(name);
        // A missing globals object or variable reads as false.
        return v != null && v.Value;
    }

    // ---------- 진단용 명령 ----------
    /// <summary>0=화면 환영 1=타겟게임 2=코스 프리미엄 3=GIS 코스 4=코스 일반. 호출 예: ButterflyDirector.DebugPlay(0)</summary>
    public static void DebugPlay(int which)
    {
        var d = FindObjectOfType<ButterflyDirector>();
        // Needs only a found avatar. Mesh readiness and the busy lock are bypassed, though the
        // welcome cooldown still applies to case 0.
        if (d == null || d._avatar == null) return;
        switch (which)
        {
            case 0: d.PlayScreenWelcome(); break;       // 화면 환영
            case 1: d.PlayTargetGameWander(); break;    // 타겟게임
            case 2: d.PlayCourseTeeDuo(); break;        // 코스 프리미엄
            case 3: d.PlayPremiumCourseSwarm(); break;  // GIS 코스
            case 4: d.PlayCourseRelay(); break;         // 코스 일반 릴레이
        }
    }
}
