/*
 * Draws a band of two opposite circular sectors spanning ±good degrees around a vertical or
 * horizontal axis, tinted with the primary coaching colour at the given alpha.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 좋은 방향 부채꼴 띠.
    /// 페이스는 세로(90°), 패스는 가로(0°) 축을 중심으로 양쪽에 ±good° 부채꼴을 그린다.
    /// </summary>
    public sealed class GoodWedge : MaskableGraphic
    {
        const int STEPS = 12;

        public bool Vertical;
        public float Radius = 150f;

        float good;
        float alpha;

        public void Set(float g, float a)
        {
            // The mesh is marked dirty only when a value changes by at least 0.001, not on every
            // frame's call.
            if (Mathf.Abs(g - good) < 0.001f && Mathf.Abs(a - alpha) < 0.001f) return;
            good = g;
            alpha = a;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (good <= 0f) return;

            Color col = CoachUi.Primary;
            col.a = alpha;
            float axis = Vertical ? 90f : 0f;

            // 축의 양쪽 끝에 하나씩
            for (int side = 0; side < 2; side++)
            {
                // Side 0 fans around the axis angle and side 1 around the opposite end; e.g.
                // vertical with good 10 gives arcs 80°–100° and 260°–280°.
                float center = axis + side * 180f;
                int start = vh.currentVertCount;
                vh.AddVert(Vector2.zero, col, Vector2.zero);
                for (int i = 0; i <= STEPS; i++)
                {
                    // Each fan has a centre vertex plus 13 arc vertices from center - good to
                    // center + good, joined into 12 triangles.
                    float rad = (center - good + 2f * good * i / STEPS) * Mathf.Deg2Rad;
                    vh.AddVert(new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * Radius, col, Vector2.zero);
                    if (i > 0) vh.AddTriangle(start, start + i, start + i + 1);
                }
            }
        }
    }
}
