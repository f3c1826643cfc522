/*
 * Record holding one setting value, with an enabled flag and a list of statuses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Utilities
{
  public record AppSetting
  {
    public required string Value { get; init; }

    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Defaults to an empty array, so it is not null when left unset.
    /// </summary>
    public IReadOnlyList<SettingStatus> Statuses { get; init; } = Array.Empty<SettingStatus>();
  }

}
