/*
 * Holds the last known message of each kind in nullable fields, plus string-keyed dictionaries and
 * lists, with a shared Lock object. The class has no logic of its own, so all consistency depends
 * on callers.
 */
using System.Collections.Generic;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Dfu;

namespace LensControlService.LensServiceApi.SocketServer;

using SystemInformation = LensControlService.LensServiceApi.Messages.SystemInformation;

class ResponseCache
{
    /// <summary>
    /// Nothing here takes this lock; callers must hold it around reads and writes, since Dictionary
    /// and List are not thread-safe.
    /// </summary>
    internal object Lock { get; } = new();

    /// <summary>
    /// Null means no message of this kind has been stored yet.
    /// </summary>
    internal SystemInformation? systemInformation = null;
    internal NetworkInformation? networkInformation = null;
    internal DeviceLibraryVersion? deviceLibraryVersion = null;
    internal DeviceList? deviceList = null;
    internal MtrOnboardingStatus? mtrOnboardingStatus = null;
    internal DfuAutomaticUpdateSettings? dfuAutomaticUpdate = null;
    internal MtrSetting? mtrSetting = null;
    internal MtrSettingsList? mtrSettingsList = null;
    internal DeviceSettings? deviceSettingsList = null;
    internal DeviceSetting? deviceSetting = null;
    internal DeviceLibraryLogConfiguration? deviceLibraryLog = null;
    internal AvailableDeviceFirmware? firmwareListForDevice = null;
    internal DeviceAttached? deviceAttached = null;
    internal DeviceUpdated? deviceUpdated = null;
    internal DeviceDetached? deviceDetached = null;
    internal AvailableSoftwareUpdate? availableSoftwareUpdate = null;
    internal string SoftwareVersion { get; set; } = string.Empty;

    internal Dictionary<string, DeviceSettingsMetadata> deviceSettingsMetadata = [];
    internal Dictionary<string, DfuExecutionStatus> dfuExecutionStatuses = [];
    internal Dictionary<string, DeviceDFUStatus> dfuAvailability = [];
    internal SilentUpdateMode? silentUpdateMode = null;

    /// <summary>
    /// These start as empty instances rather than null, so readers need no null check.
    /// </summary>
    internal SoftphonesList softphonesList = new();
    internal List<SoftphoneStatus> softphoneStatuses = [];
}
