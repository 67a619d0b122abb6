/*
 * Lists the lesson types with explicit values, so a default-initialised LessonKind is WatchOnly.
 */
namespace TalvaTo.Coaching
{
    public enum LessonKind
    {
        WatchOnly       = 0,
        HeadSpeed       = 1,
        MaxSpeedAtImpact = 2,
        SmashAndGap     = 3,
        PathFaceValues  = 4,
        Face            = 5,
        Overall         = 6,
        FollowCount     = 7,
        DistanceTarget  = 8,
        PathFaceWithin  = 9,
    }
}
