/*
 * Flies one butterfly through a list of ScreenKeyframe points given in viewport coordinates. Each
 * point is converted to world space every frame at a caller-supplied depth, so targets follow the
 * camera and, for avatar-tracking keyframes, the avatar's screen position. Spawn wires the path
 * and callbacks and calls Init, which starts Fly. Fly walks the keyframes in order, easing toward
 * each one and optionally hovering, then runs FadeOut, which shrinks and destroys the object. All
 * timing uses unscaled delta time, and Awake caps the lifetime at maxLifetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct ScreenKeyframe
{
    public float x;                    // 뷰포트 X, 0 = 왼쪽, 1 = 오른쪽
    public float y;                    // 뷰포트 Y, 0 = 아래, 1 = 위(고정값일 때만)
    public bool trackAvatar;           // true면 아바타의 뷰포트 좌표를 쓴다
    public float offsetX;              // trackAvatar일 때 그 좌표에 더한다
    public float offsetY;
    public float arriveSeconds;        // 이 지점까지 오는 시간 (0이면 순간이동)
    public float holdSeconds;          // 도착하고 머무는 시간 (체류 없이 곧바로 다음으로 날면 0)

    public static ScreenKeyframe Fixed(float x, float y, float arrive, float hold = 0f)
    {
        return new ScreenKeyframe { x = x, y = y, arriveSeconds = arrive, holdSeconds = hold };
    }

    public static ScreenKeyframe Avatar(float offsetX, float offsetY, float arrive, float hold = 0f)
    {
        // x 0.5 and y 0.62 are used only when the avatar callback is null or returns no value.
        return new ScreenKeyframe { trackAvatar = true, x = 0.5f, y = 0.62f, offsetX = offsetX, offsetY = offsetY, arriveSeconds = arrive, holdSeconds = hold };
    }
}

/// <summary>
/// 화면(뷰포트) 키프레임 경로를 따라 나는 나비 하나.
/// 키프레임은 고정 뷰포트 좌표이거나 아바타의 뷰포트 좌표를 따라가며,
/// 깊이 함수가 돌려준 거리로 월드 위치를 정한다. 경로가 끝나면 작아지며 사라진다.
/// </summary>
public class ButterflyScreenFlight : MonoBehaviour
{
    public float scale = 0.64f;
    public float fadeOutSeconds = 0.5f;
    [Tooltip("★8초 상한을 지키는 절대 안전장치. 경로가 이걸 넘게 짜여도 이 시간엔 반드시 사라진다.")]
    public float maxLifetime = 7.5f;
    public float bobAmp = 0.12f;
    public float bobSpeed = 2.6f;

    /// <summary>
    /// Applied after the avatar offsets, so every resolved point stays at or above this viewport
    /// height.
    /// </summary>
    private const float MIN_VIEWPORT_Y = 0.42f;  // 화면 하단으로 나비가 파고들지 않게

    private Transform _bfly;
    private Transform _model;
    private Camera _cam;
    private Func<Vector2?> _avatarViewport;
    private Func<Vector3> _depthReference;
    private List<ScreenKeyframe> _path;
    private float _phase;

    public static bool LogPath;

    public static ButterflyScreenFlight Spawn(List<ScreenKeyframe> path, Func<Vector2?> avatarViewport, Func<float> depthMeters, float scale = 0.64f)
    {
        // A null or empty path creates nothing and returns null.
        if (path == null || path.Count == 0) return null;
        GameObject go = new GameObject("ButterflyScreenFlight");
        var flight = go.AddComponent<ButterflyScreenFlight>();
        flight.scale = scale;
        flight._avatarViewport = avatarViewport;
        // The depth callback runs on every resolve and is held to at least 1 m. Only the z
        // component is read later.
        flight._depthReference = () => Vector3.forward * Mathf.Max(1f, depthMeters());
        flight._path = path;
        flight.Init();
        return flight;
    }

    void Awake()
    {
        // Runs during AddComponent, so maxLifetime must be set as a field default to have any
        // effect.
        Destroy(gameObject, maxLifetime);
    }

    void Init()
    {
        GameObject bfly = ButterflyUtil.SpawnOne(transform, scale, stripHiddenParts: true);
        if (bfly == null) { Destroy(gameObject); return; }
        _model = bfly.transform;
        // The root itself moves, and the model is its child.
        _bfly = transform;
        _phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        StartCoroutine(Fly());
    }

    void LateUpdate()
    {
        // Resetting the model's local pose after every Update keeps the model centred and aligned
        // on the moving root.
        if (_model != null) { _model.localPosition = Vector3.zero; _model.localRotation = Quaternion.identity; }
    }

    private Camera ResolveCamera()
    {
        if (_cam != null && _cam.isActiveAndEnabled) return _cam;
        GameObject go = GameObject.Find("Main Camera");
        // There is no Camera.main fallback, so without an object named "Main Camera" Fly waits
        // frame by frame.
        _cam = go != null ? go.GetComponent<Camera>() : null;
        return _cam;
    }

    private Vector3 ResolveWorldPoint(Camera cam, ScreenKeyframe kf)
    {
        float vx = kf.x, vy = kf.y;
        if (kf.trackAvatar)
        {
            Vector2? avatar = _avatarViewport != null ? _avatarViewport() : null;
            if (avatar.HasValue)
            {
                vx = avatar.Value.x + kf.offsetX;
                vy = avatar.Value.y + kf.offsetY;
            }
        }
        // For example, an avatar at viewport y 0.3 with no offset resolves to 0.42.
        vy = Mathf.Max(vy, MIN_VIEWPORT_Y);
        float worldZ = _depthReference != null ? _depthReference().z : 5f;
        return cam.ViewportToWorldPoint(new Vector3(vx, vy, worldZ));
    }

    private IEnumerator Fly()
    {
        for (int i = 0; i < _path.Count; i++)
        {
            ScreenKeyframe kf = _path[i];
            Camera cam = ResolveCamera();
            // The i-- retries the same keyframe on the next frame.
            if (cam == null) { yield return null; i--; continue; }

            // Durations of 0.01 s or less jump straight to the point.
            if (kf.arriveSeconds <= 0.01f)
            {
                _bfly.position = ResolveWorldPoint(cam, kf);
            }
            else
            {
                // 도착할 지점을 매 프레임 다시 계산해서 이동한다.
                Vector3 from = _bfly.position;
                float t = 0f;
                while (t < kf.arriveSeconds)
                {
                    t += Time.unscaledDeltaTime;
                    cam = ResolveCamera();
                    // Time is added before this check, so frames without a camera still count
                    // toward arriveSeconds.
                    if (cam == null) { yield return null; continue; }
                    // EaseOut gives 0.75 at the halfway point, so movement starts fast and slows
                    // on arrival.
                    float k = EaseOut(Mathf.Clamp01(t / kf.arriveSeconds));
                    Vector3 to = ResolveWorldPoint(cam, kf);
                    Vector3 newPos = Vector3.Lerp(from, to, k);
                    FaceMotion(newPos);
                    _bfly.position = newPos;
                    yield return null;
                }
            }

            if (kf.holdSeconds > 0f)
            {
                float t = 0f;
                Vector3 basePos = (cam != null) ? ResolveWorldPoint(cam, kf) : _bfly.position;  // 카메라가 없으면 현재 위치를 기준으로 머무른다
                while (t < kf.holdSeconds)
                {
                    t += Time.unscaledDeltaTime;
                    // _phase carries over between holds, so the bob stays continuous across
                    // keyframes.
                    _phase += bobSpeed * Time.unscaledDeltaTime;
                    Camera hcam = ResolveCamera();
                    if (hcam != null) basePos = ResolveWorldPoint(hcam, kf);
                    _bfly.position = basePos + Vector3.up * Mathf.Sin(_phase) * bobAmp;
                    yield return null;
                }
            }
        }
        yield return FadeOut();
    }

    private void FaceMotion(Vector3 newPos)
    {
        // Called before the position update, so dir is this frame's step. The rotation turns
        // toward it at 4 × dt per frame.
        Vector3 dir = newPos - _bfly.position;
        if (dir.sqrMagnitude > 0.0001f)
            _bfly.rotation = Quaternion.Slerp(_bfly.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 4f * Time.unscaledDeltaTime);
    }

    private IEnumerator FadeOut()
    {
        Vector3 startScale = _bfly != null ? _bfly.localScale : Vector3.one;
        float t = 0f;
        while (t < fadeOutSeconds)
        {
            t += Time.unscaledDeltaTime;
            // Scales linearly from the current scale to zero over fadeOutSeconds, then the object
            // is destroyed.
            if (_bfly != null) _bfly.localScale = startScale * (1f - Mathf.Clamp01(t / fadeOutSeconds));
            yield return null;
        }
        Destroy(gameObject);
    }

    private static float EaseOut(float t) { return 1f - (1f - t) * (1f - t); }
}
