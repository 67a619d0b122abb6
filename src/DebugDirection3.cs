/*
 * Classifies one pair of path and face angles, set in the inspector, into a shot label each time
 * the component is enabled, and stores the result in balldirection.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugDirection3 : MonoBehaviour
{
    public float path;
    public float face;
    public string balldirection;
    public bool debugBool;
    // Start is called before the first frame update
    void Start()
    {

    }
    private void OnEnable()
    {
        getDirectionDebug(path, face);
    }

    /// <summary>
    /// Starts from none and applies three stages in order: a central band, overrides for paths
    /// between 3 and 5 on either side, then a fallback used only while the label is still none.
    /// </summary>
    public void getDirectionDebug(float pathangle_, float faceangle_)
    {
        balldirection = "none";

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

        // Path 3.5 with face -2 lands in the first test and gives Draw.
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

        // Mirror of the positive band: path -4 with face 0 gives Pull, with face 1.2 gives Fade,
        // and with face 2 also gives Fade.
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

        if (balldirection == "none")
        {
            if (pathangle_ >= 0)
            {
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
                // Slice when a positive face exceeds 0.6 times the path's size: path -5 with face
                // 4 gives 4 > 3, so Slice; the return only ends the method early, since nothing
                // follows this block.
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
                        // Path -6 with face 3 fails the 3 > 3.6 test above and lands here as Pull
                        // Slice.
                        if (pathangle_ > -2)
                        { balldirection = "Slice"; }
                        else { balldirection = "Pull Slice"; }

                    }

                    // Pull Hook for any face at or below -1.5 in this branch, e.g. path -6 with
                    // face -2.
                    if (faceangle_ <= -1.5)
                    {
                        balldirection = "Pull Hook";
                    }
                }
            }
        }

    }
}
