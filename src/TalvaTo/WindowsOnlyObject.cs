using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// Windows 전용 PlayMakerFSM 을 Windows 밖에서 처리한다.
    /// fsmNames 목록과 FsmName 이 일치하는 FSM 만 다루고, 목록에 없는 FSM 은 건드리지 않는다.
    /// 목록이 비어 있으면 GameObject 전체를 끈다.
    /// DefaultExecutionOrder(-32000) — 다른 컴포넌트의 Awake 보다 먼저 돈다.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    public class WindowsOnlyObject : MonoBehaviour
    {
        [Tooltip("Windows 밖에서 끌 PlayMakerFSM 의 FsmName 목록. 비우면 GameObject 전체를 끈다.")]
        public string[] fsmNames = { "FSM" };

        [Tooltip("에디터에서도 Windows 로 취급할지. 끄면 에디터가 폰처럼 동작한다(폰 조건 재현용).")]
        public bool editorCountsAsWindows = true;

        [Tooltip("Windows 밖에서 FSM 을 통째로 끄지 않고 이 상태부터 시작시킨다(앞쪽 손잡이·카메라 상태만 건너뜀). "
               + "비우거나 FSM 에 없는 이름이면 종전대로 끈다. 시작 상태 이름(Waiting)을 쓰면 건너뛰지 않는다.")]
        public string startStateOffWindows = "Waiting";

        void Awake()
        {
            // Only the Windows player and the UWP players keep every FSM untouched; every other
            // platform, the editor included, falls through.
            if (KeepAlive()) return;

            // A null or empty list disables the whole GameObject instead of individual FSMs.
            if (fsmNames == null || fsmNames.Length == 0)
            {
                gameObject.SetActive(false);
                return;
            }

            // 여러 FSM 이 Windows 전용인 경우에도 각각 처리한다.
            foreach (var fsm in GetComponents<PlayMakerFSM>())
            {
                if (fsm == null) continue;
                bool listed = false;
                foreach (var n in fsmNames)
                    if (!string.IsNullOrEmpty(n) && fsm.FsmName == n) { listed = true; break; }
                // Null or empty entries in the list never match, so they cannot select an FSM.
                if (!listed) continue;   // 목록에 없는 FSM(용도 다른 것) 보호

                // 손잡이·카메라 상태만 건너뛰고 나머지는 돌린다.
                bool canStartState = !string.IsNullOrEmpty(startStateOffWindows)
                    && fsm.Fsm != null && fsm.Fsm.GetState(startStateOffWindows) != null;
                // Only an FSM that has not started and has no active state can simply have its
                // start state swapped; any other FSM must be stopped first.
                if (canStartState && !fsm.Fsm.Started && fsm.Fsm.ActiveState == null)
                {
                    // 아직 시작 전 — StartState 를 바꿔 두기만 한다.
                    fsm.Fsm.StartState = startStateOffWindows;
                    Debug.Log($"[WindowsOnlyObject] {name}/{fsm.FsmName} — {Application.platform}: '{startStateOffWindows}' 부터 시작(손잡이·카메라 건너뜀)");
                }
                else
                {
                    bool alreadyStarted = fsm.Fsm != null && fsm.Fsm.Started;
                    // The FSM is disabled in every remaining case, and stays disabled when the
                    // state is missing or RestartOnEnable is off.
                    fsm.enabled = false;
                    if (canStartState && fsm.Fsm.RestartOnEnable)
                    {
                        // StartState 를 바꾼 뒤 다시 켜서 그 상태부터 시작시킨다.
                        fsm.Fsm.StartState = startStateOffWindows;
                        // Re-enabling with RestartOnEnable set starts from the new start state; if
                        // the FSM had already started, its earlier states may already have run.
                        fsm.enabled = true;
                        Debug.LogWarning($"[WindowsOnlyObject] {name}/{fsm.FsmName} — " + (alreadyStarted ? "이미 시작돼 있었다(앞부분이 돌았을 수 있다). " : "")
                            + $"'{startStateOffWindows}' 부터 다시 시작");
                    }
                }
            }
        }

        bool KeepAlive()
        {
            var p = Application.platform;
            if (p == RuntimePlatform.WindowsPlayer || p == RuntimePlatform.WSAPlayerX86
                || p == RuntimePlatform.WSAPlayerX64 || p == RuntimePlatform.WSAPlayerARM)
                return true;
            return false;
        }
    }
}
