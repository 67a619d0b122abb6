/*
 * Sends a data-off request to the BLE manager, then polls its responsed flag every 0.2 s for up to
 * 10 polls, about 2 s.
 */
using System.Collections;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
    [ActionCategory("BLEActions")]
    public class DataOffRequest : FsmStateAction
    {
        public FsmObject bleManagerOBJ;
        BLEManager blemanager_;
        int trtcount_ = 0;

        public override void OnEnter()
        {
            StartCoroutine(DataRequestOFF());
        }

        IEnumerator DataRequestOFF()
        {
            blemanager_ = (BLEManager)bleManagerOBJ.Value;
            blemanager_.RequestDataOff();

            for (int DataRequestTime = 0; DataRequestTime < 10; DataRequestTime++)
            {
                yield return new WaitForSeconds(0.2f);
                // Either outcome ends in Finish, so a missing reply only delays the transition by
                // the full 2 s.
                if (blemanager_.responsed)
                {
                    Finish();
                    yield break;
                }
            }

            Finish();
        }
    }
}
