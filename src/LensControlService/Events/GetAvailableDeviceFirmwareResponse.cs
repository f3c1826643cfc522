/*
 * Event record wrapping an AvailableDeviceFirmware message, which defaults to a new instance
 * rather than null.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

public record GetAvailableDeviceFirmwareResponse : IEvent
{
    public AvailableDeviceFirmware Response { get; init; } = new();
}
