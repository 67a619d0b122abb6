using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A UI line through points (in this graphic's local space, the anchored positions of the
/// minimap markers or the height graph): one quad of width thickness per segment, built in
/// OnPopulateMesh. Callers fill points directly (Clear, Add), so the line redraws itself once a
/// frame when the points differ from the ones last drawn.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public class UiLineRenderer : MaskableGraphic
{
    public List<Vector2> points = new List<Vector2>();
    public float thickness = 2f;

    private readonly List<Vector2> drawnPoints = new List<Vector2>();
    private float drawnThickness;

    private void LateUpdate()
    {
        if (Changed())
            SetVerticesDirty();
    }

    private bool Changed()
    {
        if (drawnThickness != thickness || drawnPoints.Count != points.Count)
            return true;
        for (int i = 0; i < points.Count; i++)
        {
            if (drawnPoints[i] != points[i])
                return true;
        }
        return false;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        drawnPoints.Clear();
        drawnPoints.AddRange(points);
        drawnThickness = thickness;

        Color32 c = color;
        float half = thickness * 0.5f;
        for (int i = 1; i < points.Count; i++)
        {
            Vector2 a = points[i - 1];
            Vector2 b = points[i];
            Vector2 dir = b - a;
            if (dir.sqrMagnitude <= 0f)
                continue;
            // 선분에 수직인 방향으로 두께의 절반씩
            Vector2 n = new Vector2(-dir.y, dir.x).normalized * half;

            int start = vh.currentVertCount;
            vh.AddVert(a - n, c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(a + n, c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(b + n, c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(b - n, c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }
    }
}
