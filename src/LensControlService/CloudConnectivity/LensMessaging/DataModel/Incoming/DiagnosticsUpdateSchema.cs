/*
 * Holds an incoming diagnostics update with one string, bound to the JSON key onscreen_display.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

using System.Text.Json.Serialization;

public record DiagnosticsUpdateSchema
{
    [JsonPropertyName("onscreen_display")]
    public string OnScreenDisplay { get; init; } = string.Empty;
}
