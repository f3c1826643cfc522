/*
 * Immutable record holding two product link fields and an analytics key, all of which default to
 * empty strings.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record Metadata
{
    public string QuickStartUrl { get; init; } = string.Empty;
    public string UserGuideUrl { get; init; } = string.Empty;
    public string AnalyticsKey { get; init; } = string.Empty;
}
