/*
 * Builds a terrain height profile between tee and hole for a UI line graph. MakeHeightGraph takes
 * the tee from this object's parent and the hole from the Holecup object in PlayMaker globals. It
 * raycasts down onto the Ground layer at evenly spaced points on the straight line between them
 * and averages the hit heights. It then plots each height's offset from that average, scaled by
 * height, as points across the graph's width.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class FieldCheck : MonoBehaviour
{
    public Transform TeePoint;
    public Transform HolePoint;

    public UiLineRenderer LineRenderer;
    public RectTransform Graph;
    public RectTransform Point;

    public void MakeHeightGraph()
    {
        LineRenderer.points.Clear();
        TeePoint = this.transform.parent;
        HolePoint = PlayMakerGlobals.Instance.Variables.FindFsmGameObject("Holecup").Value.transform;

        Vector3 scanPoint = TeePoint.position;

        int layer = 1 << LayerMask.NameToLayer("Ground");
        heights = new List<float>();

        for (float scan = -Graph.rect.width / 2; scan < Graph.rect.width / 2; scan += Graph.rect.width / interval)
        {
            RaycastHit hit;
            if (Physics.Raycast(scanPoint, Vector3.down, out hit, 1000f, layer))
            {
                Vector2 pos = new Vector2();
                pos.y = (hit.point.y - teeHeight) * height;
                heights.Add(hit.point.y);
            }

            // Each step covers 1/interval of the whole distance from tee to hole, so steps are
            // even; with interval 10 each covers 10%.
            scanPoint = Vector3.Lerp(TeePoint.position, HolePoint.position, (scan + Graph.rect.width / 2) / Graph.rect.width + 1 / interval);
        }

        // This average, not the tee's own height, becomes the zero line of the plotted graph.
        teeHeight = heights.Average();
        
        var enumerator = heights.GetEnumerator();
        enumerator.MoveNext();
        float lastHeight = 0f;
        for (float scan = -Graph.rect.width / 2; scan < Graph.rect.width / 2 - Graph.rect.width / interval * 2; scan += Graph.rect.width / interval)
        {
            Vector2 pos = new Vector2();
            pos.x = scan;

            // A scaled offset of 50 or more reuses the previous plotted height, so one far-off hit
            // does not spike the line. Before any sample is accepted, that height is 0.
            if (Mathf.Abs((enumerator.Current - teeHeight) * height) < 50)
            {
                pos.y = (enumerator.Current - teeHeight) * height;
                lastHeight = pos.y;
            }
            else
            {
                pos.y = lastHeight;
            }
            
            Point.anchoredPosition = pos;

            LineRenderer.points.Add(Point.anchoredPosition);

            enumerator.MoveNext();
        }
    }

    public float height, interval;
    private float teeHeight;
    List<float> heights;
}
