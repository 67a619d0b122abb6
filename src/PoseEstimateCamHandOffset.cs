/*
 * Moves this transform to a fixed pose beside the golf ball for left-handed play. Every LateUpdate
 * it checks whether PlayerPrefs "Handed" is "Left" and, when practiceOnly is set, whether the
 * PlayMaker global "mode" equals 2. While both hold, the world position and rotation are
 * overwritten each frame. When either lapses, the local pose cached in Awake is restored once.
 */
using UnityEngine;
using HutongGames.PlayMaker;

/// <summary>
/// 포즈 추정(PoseEstimate) 모드에서 왼손일 때 골퍼 아바타를 시선 기준 오른쪽으로 옮김.
/// 전역 Hand(오른손) 값은 건드리지 않는다. 공 위치를 기준으로 고정 오프셋을 적용하고
/// 비활성화 시 원래 localPosition/localRotation 으로 복구한다.
/// </summary>
public class PoseEstimateCamHandOffset : MonoBehaviour
{
    [Tooltip("왼손일 때 카메라 위치 = 공 위치 + 이 값 (m). x 를 줄이면(더 음수) 아바타가 화면 오른쪽으로 간다.")]
    public Vector3 leftOffsetFromBall = new Vector3(-0.12f, 0.42f, -3.65f);

    [Tooltip("왼손일 때 카메라 회전(오일러). y 를 줄이면(음수) 아바타가 화면 오른쪽으로, x 를 줄이면(음수=올려다봄) 아바타가 화면 아래로 간다.")]
    public Vector3 leftEuler = new Vector3(-7f, -6f, 0f);

    [Tooltip("연습장(mode 2)에서만 적용. 필드 등은 원래 값.")]
    public bool practiceOnly = true;

    Vector3 _origLocalPos;
    Quaternion _origLocalRot;
    bool _cached;
    bool _applied;
    Transform _ball;

    void Awake()
    {
        _origLocalPos = transform.localPosition;
        _origLocalRot = transform.localRotation;
        _cached = true;
    }

    static int Mode()
    {
        PlayMakerGlobals g = PlayMakerGlobals.Instance;
        // The sentinel -9 never equals 2, so with practiceOnly set, missing globals or a missing
        // "mode" keep the offset off.
        if (g == null) return -9;
        FsmInt i = g.Variables.FindFsmInt("mode");
        return i != null ? i.Value : -9;
    }

    void LateUpdate()
    {
        bool active = PlayerPrefs.GetString("Handed") == "Left" && (!practiceOnly || Mode() == 2);
        if (active)
        {
            if (_ball == null)
            {
                GameObject ball = GameObject.Find("GolfBall");
                // With no GolfBall present the frame is skipped and the search repeats next frame;
                // once found, the transform is cached.
                if (ball == null) return;
                _ball = ball.transform;
            }
            transform.position = _ball.position + leftOffsetFromBall;
            // The rotation is absolute in world space, not relative to the parent or the ball.
            transform.rotation = Quaternion.Euler(leftEuler);
            _applied = true;
        }
        else if (_applied && _cached)
        {
            transform.localPosition = _origLocalPos;
            transform.localRotation = _origLocalRot;
            _applied = false;
        }
    }
}
