/*
 * Event record wrapping a GetAvailableDeviceFirmware message, which defaults to a new instance
 * rather than null.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

public record GetAvailableDeviceFirmwareRequested : IEvent
{
    public GetAvailableDeviceFirmware Request { get; init; } = new();
}
