/*
 * Rebuilds a minimap UI line as a path from the tee, through whichever checkpoints are active, to
 * the hole, using each marker's anchoredPosition as a point, then finishes in the same frame.
 */
using System;

using HutongGames.PlayMaker;

using UnityEngine;

using Object = UnityEngine.Object;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Terrain")]
	public class CreateMinimapLine : FsmStateAction
    {
		public FsmGameObject teepoint;
		public FsmGameObject holepoint;
		public FsmGameObject CheckPoint1;
		public FsmGameObject CheckPoint2;
		public FsmGameObject LineObject;

		UiLineRenderer lineRenderer;

		Vector2 tee;
		Vector2 hole;
		Vector2 checkpoint1;
		Vector2 checkpoint2;

		public override void OnEnter()
        {
			lineRenderer = LineObject.Value.GetComponent<UiLineRenderer>();
			// Cleared first so that entering the state again replaces the path instead of
			// appending to it.
			lineRenderer.points.Clear();

			// All four markers are read before the branch, so each must carry a RectTransform even
			// when its point goes unused.
			tee = teepoint.Value.GetComponent<RectTransform>().anchoredPosition;
			hole = holepoint.Value.GetComponent<RectTransform>().anchoredPosition;
			checkpoint1 = CheckPoint1.Value.GetComponent<RectTransform>().anchoredPosition;
			checkpoint2 = CheckPoint2.Value.GetComponent<RectTransform>().anchoredPosition;

			// Only CheckPoint1's flag decides this branch: with it inactive the line runs tee to
			// hole, whatever CheckPoint2's state.
			if( !CheckPoint1.Value.activeSelf )
			{
				lineRenderer.points.Add(tee);
				lineRenderer.points.Add(hole);
			}
			else if( !CheckPoint2.Value.activeSelf )
			{
				lineRenderer.points.Add(tee);
				lineRenderer.points.Add(checkpoint1);
				lineRenderer.points.Add(hole);
			}
			else
			{
				lineRenderer.points.Add(tee);
				lineRenderer.points.Add(checkpoint1);
				lineRenderer.points.Add(checkpoint2);
				lineRenderer.points.Add(hole);
			}

			Finish();
        }
	}
}
