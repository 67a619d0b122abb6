/*
 * Each frame tilts this object about X by an angle derived from the Club-tagged object's shaft
 * length.
 */
using UnityEngine;
using UnityEngine.UI;

public class GripAngle : MonoBehaviour
{
    private float height = 0.7f;

    public float angle;
    public Vector3 size;

    void Update()
    {
        // Needs an object tagged Club whose first child has a MeshFilter.
        GameObject ClubHead2 = GameObject.FindGameObjectWithTag("Club");

        Mesh mesh = ClubHead2.transform.GetChild(0).GetComponent<MeshFilter>().mesh;        
        Bounds bounds = mesh.bounds;

        // The bounds size is shaft size. (length scaled by the club's local scale)
        Vector3 lossyScale = ClubHead2.transform.localScale;

        size = bounds.size;
        size.z *= lossyScale.z;
        

        // Arc-cosine of 0.7 over the scaled length: a 1 m shaft gives about 45.6 degrees. Lengths
        // under 0.7 have no defined angle.
        angle = Mathf.Acos(height / size.z);
        
        angle = angle * 180 / (Mathf.PI);

        Quaternion localrot = transform.localRotation;
        localrot = Quaternion.Euler(-angle, localrot.eulerAngles.y, localrot.eulerAngles.z);
        transform.localRotation = localrot;
    }
}
