/*
 * Flies one butterfly from a point approachDist out along approachDir to a hover point hoverDist
 * out, bobs there for hoverSeconds, then flies to a point exitDist along exitDir and destroys
 * itself. Spawn creates the object and calls Init, which spawns the model, computes all three
 * grounded points and starts the Fly coroutine. Awake separately schedules destruction after
 * maxLifetime, whether or not the flight has finished.
 */
using System.Collections;
using UnityEngine;
/// <summary>
/// 접근 방향에서 날아와 앵커 근처에서 잠시 체류(hover)한 뒤
/// 퇴장 방향으로 날아가 사라지는 단일 나비 비행체.
/// 모델은 ButterflyUtil.SpawnOne 으로 스폰한다.
/// </summary>
public class ButterflyFlyBy : MonoBehaviour
{
    public float approachDist = 6f;
    public float hoverDist = 2.4f;
    public float exitDist = 9f;
    public float hoverHeight = 1.3f;
    public float hoverSeconds = 1.4f;
    public float flySpeed = 2.1f;
    public float scale = 0.64f;
    [Tooltip("★8초 상한을 지키기 위한 하드캡(여유 포함). 코루틴이 못 끝내도 이 시간엔 반드시 사라진다.")]
    public float maxLifetime = 7f;

    private Transform _bfly;
    private Vector3 _mid;
    private Vector3 _to;

    /// <summary>approachDir·exitDir는 둘 다 지면(xz) 단위벡터(이 클래스 안에서 다시 정규화한다).</summary>
    public static ButterflyFlyBy Spawn(Vector3 anchor, Vector3 approachDir, Vector3 exitDir, float scale = 0.64f)
    {
        GameObject go = new GameObject("ButterflyFlyBy");
        var flier = go.AddComponent<ButterflyFlyBy>();
        flier.scale = scale;
        flier.Init(anchor, approachDir, exitDir);
        return flier;
    }

    void Awake()
    {
        Destroy(gameObject, maxLifetime);
    }

    void Init(Vector3 anchor, Vector3 approachDir, Vector3 exitDir)
    {
        // A zero approach direction becomes world forward, and a zero exit direction becomes the
        // reverse of the approach. A purely vertical direction passes this check but becomes zero
        // once y is cleared.
        if (approachDir.sqrMagnitude < 0.0001f) approachDir = Vector3.forward;
        if (exitDir.sqrMagnitude < 0.0001f) exitDir = -approachDir;
        approachDir.y = 0f; approachDir.Normalize();
        exitDir.y = 0f; exitDir.Normalize();

        GameObject bfly = ButterflyUtil.SpawnOne(transform, scale, stripHiddenParts: true);
        // Without a model, the object is destroyed and no flight starts.
        if (bfly == null) { Destroy(gameObject); return; }
        _bfly = bfly.transform;
        _bfly.position = ButterflyUtil.Ground(anchor + approachDir * approachDist, anchor.y) + Vector3.up * hoverHeight;
        _mid = ButterflyUtil.Ground(anchor + approachDir * hoverDist, anchor.y) + Vector3.up * hoverHeight;
        // The exit point sits 0.6 m higher than the hover height.
        _to = ButterflyUtil.Ground(anchor + exitDir * exitDist, anchor.y) + Vector3.up * (hoverHeight + 0.6f);
        StartCoroutine(Fly());
    }

    IEnumerator Fly()
    {
        yield return MoveTo(_mid, flySpeed);
        float t = 0f;
        // Bobs up to 0.2 m around the position where the approach actually ended.
        Vector3 basePos = _bfly.position;
        while (t < hoverSeconds)
        {
            t += Time.deltaTime;
            _bfly.position = basePos + Vector3.up * Mathf.Sin(t * 2.6f) * 0.2f;
            yield return null;
        }
        // The exit leg runs 15% faster than the approach.
        yield return MoveTo(_to, flySpeed * 1.15f);
        Destroy(gameObject);
    }

    IEnumerator MoveTo(Vector3 dest, float speed)
    {
        // The loop stops within 0.25 m of the destination, or when the model is destroyed.
        while (_bfly != null && Vector3.Distance(_bfly.position, dest) > 0.25f)
        {
            Vector3 dir = dest - _bfly.position;
            dir.y *= 0.4f;  // 목표 고도가 현재보다 몇 m 위여도 기체가 과하게 기울어지지 않게
            if (dir.sqrMagnitude > 0.0001f)
                _bfly.rotation = Quaternion.Slerp(_bfly.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 3f * Time.deltaTime);
            _bfly.position = Vector3.MoveTowards(_bfly.position, dest, speed * Time.deltaTime);
            yield return null;
        }
    }
}
