/*
 * Finishes the state action as soon as it is entered, with no other effect.
 */
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo{
	[ActionCategory("Recording")]
	public class SmashFactorSet : FsmStateAction
	{
		public FsmObject TestImpctOBJ;





		public override void OnEnter()
		{
			Finish();
		}
	}
}
