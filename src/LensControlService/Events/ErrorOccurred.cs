using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Represents an error that has occurred, providing details about the error's source, message, and
/// error code.
/// </summary>
/// <remarks>The ErrorOccurred record is typically used to communicate error information within a
/// system, such as through events or inter-service messages. It allows consumers to identify the origin of an
/// error, understand what went wrong, and take appropriate action based on the error code.</remarks>
public record ErrorOccurred : IEvent
{
    /// <summary>
    ///  Gets the source of the error, which indicates where the error originated.
    /// </summary>
    public ErrorSource Source { get; init; }

    /// <summary>
    /// Gets the message associated with the event.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Gets the error code that identifies the specific error condition.
    /// </summary>
    public ErrorCode Code { get; init; } = ErrorCode.Unknown;
}
