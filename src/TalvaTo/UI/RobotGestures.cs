/*
 * Lists the robot gestures and the settings of one gesture; most moves come in pairs such as
 * problem and fix.
 */
using UnityEngine;

namespace TalvaTo.UI
{
    public enum RobotMove
    {
        None = 0,

        Trace,

        TiltProblem,
        TiltFix,

        SweepProblem,
        SweepFix,

        RhythmFast,
        RhythmSlow,
        Metro,

        PunchProblem,
        PunchFix,

        NodProblem,
        NodFix,

        SpinLow,
        SpinEven,

        JumpLow,
        JumpHigh,

        LookProblem,
        LookFix,

        Good,

        Nice,
    }

    /// <summary>
    /// Move None is zero, so a default spec has no move, all numbers at zero and Mirror false.
    /// </summary>
    public struct RobotGestureSpec
    {
        public RobotMove Move;

        public float A;
        public float B;
        public float Amp;
        public float TimeScale;
        public bool  Mirror;
    }
}
