namespace LensControlService.LensServiceApi.Messages;

using LensControlService.BraroRa;
using System.Collections.Immutable;

/// <summary>
/// Lists the available settings
/// </summary>
public record MtrSettingsList : LensClientApiMessage
{
    /// <summary>
    /// The settings
    /// </summary>
    public required IImmutableList<Setting> Settings { get; init; }
}
