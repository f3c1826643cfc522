/*
 * Turns the device's "Connection Indication" enum into a bool "Connection" setting, but only when
 * the enum has the two-valued Off/Voice form. GetAsync, UpdateSettingList and
 * OnSettingChangedAsync all use IsHeadsetConnectionIndication for that test and hide the original
 * setting when it matches. UpdateSettingList also appends a bool copy unless "Connection" is
 * already listed, and change events publish the bool copy through InvokeSettingChanged. Settings
 * with any other set of possible values pass through unchanged.
 */
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using Device = LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    internal sealed class ConnectionIndicationSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public ConnectionIndicationSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            // The setting is read by its fixed device name rather than SettingName, and by the
            // primary connection bus id rather than the deviceId argument.
            var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Connection Indication");

            if (IsHeadsetConnectionIndication(setting))
            {
                // The setting is hidden, not removed, so it stays in the results while the bool
                // "Connection" setting is shown in its place.
                setting.Meta.Visible = false;
            }

            return setting;
        }

        public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            var connectionIndicationSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
            if (connectionIndicationSetting == null)
            {
                return;
            }

            if (!IsHeadsetConnectionIndication(connectionIndicationSetting))
            {
                return;
            }

            connectionIndicationSetting.Meta.Visible = false;

            // This prevents a duplicate. If "Connection" is already in the list, only the hiding
            // above is applied.
            if (!existingSettings.Any(s => s.Name == "Connection"))
            {
                existingSettings.Add(CreateConnectionBoolSetting(connectionIndicationSetting));
            }
        }

        public override Task<Setting?> OnSettingChangedAsync(Setting changedSetting, Device.IAttachedDevice device)
        {
            // Change events get the same hiding, and the bool copy is raised as its own change so
            // subscribers also see "Connection" update; the hidden original is still returned.
            if (IsHeadsetConnectionIndication(changedSetting))
            {
                changedSetting.Meta.Visible = false;
                InvokeSettingChanged(CreateConnectionBoolSetting(changedSetting));
            }

            return Task.FromResult<Setting?>(changedSetting);
        }

        internal static bool IsHeadsetConnectionIndication(Setting setting)
        {
            // This matches only a list of exactly two entries, "Off" and "Voice". A list such as
            // ["Off","Voice","Tone"] gives false.
            return setting.Meta.PossibleValues.Count == 2
                && setting.Meta.PossibleValues.Contains("Off")
                && setting.Meta.PossibleValues.Contains("Voice");
        }

        private static Setting CreateConnectionBoolSetting(Setting connectionIndicationSetting)
        {
            // "Voice" in any casing gives true; "Off", null or any other value gives false.
            var isTrue = string.Equals(connectionIndicationSetting.ValueEnum, "Voice", StringComparison.OrdinalIgnoreCase);
            // The nested `with` gives the copy its own Meta, so making it visible and bool-typed
            // leaves the original's hidden Meta unchanged.
            return connectionIndicationSetting with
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
        }
    }
}
