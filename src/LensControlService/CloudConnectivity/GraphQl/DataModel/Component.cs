/*
 * Immutable record for one component entry; its string fields start empty, while LanguageId keeps
 * its type's default value until it is set.
 */
using LensControlService.Utilities.Device;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record Component
{
    public string Type { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public LanguageCode LanguageId { get; init; }
    public string Description { get; init; } = string.Empty;
}
