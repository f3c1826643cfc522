/*
 * Carries a batch of named settings, each with an optional value and an optional list of allowed
 * values, as one client API message.
 */
namespace LensControlService.LensServiceApi.Messages;

public record AppSettingsUpdated : LensClientApiMessage
{
    public required SetSettingPayload[] Settings { get; init; }
}

public record SetSettingPayload
{
    public required string Name { get; init; }
    public string? Value { get; init; }
    public SetSettingConstraints? Constraints { get; init; }
}

public record SetSettingConstraints
{
    /// <summary>
    /// Null means no list of allowed values was given.
    /// </summary>
    public string[]? PossibleValues { get; init; }
}
