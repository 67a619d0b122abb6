/*
 * Static raycast helpers decide, on each simulation step, whether the ball is flying, bouncing or
 * rolling. Collision picks the branch: a ball not in the rolling state goes to Flying, and a
 * ground contact found there goes to Bouncing, which either relaunches the ball through HitAgain
 * or switches it to rolling. A rolling ball goes to Rolling. The methods share the static hitInfo,
 * and several of them read the hit left by an earlier cast, so the order of calls matters. An
 * enabled instance publishes its serialized camera and cup tags into the static fields.
 */
using UnityEngine;

public class BallisticsCollision : MonoBehaviour
{
    [SerializeField]
    private string camera;

    [SerializeField]
    private string cup;

    public static string cameraTag;

    public static string cupTag;

    /// <summary>
    /// Last raycast result: written by each cast here and read by the properties, CheckCamera and
    /// Rolling's slope step.
    /// </summary>
    private static RaycastHit hitInfo;

    public delegate void DragFunction(float drag, float slopeX, float slopeY, float dt);
    
    private void OnEnable()
    {
        cameraTag = camera;
        cupTag = cup;
    }

    public static string HitInfo
    {
        get
        {
            return hitInfo.ToString();
        }
    }

    public static string hitTag
    {
        get
        {
            return hitInfo.transform.tag;
        }
    }

    public static Vector3 normal
    {
        get
        {
            return hitInfo.normal;
        }
    }

    public static bool FindCoefficientTag(Vector3 checkPos, out string tag, out Vector3 result)
    {
        // The out values come from the hit; the return value tells whether the ray struck
        // anything.
        bool result2 = Physics.Raycast(checkPos, Vector3.down, out hitInfo);
        tag = hitInfo.transform.tag;
        result = hitInfo.point;

        return result2;
    }

    public static bool Flying(Vector3 origin, Vector3 speed, out Vector3 result, out Vector3 normal)
    {
        // Casts down from origin plus the offset, i.e. from just below the ball. A hit means there
        // is still ground beneath, so the ball keeps flying, and result is origin unchanged.
        bool result2 = Physics.Raycast(origin + speed, Vector3.down, out hitInfo);
        result = origin;
        // On a miss the ball has reached the ground, so the bounce takes the surface's normal
        // from a cast down from above it.
        if (!result2) Physics.Raycast(new Vector3(origin.x, 1000.0f, origin.z), Vector3.down, out hitInfo);
        normal = hitInfo.normal;

        return result2;
    }

    public static bool CheckCamera(Vector3 checkPos, Vector3 offset, out Vector3 result)
    {
        result = checkPos;
        // Acts only when the last hit was tagged cameraTag. The new cast starts 0.1 below the
        // point shifted by offset, and its hit is raised back by offset.
        if (hitInfo.transform != null)
        {
            if (hitInfo.transform.tag == cameraTag)
            {
                checkPos += offset;
                checkPos.y -= 0.1f;
                if (Physics.Raycast(checkPos, Vector3.down, out hitInfo))
                {
                    result = hitInfo.point;
                    result -= offset;
                    return true;
                }
                return false;
            }
            return false;
        }
        return false;
    }

    public static bool Rolling(Vector3 pos, Vector3 dir, Vector3 offset, float shootDirection, float velocity, float deltaTime, float drag, DragFunction func, out Vector3 result, out Vector3 normal)
    {
        Quaternion currentDirectionQuaternion = Quaternion.Euler(0.0f, 0.0f, shootDirection);

        // Slopes come from the last hit's normal with its components reordered. On flat ground the
        // normal points straight up, both reordered vectors point along forward, and both slopes
        // are 0°.
        Vector3 temp = hitInfo.normal;
        temp = new Vector3(temp.z, temp.x, temp.y);
        Vector3 temp2 = hitInfo.normal;
        temp2 = new Vector3(temp2.z, temp2.x, temp2.y);
        Vector3 resultNormal = currentDirectionQuaternion * dir;
        Vector3 resultNormal2 = currentDirectionQuaternion * dir;
        temp.y = 0.0f;
        resultNormal.y = 0.0f;

        temp2.x = 0.0f;
        resultNormal2.x = 0.0f;

        float slopeX = Vector3.Angle(temp, Vector3.forward);
        // A slope is made negative when its vector points more than 90° away from the roll
        // direction, rotated by shootDirection about z.
        if (90.0f < Vector3.Angle(temp, resultNormal))
            slopeX = -slopeX;

        float slopeY = Vector3.Angle(temp2, Vector3.forward);
        if (90.0f < Vector3.Angle(temp2, resultNormal2))
            slopeY = -slopeY;

        result = pos;
        result -= offset;

        float dirX = dir.x;
        float dirY = dir.y;
        float dirZ = dir.z;
        dir.z = dirX;
        dir.y = dirZ;
        dir.x = dirY;

        // Snaps the ball onto the ground below it, cast from height 1000, and lifts it by the
        // offset.
        pos.y = 1000.0f;
        bool ground = Physics.Raycast(pos, Vector3.down, out hitInfo);
        normal = hitInfo.normal;
        // With no ground below, the roll ends where the ball has got to.
        if (!ground)
            return false;
        result = hitInfo.point;
        result -= offset;

        CheckCamera(result, offset, out result);

        // On each axis the value is GRAVITY times (drag·cos slope − sin slope); on flat ground
        // both come to GRAVITY·drag.
        float gAccForceXdeg = Ball.GRAVITY * ((drag * Mathf.Cos(Ball.deg2Rad(Mathf.Abs(slopeX)))) - Mathf.Sin(Ball.deg2Rad(Mathf.Abs(slopeX))));
        float gAccForceYdeg = Ball.GRAVITY * ((drag * Mathf.Cos(Ball.deg2Rad(Mathf.Abs(slopeY)))) - Mathf.Sin(Ball.deg2Rad(Mathf.Abs(slopeY))));

        // Rolling continues only while this magnitude stays below velocity / deltaTime; for
        // example, velocity 0.1 at 0.02 s gives 5. While it continues, the drag callback slows the
        // spin, and the roll ends if the surface hit carries the cup tag.
        if (Mathf.Sqrt((gAccForceXdeg * gAccForceXdeg) + (gAccForceYdeg * gAccForceYdeg)) < velocity / deltaTime)
        {
            func(drag, slopeX, slopeY, deltaTime);

            return hitInfo.transform != null && hitInfo.transform.tag != cupTag;
        }
        else
        {
            return false;
        }
    }

    public static bool Bouncing(Ball ball, Vector3 pos, Vector3 groundPosition, Vector3 normal, Vector3 offset, Vector3 prePosition, Vector3 preCurrPos, float shootDirection, float cor, float deltaTime ,out Vector3 result, out Vector3 currPos)
    {
        result = prePosition;
        currPos = preCurrPos;

        Quaternion currentDirectionQuaternion = Quaternion.Euler(0.0f, shootDirection, 0.0f);
        normal = currentDirectionQuaternion * normal;

        // The ball bounces while KineticEnergy / deltaTime² exceeds its Gravity value; otherwise
        // it starts rolling.
        if (ball.Gravity < ball.KineticEnergy / (deltaTime * deltaTime))
        {
            // Hit?
            ball.setMotionStatus(Ball.MOTION_STATUS.MOVED_AFTER_STOP);
            ball.initMotion();
            ball.HitAgain(normal, cor, deltaTime);

            // The landing point becomes both the new position and the origin for the next flight,
            // so later trajectory offsets start there.
            groundPosition -= offset;

            result = groundPosition;
            currPos = result;
        }
        else
        {
            ball.setMotionStatus(Ball.MOTION_STATUS.ROLLING);

            // On the switch to rolling, both spins are scaled by cor; for example, 3000 rpm at cor
            // 0.5 becomes 1500.
            ball.YRPM = (ball.YRPM * cor);
            ball.setZRPM(ball.getZRPM() * cor);
        }

        // Returns true in both cases, so a ground contact never ends the shot; only Rolling can.
        return true;
    }

    public static bool Collision(Ball ball, Vector3 nextPosition, Vector3 groundPosition, Vector3 offset, Vector3 currPos, Vector3 prePosition, Vector3 preCurrPos, float shootDirection, float cor, float drag, float deltaTime ,out Vector3 result, out Vector3 normal, out Vector3 resultCurrPos)
    {
        resultCurrPos = currPos;
        if (ball.getMotionStatus() != Ball.MOTION_STATUS.ROLLING)
        {
            if (Flying(nextPosition, offset, out result, out normal))
            {
                return true;
            }
            else
            {
                return Bouncing(ball, nextPosition, groundPosition, normal, offset, prePosition, preCurrPos, shootDirection, cor, deltaTime, out result, out resultCurrPos);
            }
        }
        else
        {
            return Rolling(nextPosition, ball.currentRotateDirection, offset, shootDirection, ball.currentRotateVelocity, deltaTime, drag, ball.subtractspinfromdrag, out result, out normal);
        }
    }
}
