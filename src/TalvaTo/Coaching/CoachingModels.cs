/*
 * Defines the plain data that the coaching code passes around: enums for shot zones, views,
 * circles, grades, items, directions and explanation pictures, plus structs for thresholds, one
 * shot's inputs and one graded item. Every enum here gives each member an explicit number, so
 * stored or compared integers stay fixed even if members are reordered. The structs are mutable
 * value types, so each assignment copies them and a change to a copy does not reach the source.
 */
using System;

namespace TalvaTo.Coaching
{
    public enum ShotZone { None = 0, Nice = 1, Good = 2, Left = 3, Right = 4 }

    public enum ViewKind { None = 0, Wrist = 1, Neck = 2, Avatar = 3, Spine = 4 }

    public enum CircleKind { Wrist = 0, Neck = 1, Spine = 2 }

    /// <summary>
    /// NoData is zero, so a default-initialised grade reads as no data rather than a real grade;
    /// the other members run from Great at 1 up to Alarm at 5.
    /// </summary>
    public enum CoachGrade
    {
        NoData = 0,
        Great  = 1,
        Good   = 2,
        Normal = 3,
        Bad    = 4,
        Alarm  = 5,
    }

    public enum CoachItem
    {
        None      = 0,
        HeadSpeed = 1,
        AngleGap  = 2,
        Smash     = 3,
        Face      = 4,
        Path      = 5,
        Tempo     = 6,
        Distance  = 7,
        Zone      = 8,
    }

    public enum CoachDir
    {
        None    = 0,
        Low     = 1,
        Open    = 2,
        Closed  = 3,
        In2Out  = 4,
        Out2In  = 5,
        Fast    = 6,
        Slow    = 7,
        Left    = 8,
        Right   = 9,
        Nice    = 10,
        Good    = 11,
    }

    public enum ExplainPic
    {
        None     = 0,
        Grip     = 1,
        Address  = 2,
        Smash    = 3,
        AngleGap = 4,
    }

    /// <summary>
    /// Holds four thresholds for each of six quantities, named after the grades Great, Good, Bad
    /// and Alarm; Normal has no threshold field of its own.
    /// </summary>
    [Serializable]
    public struct CoachCriteria
    {
        public float FaceGreat,  FaceGood,  FaceBad,  FaceAlarm;
        public float PathGreat,  PathGood,  PathBad,  PathAlarm;

        public float GapGreat,   GapGood,   GapBad,   GapAlarm;
        public float SmashGreat, SmashGood, SmashBad, SmashAlarm;

        public float SpeedGreat, SpeedGood, SpeedBad, SpeedAlarm;
        public float DistGreat,  DistGood,  DistBad,  DistAlarm;
    }

    /// <summary>
    /// Public fields plus the Serializable attribute let field-based serializers store it; an unset
    /// Zone is None and every number starts at zero.
    /// </summary>
    [Serializable]
    public struct ShotInput
    {
        public ShotZone Zone;

        public bool IsDriver;
        public bool IsPutter;
        public bool Female;
        public bool RightHanded;
        public int  Shaft;
        public bool ShaftApplies;

        public float HeadSpeedMph;
        public float Smash;
        public float FaceDeg;
        public float PathDeg;
        public float AngleGapDeg;
        public float Tempo;
        public float DistanceYd;
        public float AddressDeg;
        public float BackswingSec;
        public float DownswingSec;

        public bool MirrorView;
    }

    /// <summary>
    /// A default ItemGrade has Item None, Grade NoData and Dir None, since each of those members is
    /// zero; unlike the two structs above, it is not marked Serializable.
    /// </summary>
    public struct ItemGrade
    {
        public CoachItem  Item;
        public CoachGrade Grade;
        public CoachDir   Dir;
        public float      Value;
    }
}
