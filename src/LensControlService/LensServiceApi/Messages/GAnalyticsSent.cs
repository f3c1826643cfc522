using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Every member has a non-null default, so an omitted field reads as Guid.Empty, an empty name or
/// an empty parameter map.
/// </summary>
public record GAnalyticsSent : LensClientApiMessage
{
    /// <summary>
    /// Unique Analytics Request (Event) Id. Is sent back together with the <see cref="Parameters" /> of event from AI service client.
    /// </summary>
    public Guid RequestId { get; init; } = Guid.Empty;

    /// <summary>
    /// Name of the event.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Parameters of the event.
    /// </summary>
    public ImmutableDictionary<string, object> Parameters { get; init; } = ImmutableDictionary<string, object>.Empty;
}
