/*
 * Event record pairing a request id with Base64 log archive text, a status flag and an error
 * message.
 */
namespace LensControlService.Events;

public record MIRIVOLogsReady() : IEvent
{
    public Guid RequestId { get; init; } = Guid.Empty;
    public string LogArchiveBase64 { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string Error { get; init; } = string.Empty;
}
