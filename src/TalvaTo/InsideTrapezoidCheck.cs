/*
 * Decides whether the ball lies inside the four-cornered zone by projecting the corners and the
 * ball onto the XZ plane and running an even-odd crossing test, then stores the answer in
 * InsideZone.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo
{
[ActionCategory("Recording")]
	public class InsideTrapezoidCheck : FsmStateAction
	{
        public FsmGameObject leftStart;
        public FsmGameObject rightStart;
        public FsmGameObject rightEnd;
        public FsmGameObject leftEnd;

        public FsmGameObject ball;

        
        public FsmBool InsideZone;

        Vector2 p0, p1, p2, p3;

		public override void OnEnter()
		{
			// Corners must be listed in order around the outline, so that each consecutive pair,
			// plus the last-to-first pair, forms an edge.
			Vector2[] area = new Vector2[]
			{
				new Vector2(leftStart.Value.transform.position.x, leftStart.Value.transform.position.z),
			new Vector2(rightStart.Value.transform.position.x, rightStart.Value.transform.position.z),
			new Vector2(rightEnd.Value.transform.position.x, rightEnd.Value.transform.position.z),
			new Vector2(leftEnd.Value.transform.position.x, leftEnd.Value.transform.position.z)
			};

            Vector2 point = new Vector2(ball.Value.transform.position.x, ball.Value.transform.position.z);
			int i, j;
			bool result = false;

			int polyCorners = area.Length;
			// j trails i by one, starting at the last corner, so the loop visits every edge once.
			for (i = 0, j = polyCorners - 1; i < polyCorners; j = i++)
			{
				// An edge counts when it straddles the point's z and its crossing lies to the
				// right of the point. Each such crossing flips the result, so an odd count means
				// inside. The straddle test also ensures the denominator is never zero.
				if ((area[i].y > point.y) != (area[j].y > point.y) &&

					point.x < (area[j].x - area[i].x) * (point.y - area[i].y) / (area[j].y - area[i].y) + area[i].x)
				{
					result = !result;
				}
			}

            InsideZone.Value = result;
            Finish();
		}

    }
}
