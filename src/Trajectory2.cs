/*
 * Computes the launch velocity that carries a body from shootPoint to HitPoint in exactly
 * flightTime seconds under Physics.gravity. It then draws that arc with the LineRenderer, shows
 * the cursor just above the target and turns this object to face the launch direction.
 * LaunchProjectile is the entry point and relies on Start having sized the line.
 */
using UnityEngine;

public class Trajectory2 : MonoBehaviour
{
    public GameObject cursor;
    public Transform shootPoint;
    public LayerMask layer;
    public LineRenderer lineVisual;
    public Transform HitPoint;

    Camera cam;

    public int lineSegment = 10;
    public float flightTime = 1f;

    private void Start()
    {
        cam = Camera.main;
        // One point per segment plus a final endpoint. For example, 10 segments need 11 positions.
        lineVisual.positionCount = lineSegment + 1;

    }

    private void OnDisable()
    {
        // Setting the count to 0 drops the old points. Restoring the full count lets the next
        // LaunchProjectile write every index again.
        lineVisual.positionCount = 0;
        lineVisual.positionCount = lineSegment + 1;
    }
    void Update()
    {

    }

    public void LaunchProjectile()
    {
        cursor.SetActive(true);
        cursor.transform.position = HitPoint.position + Vector3.up * 0.5f;

        Vector3 vo = CalculateVelocty(HitPoint.position, shootPoint.position, flightTime);

        Visualize(vo, cursor.transform.position);

        transform.rotation = Quaternion.LookRotation(vo);
    }

    void Visualize(Vector3 vo, Vector3 finalPos)
    {
        for (int i = 0; i < lineSegment; i++)
        {
            // Samples times from 0 up to (lineSegment-1)/lineSegment of flightTime. For example,
            // 10 segments over 1 s gives 0, 0.1, ... 0.9.
            Vector3 pos = CalculatePosInTime(vo, (i / (float)lineSegment) * flightTime);
            lineVisual.SetPosition(i, pos);
        }
        // The last point is the cursor position, 0.5 units above HitPoint, not the computed
        // landing point.
        lineVisual.SetPosition(lineSegment, finalPos);
    }

    Vector3 CalculateVelocty(Vector3 target, Vector3 origin, float time)
    {
        Vector3 distance = target - origin;
        Vector3 distanceXZ = distance;
        distanceXZ.y = 0f;

        float sY = distance.y;
        float sXZ = distanceXZ.magnitude;

        float Vxz = sXZ / time;
        // Vy = sY/t + ½·g·t. For example, sY = 0, t = 1 and g = 9.81 gives 4.905, so the body
        // rises and comes back to its starting height at t.
        float Vy = sY / time + 0.5f * Mathf.Abs(Physics.gravity.y) * time;

        Vector3 result = distanceXZ.normalized;
        result *= Vxz;
        result.y = Vy;

        return result;
    }
    Vector3 CalculatePosInTime(Vector3 vo, float time)
    {
        Vector3 Vxz = vo;
        Vxz.y = 0f;

        Vector3 result = shootPoint.position + vo * time;
        // The x and z values come from straight-line motion, and y is replaced by the gravity
        // formula with the same constant as CalculateVelocty.
        float sY = (-0.5f * Mathf.Abs(Physics.gravity.y) * (time * time)) + (vo.y * time) + shootPoint.position.y;

        result.y = sY;



        return result;
    }


}
