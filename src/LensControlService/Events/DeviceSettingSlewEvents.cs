/*
 * Defines three init-only event records keyed by device id: a slew request naming a setting with
 * an active flag, a target value and a rate; a status reply echoing the setting, active flag and
 * value with a success flag and error text; and a list of a device's setting metadata.
 */
using System.Collections.Immutable;
using LensControlService.BraroRa;

namespace LensControlService.Events;

public record DeviceSettingSlewRequested() : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public bool Active { get; init; } = false;
    public long Value { get; init; } = 0;
    public long Rate { get; init; } = 0;
}

public record DeviceSettingSlewStatus() : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public bool Active { get; init; } = false;
    public bool Status { get; init; } = false;
    public long Value { get; init; } = 0;
    public string ErrorDesc { get; init; } = string.Empty;
}

public record DeviceSettingsMetadataRead() : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty immutable list, so an unset list is empty rather than null.
    /// </summary>
    public IImmutableList<Setting> SettingsMetadata { get; init; } = ImmutableList<Setting>.Empty;
}
