/*
 * Commands passed to ITeamsApi.SendCommand.
 */
namespace CallControl.Softphones
{
    public enum TeamsCommand
    {
        ExclusiveInc,
        ExclusiveDec,
        ExclusiveClear,
        HookOff,
        HookOn,
        Flash,
        Reject
    }
}
