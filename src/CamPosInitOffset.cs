using HutongGames.PlayMaker;
using UnityEngine;

/// <summary>
/// 카메라 기본 위치(CamPos_init)에 모드별 코드 오프셋을 더한다.
/// 연습장(mode 2/5/6)은 practiceOffset, 필드(mode 10)는 fieldOffset.
/// 외부에서 위치가 바뀌면 그 값을 새 기준으로 삼고, 모드 진입 직후 2초 동안은
/// 아직 기준 위치에 있는 메인 카메라(및 CameraPosition)도 같은 만큼 옮긴다.
/// </summary>
public class CamPosInitOffset : MonoBehaviour
{
    [Tooltip("연습장에서 CamPos_init 위치에 더할 값(m). y −0.15 = 카메라 15cm 아래 → 아바타가 화면에서 위로.")]
    public Vector3 practiceOffset = new Vector3(0f, -0.15f, 0f);

    [Tooltip("필드(mode 10)에서 더할 값(m). 사장님 2026-09-08: 필드도 15cm 아래로(발이 화면 밖).")]
    public Vector3 fieldOffset = new Vector3(0f, -0.15f, 0f);

    Vector3 _base;
    Vector3 _applied;
    bool _has;
    /// <summary>
    /// Starts at -99, a value Mode() never returns, so the first frame always counts as a mode
    /// change. Mode() uses -9 when the globals or the "mode" variable are missing.
    /// </summary>
    int _lastMode = -99;
    float _fixUntil = -1f;

    static int Mode()
    {
        var p = PlayMakerGlobals.Instance;
        if (p == null) return -9;
        var m = p.Variables.FindFsmInt("mode");
        return m != null ? m.Value : -9;
    }

    void LateUpdate()
    {
        int mode = Mode();
        Vector3 cur = transform.localPosition;

        // A position that differs from the last applied one by more than 0.1 mm was moved by
        // something else. It becomes the new base, so the offset is not stacked on top of itself.
        if (!_has || (cur - _applied).sqrMagnitude > 1e-8f)
            _base = cur;

        bool inField = (mode == 10);
        bool practice = (mode == 2 || mode == 5 || mode == 6);
        Vector3 active = inField ? fieldOffset : practiceOffset;
        bool wantOffset = practice || inField;

        Vector3 target = wantOffset ? _base + active : _base;

        if ((target - cur).sqrMagnitude > 1e-8f)
            transform.localPosition = target;

        _applied = target;
        _has = true;

        // The 2-second catch-up window opens only when the mode changes into an offset mode.
        if (mode != _lastMode)
        {
            _lastMode = mode;
            if (wantOffset)
                _fixUntil = Time.unscaledTime + 2.0f; // 2s 동안 매 프레임 시도
        }

        // 모드 진입 직후, 카메라가 아직 기준 위치에 있으면 오프셋만큼 옮긴다.
        bool needFix = Time.unscaledTime < _fixUntil;
        // _fixUntil is not cleared on leaving offset modes, so this check ends any remaining
        // window.
        if (!practice && !inField)
            needFix = false;
        if (needFix)
        {
            var cam = Camera.main;
            if (cam != null)
            {
                // _base is a local position. The camera position is in world space, so both values
                // go through the parent's transform.
                Vector3 camExpect = transform.parent != null
                    ? transform.parent.TransformPoint(_base)
                    : _base;
                Vector3 deltaWorld = transform.parent != null
                    ? transform.parent.TransformVector(active)
                    : active;
                // 0.0004 is 2 cm squared. The camera is moved only while it is still within 2 cm
                // of the base, so a camera placed elsewhere is left alone.
                if ((cam.transform.position - camExpect).sqrMagnitude < 0.0004f)
                {
                    cam.transform.position += deltaWorld;
                    var cp = GameObject.Find("CameraPosition");
                    if (cp != null) cp.transform.position += deltaWorld;
                }
            }
        }
    }
}
