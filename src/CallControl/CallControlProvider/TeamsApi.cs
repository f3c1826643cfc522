using System;
using System.Threading.Tasks;
using CallControl.Softphones;
using CallControlSDK;

namespace CallControl.CallControlProvider;

/// <summary>
/// Maps Teams commands to controller commands, and controller events back to Teams events.
/// Initialize and Shutdown are serialized by initializedLock.
/// </summary>
public class TeamsApi : ITeamsApi
{
    private bool initialized;
    private IDeviceCallController? callController;

    public event Action<TeamsEvent>? teamsEvent;

    /// <summary>
    /// Only the first call after construction or Shutdown takes effect. Later calls with another
    /// controller are ignored until Shutdown.
    /// </summary>
    public void Initialize(IDeviceCallController callController)
    {
        lock (this.initializedLock)
        {
            if (this.initialized)
            {
                return;
            }

            this.callController = callController;
            this.callController.InternalEventReceived += this.InternalEventListener;
            this.initialized = true;
        }
    }

    public void Shutdown()
    {
        lock (this.initializedLock)
        {
            if (!this.initialized)
            {
                return;
            }

            if (this.callController != null)
            {
                this.callController.InternalEventReceived -= this.InternalEventListener;
                this.callController = null;
            }

            this.initialized = false;
        }
    }

    /// <summary>
    /// The 200 ms wait blocks the calling thread on every call, including calls whose command is
    /// then dropped.
    /// </summary>
    public void SendCommand(TeamsCommand command)
    {
        // When a Teams action is done, Teams overlay buttons get disabled and re-enabled quite quickly (~35ms between)
        // this is a quick fix to prevent Teams from processing outdated commands, i.e. the "MUTE TOGGLE"
        // is triggered with "HOLD", Teams enters into a weird state and can no longer process any commands as fast
        // until it is done with the hold action. There is no need to improve on this
        Task.Delay(200).Wait();

        // map even over to internaleventcommand as this is what we send to sdk. sdk will send the response itself
        InternalCommand? command2 = null;
        switch (command)
        {
            case TeamsCommand.ExclusiveInc:
                command2 = InternalCommand.ExclusiveInc;
                break;
            case TeamsCommand.ExclusiveDec:
                command2 = InternalCommand.ExclusiveDec;
                break;
            case TeamsCommand.ExclusiveClear:
                command2 = InternalCommand.ExclusiveClear;
                break;
            case TeamsCommand.HookOff:
                command2 = InternalCommand.MocHookOff;
                break;
            case TeamsCommand.HookOn:
                command2 = InternalCommand.MocHookOn;
                break;
            case TeamsCommand.Flash:
                command2 = InternalCommand.MocFlash;
                break;
            case TeamsCommand.Reject:
                command2 = InternalCommand.Hid2Reject;
                break;
        }

        if (command2 == null)
        {
            return;
        }

        // callController is null before Initialize and after Shutdown, so commands sent then are
        // dropped without error.
        this.callController?.SendInternalCommand(command2.Value);
    }

    /// <summary>
    /// Runs on whatever thread raises InternalEventReceived. Unknown marks "no mapping", so
    /// unmapped events never reach subscribers.
    /// </summary>
    private void InternalEventListener(InternalEvent internalEvent)
    {
        var teamsEvent2 = TeamsEvent.Unknown;
        switch (internalEvent)
        {
            case InternalEvent.ExclusiveEnabled:
                teamsEvent2 = TeamsEvent.ExclusiveOn;
                break;
            case InternalEvent.ExclusiveDisabled:
                teamsEvent2 = TeamsEvent.ExclusiveOff;
                break;
            case InternalEvent.MirrorHookOff:
                teamsEvent2 = TeamsEvent.HookOff;
                break;
            case InternalEvent.MirrorHookOn:
                teamsEvent2 = TeamsEvent.HookOn;
                break;
            case InternalEvent.MirrorRingOn:
                teamsEvent2 = TeamsEvent.RingOn;
                break;
            case InternalEvent.MirrorRingOff:
                teamsEvent2 = TeamsEvent.RingOff;
                break;
            case InternalEvent.MirrorHoldOn:
                teamsEvent2 = TeamsEvent.HoldOn;
                break;
            case InternalEvent.MirrorHoldOff:
                teamsEvent2 = TeamsEvent.HoldOff;
                break;
            case InternalEvent.MirrorMuteOn:
                teamsEvent2 = TeamsEvent.MuteOn;
                break;
            case InternalEvent.MirrorMuteOff:
                teamsEvent2 = TeamsEvent.MuteOff;
                break;
        }

        if (teamsEvent2 == TeamsEvent.Unknown)
        {
            return;
        }

        this.teamsEvent?.Invoke(teamsEvent2);
    }

    /// <summary>
    /// Field initializers run before constructor code, so the lock exists before Initialize can be
    /// called even though it is declared last.
    /// </summary>
    private readonly Object initializedLock = new Object();
}
