/*
 * Draws a play icon as raw UI geometry. OnPopulateMesh clears the vertex helper and sizes
 * everything from the shorter side of the rect. It then adds a ring made of 48 quads and one
 * filled triangle, all in the graphic's color with zero UVs. Vertices are indexed from
 * currentVertCount, so the ring and the triangle do not depend on each other's vertex counts.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalvaTo.Coaching
{
    /// <summary>
    /// 원형 고리와 가운데 재생 삼각형을 UI 정점으로 직접 그리는 아이콘.
    /// - 고리 = 48분할 사각형(삼각형 2개씩)
    /// - 재생 표시 = 삼각형 1개
    /// </summary>
    public sealed class LessonIcon : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            Vector2 c = r.center;
            // The radius is half the shorter side, so the icon stays inside a non-square rect; a
            // 100x60 rect gives a radius of 30.
            float radius = Mathf.Min(r.width, r.height) * 0.5f;

            // 바깥 고리.
            const int SEG = 48;
            // The ring is 15% of the radius thick; with radius 30 the inner edge sits at 25.5.
            float ringW = radius * 0.15f;
            for (int i = 0; i < SEG; i++)
            {
                float a0 = 2f * Mathf.PI * i / SEG;
                float a1 = 2f * Mathf.PI * (i + 1) / SEG;
                Vector2 d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                Vector2 d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
                // Capturing the count before adding lets both triangles address this quad's four
                // new vertices.
                int v = vh.currentVertCount;
                // (a0,v0)(a1,v1)(a1 안,v2)(a0 안,v3), 두 삼각.
                vh.AddVert((Vector3)(c + d0 * radius), color, Vector2.zero);
                vh.AddVert((Vector3)(c + d1 * radius), color, Vector2.zero);
                vh.AddVert((Vector3)(c + d1 * (radius - ringW)), color, Vector2.zero);
                vh.AddVert((Vector3)(c + d0 * (radius - ringW)), color, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
            }

            // 가운데 재생 삼각형.
            float pr = radius * 0.4f;
            int p = vh.currentVertCount;
            // The triangle points right, with its left edge at -0.55·pr and its tip at +1.05·pr;
            // with radius 30, pr is 12, so x runs from -6.6 to 12.6.
            vh.AddVert((Vector3)(c + new Vector2(-pr * 0.55f, pr)), color, Vector2.zero);
            vh.AddVert((Vector3)(c + new Vector2(-pr * 0.55f, -pr)), color, Vector2.zero);
            vh.AddVert((Vector3)(c + new Vector2(pr * 1.05f, 0f)), color, Vector2.zero);
            vh.AddTriangle(p, p + 1, p + 2);
        }
    }
}
