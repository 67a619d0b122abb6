/*
 * Installs itself before the first scene loads, then polls for the PlayerClub object's Check
 * Information FSM and measures, in unscaled time, how long that FSM stays in its Start state.
 * After three continuous seconds there, it broadcasts CHECkCLUB to all PlayMaker FSMs once and
 * then stays idle.
 */
using UnityEngine;

/// <summary>
/// PlayerClub 의 PlayMaker「Check Information」FSM 이 Start 상태에 멈추어
/// 클럽 장비가 표시되지 않는 증상을 완화한다.
///
/// Start에서 일정 시간 머물면 CHECkCLUB 이벤트를 한 번 브로드캐스트.
/// </summary>
public class PcClubInitKick : MonoBehaviour
{
    private const float WAIT_IN_START = 3f;

    private PlayMakerFSM _fsm;
    private bool _sent;
    private float _nextFind;
    private float _startedWaiting = -1f;

    /// <summary>
    /// 클럽 초기화 킥 사용 여부. 기본 true.
    /// </summary>
    public bool enableKick = true;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (FindObjectOfType<PcClubInitKick>() != null)
        {
            return;
        }
        GameObject go = new GameObject("PcClubInitKick");
        DontDestroyOnLoad(go);
        go.AddComponent<PcClubInitKick>();
    }

    private void Update()
    {
        if (!enableKick || _sent)
        {
            return;
        }

        // The FSM list is scanned at most once per second until a match is found, and the
        // reference is kept afterwards.
        if (_fsm == null)
        {
            if (Time.unscaledTime < _nextFind)
            {
                return;
            }
            _nextFind = Time.unscaledTime + 1f;
            foreach (PlayMakerFSM f in PlayMakerFSM.FsmList)
            {
                if (f != null && f.FsmName == "Check Information" && f.gameObject.name == "PlayerClub")
                {
                    _fsm = f;
                    break;
                }
            }
            if (_fsm == null)
            {
                return;
            }
        }

        string active = null;
        try
        {
            if (_fsm.Fsm != null && _fsm.Fsm.ActiveState != null)
            {
                active = _fsm.Fsm.ActiveState.Name;
            }
        }
        catch
        {
            return;
        }

        // Leaving Start resets the timer, so the three seconds must be uninterrupted.
        if (active != "Start")
        {
            _startedWaiting = -1f;
            return;
        }

        // The first frame seen in Start only records the time. For example, entering Start at 10.0
        // s leads to a broadcast at the first check at or after 13.0 s.
        if (_startedWaiting < 0f)
        {
            _startedWaiting = Time.unscaledTime;
            return;
        }

        if (Time.unscaledTime - _startedWaiting < WAIT_IN_START)
        {
            return;
        }

        PlayMakerFSM.BroadcastEvent("CHECkCLUB");
        _sent = true;
    }
}
