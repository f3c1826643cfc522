using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LensControlService.BraroRa;
using LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Represents a read-only setting whose value is computed from the attached device by the supplied getter.
    /// </summary>
    internal class ReadOnlySettingConfig : SettingConfigBase
    {
        private readonly Func<IAttachedDevice, string> valueGetter;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlySettingConfig"/> class.
        /// </summary>
        /// <param name="settingName">The name of the setting.</param>
        /// <param name="valueGetter">Returns the string value derived from the attached device, for the requested value.</param>
        public ReadOnlySettingConfig(string settingName, Func<IAttachedDevice, string> valueGetter)
            : base(settingName)
        {
            // The getter is not null-checked; a null one fails on first use.
            this.valueGetter = valueGetter;
        }

        /// <inheritdoc />
        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            // The getter runs on every call with no caching, and this method never awaits, so it
            // completes synchronously.
            var value = valueGetter(device);

            return new Setting
            {
                Name = SettingName,
                Value = value,
                ValueString = value,
            };
        }

        /// <inheritdoc />
        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            var value = valueGetter(device);

            // The value is computed regardless of includesCurrentValues and appended without
            // checking for an entry of the same name, so a second call adds a duplicate.
            existingSettings.Add(new Setting
            {
                Name = SettingName,
                Value = value,
                ValueString = value,
            });
        }

    }
}
