/*
 * Rebuilds a line graph of club speed over a swing. It destroys existing child graphs,
 * instantiates a fresh graph under this object, reads the velocity curve from a SwingCurve object
 * found in the scene, and plots one point per curve key. The axes span 0 to the swing's total time
 * and 0 to the top speed plus 10, with ticks, labels and axis lines hidden.
 */
using TalvaTo;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MakeGraph : MonoBehaviour
{
    public GameObject emptyGraph;
    public GameObject recentGraph;

    public WMG_Axis_Graph graph;
    public WMG_Series series1;
    public List<Vector2> series1Data;
    /// <summary>
    /// Channels are divided by 255, giving roughly (0.008, 1, 0.098, 1), a bright opaque green.
    /// </summary>
    public Color graphColor = new Color(2, 255, 25, 255) / 255;

    public List<Vector2> series2Data;

    public Sprite backGroundImage;
    public AnimationCurve test;
    private Vector2 TempVector = new Vector2(0f, 0f);

    private float maxSpeed;
    private float maxTopSpeed;
    private float maxSpeedTime;
    private float maxTopSpeedTime;

    private SwingCurve swingCurve;

    private float _speed, _totalTime;

    public void MakePointValues()
    {
        StartCoroutine(MakePointValues_coru());
    }

    private Transform tmpchild;
    int childcount;

    IEnumerator MakePointValues_coru()
    {
        while (true)
        {
            childcount = transform.childCount;
            Debug.Log(childcount);
            if (childcount == 0)
            {
                break;
            }
            // Destroy takes effect at the end of the frame, so the yield lets childCount drop
            // before the next check.
            Destroy(transform.GetChild(0).gameObject);
            yield return null;
        }
        ClearList();
        GameObject graph_game = Instantiate(emptyGraph);
        graph_game.transform.localPosition = Vector3.zero;

        swingCurve = FindRealScene.FindObjectToRealScene("SwingCurve").GetComponent<SwingCurve>();

        test = swingCurve.clubVelocities;

        // worldPositionStays false keeps the prefab's local layout under this parent.
        graph_game.transform.SetParent(transform, false);

        graph = graph_game.GetComponent<WMG_Axis_Graph>();
        series1 = graph.addSeries();
        maxSpeed = 0f;

        series1.seriesName = "Club Velocity";
        series1.pointWidthHeight = 1.7f;

        series1.pointColor = graphColor;
        series1.lineColor = graphColor;
        graph.paddingLeftRight = new Vector2(2.0f, 0.0f);
        graph.paddingTopBottom = new Vector2(5.0f, 3.0f);
        graph.yAxis.AxisLinePadding = 5f;
        graph.yAxis.hideTicks = true;
        graph.yAxis.hideLabels = true;

        graph.xAxis.AxisLinePadding = 5f;
        graph.xAxis.hideTicks = true;
        graph.xAxis.hideLabels = true;

        _totalTime = swingCurve.totalTime;

        // Each key's time and value become one point; Vector2 is a struct, so reusing TempVector
        // still adds distinct points, and maxSpeed tracks the largest value, never going below 0.
        for (int i = 0; i < swingCurve.clubVelocities.length; i++) // find maxSpeed
        {
            _speed = swingCurve.clubVelocities[i].value;
            maxSpeed = maxSpeed > _speed ? maxSpeed : _speed;
            TempVector.x = swingCurve.clubVelocities[i].time;
            TempVector.y = _speed;
            series1Data.Add(TempVector);
        }

        if (series1Data != null)
        {
            // series2Data becomes the same list as series1Data, so later ClearList calls empty one
            // list twice.
            series2Data = series1Data;
            graph.xAxis.AxisMinValue = 0f;
            graph.xAxis.AxisMaxValue = _totalTime;
            graph.xAxis.AxisNumTicks = 2;
            graph.yAxis.AxisMinValue = 0f;
            // A top speed of 42 gives a y range of 0 to 52, leaving headroom above the peak.
            graph.yAxis.AxisMaxValue = maxSpeed + 10f;
            graph.yAxis.AxisNumTicks = 2;
            graph.xAxis.AxisLine.gameObject.SetActive(false);
            graph.xAxis.AxisArrowUR.gameObject.SetActive(false);
            graph.yAxis.AxisLine.gameObject.SetActive(false);
            graph.yAxis.AxisArrowUR.gameObject.SetActive(false);
            series1.UseXDistBetweenToSpace = true;
            series1.AutoUpdateXDistBetween = true;
            series1.pointValues.SetList(series2Data);
        }
        
    }

    public void ClearList()
    {
        series1Data.Clear();
        series2Data.Clear();
    }
}
