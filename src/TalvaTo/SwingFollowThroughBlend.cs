namespace TalvaTo
{
    /// <summary>
    /// Settings of the left-hander's follow-through club fix in replay. SwingTopBlend reads them
    /// when it samples the club animator: with the fix on for a left-hander, the club pose of the
    /// follow-through is sampled mirrored from the right-handed state.
    /// </summary>
    public static class SwingFollowThroughBlend
    {
        public static bool Enabled = true;
        public static bool ForLeftHand = true;
        public static bool FixLeftClub = true;
    }
}
