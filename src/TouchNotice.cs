using UnityEngine;

/// <summary>
/// The touch notice (the ball's speech bubble): sits on the object whose PlayMakerFSM holds the
/// "distance" Float. holeDistance is the ball-to-hole distance in metres that the notice shows,
/// and clubNow the label of the club suggested for it, in the current language
/// (BirdsEyeViewManager.computeSwingClub writes it).
/// </summary>
public class TouchNotice : MonoBehaviour
{
    // Distances are metres internally, as in GreenCheck.
    public float holeDistance;
    public string clubNow;
}
