using CallControl.Plugins;
using CallControl.Utilities;
using LensControlService.LensServiceApi.Messages;
using System;

namespace CallControl.Services.DeviceMetadataResolver
{
    /// <summary>
    /// Resolves device metadata for a plugin using priority order.
    /// </summary>
    public interface IDeviceMetadataResolver
    {
        /// <summary>
        /// Resolves device metadata using priority order:
        /// 1. Existing command mapping
        /// 2. LCS device
        /// 3. System audio device
        /// </summary>
        /// <param name="pluginId">Plugin ID</param>
        /// <param name="lcsDevice">LCS device from LCS service</param>
        /// <param name="systemDevice">System audio device</param>
        /// <returns>Result containing resolved metadata or error message</returns>
        Result<string> ResolveMetadata(Guid pluginId, Device? lcsDevice, IDevice? systemDevice);
    }
}
