/*
 * When the state is entered, casts the object variable to particleControl, calls its reset,
 * trajectory-off and stop methods in that order, then finishes.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.State)]
	public class InitializeParticle : FsmStateAction
	{
		public FsmObject particleControl;

		particleControl _particleCtr;

		public override void OnEnter()
		{
		    _particleCtr = (particleControl)particleControl.Value;
		    _particleCtr.particle_Reset();
		    _particleCtr.Pre_trajectory_off();
		    _particleCtr.particle_stop();
			Finish();
		}

	}
}
