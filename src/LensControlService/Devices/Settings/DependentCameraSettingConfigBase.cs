/*
 * Base class for camera settings whose exposed name depends on whether the device can read another
 * setting. For huddle cameras, GetAsync returns a name-only Setting. The name is
 * RenamedSettingName when reading DependentSettingName succeeds and DefaultCameraSettingName when
 * that read throws. The result is cached per device id and setting name in a static dictionary
 * shared by every instance and subclass, and other device types get a setting named SettingName.
 */
using System.Collections.Concurrent;
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using DeviceType = LensControlService.Utilities.DeviceType;

namespace LensControlService.Devices.Settings
{
    internal class DependentCameraSettingConfigBase : SettingConfigBase
    {
        protected virtual string DependentSettingName { get; set; } = string.Empty;
        protected virtual string RenamedSettingName { get; set; } = string.Empty;
        protected virtual string DefaultCameraSettingName { get; set; } = string.Empty;
        protected virtual string OriginalCameraSettingName { get; set; } = string.Empty;

        public readonly IDeviceOperations DeviceOperations;

        /// <summary>
        /// The cache is static, so entries last for the whole process and nothing here removes
        /// them. A cached device is never queried again, even if its settings change.
        /// </summary>
        public static ConcurrentDictionary<(string DeviceId, string SettingName), string> DeviceIdSettingNamesMapsCache { get; } = new();

        public DependentCameraSettingConfigBase(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            SettingName = settingName;
            DeviceOperations = deviceOperations;
        }

        public override async Task<Setting?> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            if (device.DeviceType != DeviceType.HuddleCamera)
            {
                return new Setting
                {
                    Name = SettingName
                };
            }

            if (string.IsNullOrWhiteSpace(DependentSettingName) ||
            string.IsNullOrWhiteSpace(RenamedSettingName) ||
            string.IsNullOrWhiteSpace(DefaultCameraSettingName))
            {
                // This check runs on every huddle camera call; OriginalCameraSettingName is not
                // checked here.
                throw new ArgumentNullException("You have to provide settings name to proceed");
            }


            var changedSettingName = DeviceIdSettingNamesMapsCache.TryGetValue((deviceId, SettingName), out var oldName)
                ? oldName
                : await GetChangedSettingNameAsync(device);


            // On a cache hit this writes back the same value; on a miss it stores the newly found
            // name.
            DeviceIdSettingNamesMapsCache[(deviceId, SettingName)] = changedSettingName;
            return new Setting
            {
                Name = changedSettingName
            };
        }

        private async Task<string> GetChangedSettingNameAsync(Device.IAttachedDevice device)
        {
            if (device.DeviceType != DeviceType.HuddleCamera)
            {
                return SettingName;
            }

            try
            {
                // Only whether the read succeeds matters; the value itself is discarded.
                await DeviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, DependentSettingName);
            }
            catch (Exception)
            {
                // Any exception counts as "dependent setting absent".
                return DefaultCameraSettingName;
            }

            return RenamedSettingName;
        }
    }
}
