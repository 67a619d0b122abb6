/*
 * Types for a swing-arming flow: ArmStage lists its stages, ArmRetry the retry reasons, and
 * ArmSignals the flags and state strings.
 */
namespace TalvaTo.Coaching
{
    public enum ArmStage
    {
        NoClub,
        Guide,
        Idle,
        Busy,
        Ready,
        Address,
        Starting,
        Swing,
        Shot,
        Retry,
    }

    public enum ArmRetry
    {
        None,
        TooEarly,
        Lift,
        Address,
        NoSwing,
        NoResponse,
    }

    /// <summary>
    /// A default instance has every flag false and every state string null.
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
}
