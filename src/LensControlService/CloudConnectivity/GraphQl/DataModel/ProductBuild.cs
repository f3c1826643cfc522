/*
 * Record for a build's version, archive address and rules, with empty-string and new-instance
 * defaults.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record ProductBuild
{
    public string Version { get; init; } = string.Empty;
    public string ArchiveUrl { get; init; } = string.Empty;
    public Rules Rules { get; init; } = new();
}
