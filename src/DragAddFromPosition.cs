/*
 * Sets the Rigidbody's linear and angular damping each frame to dragAdd times one measure chosen
 * by calculateType: the current distance to target, the time elapsed, or the distance travelled
 * since enable. The distance-to-target mode recomputes damping from scratch each frame, while the
 * other two keep growing with their measure. Nothing happens while target or the Rigidbody is
 * missing or dragAdd is 0, whatever the mode.
 */
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

public class DragAddFromPosition : MonoBehaviour {

    [System.Serializable]
    public enum CalculateType
    {
        DistanceToTarget,
        Time,
        DistanceToMove,
    }

    [SerializeField]
    private GameObject target;

    [SerializeField]
    private Rigidbody rigidBody;

    [SerializeField]
    private float dragAdd;

    [SerializeField]
    private CalculateType calculateType = CalculateType.DistanceToMove;

    private Vector3 prePosition = Vector3.zero;

    private float moveDistance = 0.0f;

    // Use this for initialization
    void Awake ()
    {
        // Replaces any value set in the Inspector with the Rigidbody on this object.
        rigidBody = GetComponent<Rigidbody>();
    }

    private void OnEnable()
    {

        // Restarts the distance measure from the current position on each enable.
        prePosition = transform.position;
        moveDistance = 0.0f;
    }

    // Update is called once per frame
    void Update () 
    {
        if (target == null || rigidBody == null || dragAdd == 0.0f)
        {
            return;
        }

        switch (calculateType)
        {
            case CalculateType.DistanceToTarget:
                {
                    Vector3 normal = target.transform.position - transform.position;
                    float magnitude = normal.magnitude;
                    // For example, 10 units from target with dragAdd 0.2 gives damping 2.
                    rigidBody.linearDamping = (magnitude * dragAdd);
                    rigidBody.angularDamping = (magnitude * dragAdd);
                }
                break;
            case CalculateType.Time:
                {
                    // Accumulates without bound; for example, dragAdd 0.5 adds 1 after 2 seconds.
                    rigidBody.linearDamping += (Time.deltaTime * dragAdd);
                    rigidBody.angularDamping += (Time.deltaTime * dragAdd);
                }
                break;
            case CalculateType.DistanceToMove:
                {

                    float delta = (transform.position - prePosition).magnitude;
                    // Small steps are not lost: the baseline stays put until the gap reaches 0.1,
                    // so three frames of 0.04 add 0.12 at once. A gap of 100 or more is not added
                    // and leaves the baseline where it was.
                    if (0.1f <= delta && delta < 100.0f)
                    {
                        moveDistance += delta;
                        prePosition = transform.position;
                    }

                    rigidBody.linearDamping = (moveDistance * dragAdd);
                    rigidBody.angularDamping = (moveDistance * dragAdd);
                }
                break;
            default:
                {
                }
                break;
        }
    }
}
