using System.Threading;
using System.Threading.Tasks;
using LensControlService.BraroRa;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Exposes the camera's "Reboot" setting as "Restart Device", depending on "Simple Password Value".
    /// Setting it reboots the device.
    /// </summary>
    internal class RebootSettingConfig : DependentCameraBasicSettingConfigBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RebootSettingConfig"/> class.
        /// </summary>
        /// <param name="settingName">The name of the setting.</param>
        /// <param name="deviceOperations">The device operations instance.</param>
        public RebootSettingConfig(string settingName, IDeviceOperations deviceOperations)
            : base(settingName, deviceOperations)
        {
            // Both the renamed and default names are "Restart Device", while the camera's own name
            // is "Reboot".
            RenamedSettingName = "Restart Device";
            DefaultCameraSettingName = "Restart Device";
            DependentSettingName = "Simple Password Value";
            OriginalCameraSettingName = "Reboot";
        }

        /// <summary>
        /// Reboots the device, the request value is ignored as the setting acts as a button.
        /// </summary>
        /// <param name="data">The device setting request data (the request value is ignored).</param>
        /// <param name="device">The attached device.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><see langword="true"/> once the device has been asked to reboot.</returns>
        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
        {
            // Reboot is called synchronously; data and cancellationToken are unused, so the
            // request cannot be cancelled.
            device.Reboot();
            // True reports that a reboot was requested, not that the device has restarted.
            return await Task.FromResult(true);
        }
    }
}
