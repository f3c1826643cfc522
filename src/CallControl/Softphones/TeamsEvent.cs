/*
 * Notifications raised through ITeamsApi.teamsEvent; every value except Unknown belongs to an
 * On/Off pair.
 */
namespace CallControl.Softphones
{
    public enum TeamsEvent
    {
        ExclusiveOn,
        ExclusiveOff,
        HookOff,
        HookOn,
        RingOn,
        RingOff,
        HoldOn,
        HoldOff,
        MuteOn,
        MuteOff,
        Unknown
    }
}
