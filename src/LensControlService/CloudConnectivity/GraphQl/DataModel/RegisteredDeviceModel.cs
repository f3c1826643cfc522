/*
 * Nests the RegisterMTRDevice result under a root object holding a Success flag, Error text and
 * the DeviceId, IdScope, DeviceKey and TenantId values.
 */
using System.Diagnostics.CodeAnalysis;
using Destructurama.Attributed;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

[SuppressMessage("ReSharper", "StyleCop.SA1402")]
public class RegisteredDeviceModel
{
    public class RegisteredDeviceModelRootObject
    {
        public RegisterMTRDevice RegisterMTRDevice { get; set; }
    }

    public class RegisterMTRDevice
    {
        public bool Success { get; set; }

        public string Error { get; set; }

        public string DeviceId { get; set; }

        public string IdScope { get; set; }

        /// <summary>
        /// LogMasked has Destructurama mask this key in structured logs.
        /// </summary>
        [LogMasked]
        public string DeviceKey { get; set; }

        public string TenantId { get; set; }
    }
}
