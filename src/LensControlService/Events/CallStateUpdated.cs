/*
 * Event record for a change in a call's state, implementing IEvent. It carries the call, device,
 * session and plugin identifiers along with the state name, user action and related device event.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

public record CallStateUpdated : IEvent
{
    public string CallId { get; init; } = string.Empty;

    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Enum members like this one hold their zero value when they are not initialized.
    /// </summary>
    public CallDirection Direction { get; init; }

    /// <summary>
    /// Defaults to zero when not set.
    /// </summary>
    public int Duration { get; init; } = 0;

    public string EventTime { get; init; } = string.Empty;

    public CallLineType LineType { get; init; }

    public CallStateName Name { get; init; }

    public string PluginId { get; init; } = string.Empty;

    public CallDeviceEvent RelatedDeviceEvent { get; init; }

    public string SessionId { get; init; } = string.Empty;

    public string SoftphoneVersion { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Free-text type string kept alongside the Name enum; it is empty unless set.
    /// </summary>
    public string Type { get; init; } = string.Empty;

    public CallUserAction UserAction { get; init; }
}
