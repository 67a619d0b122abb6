/*
 * Builds an elevation profile of a hole for a UI line graph. OnEnter finds the course Terrain,
 * walks a straight or segmented path from the tee to the hole through up to three checkpoints, and
 * samples ground height at about a hundred evenly spaced points into the heights list. It then
 * centres those heights on their mean, scales them by height, and appends one UI point per graph
 * column to LineRenderer, moving the PointOBJ marker onto each vertex. SampleGroundHeight prefers
 * the Terrain and falls back to a downward raycast on the Ground layer, and NaN results are
 * dropped, so a missed sample shortens the profile instead of adding a zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace HutongGames.PlayMaker.Actions
{
    [ActionCategory("Terrain")]
    public class MakeHeightGraph:FsmStateAction
    {
        public FsmGameObject TeePoint;
        public FsmGameObject HolePoint;
        /// <summary>
        /// Its points list is cleared at the start of each OnEnter, so one entry rebuilds the whole
        /// line.
        /// </summary>
        public UiLineRenderer LineRenderer;
        public FsmGameObject GraphOBJ;
        public FsmGameObject PointOBJ;
        /// <summary>
        /// Number of checkpoints the path bends through: 0, 1 and 2 have their own branches, and
        /// any other value is routed through all three checkpoints.
        /// </summary>
        public FsmInt PointCount;
        public FsmGameObject CheckPoint1;
        public FsmGameObject CheckPoint2;
        public FsmGameObject CheckPoint3; // 3개 캐디박스 
        /// <summary>
        /// Vertical scale: each sample's offset from the mean height is multiplied by this to get a
        /// UI y value.
        /// </summary>
        public float height;
        /// <summary>
        /// Number of equal columns the graph width is split into; the x step is Graph.rect.width /
        /// interval.
        /// </summary>
        public float interval; // 높이, 측면 간격

        RectTransform Graph;
        RectTransform Point; //20, 6.5

        /// <summary>
        /// Mean of all samples, used as the zero line of the graph.
        /// </summary>
        float teeHeight;

        /// <summary>
        /// Filled by the sampling phase of OnEnter and read in order by the drawing loop.
        /// </summary>
        List<float> heights;

        /// <summary>
        /// Looked up again on every OnEnter; null sends SampleGroundHeight to the raycast path.
        /// </summary>
        Terrain _courseTerrain;

        /// <summary>
        /// Returns the first Terrain on or under the spawned map prefab, or null when that prefab
        /// is not in the scene.
        /// </summary>
        static Terrain FindCourseTerrain()
        {
            GameObject env = GameObject.Find("Environment/MapPrefab(Clone)");
            if (env == null) return null;
            return env.GetComponentInChildren<Terrain>();
        }

        /// <summary>
        /// Returns world-space ground height below worldPos. Terrain.SampleHeight is relative to
        /// the terrain's own origin, so the terrain's y is added. Without a terrain it casts down
        /// up to 1000 units on layerMask, and a miss yields NaN, which every caller skips.
        /// </summary>
        float SampleGroundHeight(Vector3 worldPos, int layerMask)
        {
            Terrain t = _courseTerrain;
            if (t != null)
                return t.transform.position.y + t.SampleHeight(worldPos);

            if (Physics.Raycast(worldPos, Vector3.down, out var h, 1000f, layerMask))
                return h.point.y;
            return float.NaN;
        }

        public override void OnEnter()
        {
           
            _courseTerrain = FindCourseTerrain();

            LineRenderer.points.Clear();

            // Start points are lifted 100 units so raycast samples begin above the ground.
            float checkInterval = 100f;
            Vector3 tempUnit;
            Vector3 rayorigin = HolePoint.Value.transform.position + new Vector3(0f, checkInterval, 0f);
            Vector3 originHeight = TeePoint.Value.transform.position + new Vector3(0f, checkInterval, 0f);
            Vector3 checkpoint1 = Vector3.zero, checkpoint2 = Vector3.zero, checkpoint3 = Vector3.zero;

            // Each checkpoint's y is replaced with the lifted tee y; height only sets where
            // sampling starts, since the ground is read straight below each point.
            if (PointCount.Value > 0)
            {
                checkpoint1 = CheckPoint1.Value.transform.position;
                checkpoint1.y = originHeight.y;
            }
            if (PointCount.Value > 1)
            {
                checkpoint2 = CheckPoint2.Value.transform.position + new Vector3(0f, checkInterval, 0f);
                checkpoint2.y = originHeight.y;
            }
            if (PointCount.Value > 2)
            {
                checkpoint3 = CheckPoint3.Value.transform.position + new Vector3(0f, checkInterval, 0f);
                checkpoint3.y = originHeight.y;
            }


            Graph = GraphOBJ.Value.GetComponent<RectTransform>();
            Point = PointOBJ.Value.GetComponent<RectTransform>();//그래프, 점 컴포넌트 가져오기

            int layerMask = 1 << LayerMask.NameToLayer("Ground");

            //====높이 불러오기====
            //각각 지점마다 체크포인트 엉성하게 사용되는 점을 체크해줌
            heights = new List<float>();

            if (PointCount.Value == 0) //체크 안했을경우
            {
                // With no checkpoints the tee-to-hole line is cut into 100 equal steps; the tee
                // position is sampled first and the last sample lands one step short of the hole.
                tempUnit = (rayorigin - originHeight) * 0.01f;
                for (int i = 0; i < 100; i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }

            }
            else if (PointCount.Value == 1)
            {
                // Each leg gets a share of roughly 100 samples in proportion to its length: with
                // dist1 = 30 and dist2 = 70 the loops run 30 and 70 times, each step being the leg
                // divided by its count. Rounding can make the total 99 or 101.
                float dist1 = (checkpoint1 - originHeight).magnitude;
                float dist2 = (rayorigin - checkpoint1).magnitude;
                float distT = dist1 + dist2;

                tempUnit = (checkpoint1 - originHeight) / Mathf.RoundToInt(dist1 / (distT * 0.01f));
                for (int i = 0; i < Mathf.RoundToInt(dist1 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
                tempUnit = (rayorigin - checkpoint1) / Mathf.RoundToInt(dist2 / (distT * 0.01f));
                for (int i = 0; i < Mathf.RoundToInt(dist2 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
            }
            else if (PointCount.Value == 2)
            {
                // Same proportional split over three legs; originHeight carries on from leg to
                // leg, so each leg starts where the previous walk stopped.
                float dist1 = (checkpoint1 - originHeight).magnitude;
                float dist2 = (checkpoint2 - checkpoint1).magnitude;
                float dist3 = (rayorigin - checkpoint2).magnitude;
                float distT = dist1 + dist2 + dist3;

                tempUnit = (checkpoint1 - originHeight) / Mathf.RoundToInt(dist1 / (distT * 0.01f));
                for (int i = 0; i < Mathf.RoundToInt(dist1 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
                tempUnit = (checkpoint2 - checkpoint1) / Mathf.RoundToInt(dist2 / (distT * 0.01f));
                for (int i = 0; i < Mathf.RoundToInt(dist2 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
                tempUnit = (rayorigin - checkpoint2) / Mathf.RoundToInt(dist3 / (distT * 0.01f));
                for (int i = 0; i < Mathf.RoundToInt(dist3 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
            }
            else
            {
                // Same split over four legs through all three checkpoints.
                float dist1 = (checkpoint1 - originHeight).magnitude;
                float dist2 = (checkpoint2 - checkpoint1).magnitude;
                float dist3 = (checkpoint3 - checkpoint2).magnitude;
                float dist4 = (rayorigin - checkpoint3).magnitude;
                float distT = dist1 + dist2 + dist3 + dist4;

                tempUnit = (checkpoint1 - originHeight) / Mathf.RoundToInt(dist1 / (distT * 0.01f));

                for (int i = 0; i < Mathf.RoundToInt(dist1 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
                tempUnit = (checkpoint2 - checkpoint1) / Mathf.RoundToInt(dist2 / (distT * 0.01f));
                for (int i = 0; i < Mathf.RoundToInt(dist2 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
                tempUnit = (checkpoint3 - checkpoint2) / Mathf.RoundToInt(dist3 / (distT * 0.01f));
                for (int i = 0; i < Mathf.RoundToInt(dist3 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
                tempUnit = (rayorigin - checkpoint3) / Mathf.RoundToInt(dist4 / (distT * 0.01f));
                for (int i = 0; i < Mathf.RoundToInt(dist4 / (distT * 0.01f)); i++)
                {
                    float h = SampleGroundHeight(originHeight, layerMask);
                    if (!float.IsNaN(h)) heights.Add(h);
                    originHeight += tempUnit;
                }
            }
            
            teeHeight = heights.Average();//Tee좌표

            //=====높이 계산=====
            IEnumerator<float> heightsIterator = heights.GetEnumerator();
            // The first MoveNext positions the enumerator on heights[0]; each column below reads
            // Current and then advances.
            heightsIterator.MoveNext();

            float prevTemp = 0;

            // Columns run from the left edge in steps of width / interval and stop two steps
            // before the right edge. Example: width 500 and interval 100 give x = -250, -245, ...
            // 235, which is 98 columns, each taking the next sample.
            for(Vector2 vPoint = new Vector2(-Graph.rect.width / 2f, 0f); vPoint.x < Graph.rect.width/2f-(Graph.rect.width/interval)*2; vPoint.x += Graph.rect.width / interval)
            {
                // Offsets whose scaled size reaches 50 keep the previous column's y, which is 0
                // before the first accepted one. Example: height 10, mean 20: a sample at 23 gives
                // y = 30, and a following sample at 26 would give 60, so it is drawn at 30 again.
                if (Mathf.Abs((heightsIterator.Current - teeHeight) * height) < 50)
                {
                    vPoint.y = (heightsIterator.Current - teeHeight) * height;
                    prevTemp = vPoint.y;
                }
                else
                    vPoint.y = prevTemp;
                
                // The marker is moved to each vertex in turn, so after the loop it sits on the
                // last one.
                Point.anchoredPosition = vPoint;//그래프 위치

                LineRenderer.points.Add(Point.anchoredPosition);

                heightsIterator.MoveNext();
            }
            
            Finish();
        }
    }
}
