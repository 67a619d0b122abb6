/*
 * Spawns `count` butterfly models under this object, wraps each in its own FlyerRoot, and moves
 * them every frame around an anchor transform. Create records the anchor and count, and Build
 * places the flyers; Build must run after every field is set. Update then drives the flyers. In
 * the default mode each flyer steers toward a random target from PickPoint, bobs vertically, is
 * pushed out of a keepAway ring around the anchor and gets a new target on arrival. With
 * useScreenPath the flock instead runs approach, hover and exit phases whose start points are kept
 * in _phaseFrom.
 */
using UnityEngine;

/// <summary>
/// 새(앵커) 주위를 나비들이 맴도는 이펙트 컴포넌트.
///
/// 사용법 — 프리팹으로 만들지 않고 스크립트로 스폰한다:
///
///     GameObject root = new GameObject("ButterflyEffect");
///     root.transform.position = anchor.position;          // 앵커(새) 위치에 붙임
///     ButterflyEffect effect = root.AddComponent<ButterflyEffect>();
///     effect.count = 3;                                    // 나비 수
///     effect.Build();                                      // 다 채우고 나서 호출
///
/// 하는 일:
///   1) count 마리를 앵커 주변 일정 범위(spreadMin~spreadMax, heightMin~heightMax)에 흩뿌려 배치
///   2) 각자 무작위 지점을 정해 부드럽게 회전하며 비행(맴돌기)
///   3) 나비든 그 FlyerRoot 든 만든 것은 이 GameObject의 자식에 붙이므로
///      이 오브젝트를 Destroy 하면 같이 사라진다.
///
/// ★수명: 기본 무한. maxLifetime > 0 이면 그 시간(초 단위) 뒤 파괴되며,
///   마지막 1초 동안 서서히 작아진다.
/// </summary>
public class ButterflyEffect : MonoBehaviour
{
    /// <summary>
    /// Passed to ButterflyUtil.SpawnOne for every butterfly that Build spawns.
    /// </summary>
    [Header("경량화")]
    [Tooltip("이 크기·거리에서 안 보이는 부품(주둥이/다리/눈/털)을 스폰 시 제거. 19,322 -> 13,134 삼각형")]
    public bool stripHiddenParts = true;

    [Header("마리 수 / 범위")]
    public int count = 3;
    public float spreadMin = 1.8f;          // 중심에서 최소 거리
    public float spreadMax = 5f;            // 중심에서 최대 거리
    /// <summary>
    /// heightMin and heightMax lift only the default-mode points above the grounded ring;
    /// screen-path points are scattered in a sphere instead.
    /// </summary>
    public float heightMin = 0.7f;
    public float heightMax = 1.9f;

    [Header("비행")]
    public float speed = 0.9f;              // 이동 속도(m/s)
    public float turnSpeed = 2.2f;          // 회전 속도(클수록 빨리 방향 전환)
    public float bobAmp = 0.25f;            // 위아래 흔들림 진폭
    public float bobSpeed = 2.6f;           // 위아래 흔들림 주기
    /// <summary>
    /// Used as the model scale in SpawnOne. FadeAndDestroy shrinks each FlyerRoot's localScale, not
    /// this value.
    /// </summary>
    public float scale = 0.64f;

    [Tooltip("골퍼(앵커)로부터 이보다 가까이는 못 온다 — 아바타를 뚫고 지나가지 않게")]
    public float keepAway = 1.3f;

    [Header("무리 중심 보정")]
    [Tooltip("카메라 오른쪽 방향으로 이만큼(m) 무리 중심을 민다")]
    public float sideMeters = 1.2f;
    [Tooltip("무리 중심을 이만큼(m) 더 올린다")]
    public float riseMeters = 0.8f;

    [Header("표시 거리")]
    public float visibleRange = 40f;

    [Header("수명")]
    [Tooltip("0 = 무한(수동 튜닝용). >0 이면 이 시간(초) 뒤 서서히 작아지며 파괴된다.")]
    public float maxLifetime;

    [Header("경로(화면 기준)")]
    [Tooltip("true 면 등장→체류→퇴장 3단계로 움직인다. false 면 종전처럼 계속 맴돈다.")]
    public bool useScreenPath = false;
    public Vector2 entryVp = new Vector2(1.06f, 0.82f);   // 진입(화면 밖, 오른쪽 위)
    public Vector2 exitVp = new Vector2(1.06f, 0.24f);    // 퇴장(화면 밖, 오른쪽 아래)
    public Vector2 hoverVp = new Vector2(0.15f, 0.67f);   // 체류(화면 왼쪽 위)
    [Tooltip("체류 중심을 아바타가 아니라 이 화면 좌표로 잡는다(타겟게임 리더보드 등). 안 쓰면 비워둔다.")]
    public bool useScreenHover = false;
    /// <summary>
    /// Build overwrites this with each flyer's target in turn. After the first flyer, PickPoint
    /// scatters around the previous flyer's target. For example, with count 3, flyer 2 hovers near
    /// flyer 1's target and flyer 3 near flyer 2's.
    /// </summary>
    private Vector3 _pathHoverCenter;
    private bool _hasHoverCenter = false;

    [Tooltip("진입·퇴장 지점의 깊이 배수. 1보다 크면 카메라에서 더 멀어져 작게 보인다.")]
    public float entryExitDepthScale = 1.9f;
    [Tooltip("진입점에서 체류 중심까지 몇 %나 다가갈지(0~1). 1이면 아바타 바로 옆까지.")]
    public float approachReach = 1.0f;
    /// <summary>
    /// Approach and exit durations of 0.01 s or less complete within a single frame in Update.
    /// </summary>
    public float approachSeconds = 1.5f;
    public float hoverSeconds = 2.0f;
    public float exitSeconds = 1.5f;
    /// <summary>
    /// Phase 0 is approach, 1 is hover and 2 is exit. _phaseT counts seconds within the current
    /// phase.
    /// </summary>
    private int _phaseIdx = 0;
    private float _phaseT = 0f;

    /// <summary>
    /// 앵커 위치에 이펙트를 만들고 곧바로 Build() 한다.
    /// </summary>
    public static ButterflyEffect Spawn(Transform anchor, int count)
    {
        ButterflyEffect effect = Create(anchor, count);
        if (effect != null) effect.Build();
        return effect;
    }

    /// <summary>
    /// Build() 없이 껍데기만 — 호출부가 파라미터(useScreenPath 등)를 조립한 다음 직접 Build() 한다.
    /// Spawn은 조립과 빌드를 같이 끝내 버려서 그 사이에 설정을 바꿀 틈을 주지 않기 때문이다.
    /// </summary>
    public static ButterflyEffect Create(Transform anchor, int count)
    {
        // A null anchor creates nothing and returns null. Spawn passes that null straight through.
        if (anchor == null) return null;
        GameObject root = new GameObject("ButterflyEffect");
        // The root is placed at the anchor once and is not parented to it, so it does not follow
        // the anchor afterwards.
        root.transform.position = anchor.position;
        ButterflyEffect effect = root.AddComponent<ButterflyEffect>();
        effect.count = count;
        // Storing the anchor lets positioning, the visibility check and keepAway use the anchor's
        // live position rather than the root's.
        effect._anchor = anchor;
        return effect;
    }

    private Transform _anchor;
    private Camera _cam;
    /// <summary>
    /// These constants are used only by ExitPoint while an XR device is active.
    /// </summary>
    private const float VR_EXIT_MIN_HEIGHT = 1.2f;
    private const float VR_EXIT_FAR = 1.8f;
    private const float VR_EXIT_HEIGHT = 2.5f;

    private void Awake()
    {
        // Caches the camera early. Later ResolveCam calls look it up again whenever the cached
        // camera is missing or disabled.
        ResolveCam();
    }

    public void Build()
    {
        // With no anchor, the effect's own transform serves as the centre.
        if (_anchor == null) _anchor = transform;
        for (int i = 0; i < count; i++)
        {
            GameObject bug = ButterflyUtil.SpawnOne(transform, scale, stripHiddenParts);
            // A failed spawn is skipped, so _flyers can end up with fewer entries than count.
            if (bug == null) continue;
            // Position, rotation and shrinking all act on this wrapper, while the model itself
            // stays at local zero inside it.
            var go = new GameObject("FlyerRoot");
            go.transform.SetParent(transform, false);
            bug.transform.SetParent(go.transform, false);
            bug.transform.localPosition = Vector3.zero;

            var f = new Flyer();
            f.tr = go.transform;
            // A random starting phase keeps the flyers from bobbing in sync.
            f.phase = Random.Range(0f, Mathf.PI * 2f);
            if (useScreenPath)
            {
                float by0;
                // The entry point is pushed deeper by entryExitDepthScale and jittered within 0.35
                // × DepthScale. With the anchor 10 m in front of the camera, DepthScale is 2, so
                // the jitter reaches up to 0.7 m.
                f.tr.position = ViewportToWorld(entryVp, entryExitDepthScale) + Random.insideUnitSphere * (0.35f * DepthScale());
                Vector3 hoverPos = PickPoint(out by0);
                f.target = Vector3.Lerp(f.tr.position, hoverPos, Mathf.Clamp01(approachReach));
                f.baseY = f.target.y;
                _pathHoverCenter = f.target;
                _hasHoverCenter = true;
            }
            else
            {
                // Start and target come from two independent picks, and baseY keeps the value from
                // the second pick.
                f.tr.position = PickPoint(out f.baseY);
                f.target = PickPoint(out f.baseY);
            }
            _flyers.Add(f);
        }
        if (useScreenPath)
        {
            // Resets the phase clock and snapshots the start positions that the approach lerps
            // from.
            _phaseIdx = 0;
            _phaseT = 0f;
            _phaseFrom = new Vector3[_flyers.Count];
            for (int i = 0; i < _flyers.Count; i++) _phaseFrom[i] = _flyers[i].tr.position;
        }
        // The coroutine runs on this component, and when it finishes it destroys the whole root
        // together with every flyer.
        if (maxLifetime > 0f) StartCoroutine(FadeAndDestroy(maxLifetime));
    }

    private System.Collections.IEnumerator FadeAndDestroy(float lifetime)
    {
        // Shrinking takes the final second. For a lifetime of 5, it waits 4 s and then shrinks
        // over 1 s. For 0.5, there is no wait and it shrinks over 0.5 s, with a floor of 0.05 s.
        float fadeStart = Mathf.Max(0f, lifetime - 1f);
        if (fadeStart > 0f) yield return new WaitForSeconds(fadeStart);
        float dur = Mathf.Max(0.05f, lifetime - fadeStart);
        // Scales are captured when the fade starts, so the shrink runs linearly from whatever
        // scale each flyer has at that moment.
        Vector3[] scales = new Vector3[_flyers.Count];
        for (int i = 0; i < _flyers.Count; i++)
            if (_flyers[i].tr != null) scales[i] = _flyers[i].tr.localScale;
        float t = 0f;
        while (t < dur)
        {
            t += Time.deltaTime;
            float k = 1f - Mathf.Clamp01(t / dur);
            for (int i = 0; i < _flyers.Count; i++)
                if (_flyers[i].tr != null) _flyers[i].tr.localScale = scales[i] * k;
            yield return null;
        }
        Destroy(gameObject);
    }
    /// <summary>
    /// There are three cases: a screen-path point around the stored hover centre, the first
    /// screen-path point around the anchor or hoverVp, and a default-mode point on a grounded ring
    /// around the anchor.
    /// </summary>
    private Vector3 PickPoint(out float baseY)
    {
        if (useScreenPath && _hasHoverCenter)
        {
            Vector3 p = _pathHoverCenter + Random.insideUnitSphere * (Random.Range(spreadMin, spreadMax) * DepthScale());
            baseY = p.y;
            return p;
        }
        // The first screen-path centre is either hoverVp converted to world space, or a point 1.7
        // m plus riseMeters above the anchor, shifted by sideMeters along the flattened camera
        // right.
        if (useScreenPath)
        {
            Vector3 anchorP;
            if (useScreenHover)
            {
                anchorP = ViewportToWorld(hoverVp);
            }
            else
            {
                anchorP = (_anchor != null ? _anchor.position : transform.position)
                          + Vector3.up * (1.7f + riseMeters);
                Camera camB = ResolveCam();
                if (camB != null && sideMeters != 0f)
                {
                    Vector3 rightB = camB.transform.right;
                    rightB.y = 0f;
                    if (rightB.sqrMagnitude > 0.0001f) anchorP += rightB.normalized * sideMeters;
                }
            }
            // The scatter radius scales with the camera's depth to the anchor, so the spread looks
            // about the same size on screen.
            float spreadP = Random.Range(spreadMin, spreadMax) * DepthScale();
            Vector3 p = anchorP + Random.insideUnitSphere * spreadP;
            baseY = p.y;
            return p;
        }
        // In default mode a random angle and radius place the point on a horizontal ring. For
        // example, a=0 and d=3 give a point 3 m along +x from the centre.
        Vector3 ap = _anchor != null ? _anchor.position : transform.position;
        if (useScreenHover)
        {
            ap = ViewportToWorld(hoverVp);
        }
        else if (sideMeters != 0f)
        {
            Camera cam = ResolveCam();
            if (cam != null)
            {
                Vector3 right = cam.transform.right;
                right.y = 0f;
                if (right.sqrMagnitude > 0.0001f) ap += right.normalized * sideMeters;
            }
        }
        float a = Random.Range(0f, Mathf.PI * 2f);
        float d = Random.Range(spreadMin, spreadMax);
        Vector3 pos = ap + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);

        // 목표 지점을 지면에 고정 (하늘에 뜨지 않도록)
        pos = ButterflyUtil.Ground(pos, ap.y);
        // baseY takes the grounded height before the lift. With ground at 0, a height roll of 1.2
        // and riseMeters 0.8, the target sits at y 2.0.
        baseY = pos.y;
        pos.y += Random.Range(heightMin, heightMax) + riseMeters;
        return pos;
    }

    private Vector3 ExitPoint()
    {
        Vector3 currentExitPoint = ViewportToWorld(exitVp, entryExitDepthScale);
        // Outside XR, the viewport exit point is returned unchanged.
        if (!UnityEngine.XR.XRSettings.isDeviceActive) return currentExitPoint;
        Camera exitCam = ResolveCam();
        if (exitCam == null) return currentExitPoint;
        // Height from ButterflyUtil.Ground at the exit point, passing a reference height 100 m
        // below it.
        float groundY = ButterflyUtil.Ground(currentExitPoint, currentExitPoint.y - 100f).y;
        // An exit point at least 1.2 m above that height is kept as it is.
        if (currentExitPoint.y >= groundY + VR_EXIT_MIN_HEIGHT) return currentExitPoint;
        Vector3 camPos = exitCam.transform.position;
        Vector3 toward = currentExitPoint - camPos; toward.y = 0f;
        // When the exit point is within 0.1 m horizontally of the camera, the flattened camera
        // forward is used as the direction instead.
        if (toward.sqrMagnitude < 0.01f) { toward = exitCam.transform.forward; toward.y = 0f; }
        // toward is not normalized, so the horizontal distance is scaled by 1.8. An exit 4 m away
        // horizontally becomes 7.2 m away, then lifted 2.5 m above the grounded point.
        return ButterflyUtil.Ground(camPos + toward * VR_EXIT_FAR, groundY) + Vector3.up * VR_EXIT_HEIGHT;
    }

    private Camera ResolveCam()
    {
        // The cached camera is reused while it is active and enabled. Otherwise the object named
        // "Main Camera" is used, falling back to Camera.main.
        if (_cam != null && _cam.isActiveAndEnabled) return _cam;
        GameObject mainCam = GameObject.Find("Main Camera");
        _cam = mainCam != null ? mainCam.GetComponent<Camera>() : Camera.main;
        return _cam;
    }

    private void Update()
    {
        // No flyers means Build has not run or every spawn failed.
        if (_flyers.Count == 0) return;

        ResolveCam();
        if (_cam != null && _anchor != null)
        {
            bool show = (_cam.transform.position - _anchor.position).sqrMagnitude < visibleRange * visibleRange;
            for (int i = 0; i < _flyers.Count; i++)
                if (_flyers[i].tr != null && _flyers[i].tr.gameObject.activeSelf != show)
                    _flyers[i].tr.gameObject.SetActive(show);
            if (!show) return;
        }

        float dt = Time.deltaTime;

        // The approach and exit phases lerp each flyer from its _phaseFrom snapshot with
        // SmoothStep easing, turning it toward its per-frame step.
        if (useScreenPath && _phaseIdx != 1)
        {
            float dur = _phaseIdx == 0 ? approachSeconds : exitSeconds;
            _phaseT += dt;
            float rate = Mathf.Clamp01(dur <= 0.01f ? 1f : _phaseT / dur);
            float e = Mathf.SmoothStep(0f, 1f, rate);
            for (int i = 0; i < _flyers.Count; i++)
            {
                var fq = _flyers[i];
                if (fq.tr == null) continue;
                // During exit, the destination is recomputed every frame, with fresh jitter of up
                // to 0.15 × DepthScale.
                Vector3 toPos = _phaseIdx == 0 ? fq.target : ExitPoint() + Random.insideUnitSphere * (0.15f * DepthScale());
                Vector3 newPos = Vector3.Lerp(_phaseFrom[i], toPos, e);
                Vector3 d = (newPos - fq.tr.position);
                if (d.sqrMagnitude > 0.0001f)
                    fq.tr.rotation = Quaternion.Slerp(fq.tr.rotation,
                        Quaternion.LookRotation(d.normalized, Vector3.up), turnSpeed * dt);
                fq.tr.position = newPos;
            }
            // When the approach completes, the hover phase starts. When the exit completes, the
            // flyers are deactivated, but the root remains unless maxLifetime destroys it.
            if (rate >= 1f)
            {
                if (_phaseIdx == 0) { _phaseIdx = 1; _phaseT = 0f; }
                else for (int i = 0; i < _flyers.Count; i++) if (_flyers[i].tr != null) _flyers[i].tr.gameObject.SetActive(false);
            }
            return;
        }
        // During hover the code falls through to the circling loop below until hoverSeconds have
        // passed. Then it snapshots current positions as the exit start points.
        if (useScreenPath && _phaseIdx == 1)
        {
            _phaseT += dt;
            if (_phaseT >= hoverSeconds)
            {
                _phaseIdx = 2;
                _phaseT = 0f;
                _phaseFrom = new Vector3[_flyers.Count];
                for (int i = 0; i < _flyers.Count; i++) if (_flyers[i].tr != null) _phaseFrom[i] = _flyers[i].tr.position;
                return;
            }
        }

        for (int i = 0; i < _flyers.Count; i++)
        {
            var f = _flyers[i];
            if (f.tr == null) continue;

            Vector3 toTarget = f.target - f.tr.position;
            toTarget.y = 0f;

            // 목표 근처에 도착하면 새 목표 지정
            if (toTarget.sqrMagnitude < 0.35f)
            {
                float by;
                f.target = PickPoint(out by);
                f.baseY = by;
                continue;
            }

            // 1) 바라보는 방향: 목표 방향을 부드럽게 회전(순간이동 아님)
            Quaternion want = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            f.tr.rotation = Quaternion.Slerp(f.tr.rotation, want, turnSpeed * dt);

            // 2) 이동: 현재 앞쪽으로 천천히 전진
            Vector3 step = f.tr.forward * speed * dt;
            f.tr.position += step;

            // 3) 위아래로 나풀나풀(부드러운 사인파)
            f.phase += bobSpeed * dt;
            Vector3 p = f.tr.position;
            // Height eases at rate 2.5 × dt toward the target height plus a sine bob, instead of
            // snapping to it.
            p.y = Mathf.Lerp(p.y, f.target.y + Mathf.Sin(f.phase) * bobAmp, 2.5f * dt);

            // 4) 군무: 자기 중심(앵커)으로부터 keepAway 보다 가까이 못 오게 — 아바타를 뚫고 지나가지 않도록
            if (_anchor != null)
            {
                Vector3 away = p - _anchor.position; away.y = 0f;
                float dd = away.sqrMagnitude;
                // A flyer 0.5 m from the anchor with keepAway 1.3 is moved out to 1.3 m on the
                // same bearing. The dd > 0.0001 check avoids normalizing a zero vector.
                if (dd < keepAway * keepAway && dd > 0.0001f)
                {
                    Vector3 push = away.normalized * keepAway;
                    p.x = _anchor.position.x + push.x;
                    p.z = _anchor.position.z + push.z;
                    float nby;
                    f.target = PickPoint(out nby);   // 가까이 왔으므로 다른 방향으로 새 목표
                    f.baseY = nby;
                }
            }
            f.tr.position = p;
        }
    }

    /// <summary>
    /// The camera-forward distance to the anchor is divided by 5 and clamped to 0.3..2. At 10 m
    /// this gives 2, and at 3 m it gives 0.6. Without a camera or anchor it returns 1.
    /// </summary>
    private float DepthScale()
    {
        Camera cam = ResolveCam();
        if (cam == null || _anchor == null) return 1f;
        return Mathf.Clamp(Vector3.Dot(_anchor.position - cam.transform.position, cam.transform.forward) / 5f, 0.3f, 2f);
    }
    private Vector3 ViewportToWorld(Vector2 vp) { return ViewportToWorld(vp, 1f); }
    /// <summary>
    /// Depth is the anchor's forward distance from the camera (at least 1), times depthScale (at
    /// least 0.1), or 5 when there is no anchor. Without a camera the anchor or own position is
    /// returned.
    /// </summary>
    private Vector3 ViewportToWorld(Vector2 vp, float depthScale)
    {
        Camera cam = ResolveCam();
        if (cam == null) return _anchor != null ? _anchor.position : transform.position;
        float d = 5f;
        if (_anchor != null) d = Mathf.Max(1f, Vector3.Dot(_anchor.position - cam.transform.position, cam.transform.forward));
        return cam.ViewportToWorldPoint(new Vector3(vp.x, vp.y, d * Mathf.Max(0.1f, depthScale)));
    }
    private Vector3[] _phaseFrom;
    private readonly System.Collections.Generic.List<Flyer> _flyers = new System.Collections.Generic.List<Flyer>();

    private class Flyer
    {
        /// <summary>
        /// tr is the FlyerRoot wrapper, target is the current destination, and phase is the running
        /// bob angle.
        /// </summary>
        public Transform tr;
        public Vector3 target;
        public float phase;
        public float baseY;
    }
}
