using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;
using LensControlService.Utilities.Logging;

namespace LensControlService.Utilities;

/// <summary>
/// The JSON options shared by the socket API, the device bus, the Lens cloud and the logs.
/// Names are camelCase unless a property names itself with [JsonPropertyName]; enums are written as their names.
/// </summary>
public static class DefaultJsonOptions
{
    /// <summary>
    /// Writes socket API messages, cloud messages and GraphQL variables.
    /// </summary>
    public static readonly JsonSerializerOptions Serialize = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Reads socket API messages, device bus replies and notifications, and GraphQL responses, whatever the case of the names.
    /// </summary>
    public static readonly JsonSerializerOptions Deserialize = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Reads cloud-to-device messages from the Lens cloud.
    /// </summary>
    public static readonly JsonSerializerOptions DeserializeFromLens = new(Deserialize);

    /// <summary>
    /// Reads Lens cloud policies, whose values arrive as strings.
    /// </summary>
    public static readonly JsonSerializerOptions DeserializeLensCloudStringKeyValuePairs = new(Deserialize)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new StringToNullableBooleanConverter() }
    };

    /// <summary>
    /// Writes device bus requests; members that are not set are left out.
    /// </summary>
    public static readonly JsonSerializerOptions SerializeForDeviceBus = new(Serialize)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Writes objects to the logs, masking sensitive properties.
    /// </summary>
    public static readonly JsonSerializerOptions SerializeForLogs = new(Serialize)
    {
        Converters = { new JsonPropertyMaskingConverter(SensitiveDataProperties.PropertiesToMask, DataMaskerHelper.Mask) }
    };

    /// <summary>
    /// Parses socket API messages into nodes, finding the "type" property whatever its case.
    /// </summary>
    public static readonly JsonNodeOptions NodeParse = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
