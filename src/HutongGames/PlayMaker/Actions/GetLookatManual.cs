/*
 * Picks the object a look-at should target: the hole or one of up to three checkpoints. Progress
 * is judged by comparing the distance travelled from startPos with each checkpoint's distance from
 * startPos. A checkpoint is chosen only while it is still more than 125 units from currentPos;
 * otherwise the next target is used. Only checkpoints up to PointCount are read, so later ones may
 * be left unassigned. A PointCount outside 0 to 3 leaves LookAtPointObject unchanged.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Game)]
	[Tooltip("위치에 따라 바라보는 곳 지정")]
	public class GetLookatManual : FsmStateAction
	{
		public FsmInt PointCount;
		public FsmVector3 startPos;
		public FsmVector3 currentPos;
		public FsmGameObject CheckPoint1;
		public FsmGameObject CheckPoint2;
		public FsmGameObject CheckPoint3;
		public FsmGameObject HolePoint;
		public FsmGameObject LookAtPointObject;

		public override void OnEnter()
		{
			Vector3 CheckpointVector1 = Vector3.zero;
			Vector3 CheckpointVector2 = Vector3.zero;
			Vector3 CheckpointVector3 = Vector3.zero;
			// Height is zeroed here and on each checkpoint vector, so progress is compared on the
			// ground plane only. The 125-unit tests below use full 3D distance.
			Vector3 CurrentVector = currentPos.Value - startPos.Value;

			CurrentVector.y = 0;

			if (PointCount.Value >= 1)
			{
				CheckpointVector1 = CheckPoint1.Value.transform.position - startPos.Value;
				CheckpointVector1.y = 0;
			}

			if (PointCount.Value >= 2)
			{
				CheckpointVector2 = CheckPoint2.Value.transform.position - startPos.Value;
				CheckpointVector2.y = 0;
			}

			if (PointCount.Value >= 3)
			{
				CheckpointVector3 = CheckPoint3.Value.transform.position - startPos.Value;
				CheckpointVector3.y = 0;
			}

			if (PointCount.Value == 0)
			{
				LookAtPointObject.Value = HolePoint.Value;
			}
			else if (PointCount.Value == 1)
			{
				// Distances are compared, not directions: once the current spot is at least as far
				// from the start as the checkpoint, the checkpoint counts as passed. Example: a
				// checkpoint 300 from the start. At 100 from the start and 200 from the
				// checkpoint, the checkpoint is chosen. At 250 from the start but only 60 from it,
				// the hole is chosen.
				if (CurrentVector.magnitude >= CheckpointVector1.magnitude)
				{
					LookAtPointObject.Value = HolePoint.Value;
				}
				else if ((CheckPoint1.Value.transform.position - currentPos.Value).magnitude > 125.0f)
				{
					LookAtPointObject.Value = CheckPoint1.Value;
				}
				else
				{
					LookAtPointObject.Value = HolePoint.Value;
				}
			}
			else if (PointCount.Value == 2)
			{
				if (CurrentVector.magnitude >= CheckpointVector2.magnitude)
				{
					LookAtPointObject.Value = HolePoint.Value;
				}
				else if (CurrentVector.magnitude >= CheckpointVector1.magnitude)
				{
					// Past the first checkpoint but not the second: the second is the target until
					// currentPos is within 125 units of it.
					if ((CheckPoint2.Value.transform.position - currentPos.Value).magnitude > 125.0f)
					{
						LookAtPointObject.Value = CheckPoint2.Value;
					}
					else
					{
						LookAtPointObject.Value = HolePoint.Value;
					}
				}
				else if ((CheckPoint1.Value.transform.position - currentPos.Value).magnitude > 125.0f)
				{
					LookAtPointObject.Value = CheckPoint1.Value;
				}
				else
				{
					LookAtPointObject.Value = CheckPoint2.Value;
				}
			}
			else if (PointCount.Value == 3)
			{
				if (CurrentVector.magnitude >= CheckpointVector3.magnitude)
				{
					LookAtPointObject.Value = HolePoint.Value;
				}
				else if (CurrentVector.magnitude >= CheckpointVector2.magnitude)
				{
					if ((CheckPoint3.Value.transform.position - currentPos.Value).magnitude > 125.0f)
					{
						LookAtPointObject.Value = CheckPoint3.Value;
					}
					else
					{
						LookAtPointObject.Value = HolePoint.Value;
					}
				}
				else if (CurrentVector.magnitude >= CheckpointVector1.magnitude)
				{
					if ((CheckPoint2.Value.transform.position - currentPos.Value).magnitude > 125.0f)
					{
						LookAtPointObject.Value = CheckPoint2.Value;
					}
					else
					{
						LookAtPointObject.Value = CheckPoint3.Value;
					}
				}
				else if ((CheckPoint1.Value.transform.position - currentPos.Value).magnitude > 125.0f)
				{
					LookAtPointObject.Value = CheckPoint1.Value;
				}
				else
				{
					LookAtPointObject.Value = CheckPoint2.Value;
				}
			}

			Finish();
		}
	}
}
