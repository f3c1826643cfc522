using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace LensControlService.BraroRa;

/// <summary>
/// A generic setting request body (this class is defined here for serialization purposes only).
/// </summary>
public record GenericSetting
{
    /// <summary>
    /// Declared as object so any JSON value type fits; it defaults to an empty string, so an unset
    /// value serializes as "" rather than null.
    /// </summary>
    [JsonPropertyName("value")]
    public object? Value { get; init; } = string.Empty;
    [JsonPropertyName("name")]
    public string? Name { get; init; } = string.Empty;
}

/// <summary>
/// A generic setting request body (this class is defined here for serialization purposes only).
/// </summary>
public record BusGetSettingParams
{
    /// <summary>
    /// With no JsonPropertyName, the JSON key follows the serializer's naming policy rather than a
    /// fixed name.
    /// </summary>
    public string? Name { get; init; } = string.Empty;
}

/// <summary>
/// A Get Setting request of the Generic Setting API full type.
/// </summary>
public record BusGetSettingRequest : BusRequest
{
    /// <summary>
    /// Gets the setting request parameters.
    /// </summary>
    public BusGetSettingParams? Params { get; init; } = new();
}

/// <summary>
/// A Get Setting Response of the Generic Setting API StatusAndData.
/// </summary>
public record BusGetSettingResponse : BusResponse
{
    /// <summary>
    /// Gets the setting data response.
    /// </summary>
    public Setting? Reply { get; init; } = new();
}

/// <summary>
/// A data field containing List Generic Setting response(designed to for serialization purposes only).
/// </summary>
public record BusListGenericSettingsReply
{
    /// <summary>
    /// The wire name "list" is fixed here, so renaming GenericSettings leaves the JSON unchanged.
    /// </summary>
    [JsonPropertyName("list")]
    public List<GenericSetting>? GenericSettings { get; init; } = new();
}

/// <summary>
/// A Status And Data Response of the Generic Setting API List method.
/// </summary>
public record BusListGenericSettingsResponse : BusResponse
{
    /// <summary>
    /// Gets the list generic settings response.
    /// </summary>
    public BusListGenericSettingsReply? Reply { get; init; } = new();
}
