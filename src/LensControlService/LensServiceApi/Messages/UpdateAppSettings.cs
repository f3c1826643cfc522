/*
 * Carries settings keyed by name, each with a required value, an enabled flag and a list of
 * statuses, as one client API message.
 */
using Destructurama.Attributed;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

public record UpdateAppSettings : LensClientApiMessage
{
    public required IReadOnlyDictionary<string, AppSetting> Settings { get; init; }
}

public record AppSetting
{
    public required string Value { get; init; }

    public bool Enabled { get; init; } = true;

    /// <summary>
    /// The NotLogged attribute leaves the statuses out of destructured log output.
    /// </summary>
    [NotLogged]
    public IReadOnlyList<SettingStatus> Statuses { get; init; } = [];
}
