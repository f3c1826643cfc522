/*
 * Places the RegisterEndUserDeviceForTenant result inside a root object, giving a Success flag,
 * Error text and the DeviceId, IdScope, DeviceKey and TenantId strings, none with a default.
 */
using System.Diagnostics.CodeAnalysis;
using Destructurama.Attributed;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

[SuppressMessage("ReSharper", "StyleCop.SA1402")]
public class RegisteredEndUserDeviceForTenantModel
{
    public class RegisteredEndUserDeviceForTenantModelRootObject
    {
        public RegisterEndUserDeviceForTenant RegisterEndUserDeviceForTenant { get; set; }
    }

    public class RegisterEndUserDeviceForTenant
    {
        public bool Success { get; set; }

        public string Error { get; set; }

        public string DeviceId { get; set; }

        public string IdScope { get; set; }

        /// <summary>
        /// Destructurama masks this key when the object is logged.
        /// </summary>
        [LogMasked]
        public string DeviceKey { get; set; }

        public string TenantId { get; set; }
    }
}
