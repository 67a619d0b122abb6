/*
 * Moves and turns this object from the device gyroscope each physics step. Each step adds the user
 * acceleration, scaled by speed and the step time, to the local position. Each axis is clamped to
 * plus or minus its limit, and frozen axes are zeroed. The object is then rotated by the rotation
 * rate. When geometry is set, the resulting roll is written to SwingCurve. Disabling stops the
 * sensors and puts the local pose back at the origin.
 */
using UnityEngine;
using TalvaTo;

public class GyroInput : MonoBehaviour
{
    public float speed = 1f;
    public float axisSpeed = 1f;


    public Vector3 accel = Vector3.zero;
    public Vector3 gravity = Vector3.zero;

    public float limitX = 1f;
    public float limitY = 1f;
    public float limitZ = 1f;

    public ClubGeometry geometry;
    public SwingInfo swingInfo;

    public bool freezeX = false;
    public bool freezeY = false;
    public bool freezeZ = false;

    void OnEnable()
    {
        Input.gyro.enabled = true;
        Input.compass.enabled = true;
    }

    void OnDisable()
    {
        Input.gyro.enabled = false;
        Input.compass.enabled = false;
        transform.localRotation = Quaternion.identity;
        transform.localPosition = Vector3.zero;
    }

    void FixedUpdate()
    {
        accel = Input.gyro.userAcceleration;
        gravity = Input.gyro.gravity;

        Vector3 dir = Input.gyro.userAcceleration * Time.fixedDeltaTime * speed;
        Vector3 pos = transform.localPosition;

        // Each branch trims the step so the axis lands exactly on the limit. For example, with
        // limitX 1, pos.x 0.9 and dir.x 0.3, the step is cut by 0.2 to 0.1.
        if (limitX < pos.x + dir.x)
        {
            dir.x -= pos.x + dir.x - limitX;
        }
        else if (pos.x + dir.x < -limitX)
        {
            dir.x = -pos.x -limitX;
        }

        if (limitY < pos.y + dir.y)
        {
            dir.y -= pos.y + dir.y - limitY;
        }
        else if (pos.y + dir.y < -limitY)
        {
            dir.y = -pos.y - limitY;
        }

        if (limitZ < pos.z + dir.z)
        {
            dir.z -= pos.z + dir.z - limitZ;
        }
        else if (pos.z + dir.z < -limitZ)
        {
            dir.z = -pos.z - limitZ;
        }

        // Freezing runs after clamping, so a frozen axis never moves, even when it is outside its
        // limit.
        if(freezeX)
        {
            dir.x = 0;
        }
        if (freezeY)
        {
            dir.y = 0;
        }
        if(freezeZ)
        {
            dir.z = 0;
        }

        transform.localPosition += dir;

        Vector3 rot = axisSpeed * Input.gyro.rotationRate;
        // The gyroscope's z rate is negated before rotating.
        transform.Rotate(rot.x, rot.y, -rot.z);

        if(geometry != null)
         {
            // Local euler z lies in 0 to 360, and this maps it to a signed roll. For example, z of
            // 30 gives -30, and z of 330 gives 30.
            if(transform.localEulerAngles.z < 180)
                SwingCurve.instance.rollAngle = -transform.localEulerAngles.z;
            else
                SwingCurve.instance.rollAngle = 360 - transform.localEulerAngles.z;
         }
        
    }
}
