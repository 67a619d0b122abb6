/*
 * Putting-mode counterpart of DataOnRequest. After an optional real-time wait of
 * ResultLedHoldSeconds, it sends RequestDataOn2 up to three times, polling responsed ten times at
 * 0.2 s per try. It finishes on a reply or sends sendEvent after about 6 s without one.
 */
using System.Collections;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
    [ActionCategory("BLEActions")]
    public class DataOnRequestPutting : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent sendEvent;
        public FsmObject bleManagerOBJ;
        BLEManager blemanager_;
        int trtcount_ = 0;

        int entry_ = 0;

        public override void OnEnter()
        {
            // entry_ changes on both enter and exit, so a coroutine whose captured copy no longer
            // matches stops without finishing or sending events.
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
                // This wait ignores time scale. Because the hold can outlast the state, the check
                // below stops the coroutine if the entry changed, the state is inactive or the FSM
                // owner is disabled.
                yield return new WaitForSecondsRealtime(holdDelay);
                if (my != entry_ || State == null || !State.Active
                    || Fsm.Owner == null || !Fsm.Owner.isActiveAndEnabled)
                { yield break; }
            }
            for (int TryCount = 0; TryCount < 3; TryCount++)
            {
                blemanager_.RequestDataOn2(); // 퍼팅 전용 ON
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
