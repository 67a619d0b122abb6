/*
 * Moves the main camera to the preset point nearest a spot ahead of the target, then aims it at
 * the target.
 */
using UnityEngine;

public class CameraPositions : MonoBehaviour
{
    public Transform[] cameras;
    public GameObject mainCamera;
    public GameObject target;

    Vector3 selected;

    public void FindCamera()
    {
        // target이 없거나 파괴됐으면 중단
        if (target == null) return;

        Transform obj = target.transform;

        float nearestDistance = 300f;

        Vector3 dir = target.transform.position - mainCamera.transform.position;
        dir = new Vector3(dir.x, 0f, dir.z);
        dir = dir.normalized;

        // Example: camera at (0,0,0) and target at (0,5,10) give dir (0,0,1), so the estimated
        // point is (0,5,45).
        Vector3 estimatedHitPoint = obj.position + dir * 35.0f;

        for (int i = 0; i < cameras.Length; i++)
        {
            // Distance from each camera to the estimated hit point
            float dist = Vector3.Distance(estimatedHitPoint, cameras[i].position);
            // Presets 300 or more away are never picked; if none qualify, selected keeps its
            // previous value, which is the zero vector on the first call.
            if (dist < nearestDistance)
            {
                nearestDistance = dist;
                selected = cameras[i].position;
            }

        }

		mainCamera.transform.position = selected;
         mainCamera.transform.LookAt(obj.position);
    }
}
