/*
 * Gathers one shot's measurements and its club and player settings from scene singletons and
 * PlayMaker variables into a ShotInput. It also collects the current decision's thresholds into a
 * CoachCriteria, ready for CoachJudge.Judge. TryCollect returns false and names the first missing
 * source. On success the shot values have already been rounded by CoachJudge.AsDisplayed.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo.Coaching
{
    // CoachJudge 입력 수집기
    public static class CoachJudgeInputs
    {
        public static bool TryCollect(PlayMakerFSM swingCoaching,
                                      out ShotInput shot, out CoachCriteria criteria,
                                      out string missing)
        {
            // Outputs are set to defaults first, so a false return leaves them empty.
            shot = default;
            criteria = default;
            missing = null;

            SwingRecord swing = SwingRecord.instance;
            SwingInfo info = SwingInfo.instance;
            PlayerInfo player = PlayerInfo.instance;

            if (swingCoaching == null) { missing = "SwingCoaching FSM"; return false; }
            if (swing == null) { missing = "SwingRecord"; return false; }
            if (info == null) { missing = "SwingInfo"; return false; }
            if (player == null || player.CurrentDecision == null) { missing = "PlayerInfo.CurrentDecision"; return false; }


            FsmVariables v = swingCoaching.FsmVariables;
            // When several zone flags are set, the first in the order nice, good, left, right
            // wins.
            shot.Zone = IsTrue(v, "nice") ? ShotZone.Nice
                      : IsTrue(v, "good") ? ShotZone.Good
                      : IsTrue(v, "left") ? ShotZone.Left
                      : IsTrue(v, "right") ? ShotZone.Right
                      : ShotZone.None;
            FsmInt gender = v.FindFsmInt("gender");
            // Only gender value 1 counts as female. A missing variable selects the male
            // thresholds.
            shot.Female = gender != null && gender.Value == 1;


            PlayMakerGlobals glob = PlayMakerGlobals.Instance;
            FsmBool hand = glob != null ? glob.Variables.FindFsmBool("Hand") : null;
            // A missing global Hand variable is treated as right-handed.
            shot.RightHanded = hand == null || hand.Value;
            FsmInt shaft = glob != null ? glob.Variables.FindFsmInt("shaft") : null;
            FsmInt clubMode = glob != null ? glob.Variables.FindFsmInt("clubMode") : null;
            // -1 marks an unknown shaft, which ShaftAdviceFits rejects. Shaft advice is allowed
            // only when clubMode exists and is below 4.
            shot.Shaft = shaft != null ? shaft.Value : -1;
            shot.ShaftApplies = clubMode != null && clubMode.Value < 4;
            // Club codes are compared as strings: "1" is the driver and "14" the putter.
            shot.IsDriver = swing.gameClub == "1";
            shot.IsPutter = swing.gameClub == "14";


            SwingCurve curve = SwingCurve.instance;
            // Left-handed non-putter swings have face and path negated, so a positive face still
            // grades as Open and a positive path as In2Out.
            bool leftHanded = curve != null && !curve.clubHand
                              && (curve.IMU == null || !curve.IMU.Putter);
            shot.FaceDeg = leftHanded ? -swing.saveFaceAngle : swing.saveFaceAngle;
            shot.PathDeg = leftHanded ? -swing.savePathAngle : swing.savePathAngle;
            shot.MirrorView = leftHanded;
            shot.Tempo = swing.saveTempo;
            shot.HeadSpeedMph = info.HeadSpeed;
            shot.Smash = info.SmashFactor;
            shot.AngleGapDeg = info.AngleGap;
            // Multiplying by 1.093613 converts metres to yards. A non-positive total becomes NaN,
            // which grades as NoData.
            shot.DistanceYd = info.TotalDistance > 0f ? info.TotalDistance * 1.093613f
                                                      : float.NaN;
            shot.AddressDeg = info.AddressAngle;


            if (curve != null)
            {
                float upSec = curve.upSwingTime;
                // Downswing time is impact time minus backswing time. Neither value is set unless
                // both are positive.
                float downSec = curve.ImpactTime - upSec;
                if (upSec > 0f && downSec > 0f)
                {
                    shot.BackswingSec = upSec;
                    shot.DownswingSec = downSec;
                }
            }

            // Rounding happens before judging, so grades match the rounded values.
            shot = CoachJudge.AsDisplayed(shot);


            AIDecision d = player.CurrentDecision;
            criteria.FaceGreat = d.face_Great; criteria.FaceGood = d.face_Good;
            criteria.FaceBad = d.face_Bad; criteria.FaceAlarm = d.face_Alarm;
            criteria.PathGreat = d.path_Great; criteria.PathGood = d.path_Good;
            criteria.PathBad = d.path_Bad; criteria.PathAlarm = d.path_Alarm;
            criteria.GapGreat = d.gap_Great; criteria.GapGood = d.gap_Good;
            criteria.GapBad = d.gap_Bad; criteria.GapAlarm = d.gap_Alarm;
            criteria.SmashGreat = d.smashFactor_Great; criteria.SmashGood = d.smashFactor_Good;
            criteria.SmashBad = d.smashFactor_Bad; criteria.SmashAlarm = d.smashFactor_Alarm;
            // Face, path, gap and smash thresholds are shared, while speed and distance thresholds
            // depend on gender.
            if (shot.Female)
            {
                criteria.SpeedGreat = d.speed_Great_F; criteria.SpeedGood = d.speed_Good_F;
                criteria.SpeedBad = d.speed_Bad_F; criteria.SpeedAlarm = d.speed_Alarm_F;
                criteria.DistGreat = d.distance_Great_F; criteria.DistGood = d.distance_Good_F;
                criteria.DistBad = d.distance_Bad_F; criteria.DistAlarm = d.distance_Alarm_F;
            }
            else
            {
                criteria.SpeedGreat = d.speed_Great_M; criteria.SpeedGood = d.speed_Good_M;
                criteria.SpeedBad = d.speed_Bad_M; criteria.SpeedAlarm = d.speed_Alarm;
                criteria.DistGreat = d.distance_Great_M; criteria.DistGood = d.distance_Good_M;
                criteria.DistBad = d.distance_Bad_M; criteria.DistAlarm = d.distance_Alarm_M;
            }
            return true;
        }

        private static bool IsTrue(FsmVariables v, string name)
        {
            FsmBool b = v.FindFsmBool(name);
            return b != null && b.Value;
        }
    }
}
