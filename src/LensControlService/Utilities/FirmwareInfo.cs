namespace LensControlService.Utilities;
/// <summary>
/// Record of one firmware release: version, identifier, location and release notes, each starting
/// empty.
/// </summary>
public record FirmwareInfo {
    public string Version { get; init; } = string.Empty;
    public string Id { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;

    public string ReleaseNotes { get; init; } = string.Empty;
}
