/*
 * Waits up to ten frames for the SwingCurve's AddressAngleYZ to become nonzero. The first nonzero
 * value is copied into SwingInfo's address angle and the record, and FinishEvent is sent; if none
 * appears, ErrorEvent is sent. The action never calls Finish, so it leaves only through these
 * events.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;


namespace TalvaTo
{
    [ActionCategory("Recording")]
    public class YzAngleCheck : FsmStateAction
    {
		public FsmEventTarget eventTarget;
		public FsmEvent FinishEvent;
		public FsmEvent ErrorEvent;
		

		SwingCurve curve_;
		SwingInfo info_;
		SwingRecord record_;
		float tempYzAngle = 0;

        public override void OnEnter()
        {
			curve_ = SwingCurve.instance;
			info_ = SwingInfo.instance;
			record_ = SwingRecord.instance;

            StartCoroutine(YzAngleCheck_());
        }

        private IEnumerator YzAngleCheck_()
		{
			for (int i = 0; i < 10; i++)
			{
				
				tempYzAngle = curve_.AddressAngleYZ;
				// A value of zero is taken to mean the angle is not ready yet.
				if (tempYzAngle != 0)
				{

					info_.AddressAngle = tempYzAngle;
					record_.saveAddressClubX = tempYzAngle;
					Fsm.Event(eventTarget, FinishEvent);
					yield break;
				}
				yield return null;
			}
			Fsm.Event(eventTarget, ErrorEvent);
		}
	}
}
