/*
 * Scales a ball speed by a curve chosen for each club. CoeCurve picks the club's AnimationCurve,
 * evaluates it at the ball speed itself, and multiplies the speed by the result. Pitch, gap, sand
 * and lob wedges share one curve.
 */
using UnityEngine;
using UnityEngine.UI;

public class DistanceCoeCurve : MonoBehaviour
{
    public AnimationCurve DriverCurve = new AnimationCurve();
    public AnimationCurve WoodCurve = new AnimationCurve();
    public AnimationCurve Iron9Curve = new AnimationCurve();
    public AnimationCurve Iron8Curve = new AnimationCurve();
    public AnimationCurve Iron7Curve = new AnimationCurve();
    public AnimationCurve Iron6Curve = new AnimationCurve();
    public AnimationCurve Iron5Curve = new AnimationCurve();
    public AnimationCurve Iron4Curve = new AnimationCurve();
    public AnimationCurve Iron3Curve = new AnimationCurve();
    public AnimationCurve WedgeCurve = new AnimationCurve();

    public float CoeCurve(ClubType club, float BallSpeed)
    {
        AnimationCurve curve = null;
        switch (club)
        {
            case ClubType.Driver:
                curve = DriverCurve;
                break;
            case ClubType.Wood2:
                curve = WoodCurve;
                break;
            case ClubType.Iron3:
                curve = Iron3Curve;
                break;
            case ClubType.Iron4:
                curve = Iron4Curve;
                break;
            case ClubType.Iron5:
                curve = Iron5Curve;
                break;
            case ClubType.Iron6:
                curve = Iron6Curve;
                break;
            case ClubType.Iron7:
                curve = Iron7Curve;
                break;
            case ClubType.Iron8:
                curve = Iron8Curve;
                break;
            case ClubType.Iron9:
                curve = Iron9Curve;
                break;
            case ClubType.Pitch:
                curve = WedgeCurve;
                break;
            case ClubType.Gap:
                curve = WedgeCurve;
                break;
            case ClubType.Sand:
                curve = WedgeCurve;
                break;
            case ClubType.Lob:
                curve = WedgeCurve;
                break;
            case ClubType.Putter:
                curve = null;
                break;
        }

        // A null curve comes from the putter or from a club value the switch does not list, and
        // the speed is then returned unscaled.
        if (curve == null)
            return BallSpeed;
        
        // The curve takes the raw speed as its input and returns a factor. For example, a curve
        // giving 0.9 at speed 40 turns 40 into 36. The compound assignment only changes the local
        // parameter.
        return BallSpeed *= curve.Evaluate(BallSpeed);
    }
}
