/*
 * Holds the latest swing measurements and a set of loaded swing values as public fields that other
 * scripts read and write through the static instance. Each value is only stored here; nothing in
 * this class computes them.
 */
using UnityEngine;

public class SwingInfo : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the first SwingInfo that wakes while it is empty. Later copies keep their
    /// own fields but are not reachable through it.
    /// </summary>
    public static SwingInfo instance;

    // Swing Data
    [Header("Swing Data")]
    public float PutterPathAngle;
    public float PutterFaceAngle;
    public float PutterSpeed;

    public float PathAngle;
    public float FaceAngle;
    public float HeadSpeed;
    public float BallSpeed;
    public float SmashFactor;
    public float AddressAngle;
    public float ImpactAngle;
    public float AngleGap;
    public float TotalDistance;
    public float CarryDistance;
    /// <summary>
    /// Starts empty rather than null, so readers can use string operations before any direction is
    /// written.
    /// </summary>
    public string BallDirection = "";

    // Loaded Data
    [Header("Loaded Data")]
    public float LoadedFaceAngle;
    public float LoadedPathAngle;
    public float LoadedSpeed;
    public float LoadedAttackAngle;
    public float LoadedSpinLoft;
    public float LoadedSmashFactor;
    public float LoadedTempo;
    public string LoadedBallFlight;
    public float LoadedAddressClubX;
    public float LoadedAddressClubZ;
    public float LoadedImpactClubX;
    public float LoadedImpactClubZ;
    public float LoadedTotalDistance;
    public float LoadedCarryDistance;

    private void Awake()
    {
        // An existing instance is never replaced, and it is not cleared when that object is
        // destroyed.
        if (instance == null)
        {
            instance = this;
        }
    }
}
