/*
 * Initialize binds an IDeviceCallController. After that, TeamsCommand values go out through
 * SendCommand and TeamsEvent values come back through teamsEvent, until Shutdown.
 */
using CallControl.CallControlProvider;
using System;

namespace CallControl.Softphones
{
    public interface ITeamsApi
    {
        event Action<TeamsEvent>? teamsEvent;

        void Initialize(IDeviceCallController callController);
        void Shutdown();
        void SendCommand(TeamsCommand command);
    }
}
