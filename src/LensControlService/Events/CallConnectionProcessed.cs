/*
 * Event record for a processed call connection, implementing IEvent; its string members start as
 * empty text rather than null.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

public record CallConnectionProcessed : IEvent
{
    /// <summary>
    /// This member has a public setter, so unlike the others it can be reassigned after
    /// construction.
    /// </summary>
    public string LensDeviceId { get; set; } = string.Empty;

    public CallDirection CallDirection { get; init; }

    public string CallId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "unknown" rather than empty text when no status is given.
    /// </summary>
    public string CallStatus { get; init; } = "unknown";

    public string EventTime { get; init; } = string.Empty;

    public CallLineType LineType { get; init; }

    public string Source { get; init; } = string.Empty;
}
