/*
 * Starts the BLE data stream with up to three requests, each followed by ten 0.2 s polls of
 * responsed. It finishes on the first reply and sends sendEvent after about 6 s without one. An
 * optional real-time delay from ResultLedHoldSeconds runs before the first request.
 */
using System.Collections;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
    [ActionCategory("BLEActions")]
    public class DataOnRequest : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent sendEvent;

        public FsmObject bleManagerOBJ;
        BLEManager blemanager_;
        int trtcount_ = 0;

        int entry_ = 0;

        public override void OnEnter()
        {
            // entry_ is bumped on both enter and exit. The coroutine compares it with its captured
            // copy and stops once the state was left or re-entered, so an old coroutine cannot
            // Finish or send events for a newer entry.
            entry_++;
            StartCoroutine(DataRequestON());
        }

        public override void OnExit()
        {
            entry_++;
        }

        IEnumerator DataRequestON()
        {
            int my = entry_;
            blemanager_ = (BLEManager)bleManagerOBJ.Value;

            var holdDelay = blemanager_.ResultLedHoldSeconds();
            if (holdDelay > 0f)
            {
                // WaitForSecondsRealtime ignores time scale. Because the hold can outlast the
                // state, the coroutine then stops if the entry changed, the state is inactive or
                // the FSM owner is disabled.
                yield return new WaitForSecondsRealtime(holdDelay);
                // FSM이 더 이상 활성 상태가 아니면 코루틴 중단
                if (my != entry_ || State == null || !State.Active
                    || Fsm.Owner == null || !Fsm.Owner.isActiveAndEnabled)
                { yield break; }
            }

            for (int TryCount = 0; TryCount < 3; TryCount++)
            {
                // The request is re-sent at the start of each try, so a lost request gets up to
                // two more chances.
                blemanager_.RequestDataOn();
                for (int DataRequestTime = 0; DataRequestTime < 10; DataRequestTime++)
                {
                    yield return new WaitForSeconds(0.2f);
                    if (my != entry_) { yield break; }
                    if (blemanager_.responsed)
                    {
                        Finish();
                        yield break;
                    }
                }
            }

            Fsm.Event(eventTarget, sendEvent);
        }
    }
}
