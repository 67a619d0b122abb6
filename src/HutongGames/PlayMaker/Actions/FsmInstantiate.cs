/*
 * Clones a chosen object when the state is entered and stores the clone. It can attach the clone
 * under the target parent and zero its local position or rotation. It finishes in the same frame,
 * and when the source is None it does nothing but finish.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.GameObject)]
	[Tooltip("GameObject Instantiate.")]
	public class FsmInstantiate : FsmStateAction
	{
		public FsmGameObject gameObject;
		public FsmGameObject originalObject;
		public FsmOwnerDefault parrent;

		[Tooltip("Set the local position to 0,0,0 after parenting.")]
		public FsmBool resetLocalPosition;
		[Tooltip("Set the local rotation to 0,0,0 after parenting.")]
		public FsmBool resetLocalRotation;

		public override void OnEnter()
			{
				if (originalObject.IsNone == false)
				{
					GameObject tempObj = GameObject.Instantiate(originalObject.Value);

					if (tempObj != null)
					{
						gameObject.Value = tempObj as GameObject;
						GameObject parenty = base.Fsm.GetOwnerDefaultTarget(parrent);
						if (parenty != null)
						{
							// Assigning the parent keeps the clone's world pose, so the reset
							// flags below are what snap it onto the parent's origin.
							tempObj.transform.parent = parenty.transform;
						}
						if (resetLocalPosition.Value)
						{
							gameObject.Value.transform.localPosition = Vector3.zero;
						}
						if (resetLocalRotation.Value)
						{
							gameObject.Value.transform.localRotation = Quaternion.identity;
						}
					}
				}
                Finish();	
			}
		}
}
