/*
 * Runs once on entering the state. It needs both the follow target and the owner object. It caches
 * both, calls FindCamera on the target's CameraPositions component when the target has one, and
 * finishes in the same frame.
 */
using System;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Transform)]
	[Tooltip("Action version of Unity's Smooth Follow script.")]
	public class SetCameraPosition : FsmStateAction
	{
		public override void Reset()
		{
			this.gameObject = null;
			this.targetObject = null;
		}

		public override void OnEnter()
		{
			this.DoTracking();
			base.Finish();
		}

		private void DoTracking()
		{
			// Does nothing when no target is assigned or the owner cannot be resolved.
			if (this.targetObject.Value == null)
			{
				return;
			}
			GameObject ownerDefaultTarget = base.Fsm.GetOwnerDefaultTarget(this.gameObject);
			if (ownerDefaultTarget == null)
			{
				return;
			}

			if (this.cachedObject != ownerDefaultTarget)
			{
				this.cachedObject = ownerDefaultTarget;
			}
			if (this.cachedTarget != this.targetObject.Value)
			{
				this.cachedTarget = this.targetObject.Value;
			}
			var cachedComponent = cachedTarget.GetComponent<CameraPositions>();
			if(cachedComponent != null)
				cachedComponent.FindCamera();
		}

		[RequiredField]
		[Tooltip("The game object to control. E.g. The camera.")]
		public FsmOwnerDefault gameObject;

		[Tooltip("The GameObject to follow.")]
		public FsmGameObject targetObject;
		private GameObject cachedObject;
		private GameObject cachedTarget;
	}
}
