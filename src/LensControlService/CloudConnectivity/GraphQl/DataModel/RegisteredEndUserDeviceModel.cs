/*
 * Nests the RegisterEndUserDevice result under a root object with a Success flag, Error text and
 * the DeviceId, IdScope, DeviceKey and TenantId strings.
 */
using System.Diagnostics.CodeAnalysis;
using Destructurama.Attributed;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

[SuppressMessage("ReSharper", "StyleCop.SA1402")]
public class RegisteredEndUserDeviceModel
{
    public class RegisteredEndUserDeviceModelRootObject
    {
        public RegisterEndUserDevice RegisterEndUserDevice { get; set; }
    }

    public class RegisterEndUserDevice
    {
        public bool Success { get; set; }

        public string Error { get; set; }

        public string DeviceId { get; set; }

        public string IdScope { get; set; }

        /// <summary>
        /// LogMasked keeps this key masked when Destructurama logs the object.
        /// </summary>
        [LogMasked]
        public string DeviceKey { get; set; }

        public string TenantId { get; set; }
    }
}
