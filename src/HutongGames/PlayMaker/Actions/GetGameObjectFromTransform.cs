/*
 * Casts the target object to a Transform when the state is entered, stores that Transform's
 * GameObject in the output variable when one exists, and then finishes.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Transform)]
	public class GetGameObjectFromTransform : FsmStateAction
	{
		public override void OnEnter()
		{
			Transform transform = (Transform)this.target.Value;
			if (transform != null)
			{
				GameObject gameObject = transform.gameObject;
				if (gameObject != null)
				{
					this.GameObject.Value = gameObject;
				}
			}
			base.Finish();
		}

		public FsmObject target;

		public FsmGameObject GameObject;
	}
}
