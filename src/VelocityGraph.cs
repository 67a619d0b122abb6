using UnityEngine;

/// <summary>
/// A debug graph panel of the swing analysis that SwingCurve holds references to
/// (impact/distance, distance/velocity, shock/distance); it has nothing of its own to do here.
/// </summary>
public class VelocityGraph : MonoBehaviour
{
}
