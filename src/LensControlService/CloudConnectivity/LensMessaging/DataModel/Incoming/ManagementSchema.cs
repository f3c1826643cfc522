/*
 * Holds the reporting settings read from JSON. The reports flag goes through a custom converter,
 * and the server address is empty when absent.
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record ManagementSchema
{
    [JsonPropertyName("reports_enabled")]
    [JsonConverter(typeof(StringToNullableBooleanConverter))]
    public bool? ReportsEnabled { get; init; } = false;

    [JsonPropertyName("reports_server")]
    public string ReportsServer { get; init; } = string.Empty;
}
