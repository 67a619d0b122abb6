using UnityEngine;

/// <summary>
/// Copies only localPosition, so the two objects line up only when they share the same parent
/// space.
/// </summary>
public class SyncPosition : MonoBehaviour
{
    [SerializeField]
    private Transform target;


    // Update is called once per frame
    void Update()
    {
        if(target != null)
        {
            this.transform.localPosition = target.localPosition;
        }
    }
}
