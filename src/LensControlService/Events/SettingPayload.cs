/*
 * Describes one setting, whose name must be set, with its value and an optional list of allowed
 * values.
 */
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Events;
public record SettingPayload
{
    public required string Name { get; init; }

    public string Value { get; init; }

    public SettingConstraints Constraints { get; init; }
}

public record SettingConstraints
{
    public string[] PossibleValues { get; init; }
}
