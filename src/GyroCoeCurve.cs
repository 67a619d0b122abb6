/*
 * Holds one editable animation curve per club type, plus a separate beginner driver curve, for
 * other components to read; it has no logic of its own.
 */
using UnityEngine;

public class GyroCoeCurve : MonoBehaviour
{
    /// <summary>
    /// Each curve starts with no keys until it is edited in the Inspector.
    /// </summary>
    public AnimationCurve DriverCurve = new AnimationCurve();
    public AnimationCurve DriverCurve_Beginner = new AnimationCurve();
    public AnimationCurve WoodCurve = new AnimationCurve();
    public AnimationCurve Iron9Curve = new AnimationCurve();
    public AnimationCurve Iron8Curve = new AnimationCurve();
    public AnimationCurve Iron7Curve = new AnimationCurve();
    public AnimationCurve Iron6Curve = new AnimationCurve();
    public AnimationCurve Iron5Curve = new AnimationCurve();
    public AnimationCurve Iron4Curve = new AnimationCurve();
    public AnimationCurve Iron3Curve = new AnimationCurve();
    public AnimationCurve WedgeCurve = new AnimationCurve();
}
