namespace TalvaTo.UI
{
    /// <summary>
    /// One sampled pose of the coaching robot: X/Y offsets in robot heights, Roll/Yaw/Pitch in
    /// degrees, Scale as a factor and Glow as the eye brightness factor.
    /// </summary>
    public struct RobotPose
    {
        public float X;
        public float Y;
        public float Roll;
        public float Scale;
        public float Yaw;
        public float Pitch;
        public float Glow;

        /// <summary>The rest pose: centred, level, full size, normal glow.</summary>
        public static RobotPose Identity
        {
            get { return new RobotPose { Scale = 1f, Glow = 1f }; }
        }
    }
}
