/*
 * Phases of an over-the-air firmware transfer, and the link contract for writing control and data
 * bytes up to MaxWrite.
 */
namespace TalvaTo.ClubFirmware
{
    public enum OtaPhase
    {
        Idle,
        Info,
        Probe,
        Starting,
        Sending,
        WaitAck,
        Recovering,
        Relinking,
        Ending,
        Rebooting,
        Verifying,
        Confirming,
        Succeeded,
        AlreadyCurrent,
        ClubNewer,
        RolledBack,
        Failed,
        Cancelled,
    }

    public interface IOtaLink
    {
        void WriteControl(byte[] data);
        void WriteData(byte[] data);
        int MaxWrite { get; }
    }
}
