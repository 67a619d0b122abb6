/*
 * Categories of club firmware state, with Unknown as the default zero.
 */
namespace TalvaTo.ClubFirmware
{
    public enum ClubFwKind
    {
        Unknown,
        NotTarget,
        NeedsCable,
        WirelessReady,
        OtaOutdated,
    }
}
