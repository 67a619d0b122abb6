/*
 * Detects an early club lift. It reads the YZ angle up to four times, 0.01 s apart, sends
 * ClubLiftEvent on the first reading below liftTolerance, and finishes otherwise.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TalvaTo;

namespace TalvaTo
{
    [ActionCategory("Recording")]
    public class startAngleCheck : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmEvent ClubLiftEvent;
        public FsmFloat liftTolerance;

        SwingCurve swingCurve_;
        int trycount_;

        public override void OnEnter()
        {
            swingCurve_ = SwingCurve.instance;
            StartCoroutine(LiftAngleCheck());
        }

        IEnumerator LiftAngleCheck()
        {
            // Each 0.01 s wait lasts at least one frame, so the check spans at least four frames
            // before Finish.
            for (trycount_ = 0; trycount_ < 4; trycount_++)
            {
                YZangle_ = swingCurve_.GetAngleYZ();

                if (YZangle_ < liftTolerance.Value)
                {
                    Fsm.Event(eventTarget, ClubLiftEvent);
                    yield break;
                }
                yield return new WaitForSeconds(0.01f);
            }
            Finish();
        }

        float YZangle_;
    }
}
