using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.BraroRa;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Flips the Enabled flag of wireless-related settings depending on the device SKU.
    /// </summary>
    internal class QuerySKUSettingConfig : SettingConfigBase
    {
        /// <summary>
        /// Settings that are disabled when query sku is a TAA SKU
        /// </summary>
        internal static readonly List<string> SettingsToDisable = new()
        {
            "WLAN Enable", "WLAN STA MAC", "WLAN AP MAC", "WLAN STA IP", "WLAN Mode",
            "Dock SSID", "Router SSID", "WiFi", "WiFi Available SSID Info",
            "WiFi Status", "WiFi Clear", "WiFi Router Connect",
            "WiFi Client Cert Value", "Bluetooth Enable",
            "Bluetooth Autopair Enable", "Bluetooth BLE Enable", "InstaDock Clear",
            "InstaDock Enable", "InstaDock Distance", "NIC Enable",
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="QuerySKUSettingConfig"/> class.
        /// </summary>
        /// <param name="settingName">The name of the setting.</param>
        public QuerySKUSettingConfig(string settingName) : base(settingName)
        {
        }

        /// <inheritdoc />
        public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // Wireless settings are only toggled for cameras
            if (device.DeviceType != DeviceType.PolyCamera)
            {
                // Non-camera devices return early, leaving existing settings untouched.
                return;
            }

            Setting querySkuSetting;
            if (includesCurrentValues)
            {
                // This avoids a device round trip. FirstOrDefault gives null when the setting is
                // absent, which the check below treats as non-Taa.
                querySkuSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
            }
            else
            {
                // This uses CancellationToken.None, so the read cannot be cancelled.
                querySkuSetting = await device.GetSettingAsync(SettingName, CancellationToken.None);
            }

            // The comparison ignores case and uses the enum member name. A missing setting or null
            // ValueEnum counts as non-Taa and returns without changes.
            if (!string.Equals(querySkuSetting?.ValueEnum, SkuType.Taa.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only a Taa SKU reaches this point, so the mapped setting always has ValueBool false,
            // which disables every name in SettingsToDisable.
            await ChangeChildSettingsEnablementAsync(MapQuerySkuToWirelessEnablementSetting(querySkuSetting), device, SettingsToDisable);
        }

        /// <summary>
        /// Derives the wireless "enablement" setting from the query sku setting, enabled unless the SKU is Taa.
        /// </summary>
        /// <param name="querySku">The query sku setting whose value is mapped.</param>
        /// <returns>The derived setting.</returns>
        internal static Setting MapQuerySkuToWirelessEnablementSetting(Setting querySku)
        {
            // For example, ValueEnum "taa" gives enabled false and Value "False"; "NonTaa" gives
            // true and "True".
            var enabled = !string.Equals(querySku.ValueEnum, SkuType.Taa.ToString(), StringComparison.OrdinalIgnoreCase);
            // Name and Meta come from the query sku setting, so the result stands in for it.
            return new Setting
            {
                Name = querySku.Name,
                Value = enabled.ToString(),
                ValueBool = enabled,
                Meta = querySku.Meta,
            };
        }

        /// <summary>
        /// Returns <see langword="true"/> when the device reports the taa query sku.
        /// </summary>
        internal static async Task<bool> IsTaaAsync(IAttachedDevice device)
        {
            // This uses the fixed name "Query SKU", not an instance's SettingName; a null setting
            // yields false.
            var querySku = await device.GetSettingAsync("Query SKU", CancellationToken.None);
            return string.Equals(querySku?.ValueEnum, SkuType.Taa.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// SKU codes reported by the camera.
        /// </summary>
        internal enum SkuType
        {
            NonTaa = 0,
            /// <summary>
            /// Matching uses the member name through ToString, so renaming Taa changes the string
            /// compared; the numeric values are not used here.
            /// </summary>
            Taa = 1,
        }
    }
}
