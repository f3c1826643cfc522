using LensControlService.LensServiceApi.Messages;
using System;
using System.Collections.Generic;
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Represents a request to schedule a Device Firmware Update (DFU) operation with specified parameters.
/// </summary>
public record ScheduleDfuRequested : IEvent
{
    /// <summary>
    /// Gets the unique identifier for the firmware.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the unique identifier of the device on which the Device Firmware Update (DFU) operation will be scheduled.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the type of Device Firmware Update (DFU) execution to be performed.
    /// </summary>
    public DfuExecutionType DfuType { get; init; } = DfuExecutionType.NewestAvailableFirmware;

    /// <summary>
    /// Gets the unique identifier of the firmware to be applied during the scheduled update.
    /// </summary>
    public string FirmwareId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the filename of the firmware to be applied.
    /// </summary>
    public string FirmwareFile { get; init; } = string.Empty;

    /// <summary>
    /// Gets the URL from which the firmware update can be downloaded.
    /// </summary>
    public string FirmwareUrl { get; init; }

    /// <summary>
    /// Gets the version number of the firmware to be applied.
    /// </summary>
    public string FirmwareVersion { get; init; }

    /// <summary>
    /// Gets a value indicating whether the device should be checked for updates daily.
    /// </summary>
    public bool RecheckEveryDay { get; init; }

    /// <summary>
    /// Gets a value indicating whether policy-requested updates are enabled for the InventoryCheck every day setting.
    /// </summary>
    public bool PolicyRequested { get; init; }

    /// <summary>
    /// Gets a value indicating whether it is time to execute a Device Firmware Update (DFU).
    /// </summary>
    public bool IsTimeToExecuteDfu { get; init; }

    /// <summary>
    /// Gets the unique identifier for the language setting to be applied during the device update.
    /// </summary>
    public string LanguageId { get; init; }

    /// <summary>
    /// Gets a value indicating whether the update should be performed without the camera playing a sound to signal start and end of the update.
    /// </summary>
    public bool SilentUpdate { get; init; }

    /// <summary>
    /// Gets the list of firmware versions that must be applied in sequence, one at a time, for a stepped update.
    /// Empty when the update is a single-step update.
    /// </summary>
    public List<string> SteppedVersionsList { get; init; } = [];
}
