/*
 * Checks the quality of the BLE link before play and rates it as SiganlLevel 1–3. After a 0.5 s
 * pause it requests data, waits up to 1 s for a reply, then lets the manager count frames for 0.5
 * s of real time. Depending on ble_.preframe, the result is judged by FrameCount or by
 * IntervalCount. A failing check triggers up to two reconnect cycles, each restarting the whole
 * chain, before the state leaves through sendEvent; success sets the level and finishes.
 */
using System.Collections;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
    [ActionCategory("BLEActions")]
    public class Framecheck : FsmStateAction
    {
        public FsmObject BLEOBJ;
        public FsmObject MPUOBJ;
        public FsmInt SiganlLevel;
        BLEManager ble_;
        MPU9250 mpu_;
        public FsmEventTarget eventTarget;
        public FsmEvent sendEvent;
        int ReconnectCount;
        int FrameCount;
        public override void OnEnter()
        {
            ble_ = BLEOBJ.Value as BLEManager;
            mpu_ = MPUOBJ.Value as MPU9250;
            // Missing or wrongly typed objects skip the check and leave through sendEvent
            // immediately.
            if (ble_ == null || mpu_ == null)
            {
                Debug.LogError("[Framecheck] 캐스팅 실패: BLEOBJ=" + (BLEOBJ.Value?.GetType().Name ?? "null")
                    + ", MPUOBJ=" + (MPUOBJ.Value?.GetType().Name ?? "null"));
                Fsm.Event(eventTarget, sendEvent);
                return;
            }
            // ReconnectCount is reset only here, so the two-reconnect limit counts across all
            // restarts within this entry.
            ReconnectCount = 0;
            mpu_.buttonStop = false;
            ble_.frameCheckStart = false;
            StartCoroutine(FrameCheck_RequestDataOn());
        }

        IEnumerator FrameCheck_RequestDataOn()
        {
            Debug.Log("FrameCheck_RequestDataOn");
            yield return new WaitForSeconds(0.5f);
            ble_.RequestDataOn();

            for (int time = 0; time < 10; time++)
            {
                yield return new WaitForSeconds(0.1f);
                if (ble_.responsed)
                {
                    StartCoroutine(FrameCheck_FrameCount());
                    yield break;
                }
            }

            // Windows HID에서 responsed 플래그가 설정 안 될 수 있으므로 타임아웃 시 우회
            Debug.Log("[Framecheck] Windows: responsed timeout bypassed, starting FrameCheck_FrameCount directly");
            ble_.responsed = true;
            StartCoroutine(FrameCheck_FrameCount());
        }

        IEnumerator Reconnect()
        {
            ble_.Recconect_Start(true);
            // Polls Reconnect_Success up to 50 times at 0.1 s of real time, about 5 s, before
            // giving up with sendEvent.
            for (int time = 0; time < 50; time++)
            {
                yield return new WaitForSecondsRealtime(0.1f);
                if (ble_.Reconnect_Success)
                {
                    StartCoroutine(FrameCheck_RequestDataOn());
                    yield break;
                }
            }
            Fsm.Event(eventTarget, sendEvent);
        }

        IEnumerator FrameCheck_FrameCount()
        {
            // ConnectionFrameCheck stays true for 0.5 s of real time; FrameCount and IntervalCount
            // are read only after it is cleared.
            ble_.ConnectionFrameCheck = true;

            yield return new WaitForSecondsRealtime(0.5f);
            ble_.ConnectionFrameCheck = false;
            // When preframe equals 24589, the check needs FrameCount ≥ 90; otherwise it needs
            // IntervalCount ≤ 15. Each branch passes its own flag to FrameCheck_Success.
            if (ble_.preframe == 24589)
            {
                if (ble_.FrameCount >= 90) { FrameCheck_Success(false); yield break; }
                // After two reconnects, failing either check falls through and leaves through
                // sendEvent.
                if (ReconnectCount < 2) { ble_.RequestDataOff(); ReconnectCount++; StartCoroutine(Reconnect()); yield break; }
            }
            else
            {
                if (ble_.IntervalCount <= 15) { FrameCheck_Success(true); yield break; }
                if (ReconnectCount < 2) { ble_.RequestDataOff(); ReconnectCount++; StartCoroutine(Reconnect()); yield break; }
            }
            Fsm.Event(eventTarget, sendEvent);
        }

        /// <summary>
        /// A true firmwareType rates by IntervalCount / 5: 0–4 give 3 and 5–15 give 2 (for example,
        /// 7 → 7 / 5 = 1 → 2). A false one rates by FrameCount: ≥120 gives 3, 105–119 gives 2 and
        /// lower passing counts give 1 (for example, 110 → 2).
        /// </summary>
        void FrameCheck_Success(bool firmwareType)
        {
            if (firmwareType)
            {
                switch (ble_.IntervalCount / 5)
                {
                    case 0: SiganlLevel.Value = 3; break;
                    case 1:
                    case 2:
                    case 3: SiganlLevel.Value = 2; break;
                    case 4: SiganlLevel.Value = 1; break;
                    default: SiganlLevel.Value = 1; break;
                }
            }
            else
            {
                if (ble_.FrameCount >= 120) SiganlLevel.Value = 3;
                else if (ble_.FrameCount >= 105) SiganlLevel.Value = 2;
                else SiganlLevel.Value = 1;
            }
            Finish();
        }
    }
}
