/*
 * Circles this object around a point offset above a target at Speed degrees per second while
 * facing that point. Orbiting stays off until SetTransform is called. A new target puts the object
 * distance units along positive z from the point.
 */
using UnityEngine;

public class OrbitViewer : MonoBehaviour
{
    public Transform Target;
    public Vector3 Offset = Vector3.up;
    public float distance = 3.0f;
    public float Speed = 20.0f;
    Vector3 TargetPos = Vector3.zero;
    public bool OrbitEnabled = false;
    public void SetTransform(Transform t)
    {
        OrbitEnabled = true;
        if(t == Target)
            return;
        Target = t;
        TargetPos = t.position + Offset;
        this.gameObject.transform.position = TargetPos - new Vector3(0, 0, -distance);
    }
    void Update()
    {
        if(!OrbitEnabled)
            return;
        // A zero point means none is cached yet, so a target assigned in the inspector is placed
        // on the first enabled frame.
        if ( TargetPos == Vector3.zero && Target != null)
        {
            TargetPos = Target.position + Offset;
            this.gameObject.transform.position = TargetPos - new Vector3(0, 0, -distance);
        }
        this.gameObject.transform.RotateAround(TargetPos, Vector3.up, Speed * Time.deltaTime);
        this.gameObject.transform.LookAt(TargetPos);
    }
}
