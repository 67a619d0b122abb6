/*
 * Spins this object about its local y axis at DegPerSec degrees per second.
 */
using UnityEngine;

public class SimpleRotate : MonoBehaviour
{
    public float DegPerSec = 90f;

    void Update()
    {
        this.gameObject.transform.Rotate(new Vector3(0, DegPerSec * Time.deltaTime, 0));
    }
}
