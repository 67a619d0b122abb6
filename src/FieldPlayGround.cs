using UnityEngine;
using HutongGames.PlayMaker;
using Photon.Pun;
using TalvaTo;

/// <summary>
/// FieldPlay(중심축+높이) 로 골퍼가 서는 땅 높이를 고정한다.
/// 순간이동한 프레임(LateUpdate)에 발 아래 가장 높은 면 + 모드별 오프셋으로 접지하고,
/// 공과의 좌우 간격을 다시 건다.
/// </summary>
public class FieldPlayGround : MonoBehaviour
{
    [Tooltip("연습장(mode 2 등 필드가 아닌 모드): FieldPlay.y = 지면 + 이 값. 실측 기준 +0.012 이면 발바닥이 지면 위 1.5cm.")]
    public float offsetPractice = 0.012f;
    [Tooltip("필드(mode 10), 오른손: FieldPlay.y = 지면 + 이 값. 가야CC 티샷 실측: −0.039 에서 발바닥 −3.9cm(박힘) → 0.0.")]
    public float offsetField = 0.0f;
    [Tooltip("필드(mode 10), 왼손: 왼손은 필드 배치에 −0.05 가 안 붙어 오른손보다 5cm 높다(실측 발바닥 +5.6cm). 그만큼 더 내린다.")]
    public float offsetFieldLeft = -0.05f;
    [Tooltip("1:1 매치(mode 1)의 접지 오프셋(m). 매치는 필드(10)와 FSM 경로가 달라 루트가 앵커 y 그대로다(레이캐스트 보정 없음). 실측 2026-09-08 왼손: 연습 오프셋 +0.012 로 발 +5.4cm → −0.042.")]
    public float offsetMatch = -0.042f;
    [Tooltip("1:1 매치(mode 1) 왼손 접지 오프셋(m). 오른손과 같은 값으로 시작(미실측).")]
    public float offsetMatchLeft = -0.042f;
    [Tooltip("봇 턴에만 더하는 접지 보정(m). IronClubTweak 가 봇 발 뼈–지면 오차로 채운다(봇 UMA 모델은 루트–발바닥 거리가 사람과 다르다: 같은 앵커에서 사람 +5.4 / 봇 −13.5cm 실측).")]
    public float botExtraY;
    [Tooltip("매치(mode 1) 사람 턴에 더하는 접지 보정(m). IronClubTweak 가 발 뼈–지면 오차로 채운다(매치는 접지 콜라이더와 지면이 달라 고정 오프셋으로 안 맞았다: 실측 +6.4cm).")]
    public float humanMatchExtraY;

    [Tooltip("이 거리 이상 순간이동했을 때만 접지한다(m).")]
    public float teleportThreshold = 0.01f;
    [Tooltip("지면과 현재 FieldPlay 높이 차가 이보다 크면 지면이 아닌 것으로 보고 손대지 않는다(m).")]
    public float maxCorrection = 0.5f;

    [Tooltip("클럽별 추가 접지값(m). IronClubTweak 가 넣는다(퍼터 −0.085). 접지 계산 안에서 더한다.")]
    public float extraY;

    [Tooltip("양손 공통, 발–공 거리를 이만큼(m) 더 벌린다. +면 멀어져 샤프트가 눕고 헤드가 보인다. 아바타·클럽·카메라가 함께 움직인다.")]
    public float stanceExtra;

    [Header("좌우 거리 (연습장만)")]
    [Tooltip("왼손이면 공↔FieldPlay 의 좌우 오프셋(FSM 이 오른손 기준 +0.128 로 놓음)을 거울로 뒤집어 발–공 거리를 오른손과 같게 한다. 실측: 오른손 0.81m / 왼손 1.07m 였다.")]
    public bool mirrorLateralForLeft = true;
    [Tooltip("필드·왼손: 모든 클럽을 공 쪽으로 이만큼(m) 당긴다. 5cm 는 너무 가까웠다(사장님) → 2cm.")]
    public float fieldLeftToward = 0.02f;
    [Tooltip("필드·오른손: 모든 클럽을 공 쪽으로 이만큼(m) 당긴다. 실측(가야CC 티샷 드라이버): 발–공 0.998, 헤드중심이 공보다 13cm 골퍼 쪽 → 0.12.")]
    public float fieldRightToward = 0.12f;

    /// <summary>
    /// Lateral base used in practice modes when the measured foot–ball offset is under 2 cm.
    /// </summary>
    const float PRACTICE_BASE_LATERAL = 0.128f;

    Vector3 _ballLast, _fakeLast;
    bool _hasBallLast, _hasFakeLast;
    Transform _ballT, _fakeT;
    float _nextFind;
    /// <summary>
    /// Ball position before the forward shift. It counts as the lateral reference for 2 s after
    /// _ballOrigTime, and the -10 start keeps it out of use until the first shift.
    /// </summary>
    Vector3 _ballOrig;
    float _baseLateralSigned;
    IronClubTweak _tweak;

    Vector3 _last;
    bool _hasLast;

    [Tooltip("공만 골퍼 반대쪽(앞)으로 이만큼(m) 옮긴다. FSM 이 공을 티에 놓는(순간이동) 프레임에 한 번. 아바타·클럽·카메라는 그대로. 사장님 지시 2026-09-08: 공을 헤드 중앙에 — 3cm.")]
    public float ballForward = 0.03f;
    float _ballOrigTime = -10f;

    Transform _avatarRoot;
    float _nextAvatarFind;
    /// <summary>
    /// -1 means no lateral base has been recorded yet.
    /// </summary>
    float _baseLateralAbs = -1f;

    [Tooltip("아바타가 공이 놓인 면보다 이만큼(m) 이상 높으면 그 면으로 내린다. 나뭇가지·바위 위에 서는 것을 막는다(2026-09-10 사장님 사진).")]
    public float avatarDropThreshold = 0.5f;

    [Tooltip("아바타 설 자리에 나무기둥·바위·물이 있으면 공을 이만큼(m)까지 옮겨 설 자리를 만든다(통상 한 클럽). 0 이면 끈다.")]
    public float reliefMaxDistance = 1.1f;
    [Tooltip("설 자리 판정 반경(m). 이 안에 지형 아닌 콜라이더가 있으면 막힌 것으로 본다.")]
    public float stanceClearRadius = 0.35f;
    /// <summary>
    /// Far-off starting value so the first relief check never matches an already-handled spot.
    /// </summary>
    Vector3 _reliefDoneAt = new Vector3(9e9f, 9e9f, 9e9f);

    void OnEnable()
    {
        // The next LateUpdate treats the current position as a teleport and regrounds.
        _hasLast = false;
    }

    /// <summary>
    /// Returns -9 when the PlayMaker globals or the "mode" int are missing.
    /// </summary>
    static int Mode()
    {
        PlayMakerGlobals g = PlayMakerGlobals.Instance;
        if (g == null) return -9;
        FsmInt m = g.Variables.FindFsmInt("mode");
        return m == null ? -9 : m.Value;
    }

    static bool IsField(int m) => m == 10 || m == 1;

    // 유효한 mode 값이 왔던 동안은 그 값을 쓴다 — 판별을 흔들리지 않게 한다.
    int _stickyMode = -9;
    /// <summary>
    /// Only positive modes are kept, so a passing -9 or 0 keeps the previous mode. Until one is
    /// seen, the raw value is returned.
    /// </summary>
    int StickyMode()
    {
        int m = Mode();
        if (m > 0) _stickyMode = m;
        return _stickyMode > 0 ? _stickyMode : m;
    }

    // 필드(10)는 손별 필드 오프셋, 매치(1)는 손별 매치 오프셋, 그 밖의 모드는 연습장 오프셋.
    float GroundOffset(bool leftHand)
    {
        int m = StickyMode();
        if (m == 10) return leftHand ? offsetFieldLeft : offsetField;
        if (m == 1) return leftHand ? offsetMatchLeft : offsetMatch;
        return offsetPractice;
    }

    void LateUpdate()
    {
        // These two run every frame, before the teleport check.
        KeepAvatarOnBallSurface();
        ReliefIfStanceBlocked();
        Vector3 p = transform.position;
        bool hadLast = _hasLast;
        _hasLast = true;
        // Moves below the threshold only update _last. With 0.01 m the squared compare is against
        // 0.0001.
        if (hadLast && (p - _last).sqrMagnitude < teleportThreshold * teleportThreshold)
        {
            _last = p;
            return;
        }

        bool left = PlayerPrefs.GetString("Handed") == "Left";
        float rel = GroundOffset(left) + extraY;
        if (TryGround(p, out float ground))
        {
            float newY = ground + rel;
            // Only corrections between 2 mm and maxCorrection apply. A larger gap means the hit is
            // taken not to be the ground under the feet.
            if (Mathf.Abs(newY - p.y) <= maxCorrection && Mathf.Abs(newY - p.y) > 0.002f)
            {
                p = new Vector3(p.x, newY, p.z);
                transform.position = p;
            }
        }
        // Lateral spacing is reapplied on every teleport frame, even when no ground was found.
        p = ApplyLateral(p);
        _last = p;
    }

    /// <summary>
    /// 아바타(UMA_avatar)가 공이 놓인 면보다 avatarDropThreshold 이상 높으면 그 면으로 내린다.
    /// 매치(mode 1)·필드(mode 10)에서만.
    /// </summary>
    void KeepAvatarOnBallSurface()
    {
        if (avatarDropThreshold <= 0f) return;
        int mode = StickyMode();
        if (mode != 1 && mode != 10) return;

        // The search runs at most once a second, on unscaled time so it still runs when timeScale
        // is 0.
        if (_avatarRoot == null && Time.unscaledTime >= _nextAvatarFind)
        {
            _nextAvatarFind = Time.unscaledTime + 1f;
            // 같은 이름·계층의 UMA 가 여럿일 수 있다(에셋 원본 포함) —
            // 씬에 있는 PlayerClub 아래의 것만 잡는다.
            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
                if (t.gameObject.scene.IsValid() && t.name == "UMA_avatar"
                    && t.parent != null && t.parent.parent != null
                    && t.parent.parent.name == "PlayerClub")
                { _avatarRoot = t; break; }
        }
        if (_avatarRoot == null || !_avatarRoot.gameObject.activeInHierarchy) return;
        var ball = GameObject.Find("GolfBall");
        if (ball == null) return;

        Vector3 bp = ball.transform.position;
        Vector3 d = bp - _avatarRoot.position;
        d.y = 0f;
        if (d.sqrMagnitude > 9f) return;                 // 공이 멀면 발사·새 샷이다

        var rb = ball.GetComponent<Rigidbody>();
        // 0.0025 is (0.05 m/s)², so a ball moving faster than that is left alone.
        if (rb != null && !rb.isKinematic && rb.linearVelocity.sqrMagnitude > 0.0025f) return;

        if (!SurfaceUnder(bp, out float surf)) return;
        if (_avatarRoot.position.y - surf > avatarDropThreshold)
        {
            var ap = _avatarRoot.position;
            _avatarRoot.position = new Vector3(ap.x, surf, ap.z);
        }
    }

    /// <summary>
    /// 아바타 설 자리가 막혔으면 공을 옮겨 설 자리를 만든다.
    /// 공 둘레 reliefMaxDistance 안에서 공 자리와 설 자리가 모두 열린 곳을 찾고, 공↔서는 자리 간격은 그대로 둔다.
    /// 옮기는 대상은 멈춰 있는 공뿐이다. 연습장(mode 2)에는 적용하지 않는다.
    /// </summary>
    void ReliefIfStanceBlocked()
    {
        if (reliefMaxDistance <= 0f) return;
        int mode = StickyMode();
        if (mode != 1 && mode != 10) return;
        PlayMakerGlobals g = PlayMakerGlobals.Instance;
        if (g == null) return;
        FsmInt owner = g.Variables.FindFsmInt("currentPlayer");
        if (owner != null && owner.Value != 0) return;           // 내 차례일 때만
        var ball = GameObject.Find("GolfBall");
        if (ball == null) return;
        var rb = ball.GetComponent<Rigidbody>();
        if (rb != null && !rb.isKinematic && rb.linearVelocity.sqrMagnitude > 0.0025f) return;
        Vector3 bp = ball.transform.position;
        if ((bp - _reliefDoneAt).sqrMagnitude < 0.0025f) return;   // 옮긴 자리에서 반복하지 않음
        if (_avatarRoot == null || !_avatarRoot.gameObject.activeInHierarchy) return;
        Vector3 stance = _avatarRoot.position;
        if ((stance - bp).sqrMagnitude > 9f) return;               // 공에서 3m 이상이면 내 서는 위치가 아니다

        // 그린에서는 공을 옮기지 않는다
        if (SurfaceName(bp) == "Green") { _reliefDoneAt = bp; return; }

        // 설 자리가 막히지 않았으면 이 공에서는 끝낸다
        if (!StanceBlocked(stance)) { _reliefDoneAt = bp; return; }
        Vector3 off = stance - bp;               // 발–공 간격(뼈대 기준) — 공을 옮겨도 이 간격을 둔다
        // Example: with a 1.1 m limit the rings are 0.4, 0.7, 1.0 and 1.1 m. With 0.8 m they are
        // 0.4, 0.7 and 0.8 m, giving up to 8 spots per ring.
        float[] rings = { 0.4f, 0.7f, 1.0f, reliefMaxDistance };
        for (int r = 0; r < rings.Length; r++)
        {
            if (rings[r] > reliefMaxDistance) continue;
            for (int k = 0; k < 8; k++)
            {
                // Steps of π/4 give eight directions 45° apart, starting along +X.
                float a = k * Mathf.PI * 0.25f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 cand = bp + dir * rings[r];
                if (!SurfaceUnder(cand, out float s)) continue;
                cand.y = s + (bp.y - BallSurfaceY(bp));    // 공은 놓인 면에서 같은 높이로
                string surf = SurfaceName(cand);
                // A ball spot on hazard, out of bounds or with no ground is rejected.
                if (surf == "Hazard" || surf == "O.B" || surf == "no-ground") continue;
                // 뼈대가 놓일 자리도 면 종류와 막힘을 본다
                Vector3 stCand = cand + off;
                if (SurfaceUnder(stCand, out float sy)) stCand.y = sy;
                string stSurf = SurfaceName(stCand);
                if (stSurf == "Hazard" || stSurf == "O.B" || stSurf == "no-ground") continue;
                if (StanceBlocked(stCand)) continue;
                Vector3 moved = cand - bp;
                ball.transform.position = cand;
                // Clears leftover motion on a non-kinematic ball so it stays at the new spot.
                if (rb != null && !rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                var fake = GameObject.Find("GolfBall_fake");
                // The fake ball follows by the same offset, but only if it sat within 0.3 m (0.09
                // = 0.3²) of the old ball.
                if (fake != null && (fake.transform.position - bp).sqrMagnitude < 0.09f)
                    fake.transform.position += moved;
                // 매치 쪽에도 옮긴 공 자리를 알린다
                var mm = Object.FindFirstObjectByType<AiPlayerManager>();
                if (mm != null) mm.RelocatePlayerBall(cand);
                // The avatar root is moved by the same lateral delta as this rig.
                Vector3 delta = ReapplyLateral();        // 아바타 좌우를 새 기준으로
                _avatarRoot.position += delta;
                // Recording the new spot makes later frames return early at the _reliefDoneAt
                // check.
                _reliefDoneAt = cand;
                return;
            }
        }
        _reliefDoneAt = bp;                      // 넓은 자리 없음 — 이 공에서는 그만
    }

    /// <summary>설 자리가 Hazard 면이거나, 반경 안에 지형·공·캐릭터·자기 자신이 아닌 콜라이더가 있으면 막힌 것</summary>
    bool StanceBlocked(Vector3 stance)
    {
        if (SurfaceName(stance) == "Hazard") return true;     // 한 점 확인
        // The sphere sits 0.9 m up, so with a 0.35 m radius it covers 0.55–1.25 m above the stance
        // point.
        Collider[] hits = Physics.OverlapSphere(stance + Vector3.up * 0.9f, stanceClearRadius);
        foreach (var c in hits)
        {
            if (c == null || c.isTrigger || c is TerrainCollider) continue;
            // Balls and anything under an Animator (characters) do not count as blocking.
            if (c.name.Contains("Ball") || c.GetComponentInParent<Animator>() != null) continue;
            if (c.transform.IsChildOf(transform)) continue;
            return true;
        }
        return false;
    }
    /// <summary>at 의 면 이름(DragTable 기준, 실패 시 빈 문자열)</summary>
    static string SurfaceName(Vector3 at)
    {
        // Any exception from the lookup gives an empty name, which matches none of the surface
        // names checked.
        try
        {
            return DragTable.GetMainTexture(at);
        }
        catch
        {
            return "";
        }
    }
    /// <summary>공이 놓인 면의 Y(실패 시 공 Y)</summary>
    float BallSurfaceY(Vector3 ball)
    {
        return SurfaceUnder(ball, out float y) ? y : ball.y;
    }
    /// <summary>at 위아래의 가장 높은 면 Y(공·캐릭터 제외, 맞은 면이 없으면 활성 지형)</summary>
    bool SurfaceUnder(Vector3 at, out float y)
    {
        y = 0f;
        float best = float.MinValue;
        bool found = false;
        // The cast starts 0.5 m above and runs 6 m, reaching 5.5 m below. The highest hit wins.
        foreach (RaycastHit h in Physics.RaycastAll(at + Vector3.up * 0.5f, Vector3.down, 6f))
        {
            if (h.collider.name.Contains("Ball") || h.collider.GetComponentInParent<Animator>() != null) continue;
            if (h.point.y > best) { best = h.point.y; found = true; }
        }
        if (!found)
        {
            Terrain t = Terrain.activeTerrain;
            if (t != null)
            {
                // SampleHeight is relative to the terrain origin, so the terrain's world Y is
                // added.
                best = t.SampleHeight(at) + t.transform.position.y;
                found = true;
            }
        }
        if (found) y = best;
        return found;
    }

    void Update()
    {
        // 필드(mode 10) 밖에서 — 공이 순간이동한 프레임에 공을 앞으로 옮긴다
        if (Mode() == 10 || Mathf.Abs(ballForward) < 0.0005f) return;
        if (_ballT == null || _fakeT == null)
        {
            // Lookups are retried at most once a second while either ball is missing.
            if (Time.unscaledTime >= _nextFind)
            {
                _nextFind = Time.unscaledTime + 1f;
                if (_ballT == null) { var g = GameObject.Find("GolfBall"); if (g != null) _ballT = g.transform; }
                if (_fakeT == null) { var g = GameObject.Find("GolfBall_fake"); if (g != null) _fakeT = g.transform; }
            }
        }
        ShiftBallIfTeleported(_ballT, ref _ballLast, ref _hasBallLast);
        ShiftBallIfTeleported(_fakeT, ref _fakeLast, ref _hasFakeLast);
    }

    void ShiftBallIfTeleported(Transform tr, ref Vector3 last, ref bool hasLast)
    {
        if (tr == null) { hasLast = false; return; }
        var go = tr.gameObject;
        Vector3 cur = tr.position;
        if (!hasLast) { last = cur; hasLast = true; return; }
        Vector3 prev = last;
        float dist = (cur - last).magnitude;
        last = cur;
        // A jump of 5 cm or more in one frame counts as a teleport.
        if (dist < 0.05f) return;                      // 순간이동만
        Vector3 d = cur - prev;
        d.y = 0f;
        // 0.0004 is (2 cm)² of horizontal travel.
        if (d.sqrMagnitude < 0.0004f) return;          // 수직 낙하는 건드리지 않음
        var rb = go.GetComponent<Rigidbody>();
        // 0.0001 is (0.01 m/s)², so a ball moving faster than that is not shifted.
        if (rb != null && !rb.isKinematic && rb.linearVelocity.sqrMagnitude > 0.0001f) return;
        // The shift is along the golfer's right, reversed for left-handed players.
        Vector3 shift = (PlayerPrefs.GetString("Handed") == "Left" ? -transform.right : transform.right)
                        * ballForward;
        // 공이 순간이동한 자리와 시각을 기록한다 — 좌우 간격은 앞으로 옮기기 전 자리에서 잰다.
        if (tr == _ballT) { _ballOrig = cur; _ballOrigTime = Time.time; }
        cur += shift;
        go.transform.position = cur;
        // Storing the shifted position keeps the shift itself from being seen as another teleport.
        last = cur;
    }

    /// <summary>순간이동 직후 공과의 좌우 간격을 기준으로 기록하고 다시 건다.</summary>
    Vector3 ApplyLateral(Vector3 pos)
    {
        var ball = GameObject.Find("GolfBall");
        if (ball == null) return pos;
        Vector3 right = transform.right;
        Vector3 bp = ball.transform.position;
        // The pre-shift ball position is the reference while it is under 2 s old and the ball is
        // within 0.3 m of it.
        Vector3 ballRef = (Time.time - _ballOrigTime < 2f &&
                           (bp - _ballOrig).sqrMagnitude < 0.09f) ? _ballOrig : bp;
        float lateral = Vector3.Dot(pos - ballRef, right);
        if (Mathf.Abs(lateral) > 0.5f) return pos;     // 공 옆이 아니면 건드리지 않음
        _baseLateralAbs = Mathf.Abs(lateral);
        int m = StickyMode();
        // In practice modes a near-zero offset (under 2 cm) is replaced by the 0.128 m base.
        if (m != 10 && m != 1 && _baseLateralAbs < 0.02f) _baseLateralAbs = PRACTICE_BASE_LATERAL;
        bool left = PlayerPrefs.GetString("Handed") == "Left";
        // Mode 10 keeps the measured signed offset. Other modes use its absolute value, negated
        // for left-handed players when mirroring is on.
        _baseLateralSigned = Mode() == 10 ? lateral
                           : (left && mirrorLateralForLeft ? -_baseLateralAbs : _baseLateralAbs);
        return ApplyLateralFromBase(pos, ballRef);
    }

    /// <summary>발 접지(FieldPlay.y+rel 보존)를 공 재배치 뒤에 다시 건다. 적용 거리를 돌려준다.</summary>
    public float Reground()
    {
        Vector3 p = transform.position;
        // rel 은 모드별 오프셋(+extraY)
        bool left = PlayerPrefs.GetString("Handed") == "Left";
        float rel = GroundOffset(left) + extraY;
        if (!TryGround(p, out float ground)) return 0f;
        float newY = ground + rel;
        float delta = newY - p.y;
        if (Mathf.Abs(delta) > maxCorrection || Mathf.Abs(delta) < 0.002f) return 0f;
        transform.position = new Vector3(p.x, newY, p.z);
        _last = transform.position;                     // 순간이동 감지가 중복 보정 안 하도록
        return delta;
    }

    /// <summary>
    /// 기록해 둔 좌우 기준으로 발–공 좌우 간격을 다시 건다. 옮긴 거리를 돌려준다.
    /// </summary>
    public Vector3 ReapplyLateral()
    {
        if (_baseLateralAbs < 0f) return Vector3.zero;    // 기준 미잡힘 → 건드리지 않음
        var ball = GameObject.Find("GolfBall");
        if (ball == null) return Vector3.zero;
        Vector3 bp = ball.transform.position;
        Vector3 ballRef = (Time.time - _ballOrigTime < 2f &&
                           (bp - _ballOrig).sqrMagnitude < 0.09f) ? _ballOrig : bp;
        Vector3 pos = transform.position;
        Vector3 before = pos;
        pos = ApplyLateralFromBase(pos, ballRef);
        // Syncing _last keeps LateUpdate from treating this move as a teleport.
        _last = pos;
        return pos - before;
    }

    Vector3 ApplyLateralFromBase(Vector3 pos, Vector3 ballRef)
    {
        Vector3 right = transform.right;
        float lateral = Vector3.Dot(pos - ballRef, right);
        bool left = PlayerPrefs.GetString("Handed") == "Left";
        if (_tweak == null) _tweak = GetComponent<IronClubTweak>();
        if (_tweak != null && _tweak.AbsoluteStanceActive) return pos;   // 이 클럽의 샷 동안 절대 모드
        float sa = _tweak != null ? _tweak.CurrentStanceExtra(left) : 0f;   // 클럽별 추가폭
        float sideSign = left ? 1f : -1f;
        float extra = stanceExtra + sa;
        if (Mode() == 10) extra -= left ? fieldLeftToward : fieldRightToward;
        // Example in practice mode, right-handed, with no extras: base 0.128 and measured 0.100
        // give a shift of 0.028 m along right.
        float shift = _baseLateralSigned + sideSign * extra - lateral;
        if (Mathf.Abs(shift) < 0.002f) return pos;
        pos += right * shift;
        transform.position = pos;
        return pos;
    }

    bool TryGround(Vector3 at, out float y)
    {
        y = 0f;
        // The cast starts 2 m above and runs 12 m, so it reaches 10 m below.
        RaycastHit[] hits = Physics.RaycastAll(at + Vector3.up * 2f, Vector3.down, 12f);
        float best = float.MinValue;
        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit h = hits[i];
            Transform ct = h.collider.transform;
            // The rig's own colliders are never taken as ground.
            if (ct == transform || ct.IsChildOf(transform)) continue;
            string n = h.collider.name;
            if (n == "GolfBall" || n == "GolfBall_fake") continue;
            if (h.point.y > at.y + 0.5f) continue;    // 발보다 한참 위의 면은 지면이 아니다
            if (h.point.y > best) { best = h.point.y; found = true; }
        }
        if (found) y = best;
        return found;
    }
}
