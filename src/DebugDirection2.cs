/*
 * Maps a swing path angle and a club face angle to a shot label such as Straight, Push or Pull
 * Hook through layered thresholds. On enable it sweeps both angles upward in steps of 0.1, from
 * pathStart and faceStart up to 10. Each pair goes to getDirectionDebug, which writes the
 * inspected fields pathDebug, faceDebug and balldirection.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugDirection2 : MonoBehaviour
{
    public float pathDebug;
    public float faceDebug;
    public string balldirection;
    public bool debugBool;

    public float pathStart;
    public float faceStart;
    // Start is called before the first frame update
    void Start()
    {

    }
    private void OnEnable()
    {
        balldirection = "test";
        // getDirectionDebug always replaces balldirection with a value other than "test", so
        // neither break is taken; the sweep visits every pair and leaves the fields on the last
        // one.
        for (float i = pathStart; i <= 10f; i += 0.1f)
        {
            for (float j = faceStart; j <= 10f; j += 0.1f)
            {
                getDirectionDebug(i, j);

                if (balldirection == "test")
                {
                    break;
                }

            }
            if (balldirection == "test")
            {
                break;
            }
        }
    }

    public void getDirectionDebug(float pathangle_, float faceangle_)
    {
        pathDebug = pathangle_;
        faceDebug = faceangle_;

        balldirection = "none";

        // The first pass covers the central band; the & operators evaluate every comparison but
        // give the same result as && on bools.
        if (pathangle_ > -3f & pathangle_ < 3f & faceangle_ >= -1.5 & faceangle_ <= 1.5)
        {
            balldirection = "Straight";
        }
        else if ((pathangle_ >= 0f) & (pathangle_ <= 3f) & faceangle_ > 1.5)
        {
            balldirection = "Slice";
        }
        else if (pathangle_ <= 0f & pathangle_ >= -3f & faceangle_ < -1.5)
        {
            balldirection = "Hook";
        }

        // These two bands override the first pass: path 4 with face 0 gives Push, with face -1.2
        // gives Draw, and faces at or below -2.5 or above 1.5 leave none.
        if (pathangle_ >= 3f & pathangle_ < 5f)
        {
            if (faceangle_ > -2.5 & faceangle_ < -1.5)
            {
                balldirection = "Draw";
            }
            if (faceangle_ >= -1.5 & faceangle_ <= 1.5)
            {
                if (faceangle_ > -0.9)
                {
                    balldirection = "Push";
                }
                else { balldirection = "Draw"; }
            }
        }

        if (pathangle_ > -5f & pathangle_ <= -3f)
        {
            if (faceangle_ > 1.5 & faceangle_ < 2.5)
            {
                balldirection = "Fade";
            }
            if (faceangle_ >= -1.5 & faceangle_ <= 1.5)
            {
                if (faceangle_ < 0.9)
                {
                    balldirection = "Pull";
                }
                else { balldirection = "Fade"; }
            }

        }

        // Only pairs that no band matched reach here, such as path 5 or more, or path 1 with face
        // -2.
        if (balldirection == "none")
        {
            if (pathangle_ >= 0)
            {
                // Hook when a negative face is larger in size than 0.6 times the path: path 6 with
                // face -4 gives 4 > 3.6, so Hook; face -3 fails and falls through to Push Hook.
                if (-faceangle_ > pathangle_ * 0.6f & faceangle_ < 0)
                {
                    balldirection = "Hook";
                }
                else
                {
                    if (faceangle_ > -1.5 & faceangle_ < 1.5)
                    {
                        balldirection = "Push";
                    }
                    if (faceangle_ >= 1.5)
                    {
                        balldirection = "Push Slice";
                    }

                    if (faceangle_ <= -1.5)
                    {


                        if (pathangle_ < 2)
                        {
                            balldirection = "Hook";
                        }
                        else { balldirection = "Push Hook"; }
                    }
                }
            }
            if (pathangle_ < 0)
            {
                if (faceangle_ > -pathangle_ * 0.6f & faceangle_ > 0)
                {
                    balldirection = "Slice";
                    return;
                }
                else
                {
                    if (faceangle_ > -1.5 & faceangle_ < 1.5)
                    {
                        balldirection = "Pull";
                    }
                    if (faceangle_ >= 1.5)
                    {
                        if (pathangle_ > -2)
                        { balldirection = "Slice"; }
                        else { balldirection = "Pull Slice"; }

                    }

                    if (faceangle_ <= -1.5)
                    {
                        balldirection = "Pull Hook";
                    }
                }
            }
        }

    }
}
