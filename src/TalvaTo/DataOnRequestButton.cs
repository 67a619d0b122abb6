/*
 * Asks the BLE manager for button-mode data with RequestDataOnButton and watches its responsed
 * flag. A reply ends the state with Finish, and no reply after every try sends sendEvent. Unlike
 * DataOnRequest and DataOnRequestPutting, it starts requesting at once with no LED hold delay.
 */
using System.Collections;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
    /// <summary>
    /// Button-mode data request with three tries of 2 s each. An entry counter makes a coroutine
    /// started on an earlier entry stop without calling Finish.
    /// </summary>
    [ActionCategory("BLEActions")]
    public class DataOnRequestButton : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent sendEvent;

        public FsmObject bleManagerOBJ;
        BLEManager blemanager_;
        int trtcount_ = 0;
        int entry_ = 0;

        public override void OnEnter()
        {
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

            for (int TryCount = 0; TryCount < 3; TryCount++)
            {
                // The request is re-sent at the start of each try, so a lost request gets up to
                // two more chances.
                blemanager_.RequestDataOnButton();
                for (int DataRequestTime = 0; DataRequestTime < 10; DataRequestTime++)
                {
                    yield return new WaitForSeconds(0.2f);
                    if (my != entry_)
                    {
                        yield break;
                    }
                    // The entry check comes before the responsed check, so a reply that arrives
                    // after the state is left is ignored.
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
