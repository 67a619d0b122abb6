/*
 * Calls Calibrate on the SwingCurve singleton when the state is entered, then finishes the action
 * at once.
 */
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
	[ActionCategory("Recording")]
	public class PutterCalibrate : FsmStateAction
	{
		SwingCurve swingCurve;

		public override void OnEnter()
		{
			swingCurve = SwingCurve.instance;
			swingCurve.Calibrate();

			Finish();
		}


	}
}
