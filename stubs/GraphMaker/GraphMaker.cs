// Stand-in for Graph Maker (asset-store package): an axis graph with its two axes and line series, and the node/link
// types of its path finding. Plain: nothing is drawn; the graph keeps the axis ranges and each series' points.
using System.Collections.Generic;
using UnityEngine;

public class WMG_List<T> : List<T>
{
    public void SetList(IEnumerable<T> values)
    {
        // Copies the values, so the caller's list stays its own.
        var copy = new List<T>(values);
        Clear();
        AddRange(copy);
    }
}

public class WMG_Series : MonoBehaviour
{
    public string seriesName = "";
    public float pointWidthHeight = 5f;
    public Color pointColor = Color.white;
    public Color lineColor = Color.white;
    public bool UseXDistBetweenToSpace;
    public bool AutoUpdateXDistBetween;
    public WMG_List<Vector2> pointValues = new WMG_List<Vector2>();
}

public class WMG_Axis
{
    public float AxisLinePadding;
    public bool hideTicks;
    public bool hideLabels;
    public float AxisMinValue;
    public float AxisMaxValue = 100f;
    public int AxisNumTicks = 5;
    public GameObject AxisLine;
    public GameObject AxisArrowUR;

    public WMG_Axis(Transform graph, string name)
    {
        AxisLine = new GameObject(name + "Line");
        AxisLine.transform.SetParent(graph, false);
        AxisArrowUR = new GameObject(name + "ArrowUR");
        AxisArrowUR.transform.SetParent(graph, false);
    }
}

public class WMG_Axis_Graph : MonoBehaviour
{
    public Vector2 paddingLeftRight;
    public Vector2 paddingTopBottom;
    public List<WMG_Series> lineSeries = new List<WMG_Series>();
    WMG_Axis _xAxis, _yAxis;

    public WMG_Axis xAxis => _xAxis ?? (_xAxis = new WMG_Axis(transform, "XAxis"));
    public WMG_Axis yAxis => _yAxis ?? (_yAxis = new WMG_Axis(transform, "YAxis"));

    public WMG_Series addSeries()
    {
        var go = new GameObject("Series" + (lineSeries.Count + 1));
        go.transform.SetParent(transform, false);
        var s = go.AddComponent<WMG_Series>();
        lineSeries.Add(s);
        return s;
    }
}

// Path-finding graph parts: only named by IWMG_Path_Finding.
public class WMG_Node : MonoBehaviour
{
}

public class WMG_Link : MonoBehaviour
{
}
