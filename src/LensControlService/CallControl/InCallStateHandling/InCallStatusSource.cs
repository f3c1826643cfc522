/*
 * Enumerates the three kinds of source that can report in-call status.
 */
namespace LensControlService.CallControl.InCallStateHandling;

public enum InCallStatusSource
{
    Bluetooth, CallControl, RestOverHID
}
