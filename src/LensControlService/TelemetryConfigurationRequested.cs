/*
 * Telemetry configuration request event; both settings are nullable and default to null.
 */
using LensControlService.Events;

public record TelemetryConfigurationRequested : IEvent
{
    public bool? Enabled { get; init; } = null;
    public string? ServerUrl { get; init; } = null;
}
