/*
 * Wraps an event type and untyped event data with a creation timestamp and a fixed default
 * version.
 */
using System.Globalization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public class LensMessagePayloadValue
{
    public string? EventType { get; init; }
    public object? EventData { get; init; }
    /// <summary>
    /// Captured once per instance in UTC round-trip format ending in Z, with invariant culture.
    /// </summary>
    public string EventTime { get; init; } = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
    public string EventVersion { get; init; } = "1.0.0";
}
