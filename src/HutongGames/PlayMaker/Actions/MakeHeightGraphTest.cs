/*
 * Draws the same tee-to-hole elevation profile as a UI line graph, but reads ground height only by
 * downward raycasts on the Ground layer. OnEnter samples about a hundred points along the path
 * through up to three checkpoints into heights, centres them on their mean and scales them into
 * graph columns. Those columns are appended to LineRenderer while the PointOBJ marker follows each
 * vertex. Raycast misses add nothing, so the list can hold fewer samples than steps taken.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    public class MakeHeightGraphTest:FsmStateAction
    {
        public FsmGameObject TeePoint;
        public FsmGameObject HolePoint;
        public UiLineRenderer LineRenderer;
        public FsmGameObject GraphOBJ;
        public FsmGameObject PointOBJ;
        /// <summary>
        /// 0 and 1 have their own branches; 2 routes through checkpoints 1 and 2, and any larger
        /// value through all three.
        /// </summary>
        public FsmInt PointCount;
        public FsmGameObject CheckPoint1;
        public FsmGameObject CheckPoint2;
        public FsmGameObject CheckPoint3; // 3개 캐디박스 
        /// <summary>
        /// Multiplier from a sample's offset against the mean height to graph y.
        /// </summary>
        public float height;
        /// <summary>
        /// Count of equal columns across the graph width.
        /// </summary>
        public float interval; // 높이, 측면 간격

        RectTransform Graph;
        RectTransform Point; //20, 6.5
        
        float teeHeight;

        List<float> heights;

        public override void OnEnter()
        {
            LineRenderer.points.Clear();
            // Both ends are raised 100 units so each downward ray starts above the ground.
            Vector3 rayorigin = HolePoint.Value.transform.position + new Vector3(0f, 100f, 0f);
            Vector3 originHeight = TeePoint.Value.transform.position + new Vector3(0f, 100f, 0f);
            Vector3 checkpoint1 = Vector3.zero, checkpoint2 = Vector3.zero, checkpoint3 = Vector3.zero;

            // Checkpoint y is overwritten with the raised tee y, so all checkpoints sit level with
            // the start of the walk.
            if (PointCount.Value > 0)
            {
                checkpoint1 = CheckPoint1.Value.transform.position;
                checkpoint1.y = originHeight.y;
            }
            if (PointCount.Value > 1)
            {
                checkpoint2 = CheckPoint2.Value.transform.position + new Vector3(0f, 100f, 0f);
                checkpoint2.y = originHeight.y;
            }
            if (PointCount.Value > 2)
            {
                checkpoint3 = CheckPoint3.Value.transform.position + new Vector3(0f, 100f, 0f);
                checkpoint3.y = originHeight.y;
            }               


            Graph = GraphOBJ.Value.GetComponent<RectTransform>();
            Point = PointOBJ.Value.GetComponent<RectTransform>();//그래프, 점 컴포넌트 가져오기

            int layerMask = 1 << LayerMask.NameToLayer("Ground");

            //====높이 불러오기====
            //각각 지점마다 체크포인트 엉성하게 사용되는 점을 체크해줌
            heights = new List<float>();

            // The 0, 1 and 2 or more checkpoint cases are handled here. A negative PointCount leaves
            // heights empty, and Average then throws.
            if (PointCount.Value == 0) //체크 안했을경우
            {
                // One hundredth of the tee-to-hole vector, giving 100 samples from the tee up to
                // one step before the hole.
                Vector3 tempUnit = ((rayorigin - originHeight) * 0.01f);
                RaycastHit temp;

                for (int i = 0; i< 100; i++)
                {
                    // Rays only see colliders on the Ground layer and reach 1000 units; a miss
                    // skips this sample, but the walk still advances.
                    if (Physics.Raycast(originHeight, Vector3.down, out temp, 1000, layerMask))
                    {
                        heights.Add(temp.point.y);                        
                    }
                    originHeight += tempUnit;
                }

            }
            else if (PointCount.Value == 1)
            {
                float dist1 = (checkpoint1 - originHeight).magnitude;
                float dist2 = (rayorigin - checkpoint1).magnitude;
                float distT = dist1 + dist2;
                RaycastHit temp;
                Vector3 tempUnit;

                // Each step is this leg divided by the loop count, which is the leg's share of the
                // total length, so the walk ends at the end of the leg.
                tempUnit = ((checkpoint1 - originHeight) / Mathf.RoundToInt(dist1 / ((distT) * 0.01f)));

                for (int i = 0; i < Mathf.RoundToInt(dist1 / ((distT) * 0.01f)); i++)
                {
                    if (Physics.Raycast(originHeight, Vector3.down, out temp, 1000, layerMask))
                    {
                        heights.Add(temp.point.y);
                    }
                    originHeight += tempUnit;
                }
                tempUnit = ((rayorigin - checkpoint1) / Mathf.RoundToInt(dist2 / ((distT) * 0.01f)));
                for (int i = 0; i < Mathf.RoundToInt(dist2 / ((distT) * 0.01f)); i++)
                {
                    if (Physics.Raycast(originHeight, Vector3.down, out temp, 1000, layerMask))
                    {
                        heights.Add(temp.point.y);
                    }
                    originHeight += tempUnit;
                }
            }
            else if (PointCount.Value > 1)
            {
                // The legs are listed by their end points, so one loop handles both the
                // two-checkpoint and three-checkpoint paths.
                Vector3[] legPoints = PointCount.Value == 2
                    ? new Vector3[] { originHeight, checkpoint1, checkpoint2, rayorigin }
                    : new Vector3[] { originHeight, checkpoint1, checkpoint2, checkpoint3, rayorigin };
                float distT = 0f;
                for (int k = 0; k < legPoints.Length - 1; k++)
                    distT += (legPoints[k + 1] - legPoints[k]).magnitude;
                RaycastHit temp;

                for (int k = 0; k < legPoints.Length - 1; k++)
                {
                    // Each leg's step count is its share of 100 by length: legs of 20, 30 and 50
                    // units give 20, 30 and 50 steps.
                    int steps = Mathf.RoundToInt((legPoints[k + 1] - legPoints[k]).magnitude / (distT * 0.01f));
                    Vector3 tempUnit = (legPoints[k + 1] - legPoints[k]) / steps;
                    // Each leg restarts at its own start point, so rounding in one leg's step does
                    // not shift the next leg.
                    Vector3 samplePos = legPoints[k];
                    for (int i = 0; i < steps; i++)
                    {
                        if (Physics.Raycast(samplePos, Vector3.down, out temp, 1000, layerMask))
                        {
                            heights.Add(temp.point.y);
                        }
                        samplePos += tempUnit;
                    }
                }
            }
            
            // The mean of all samples becomes the zero line of the graph.
            teeHeight = heights.Average();//Tee좌표

            //=====높이 계산=====
            IEnumerator<float> heightsIterator = heights.GetEnumerator();
            // Positions on the first sample; the drawing loop reads Current, then advances once
            // per column.
            heightsIterator.MoveNext();

            float prevTemp = 0;

            // The column count is about interval minus two: width 500 and interval 100 give 98
            // columns from x = -250 to 235.
            for(Vector2 vPoint = new Vector2(-Graph.rect.width / 2f, 0f); vPoint.x < Graph.rect.width/2f-(Graph.rect.width/interval)*2; vPoint.x += Graph.rect.width / interval)
            {
                // A scaled offset of 50 or more repeats the previous y, which starts at 0, so an
                // outlying sample draws level with its neighbour.
                if (Mathf.Abs((heightsIterator.Current - teeHeight) * height) < 50)
                {
                    vPoint.y = (heightsIterator.Current - teeHeight) * height;
                    prevTemp = vPoint.y;
                }
                else
                    vPoint.y = prevTemp;
               
                // The marker is moved onto each vertex and its position copied into the line.
                Point.anchoredPosition = vPoint;//그래프 위치

                LineRenderer.points.Add(Point.anchoredPosition);

                heightsIterator.MoveNext();
            }
            
            Finish();
        }
    }
}
