namespace LensControlService.Events;

/// <summary>
/// Event triggered when a device changes the connection status of its call 
/// </summary>
public record DeviceCallConnectionStatusChanged : IEvent
{
    /// <summary>
    /// Both default to empty rather than null when not set.
    /// </summary>
    public string CallStatus { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
}
