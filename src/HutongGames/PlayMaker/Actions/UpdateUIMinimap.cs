/*
 * Starts a coroutine that runs once per frame and never ends on its own. Each pass moves MapPoint
 * onto the golf ball, then maps MapPoint's local position to the UI ball's anchored position.
 */
using System.Collections;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Terrain")]
	[Tooltip("미니맵 오브젝트 위치 업데이트")]
	public class UpdateUIMinimap : FsmStateAction
	{
		public override void OnEnter()
		{
			this.uiBall_ = this.UIBall.Value.GetComponent<RectTransform>();
			base.StartCoroutine(this.updateUI());
		}

		private IEnumerator updateUI()
		{
			for (;;)
			{
				this.MapPoint.Value.transform.position = this.Golfball.Value.transform.position;
				// The local position is divided by coe and x is negated. For example, local (50,
				// 20) with coe 10 gives anchored (-5, 2).
				this.pos2.x = -(this.MapPoint.Value.transform.localPosition.x / this.coe.Value);
				this.pos2.y = this.MapPoint.Value.transform.localPosition.y / this.coe.Value;
				this.uiBall_.anchoredPosition = this.pos2;
				yield return null;
			}
		}

		public FsmGameObject UIBall;

		public FsmGameObject Golfball;

		public FsmGameObject MapPoint;

		public FsmFloat coe;

		private RectTransform uiBall_;

		private Vector3 pos2;
	}
}
