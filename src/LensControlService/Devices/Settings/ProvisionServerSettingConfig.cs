using System.Threading;
using System.Threading.Tasks;
using LensControlService.BraroRa;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Represents a setting that triggers the (re)provisioning of a device.
    /// </summary>
    internal class ProvisionServerSettingConfig : SettingConfigBase
    {
        /// <summary>
        /// Writes go through this shared instance, not through the attached device passed to
        /// SetAsync.
        /// </summary>
        private readonly IDeviceOperations deviceOperations;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisionServerSettingConfig"/> class.
        /// </summary>
        /// <param name="settingName">The name of the setting.</param>
        /// <param name="deviceOperations">The device operations instance.</param>
        public ProvisionServerSettingConfig(string settingName, IDeviceOperations deviceOperations)
            : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        /// <summary>
        /// Writes the provisioning request to the device without read-back verification.
        /// </summary>
        /// <param name="data">The device setting request data.</param>
        /// <param name="device">The attached device.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><see langword="true"/> once the request has been sent to the device.</returns>
        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // No read-back verification, as the device is asked to reset its provisioning state.
            await this.deviceOperations.SetSettingAsync(data with { SkipVerification = true }, cancellationToken);

            // True only means the write call completed; nothing is read back, so it does not
            // confirm the device applied the request.
            return true;
        }
    }
}
