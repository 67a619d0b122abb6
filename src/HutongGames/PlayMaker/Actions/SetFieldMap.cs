/*
 * Resolves one hole's objects under the current terrain and writes them into FSM variables: the
 * hole root, a tee chosen from global settings, the cup and its first child, and up to three
 * checkpoints. virtualField switches which names are searched. The tee is snapped onto a
 * Tee-tagged surface before FieldPlay is moved to it, so that order matters. Each lookup assumes
 * the named child exists, because Find returns null otherwise.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.StateMachine)]
	[Tooltip("현재 홀 번호를 넣으면 게임에 관련된 프로퍼티를 홀 번호대로 세팅하는 액션")]
	public class SetFieldMap : FsmStateAction
	{
		public FsmInt HoleNumber;

		public FsmGameObject CurrentTerrain;
		public FsmBool virtualField;

		public FsmGameObject CurrentHole;

		public FsmGameObject TeeTransform;
		public FsmGameObject FieldPlay;

		public FsmGameObject Holecup;
		public FsmInt CheckPoint_count;
		public FsmGameObject CheckPoint1;
		public FsmGameObject CheckPoint2;
		public FsmGameObject CheckPoint3;

		public FsmGameObject HolePoint;


		/// <summary>
		/// This is scratch state, set and read only inside OnEnter; tempTransform is reused first
		/// for the cup and then for the checkpoint container.
		/// </summary>
		private string holeText_;
		private Transform currentHole_;
		private Transform tempTransform;


		public override void OnEnter()
		{
			if (!virtualField.Value)
			{
				holeText_ = string.Format("HOLE{0}", HoleNumber.Value);
				currentHole_ = CurrentTerrain.Value.transform.Find(holeText_);
				CurrentHole.Value = currentHole_.gameObject;
			}
			else
			{
				currentHole_ = CurrentTerrain.Value.transform.FindDeepChild("Terrain");
				CurrentHole.Value = currentHole_.gameObject;
			}

			TeeTransform.Value = currentHole_.Find(string.Format("TEE{0}", TeeTypeReturn())).gameObject;
			// The ray starts 10 units above the tee and points straight down. RaycastAll returns
			// hits in no set order, so if several Tee surfaces are hit, the last one in the array
			// decides the position.
			RaycastHit[] hits = Physics.RaycastAll(TeeTransform.Value.transform.position + Vector3.up * 10.0f, Vector3.down);
			for (int i = 0; i < hits.Length; ++i)
			{
				if (hits[i].transform.tag == "Tee")
				{
					TeeTransform.Value.transform.position = hits[i].point;
				}
			}
			FieldPlay.Value.transform.position = TeeTransform.Value.transform.position;

			if (virtualField.Value)
			{
				tempTransform = currentHole_.Find("Coll_cup");
			}
			else
			{
				tempTransform = currentHole_.Find("HOLECUP");
			}
			Holecup.Value = tempTransform.gameObject;
			
			HolePoint.Value = tempTransform.GetChild(0).gameObject;

			tempTransform = currentHole_.Find("CHECKPOINT");
			CheckPoint_count.Value = tempTransform.childCount;
			// The three checkpoint variables are cleared first so values from a previous hole do
			// not linger when this one has fewer children; children past the third are counted but
			// not stored.
			CheckPoint1.Value = null;
			CheckPoint2.Value = null;
			CheckPoint3.Value = null;
			if (CheckPoint_count.Value > 0)
			{
				CheckPoint1.Value = tempTransform.GetChild(0).gameObject;
			}
			if (CheckPoint_count.Value > 1)
			{
				CheckPoint2.Value = tempTransform.GetChild(1).gameObject;
			}
			if (CheckPoint_count.Value > 2)
			{
				CheckPoint3.Value = tempTransform.GetChild(2).gameObject;
			}
			Finish();
		}

		private int TeeTypeReturn()
		{
			// The tee number comes from two global variables. When umaSexValue is true, difficulty
			// 2 gives TEE3 and any other value gives TEE2; otherwise, difficulty 2 gives TEE2 and
			// any other value gives TEE1.
			if (PlayMakerGlobals.Instance.Variables.FindFsmBool("umaSexValue").Value)
			{
				#region 여자
				switch (PlayMakerGlobals.Instance.Variables.FindFsmInt("difficulty").Value)
				{
					case 0:
						return 2;
					case 1:
						return 2;
					case 2:
						return 3;
					default:
						return 2;
				}
				#endregion
			}
			else
			{
				#region 남자
				switch (PlayMakerGlobals.Instance.Variables.FindFsmInt("difficulty").Value)
				{
					case 0:
						return 1;
					case 1:
						return 1;
					case 2:
						return 2;
					default:
						return 1;
				}
				#endregion
			}
		}
	}
}
