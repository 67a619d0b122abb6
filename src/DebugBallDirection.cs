/*
 * Measures where a ball's end position lies relative to a start point and turns that into a
 * shot-shape label. Start fixes the start point. CalculateDeviation then projects the start-to-end
 * vector onto the shot line given by pathAngle, storing the distance along it, the sideways offset
 * and their ratio. CheckDirection reads those fields, plus xLeft and xRight, to set direction.
 * CalculateDeviation has to run before CheckDirection, because the ratio and offset it leaves are
 * the inputs of the classification.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugBallDirection : MonoBehaviour
{
    // Transform of the initial position
    public Transform fieldPlay;

    // Transform of the end position
    public Transform ball;

    private Vector3 startPosition;
    public float pathAngle;  // 음수면 우측으로 날아감
    public float straightDistance;  // 직선 거리

    public float lateralDeviation;  // 좌우 편차
    public float lateralRatio;

    public float centerDeviation;  // 공의 좌우 편차
    public Text debugText;
    public Vector3 endPosition;

    public float xLeft;
    public float xRight;

    public float pushpullPath;
    public float HookSliceRatio;

    public float centerBase;
    public string faceDirection;
    public string pathDirection;

    public string direction;
    void Start()
    {
        // The start point is captured once here, so moving fieldPlay later does not move it;
        // without fieldPlay the world origin is used.
        if (fieldPlay != null)
        {
            startPosition = fieldPlay.position;
        }
        else
        {
            startPosition = Vector3.zero;
        }
    }

    public void CalculateDeviation()
    {

        // 시작점과 끝점 간의 방향 벡터
        Vector3 direction = endPosition - startPosition;

        // Calculate the angle in radians
        float ballAngle = -pathAngle * Mathf.Deg2Rad; // pathAngle is in degrees

        // Distance along the unit vector (sin p, 0, cos p), where p is pathAngle in radians; for
        // pathAngle 0 and an end 10 ahead and 3 to the right, this is 10.
        straightDistance = Mathf.Cos(-ballAngle) * direction.z + Mathf.Sin(-ballAngle) * direction.x;

        if (Mathf.Abs(straightDistance) < 0.0001f) { straightDistance = 0f; }

        // Its x is the component across the shot line: with pathAngle 0 it is just the x offset (3
        // in the example above), and sizes under 0.0001 are snapped to 0 below.
        Vector3 rotatedDirection = new Vector3
        (
            Mathf.Cos(-ballAngle) * (endPosition.x - startPosition.x) - Mathf.Sin(-ballAngle) * (endPosition.z - startPosition.z),
            0,
            Mathf.Sin(-ballAngle) * (endPosition.x - startPosition.x) + Mathf.Cos(-ballAngle) * (endPosition.z - startPosition.z)
        );

        lateralDeviation = rotatedDirection.x;

        if (Mathf.Abs(lateralDeviation) < 0.0001f) { lateralDeviation = 0f; }

        // Sideways offset as a percentage of forward distance, e.g. 3 across over 10 ahead gives
        // 30; the 0.0001 floor keeps a zero forward distance from dividing by zero.
        lateralRatio = Mathf.Abs(lateralDeviation) / Mathf.Max(Mathf.Abs(straightDistance), 0.0001f) * 100f;
    }

    public void centerDeviationCalc()
    {
        // With angle 0 the rotation is the identity, so centerDeviation is simply the end's x
        // offset from the start, whatever pathAngle is.
        Vector3 rotatedDirection = new Vector3
        (
            Mathf.Cos(0) * (endPosition.x - startPosition.x) - Mathf.Sin(0) * (endPosition.z - startPosition.z),
            0,
            Mathf.Sin(0) * (endPosition.x - startPosition.x) + Mathf.Cos(0) * (endPosition.z - startPosition.z)
        );

        centerDeviation = rotatedDirection.x;

        if (Mathf.Abs(centerDeviation) < 0.0001f) { centerDeviation = 0f; }
    }

    public void CheckDirection()
    {
        centerDeviationCalc();

        // Outside the pushpullPath band, and when lateralRatio is exactly 10, no branch runs and
        // direction keeps its previous value.
        if (Mathf.Abs(pathAngle) < pushpullPath)
        {
            if (lateralRatio < 10f)
            {
                if (pathAngle > 0f) //우방향으로 치는 사람
                {
                    // Compares the right spread with a third of the mirrored left spread; with
                    // xLeft -6 the limit is 2, so xRight 1 gives Draw.
                    if (xRight < xLeft * -1 / 3f)
                    {
                        direction = "Draw";
                    }
                    else
                    {
                        direction = "Straight";
                    }
                }
                else
                {
                    if (xLeft * -1 < xRight / 3f)
                    {
                        direction = "Fade";
                    }
                }
                

            }
            

            else if (lateralRatio > 10f)
            {
                if (pathAngle > 0f) //우방향으로 치는 사람
                {
                    if (lateralDeviation > 0)
                    {
                        direction = "Slice";
                    }

                    else
                    {
                        if (xRight < xLeft * -1 / 6.5)
                        {
                            direction = "Hook";
                        }
                        else
                        {
                            direction = "Draw";
                        }
                    }

                }
                else
                {
                    if (lateralDeviation < 0)
                    {
                        direction = "Hook";
                    }

                    else
                    {
                        if (xLeft * -1 < xRight / 6.5)
                        {
                            direction = "Slice";
                        }
                        else
                        {
                            direction = "Fade";
                        }
                        
                    }

                }

            }
        }
    }
}
