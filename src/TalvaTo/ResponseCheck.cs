/*
 * Probes whether the BLE device answers. It clears responsed, requests data and polls every 0.1 s
 * of real time for up to 0.5 s, then stops the data stream and sends sendTrue or sendFalse.
 */
using System.Collections;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
    [ActionCategory("BLEActions")]
    public class ResponseCheck : FsmStateAction
    {
        public FsmObject BLEManagerOBJ;

        BLEManager _blemanager;

        public FsmEventTarget eventTarget;
        public FsmEvent sendTrue;
        public FsmEvent sendFalse;


        public override void OnEnter()
        {
            DataRequest();
            StartCoroutine(_responseCheck());
        }

        void DataRequest()
        {
            _blemanager = (BLEManager)BLEManagerOBJ.Value;
            // Clearing the flag before the request means only a reply that arrives during this
            // probe counts as success.
            _blemanager.responsed = false;
            _blemanager.RequestDataOn();
        }

        IEnumerator _responseCheck()
        {
            for (int timeout = 0; timeout < 5; timeout++)
            {
                yield return new WaitForSecondsRealtime(0.1f);
                if (_blemanager.responsed)
                    break;
            }

            if (!_blemanager.responsed)
            {
                DataRequestOff();
                Fsm.Event(eventTarget, sendFalse);
                yield break;
            }
            else
            {
                DataRequestOff();
                Fsm.Event(eventTarget, sendTrue);
                yield break;
            }
        }

        /// <summary>
        /// Resets responsed after turning data off, leaving the flag cleared for whatever runs
        /// next.
        /// </summary>
        void DataRequestOff()
        {
            _blemanager.RequestDataOff();
            _blemanager.responsed = false;
        }
    }
}
