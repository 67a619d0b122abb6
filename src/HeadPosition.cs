/*
 * Each frame, places this object at the negated local position of target plus offset, turned by
 * its own local rotation.
 */
using UnityEngine;

public class HeadPosition : MonoBehaviour
{
    public GameObject target;
    public Vector3 offset = Vector3.zero;
    void Update()
    {
        if(target != null)
        {
            Vector3 dir = -target.transform.localPosition;
            transform.localPosition = transform.localRotation * (offset + dir);
        }
    }
}
