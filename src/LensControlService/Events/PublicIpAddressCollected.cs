namespace LensControlService.Events;

public record PublicIpAddressCollected : IEvent
{
    /// <summary>
    /// Starts empty, never null, when the sender does not set it.
    /// </summary>
    public string PublicIp { get; init; } = string.Empty;
}
