/*
 * Immutable records forming one nested message shape: an Id plus an optional Response, whose Data
 * holds a client type and a CurrentState that in turn groups Status flags and SystemInfo; every
 * nested level is nullable.
 */
namespace LensControlService.Mtr;

public record MessageFromMtr
{
    /// <summary>
    /// Defaults to an empty string, so Id is non-null when never set.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public Response? Response { get; init; }
}

public record Response
{
    public string? Status { get; init; }
    public string? ErrorMessage { get; init; }
    public Data? Data { get; init; }
}

public record Data
{
    public string? ClientType { get; init; }
    public CurrentState? CurrentState { get; init; }
}

public record CurrentState
{
    public Status? Status { get; init; }
    public SystemInfo? SystemInfo { get; init; }
}

public record Status()
{
    public bool ExchangeSignedIn { get; init; }
    public string? AppState { get; init; }
    public string? TeamsVersionState { get; init; }
    public string? TeamsRing { get; init; }
    /// <summary>
    /// Typed as object, so any value kind can be stored here without conversion.
    /// </summary>
    public object? PeopleCount { get; init; }
    public bool SfbSignedIn { get; init; }
    public bool TeamsSignedIn { get; init; }
}

public record SystemInfo()
{
    public string? DeviceId { get; init; }
    public string? AppVersion { get; init; }
    public string? CpuModel { get; init; }
}

public record Parameters
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to -1 when never set.
    /// </summary>
    public int Version { get; init; } = -1;
}
