/*
 * Record of release notes, an extraction flag and a document; the default Document still has null
 * Components.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record Rules
{
    public string ReleaseNotes { get; init; } = string.Empty;
    public bool HasComponentFilesExtracted { get; init; }
    public Document Document { get; init; } = new();
}
