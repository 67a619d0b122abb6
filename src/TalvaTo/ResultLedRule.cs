using System.Globalization;
using HutongGames.PlayMaker;
using UnityEngine;

namespace TalvaTo
{
    /// Result-LED judgement rule (minimum carry per club).
    /// The actual club decides the minimum: Driver -> DriverM; wedges -> WedgeM;
    /// everything else -> IronM. Putter shots always pass.
    /// Minimums are plain fields so they can be retuned at run time.
    public static class ResultLedRule
    {
        public static bool Enabled = true;   // master switch
        public static float DriverM = 120f;    // Driver
        public static float IronM = 80f;       // all other clubs
        public static float WedgeM = 40f;      // wedges

        /// <summary>
        /// Club enum values 10 to 13 are treated as wedges; anything else that is not Driver uses
        /// IronM.
        /// </summary>
        public static float MinCarryM(ClubType club)
        {
            if (club == ClubType.Driver)
                return DriverM;
            if ((int)club >= 10 && (int)club <= 13)
                return WedgeM;
            return IronM;
        }

        /// <summary>
        /// Returns true when the LED may show success. A disabled rule, a missing record or any
        /// putter shot always passes.
        /// </summary>
        public static bool CarryEnough(bool beforeSave)
        {
            if (!Enabled) return true;                                  // admin "disable rule" switch
            var record = SwingRecord.instance;
            if (record == null) return true;                            // no shot recorded yet
            var sc = record.swingCurve != null ? record.swingCurve : SwingCurve.instance;
            var pc = sc != null ? sc.PlayerClub : null;
            var clubHand = pc != null && pc.defaultClub != null ? pc.defaultClub.clubType : ClubType.none;
            var actual = clubHand;
            int actualIdx;
            // After saving, the club index from ClassData.GameClub overrides the held club when it
            // parses to 1..19; before saving, the held club is used.
            if (!beforeSave && sc != null && sc.ClassData != null && int.TryParse(sc.ClassData.GameClub, NumberStyles.Integer, CultureInfo.InvariantCulture, out actualIdx) && actualIdx > 0 && actualIdx < 20)
            {
                actual = (ClubType)actualIdx;
            }
            // A putter on either the actual or held club, or an IMU putter flag, always passes.
            if (actual == ClubType.Putter || clubHand == ClubType.Putter || (record.IMU != null && record.IMU.Putter)) return true;
            return record.saveCarryDistance >= MinCarryM(actual);
        }

        // The shared BLE layer cannot see the judgement rules, so it asks this hook.
        // Installed after the first scene load.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Runs after the first scene load so SwingRecord and SwingCurve may exist; the hook
            // always judges the post-save club.
            BLEManager.ResultLedBlueAllowed = () => CarryEnough(false);
        }
    }
}
