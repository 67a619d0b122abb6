/*
 * Loads a prefab from a Resources path, instantiates it, optionally places it under a parent and
 * zeroes its local position or rotation, then stores the clone in a variable. The action always
 * finishes on entry.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.GameObject)]
	[Tooltip("GameObject instantiate to use ResourceLoad function.")]
	public class InstantiateToResourceLoad : FsmStateAction
	{
		public FsmGameObject gameObject;
		public FsmString Path;
		public FsmGameObject parrent;

		[Tooltip("Set the local position to 0,0,0 after parenting.")]
		public FsmBool resetLocalPosition;
		[Tooltip("Set the local rotation to 0,0,0 after parenting.")]
		public FsmBool resetLocalRotation;

		public override void OnEnter()
		{
			DOResourceLoad();
			Finish();
		}

		void DOResourceLoad()
		{
			// If nothing of type GameObject exists at Path, the pattern match fails and the action
			// finishes without touching gameObject.
			if (Resources.Load(Path.Value, typeof(GameObject)) is GameObject temp)
			{
				GameObject tempObj = GameObject.Instantiate(temp);

				if (tempObj != null)
				{
					if (parrent != null && parrent.IsNone == false && parrent.Value != null)
					{
						// SetParent keeps the clone's world pose here, so the reset flags below
						// are what put it at the parent's origin.
						tempObj.transform.SetParent(parrent.Value.transform);
					}
					gameObject.Value = tempObj;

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
		}
	}
}
