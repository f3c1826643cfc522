using System.Collections.Generic;
using System.Threading.Tasks;
using LensControlService.BraroRa;
using LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Represents a setting that enables polyperimeter functionality.
    /// </summary>
    internal class PolyPerimeterEnableSettingConfg : SettingConfigBase
    {
        private readonly List<string> childPerimeterSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="PolyPerimeterEnableSettingConfg"/> class.
        /// </summary>
        /// <param name="settingName">The name of the setting.</param>
        internal PolyPerimeterEnableSettingConfg(string settingName)
            : base(settingName)
        {
            // These names are passed unchanged to ReadSettingsAsync, so each must match the
            // device's setting name exactly.
            this.childPerimeterSettings =
            [
                "Poly Perimeter - Width",
                "Poly Perimeter - Depth",
                "Poly Perimeter - Front",
                "Poly Perimeter - Metric",
            ];
        }

        /// <summary>
        /// Called when a setting changes. When the new value is enabled, the perimeter settings are re-read
        /// and reported as changed.
        /// </summary>
        /// <param name="changedSetting">The changed setting.</param>
        /// <param name="device">The attached device.</param>
        /// <returns>The updated setting.</returns>
        public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
        {
            // A null ValueBool counts as false, so a missing value is handled like a disable and
            // nothing is re-read.
            if (changedSetting.ValueBool.GetValueOrDefault())
            {
                // The child perimeter settings are re-read and announced only on enable; disabling
                // notifies nothing.
                var settingsToInvoke = await ReadSettingsAsync(device, childPerimeterSettings);
                InvokeSettingsChanged(settingsToInvoke);
            }

            // The incoming setting is returned unmodified in both branches.
            return changedSetting;
        }
    }
}
