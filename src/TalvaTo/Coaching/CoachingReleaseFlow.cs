/*
 * Names the release topics and timing cases; the zero members None and Normal are their defaults.
 */
using UnityEngine;

namespace TalvaTo.Coaching
{
    public enum ReleaseTopic
    {
        None  = 0,
        Speed = 1,
        Flat  = 2,
    }

    public enum ReleaseCase
    {
        Normal = 0,
        Early  = 1,
        Late   = 2,
    }
}
