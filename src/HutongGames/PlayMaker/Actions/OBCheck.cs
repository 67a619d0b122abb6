/*
 * Decides whether a shot went out of bounds and where the ball should be placed again. It steps a
 * point from 500 units above CheckPoint toward 500 above the ball and casts down at each step: in
 * GIS mode it reads the ground texture, otherwise it tests the TreeLine and Ground layers. Finding
 * OB sends DetectedOBEvent; otherwise FinishEvent is sent. Along the way it keeps candidate drop
 * points in LastPoint, tempLast and ignoreHeight, and the block after the loop picks one.
 */
using UnityEngine;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    [Tooltip("real CC OB Check ")]
    public class OBCheck : FsmStateAction
    {
        public FsmGameObject Ball;
        public FsmGameObject CheckPoint;
        public FsmVector3 LastPoint;
        public FsmBool IsGIS;

        public FsmFloat checkInterval;
        public FsmVector3 groundInterval;

        public FsmEvent DetectedOBEvent;
        public FsmEvent FinishEvent;

        public override void OnEnter()
        {

            if (CheckPoint.Value != null)
                LastPoint.Value = CheckPoint.Value.transform.position + groundInterval.Value;


            if (IsGIS.Value && Ball.Value != null && CheckPoint.Value != null)
            {
                // In GIS mode a path that crosses into another hole counts as OB before any
                // scanning.
                if (GraceHoleOB.IsCrossHole(CheckPoint.Value.transform.position, Ball.Value.transform.position))
                {                    
					Fsm.Event(DetectedOBEvent);
					Finish();
					return;
                }
            }

            Vector3 height = Ball.Value.transform.position + new Vector3(0, 500, 0);
            Vector3 originHeight = CheckPoint.Value.transform.position + new Vector3(0, 500, 0);
            RaycastHit hit = new RaycastHit();
            bool flag = false;

            int layerMask = 1 << LayerMask.NameToLayer("TreeLine");
            int layerMask2 = 1 << LayerMask.NameToLayer("Ground");

			string temp = "";

			bool isGreen = false;

			bool ignore = false;

			Vector3 ignoreHeight = LastPoint.Value;

            bool isTemp = false;

            Vector3 tempLast = Vector3.zero;

            do
			{
				// The first sample is one step from the start, and the loop ends within 2 units of
				// the ball: points 100 units apart with checkInterval 5 give samples at 5, 10, ...
				// 100.
				originHeight = Vector3.MoveTowards(originHeight, height, checkInterval.Value);

				if (IsGIS.Value)
				{
					if (Physics.Raycast(originHeight, Vector3.down, out hit, 2000, layerMask2))
					{
						temp = DragTable.GetMainTexture(hit.point);
						if (temp == "O.B")
						{
							// After OB is found, the scan stops there and FinishEvent is not
							// sent.
							flag = true;
							Fsm.Event(DetectedOBEvent);
							Finish();
							break;
						}

						if (!flag)
						{
							// Once green has been seen, later fairway or rough hits are kept in
							// tempLast, which takes priority over LastPoint at the end.
							if (temp == "Green")
                            {
                                isGreen = true;
                            }

							if (isGreen)
							{
								if (temp == "Fairway" || temp == "Rough")
								{
									tempLast = hit.point + groundInterval.Value;
									isTemp = true;
								}
							}

							// A fairway hit sets LastPoint and stops ignoreHeight from updating;
							// before any fairway, the last hit that is not bunker, hazard or green
							// is kept as the fallback.
							if (temp == "Fairway")
							{
								LastPoint.Value = hit.point + groundInterval.Value;
								ignore = true;
							}
							else if (!ignore && temp != "Bunker" && temp != "Hazard"  && temp != "Green")
							{
								ignoreHeight = hit.point + groundInterval.Value;
							}
						}
					}
				}
				else
				{
					if (Physics.Raycast(originHeight, Vector3.down, out hit, 1000, layerMask))
					{
						flag = true;
						Fsm.Event(DetectedOBEvent);
						Finish();
						break;
					}

					if (!flag)
					{
						if (Physics.Raycast(originHeight, Vector3.down, out hit, 1000, layerMask2))
						{
							if (hit.transform.tag != "Bunker" && hit.transform.tag != "Hazard" && hit.transform.tag != "Default")
							{
								LastPoint.Value = hit.point + groundInterval.Value;
							}
						}
					}
				}
			}
			while (Vector3.Distance(originHeight, height) >= 2f);

            // Priority: fairway or rough past the green, then the last fairway, then the fallback
            // in ignoreHeight, which starts as the initial LastPoint.
            if (isTemp)
            {
                LastPoint.Value = tempLast;
            }
            else
            {
                if (!ignore)
                    LastPoint.Value = ignoreHeight;
            }

            if (!flag)
                Fsm.Event(FinishEvent);

            Finish();
        }
 

    }
}
