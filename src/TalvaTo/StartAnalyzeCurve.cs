/*
 * Runs TestAnalyzeCurve on the SwingCurve passed in TestImpctOBJ when the state is entered, then
 * finishes the action at once.
 */
using UnityEngine;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace TalvaTo
{
	[ActionCategory("Recording")]
	public class StartAnalyzeCurve : FsmStateAction
	{

		public FsmObject TestImpctOBJ;
		SwingCurve swingCurve_;
		
		public override void OnEnter()
		{
			swingCurve_ = (SwingCurve)TestImpctOBJ.Value;

			swingCurve_.TestAnalyzeCurve();

			Finish();
		}


	}
}
