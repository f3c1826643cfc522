/*
 * Exposes a bool "Connection" setting backed by the device's "Connection Indication" enum, with
 * true and false mapped to "Voice" and "Off". GetAsync builds this bool view only when the enum
 * has the two-valued form that ConnectionIndicationSettingConfig recognises, and SetAsync writes
 * back under the enum's name. When a "Manage All" setting exists with a value other than "True",
 * the setting is disabled and marked UnderSettingsManager. GetAsync reads "Manage All" from the
 * device, while UpdateSettingList reads it from the list it is given.
 */
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Device = LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    internal sealed class ConnectionSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        private readonly ILogger<ConnectionSettingConfig> logger;

        public ConnectionSettingConfig(string settingName, IDeviceOperations deviceOperations, ILoggerFactory loggerFactory) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
            logger = loggerFactory.CreateLogger<ConnectionSettingConfig>();
        }

        public override async Task<Setting?> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            var connectionIndicationSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Connection Indication");

            // Devices whose indication uses other values get null, so no "Connection" setting is
            // exposed for them.
            if (connectionIndicationSetting is null || !ConnectionIndicationSettingConfig.IsHeadsetConnectionIndication(connectionIndicationSetting))
            {
                return null;
            }

            // This is the same projection as
            // ConnectionIndicationSettingConfig.CreateConnectionBoolSetting; keep the two
            // identical so both paths produce the same setting shape.
            var isTrue = string.Equals(connectionIndicationSetting.ValueEnum, "Voice", StringComparison.OrdinalIgnoreCase);
            Setting connectionSetting = connectionIndicationSetting with
            {
                Name = "Connection",
                Value = isTrue,
                ValueBool = isTrue,
                ValueEnum = null,
                Meta = connectionIndicationSetting.Meta with
                {
                    PossibleValues = [bool.TrueString, bool.FalseString],
                    Type = "bool",
                    Visible = true,
                    DefaultValue = false,
                    DefaultBoolValue = false,
                    DefaultEnumValue = null
                }
            };

            // This runs on the copy, whose Meta is a separate record, so disabling it does not
            // change the device's "Connection Indication" metadata.
            await ApplyManageAllEnablementAsync(device, connectionSetting);

            return connectionSetting;
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, Device.IAttachedDevice device, CancellationToken cancellationToken)
        {
            // A null or non-bool value such as "yes" returns false and sends nothing.
            // bool.TryParse accepts "True" or "false" in any casing.
            if (data.SettingValue is null || !bool.TryParse(data.SettingValue.ToString(), out var isEnabled))
            {
                return false;
            }
            // Example: true is written as "Connection Indication" = "Voice" and false as "Off".
            // All other request fields are kept by `with`.
            DeviceSettingRequestData connectionIndicationData = data with
            {
                SettingName = "Connection Indication",
                SettingValue = isEnabled ? "Voice" : "Off"
            };
            await deviceOperations.SetSettingAsync(connectionIndicationData, cancellationToken);
            return true;
        }

        public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // Enablement depends on the current "Manage All" value, so lists built without current
            // values are left untouched.
            if (!includesCurrentValues)
            {
                return;
            }

            var connectionSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
            if (connectionSetting is null)
            {
                return;
            }

            var manageAllSetting = existingSettings.FirstOrDefault(s => s.Name == "Manage All");
            if (manageAllSetting is not null)
            {
                var manageAllValue = manageAllSetting.Value?.ToString();
                // The check is an exact string comparison with "True". False, null or any other
                // text disables the setting, while a missing "Manage All" leaves it enabled.
                if (manageAllValue != bool.TrueString)
                {
                    connectionSetting.Meta.Enabled = false;
                    // Union adds the status without duplicating it if it is already present.
                    connectionSetting.Meta.Statuses = connectionSetting.Meta.Statuses.Union([SettingStatus.UnderSettingsManager]);
                }
            }
        }

        private async Task ApplyManageAllEnablementAsync(Device.IAttachedDevice device, Setting connectionSetting)
        {
            // A device without "Manage All" throws SettingNotSupportedException, which is logged
            // at debug level and leaves the setting enabled; other exceptions reach GetAsync's
            // caller.
            try
            {
                var manageAllSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Manage All");
                if (manageAllSetting is not null)
                {
                    var manageAllValue = manageAllSetting.Value?.ToString();
                    if (manageAllValue != bool.TrueString)
                    {
                        connectionSetting.Meta.Enabled = false;
                        connectionSetting.Meta.Statuses =
                            connectionSetting.Meta.Statuses.Union([SettingStatus.UnderSettingsManager]);
                    }
                }
            }
            catch (SettingNotSupportedException ex)
            {
                logger.LogDebug(ex, "ManageAll setting not supported on device '{DeviceId}' — Connection enablement unchanged",
                    device.PrimaryConnectionBusDeviceId);
            }
        }
    }
}
