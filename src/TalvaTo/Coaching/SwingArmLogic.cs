/*
 * Maps one snapshot of game state flags and state-machine names to a single stage for the user
 * and, on refusal, a reason. Stage checks signals in a fixed priority: connection, open
 * walkthrough, active recording, retry flags, address check, data request, data off, then the
 * button flag. Earlier checks win, so a connected club with the walkthrough open reads Guide even
 * while recording. The three private matchers compare exact state names, including trailing
 * spaces.
 */
namespace TalvaTo.Coaching
{
    /// <summary>What the user is being asked to do, out of the game's own flow state.</summary>
    public enum ArmStage
    {
        NoClub,     // no sensor connected
        Idle,
        Busy,
        Tutorial,
        Guide,      // the game's own range walkthrough is still open
        Address,    // the address check is running
        Ready,      // address was accepted: make the swing now
        Swing,      // recording
        Starting,
        Retry,      // a refusal with a reason worth saying out loud
        Shot
    }

    /// <summary>
    /// Reason paired with Retry; None for every other stage.
    /// </summary>
    public enum ArmRetry { None, NoSwing, Lift, Address, NoResponse, TooEarly }

    /// <summary>
    /// Plain snapshot filled by a caller; each state string is read only when its matching flag is
    /// set, and null is treated as empty.
    /// </summary>
    public struct ArmSignals
    {
        public bool Connected;
        public bool ButtonArmed;
        public bool Tutorial;
        public bool DataRequest;
        public string DataRequestState;
        public bool AddressCheck;
        public string AddressState;
        public bool TryAgainStart;
        public bool SwingFast;
        public bool LiftCaution;
        public bool Recording;
        public string RecordingState;
        public bool TryAgainRecording;
        public bool DataOff;
    }

    public static class SwingArmLogic
    {
        /// <summary>
        /// Recording state name that means the swing is being captured.
        /// </summary>
        public const string SwingState = "Recording Start";

        public static ArmStage Stage(ArmSignals s, out ArmRetry retry)
        {
            retry = ArmRetry.None;
            if (!s.Connected) return ArmStage.NoClub;
            if (s.Tutorial) return ArmStage.Guide;
            if (s.Recording)
            {
                string rec = s.RecordingState ?? string.Empty;
                if (rec == SwingState) return ArmStage.Swing;
                if (IsRecordingFail(rec)) { retry = ArmRetry.NoSwing; return ArmStage.Retry; }
                if (IsAfterSwing(rec)) return ArmStage.Shot;
                // Any other recording state name, including empty, counts as Starting.
                return ArmStage.Starting;
            }
            if (s.TryAgainRecording) { retry = ArmRetry.NoSwing; return ArmStage.Retry; }
            if (s.TryAgainStart)
            {
                // A fast swing takes precedence over lift caution; with neither set, the refusal
                // is put down to the address.
                retry = s.SwingFast ? ArmRetry.NoSwing : s.LiftCaution ? ArmRetry.Lift : ArmRetry.Address;
                return ArmStage.Retry;
            }
            if (s.AddressCheck)
            {
                string a = s.AddressState ?? string.Empty;
                // Example: the address check in state "SwingAlert" yields Retry with TooEarly,
                // while any unlisted name keeps Address.
                if (a == "SwingAlert") { retry = ArmRetry.TooEarly; return ArmStage.Retry; }
                if (a == "Try Again" || a == "Display TryAgain Text" || a == "Goto TryAgain")
                { retry = ArmRetry.Address; return ArmStage.Retry; }
                return ArmStage.Address;
            }
            if (s.DataRequest)
            {
                string d = s.DataRequestState ?? string.Empty;
                // "Goto TryAgain" means a lift here but an address retry under the address check,
                // so the same name reads differently by machine.
                if (d == "LiftAlert" || d == "Goto TryAgain") { retry = ArmRetry.Lift; return ArmStage.Retry; }
                if (IsNoResponse(d)) { retry = ArmRetry.NoResponse; return ArmStage.Retry; }
                return ArmStage.Ready;
            }
            if (s.DataOff) return ArmStage.Shot;
            // With nothing else active, the button flag alone separates Idle from Busy.
            return s.ButtonArmed ? ArmStage.Idle : ArmStage.Busy;
        }

        /// <summary>
        /// Exact-match lookups; a name with different spacing or case falls to default.
        /// </summary>
        private static bool IsAfterSwing(string st)
        {
            switch (st)
            {
                case "Off Camera": case "GameMode Check 3": case "Check FakeBall Move ": case "Check Putter":
                case "Check Putter Ball Move": case "Check Data Enable": case "Play End Sound": case "CheckCounts":
                case "CoinAnimation": case "Reset Task": case "GameMode Check 2": case "Turn on Replay":
                case "GameMode Check 4": case "BackView": case "Camera Mode": case "Replay CAM ": case "Goto DataOff":
                    return true;
                default: return false;
            }
        }

        private static bool IsRecordingFail(string st)
        {
            switch (st)
            {
                case "Off Camera 2": case "record End": case "record End 2": case "On DataTimer 2":
                case "Play Fail": case "Goto TryAgain": case "Goto TryAgain 2":
                    return true;
                default: return false;
            }
        }

        private static bool IsNoResponse(string st)
        {
            switch (st)
            {
                // "Check Putter" also counts as after-swing, but that list is only consulted for
                // the recording machines, so the two do not conflict.
                case "Display TryAgain Text": case "Turnoff Address Angle ui": case "Play Try Again": case "Check Putter":
                case "Reconnect": case "Reconnect Result": case "Open Connection Panel": case "Set BLE":
                case "enable Drag": case "Block UI Off": case "End":
                    return true;
                default: return false;
            }
        }
    }
}
