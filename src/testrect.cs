using UnityEngine;

/// <summary>
/// Debug helper: logs a RectTransform's offsetMin/offsetMax and mirrors them
/// onto helper marker objects.
/// </summary>
public class testrect : MonoBehaviour
{
    public Vector2 start;
    public Vector2 end;
    public GameObject startobj;
    public GameObject endobj;

    private void Start()
    {
        RectTransform component = base.gameObject.GetComponent<RectTransform>();
        start = component.offsetMin;
        end = component.offsetMax;
        // Offsets are the rect's corners relative to its anchors; logging both markers' world x
        // shows where those corners land.
        startobj.transform.localPosition = start;
        endobj.transform.localPosition = end;
        Debug.Log(startobj.transform.position.x.ToString() + " " + endobj.transform.position.x.ToString());
    }
}
