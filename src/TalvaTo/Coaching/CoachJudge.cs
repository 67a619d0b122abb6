/*
 * Grades one golf shot's measurements against per-player thresholds and picks a single coaching
 * item with text keys for its symptom, fix, second tip and lessons. Judge fills a seven-slot grade
 * array through the Grade* helpers and then chooses what to coach. A Nice or Good zone ends early,
 * a distance alarm comes first, and otherwise the worst-graded item wins. With nothing Bad or
 * worse, a left or right zone is reported. FillPhrases turns the chosen item into keys. Each
 * instance keeps a face-coaching streak and a path-alarm counter across calls, so one judge serves
 * a whole session and ResetSession clears it between sessions.
 */
using UnityEngine;

namespace TalvaTo.Coaching
{
    public sealed class CoachJudge
    {
        /// <summary>
        /// In the worst-first tie, face gives way to path only when |path| is larger than |face|
        /// times this ratio.
        /// </summary>
        public const float FacePathRatio = 1.5f;
        public const float SmashAdviceSplit = 1.35f;
        public const int GripAdviceFrom = 2;
        public const int ShaftAdviceFrom = 3;
        public const float ShaftAdviceFacePath = 3f;
        public const int ArmAdviceEvery = 3;
        /// <summary>
        /// Head speeds at or above this value, like those at or below zero, are graded NoData
        /// rather than Great.
        /// </summary>
        public const float HeadSpeedInvalidMph = 130f;
        /// <summary>
        /// These are the tempo bands GradeTempo uses. A tempo above TempoAlarmFast but below
        /// TempoGoodLo has no fast Bad band and is graded Normal.
        /// </summary>
        public const float TempoAlarmFast = 2f;
        public const float TempoAlarmSlow = 4.5f;
        public const float TempoBadSlow = 3.3f;
        public const float TempoGoodLo = 2.8f;
        public const float TempoGreatLo = 2.85f;
        public const float TempoGreatHi = 3.15f;
        public const string BeginnerLessons = "01,10";
        public const string HintDistance = "lesson_hint_distance";
        public const string HintAccuracy = "lesson_hint_accuracy";

        /// <summary>
        /// Counts the path alarms this instance has coached. Every ArmAdviceEvery-th one leads with
        /// arm advice.
        /// </summary>
        private int pathAlarmCount;

        /// <summary>
        /// Holds the direction of the current run of Bad-or-worse face grades and how often face
        /// has been coached in that run, capped at 3. FillPhrases maps that count to a lesson step.
        /// </summary>
        private CoachDir faceStreakDir = CoachDir.None;
        private int faceCoached;

        private readonly System.Random rng;

        /// <summary>
        /// Passing in a seeded Random makes the random pick of distance advice repeatable. Null
        /// falls back to a new unseeded one.
        /// </summary>
        public CoachJudge(System.Random rng = null)
        {
            this.rng = rng ?? new System.Random();
        }

        /// <summary>
        /// Clears the face streak and the path alarm count, so the next face or path coaching
        /// starts again from its first step.
        /// </summary>
        public void ResetSession()
        {
            this.pathAlarmCount = 0;
            this.faceStreakDir = CoachDir.None;
            this.faceCoached = 0;
        }

        /// <summary>
        /// Runs on every judged shot, so a face grade below Bad ends the streak even when face is
        /// not the coached item. A new Bad-or-worse direction restarts the count, and NoData leaves
        /// the streak as it was.
        /// </summary>
        private void TrackFaceStreak(ItemGrade face)
        {
            if (face.Grade == CoachGrade.NoData) return;
            if (face.Grade >= CoachGrade.Bad)
            {

                if (face.Dir != this.faceStreakDir)
                {
                    this.faceStreakDir = face.Dir;
                    this.faceCoached = 0;
                }
            }
            else
            {
                this.faceStreakDir = CoachDir.None;
                this.faceCoached = 0;
            }
        }

        /// <summary>
        /// Rounds shot values to their shown precision, smash to two decimals and the rest to one,
        /// so grades are decided on those rounded figures. The struct is changed as a local copy
        /// and returned.
        /// </summary>
        public static ShotInput AsDisplayed(ShotInput s)
        {
            s.Smash = Round(s.Smash, 2);
            s.AngleGapDeg = Round(s.AngleGapDeg, 1);
            s.HeadSpeedMph = Round(s.HeadSpeedMph, 1);
            s.Tempo = Round(s.Tempo, 1);
            return s;
        }

        /// <summary>
        /// Midpoints round away from zero, so 1.25 at one digit becomes 1.3 rather than 1.2. NaN is
        /// returned unchanged so it still marks missing data.
        /// </summary>
        private static float Round(float v, int digits)
        {
            if (float.IsNaN(v)) return v;
            return (float)System.Math.Round(v, digits, System.MidpointRounding.AwayFromZero);
        }

        public CoachResult Judge(ShotInput s, CoachCriteria c)
        {
            CoachResult r = new CoachResult();
            // Putter shots get no grades at all. The result keeps its default grade array and
            // records only the rule.
            if (s.IsPutter) { r.Rule = "putter"; return r; }

            // Slots follow a fixed item order. Head speed, smash and distance are graded only for
            // the driver and are NoData for every other club.
            r.Grades[0] = s.IsDriver ? GradeSpeed(s.HeadSpeedMph, c) : NoData(CoachItem.HeadSpeed);
            r.Grades[1] = GradeGap(s.AngleGapDeg, c);
            r.Grades[2] = s.IsDriver ? GradeSmash(s.Smash, c) : NoData(CoachItem.Smash);
            r.Grades[3] = GradeSigned(CoachItem.Face, s.FaceDeg, c.FaceGreat, c.FaceGood, c.FaceBad, c.FaceAlarm, CoachDir.Open, CoachDir.Closed);
            r.Grades[4] = GradeSigned(CoachItem.Path, s.PathDeg, c.PathGreat, c.PathGood, c.PathBad, c.PathAlarm, CoachDir.In2Out, CoachDir.Out2In);
            r.Grades[5] = GradeTempo(s.Tempo);
            r.Grades[6] = s.IsDriver ? GradeDistance(s.DistanceYd, c) : NoData(CoachItem.Distance);
            TrackFaceStreak(r.Grades[3]);
            for (int i = 0; i < r.Grades.Length; i++)
            {
                if (r.Grades[i].Grade == CoachGrade.Alarm) r.AlarmCount++;
                else if (r.Grades[i].Grade == CoachGrade.Bad) r.BadCount++;
            }

            // Nice or Good zones end judging here with a positive result, before beginner advice
            // is considered. Bad items on such shots are counted but not coached.
            if (s.Zone == ShotZone.Nice || s.Zone == ShotZone.Good)
            {
                r.Item = CoachItem.Zone;
                r.Grade = s.Zone == ShotZone.Nice ? CoachGrade.Great : CoachGrade.Good;
                r.Dir = s.Zone == ShotZone.Nice ? CoachDir.Nice : CoachDir.Good;
                r.Rule = "zone-nice-good";
                return r;
            }

            CoachGrade speed = r.Get(CoachItem.HeadSpeed).Grade;
            // Beginner lessons are suggested when at least two items are Alarm and head speed is
            // also Bad or Alarm.
            r.SuggestBeginner = r.AlarmCount >= 2 && (speed == CoachGrade.Bad || speed == CoachGrade.Alarm);

            ItemGrade pick = new ItemGrade();
            ItemGrade dist = r.Get(CoachItem.Distance);
            // A distance alarm outranks every other item, even an Alarm that sits earlier in the
            // array.
            if (dist.Grade == CoachGrade.Alarm)
            {
                pick = dist;
                r.Rule = "distance-alarm-first";
            }
            else
            {
                // Starting from Normal means only grades ordered above Normal can become the
                // worst. The first slot holding that grade wins, so array order breaks ties.
                CoachGrade worst = CoachGrade.Normal;
                for (int i = 0; i < r.Grades.Length; i++) if (r.Grades[i].Grade > worst) worst = r.Grades[i].Grade;
                if (worst >= CoachGrade.Bad)
                {
                    for (int i = 0; i < r.Grades.Length; i++)
                    {
                        if (r.Grades[i].Grade == worst) { pick = r.Grades[i]; break; }
                    }
                    r.Rule = "worst-first";

                    ItemGrade path = r.Get(CoachItem.Path);
                    // Example: face -4 and path 7 are both at the worst grade. Since |-4 * 1.5| =
                    // 6 < 7, path is coached instead of face.
                    if (pick.Item == CoachItem.Face && path.Grade == worst
                        && Mathf.Abs(s.FaceDeg * FacePathRatio) < Mathf.Abs(s.PathDeg))
                    {
                        pick = path;
                        r.Rule = "worst-first(path>face*1.5)";
                    }
                }
            }

            // No item reached the worst-first stage. A left or right zone still yields a Bad zone
            // result; otherwise nothing is coached.
            if (pick.Item == CoachItem.None)
            {
                if (s.Zone == ShotZone.Left || s.Zone == ShotZone.Right)
                {
                    bool left = s.Zone == ShotZone.Left;
                    r.Item = CoachItem.Zone;
                    r.Grade = CoachGrade.Bad;
                    r.Dir = left ? CoachDir.Left : CoachDir.Right;
                    r.Symptom = left ? "ZoneLeft_Bad" : "ZoneRight_Bad";
                    r.HowToFix = "Zone_bad_how";
                    r.Rule = "zone-side";
                }
                else { r.Rule = "none"; }
                return r;
            }

            r.Item = pick.Item; r.Grade = pick.Grade; r.Dir = pick.Dir;
            FillPhrases(r, s);
            return r;
        }

        /// <summary>
        /// Shaft advice fits only with a known shaft value in a mode that allows it, and only when
        /// the shaft can still move the right way: an open face needs Shaft below 3, a closed face
        /// needs it above 0. Face minus path must also exceed 3 degrees in the face's direction.
        /// Example: face 5 and path 1 give a diff of 4, which is positive and above 3, so it fits
        /// an open face with Shaft 1.
        /// </summary>
        private static bool ShaftAdviceFits(ShotInput s, bool open)
        {
            if (!s.ShaftApplies || s.Shaft < 0) return false;
            if (open ? s.Shaft >= 3
                     : s.Shaft <= 0) return false;
            float diff = s.FaceDeg - s.PathDeg;
            return Mathf.Abs(diff) > ShaftAdviceFacePath
                && ((diff > 0f) == open);
        }

        private static ItemGrade NoData(CoachItem item)
        {
            // The NaN value marks an item that is not measured for this club.
            return new ItemGrade { Item = item, Grade = CoachGrade.NoData, Value = float.NaN };
        }

        private static ItemGrade GradeSpeed(float mph, CoachCriteria c)
        {
            ItemGrade g = new ItemGrade { Item = CoachItem.HeadSpeed, Value = mph };
            if (float.IsNaN(mph) || mph <= 0f || mph >= HeadSpeedInvalidMph) { g.Grade = CoachGrade.NoData; return g; }
            // Good bands are tested before low bands, so overlapping thresholds resolve upward. A
            // speed exactly at SpeedBad is Normal, not Bad.
            g.Grade = mph > c.SpeedGreat ? CoachGrade.Great
                    : mph > c.SpeedGood ? CoachGrade.Good
                    : mph < c.SpeedAlarm ? CoachGrade.Alarm
                    : mph < c.SpeedBad ? CoachGrade.Bad
                    : CoachGrade.Normal;
            if (g.Grade >= CoachGrade.Bad) g.Dir = CoachDir.Low;
            return g;
        }

        private static ItemGrade GradeGap(float deg, CoachCriteria c)
        {
            ItemGrade g = new ItemGrade { Item = CoachItem.AngleGap, Value = deg };
            if (float.IsNaN(deg)) { g.Grade = CoachGrade.NoData; return g; }
            float a = Mathf.Abs(deg);
            // Unlike speed, the bad bands are tested first, so overlapping thresholds resolve
            // toward Bad or Alarm. Sign is ignored and no direction is set.
            g.Grade = a > c.GapAlarm ? CoachGrade.Alarm
                    : a > c.GapBad ? CoachGrade.Bad
                    : a < c.GapGreat ? CoachGrade.Great
                    : a < c.GapGood ? CoachGrade.Good
                    : CoachGrade.Normal;
            return g;
        }

        private static ItemGrade GradeSmash(float v, CoachCriteria c)
        {
            ItemGrade g = new ItemGrade { Item = CoachItem.Smash, Value = v };
            if (float.IsNaN(v) || v <= 0f) { g.Grade = CoachGrade.NoData; return g; }
            // Smash below SmashAlarm is Alarm. Reaching SmashGreat exactly counts as Great because
            // the high tests use >=.
            g.Grade = v < c.SmashAlarm ? CoachGrade.Alarm
                    : v < c.SmashBad ? CoachGrade.Bad
                    : v >= c.SmashGreat ? CoachGrade.Great
                    : v >= c.SmashGood ? CoachGrade.Good
                    : CoachGrade.Normal;
            if (g.Grade >= CoachGrade.Bad) g.Dir = CoachDir.Low;
            return g;
        }

        /// <summary>
        /// Grades by magnitude and sets a direction only for Bad or Alarm, taken from the sign.
        /// With bad 6 and alarm 10, a value of -7 gives Bad with the minus direction, which is
        /// Closed for face.
        /// </summary>
        private static ItemGrade GradeSigned(CoachItem item, float v, float great, float good, float bad, float alarm,
            CoachDir plus, CoachDir minus)
        {
            ItemGrade g = new ItemGrade { Item = item, Value = v };
            if (float.IsNaN(v)) { g.Grade = CoachGrade.NoData; return g; }
            float a = Mathf.Abs(v);
            g.Grade = a > alarm ? CoachGrade.Alarm
                    : a > bad ? CoachGrade.Bad
                    : a < great ? CoachGrade.Great
                    : a < good ? CoachGrade.Good
                    : CoachGrade.Normal;
            if (g.Grade >= CoachGrade.Bad) g.Dir = v > 0f ? plus : minus;
            return g;
        }

        private static ItemGrade GradeTempo(float t)
        {
            ItemGrade g = new ItemGrade { Item = CoachItem.Tempo, Value = t };
            if (float.IsNaN(t) || t <= 0f) { g.Grade = CoachGrade.NoData; return g; }
            // Checks run in order: 1.9 is a fast Alarm, 4.6 a slow Alarm, 3.5 a slow Bad, 3.0
            // Great, 3.2 Good (at least TempoGoodLo) and 2.5 Normal.
            if (t <= TempoAlarmFast) { g.Grade = CoachGrade.Alarm; g.Dir = CoachDir.Fast; }
            else if (t >= TempoAlarmSlow) { g.Grade = CoachGrade.Alarm; g.Dir = CoachDir.Slow; }
            else if (t > TempoBadSlow) { g.Grade = CoachGrade.Bad; g.Dir = CoachDir.Slow; }
            else if (t >= TempoGreatLo && t <= TempoGreatHi) g.Grade = CoachGrade.Great;
            else if (t >= TempoGoodLo) g.Grade = CoachGrade.Good;
            else g.Grade = CoachGrade.Normal;

            return g;
        }

        private static ItemGrade GradeDistance(float yd, CoachCriteria c)
        {
            ItemGrade g = new ItemGrade { Item = CoachItem.Distance, Value = yd };
            if (float.IsNaN(yd) || yd <= 0f) { g.Grade = CoachGrade.NoData; return g; }
            // Long distances are tested before short ones, as with speed. Zero or negative yards
            // count as missing.
            g.Grade = yd > c.DistGreat ? CoachGrade.Great
                    : yd > c.DistGood ? CoachGrade.Good
                    : yd < c.DistAlarm ? CoachGrade.Alarm
                    : yd < c.DistBad ? CoachGrade.Bad
                    : CoachGrade.Normal;
            if (g.Grade >= CoachGrade.Bad) g.Dir = CoachDir.Low;
            return g;
        }

        /// <summary>
        /// Sets text keys for the chosen item. Face and Path also advance this instance's streak
        /// and alarm counters, so the order in which shots are judged changes the advice.
        /// </summary>
        private void FillPhrases(CoachResult r, ShotInput s)
        {
            bool alarm = r.Grade == CoachGrade.Alarm;
            switch (r.Item)
            {
                case CoachItem.HeadSpeed:
                    r.Symptom = alarm ? "Club Head Speed Average Speed_Alarm" : "Club Head Speed Average Speed_Bad";
                    r.HowToFix = alarm ? "Club head speed:average Speed_alarm_how" : "Club head speed:average Speed_bad_how";
                    r.Lessons = "01,05";
                    break;
                case CoachItem.AngleGap:
                    r.Symptom = "AngleGap_Bad";
                    r.HowToFix = alarm ? "Angle Gap_alarm_how" : "Angle Gap_bad_how";
                    r.Lessons = "06";
                    break;
                case CoachItem.Smash:
                    r.Symptom = alarm ? "SmashFactor_Alarm" : "SmashFactor_Bad";
                    r.HowToFix = alarm ? "SmashFactor_alarm_how " : "SmashFactor_bad_how ";
                    r.SecondTip = "SmashFactorAIComment";
                    r.Lessons = "06";
                    break;
                case CoachItem.Face:
                {
                    bool open = r.Dir == CoachDir.Open;

                    // The streak count advances only when face is actually coached. A change of
                    // direction restarts it at 1.
                    if (faceStreakDir != r.Dir)
                    {
                        faceStreakDir = r.Dir;
                        faceCoached = 0;
                    }
                    // The count runs 1, 2, 3 and then stays at 3.
                    faceCoached = Mathf.Min(faceCoached + 1, 3);
                    int step = faceCoached;
                    r.Symptom = open ? (alarm ? "FaceAngleOpen_Alarm" : "FaceAngleOpen_Bad")
                                     : (alarm ? "FaceAngleClose_Alarm" : "FaceAngleClose_Bad");
                    string gripWords = open ? "FaceAngle:close_bad_how2" : "FaceAngle:Open_bad_how2";
                    string earlyWords = open ? (alarm ? "FaceAngle:Open_alarm_how" : "FaceAngle:Open_bad_how")
                                             : (alarm ? "FaceAngle:close_alarm_how" : "FaceAngle:close_bad_how");

                    // Step 3 (shaft advice) falls back to step 2 (grip advice) when the shaft
                    // conditions don't fit, so later face coaching repeats grip advice.
                    if (step >= 3 && !ShaftAdviceFits(s, open)) step = 2;
                    r.FaceStep = step;
                    if (step >= 3) { r.HowToFix = open ? "Shaft_Open_Message " : "Shaft_Close_Message"; r.SecondTip = gripWords; r.Lessons = "10"; }
                    else if (step >= 2) { r.HowToFix = gripWords; r.SecondTip = earlyWords; r.Lessons = "10"; }
                    else { r.HowToFix = earlyWords; r.SecondTip = gripWords; r.Lessons = "07,08,09"; }
                    r.LessonHint = HintAccuracy;
                    break;
                }
                case CoachItem.Path:
                {
                    bool in2out = r.Dir == CoachDir.In2Out;
                    string armWords = in2out
                        ? (s.RightHanded ? "PathAngle:in2out_right_arm" : "PathAngle:in2out_left_arm ")
                        : (s.RightHanded ? "PathAngle:out2in_right_arm" : "PathAngle:out2in_left_arm");

                    if (alarm)
                    {
                        r.Symptom = "PathAngle_Alarm";
                        // Only Alarm-grade path coaching is counted. The 3rd, 6th, 9th and later
                        // multiples lead with arm advice; the others put it second.
                        pathAlarmCount++;
                        string body = in2out ? "PathAngle:in2out_alarm_how" : "PathAngle:out2in_alarm_how";
                        if (pathAlarmCount % ArmAdviceEvery == 0) { r.HowToFix = armWords; r.SecondTip = body; }
                        else { r.HowToFix = body; r.SecondTip = armWords; }
                    }
                    else
                    {
                        r.Symptom = in2out ? "PathAngle_In2out_Bad" : "PathAngle_Out2In_Bad";
                        r.HowToFix = in2out ? "PathAngle:in2out_bad_how" : "PathAngle:out2in_bad_how";
                        r.SecondTip = armWords;
                    }
                    r.Lessons = "07,08,09";
                    r.LessonHint = HintAccuracy;
                    break;
                }
                case CoachItem.Tempo:
                {
                    bool fast = r.Dir == CoachDir.Fast;
                    if (alarm)
                    {
                        r.Symptom = fast ? "SwingtempoFast_Alarm" : "SwingtempoSlow_Alarm";
                        r.HowToFix = fast ? "SwingTempo:fast_alarm_how" : "SwingTempo:slow_alarm_how";
                    }
                    else
                    {
                        r.Symptom = fast ? "SwingtempoFast_Bad" : "SwingtempoSlow_Bad";
                        r.HowToFix = fast ? "SwingTempo_bad_how2" : "SwingTempo_bad_how";
                    }
                    r.Lessons = "";
                    break;
                }
                case CoachItem.Distance:
                    r.Symptom = s.Female ? (alarm ? "DistanceTotalFemale_Alarm" : "DistanceTotalFemale_Bad")
                                         : (alarm ? "DistanceTotalMale_Alarm" : "DistanceTotalMale_Bad");
                    // A low smash, positive and under 1.35, switches to random smash advice. The
                    // second tip is entry 1 unless entry 1 was drawn, in which case it is entry 0.
                    if (!float.IsNaN(s.Smash) && s.Smash > 0f && s.Smash < SmashAdviceSplit)
                    {
                        r.HowToFix = DistanceSmashAdvice[rng.Next(DistanceSmashAdvice.Length)];
                        r.SecondTip = r.HowToFix == DistanceSmashAdvice[1] ? DistanceSmashAdvice[0] : DistanceSmashAdvice[1];
                        r.LessonHint = HintDistance;
                    }
                    else
                    {
                        r.HowToFix = alarm ? "DistanceTotal:smashfactorgood_how" : "distance:SmashfactorGood_bad_how";
                    }
                    r.Lessons = "01,05";
                    break;
            }
        }

        /// <summary>
        /// The Distance case draws one of these advice keys by random index.
        /// </summary>
        private static readonly string[] DistanceSmashAdvice =
        {
            "distance:SmashfactorBad_bad_how",
            "distance:SmashfactorBad_bad_how2",
            "distance:SmashfactorBad_bad_how3",
        };
    }
}
