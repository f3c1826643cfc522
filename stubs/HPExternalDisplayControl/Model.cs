// Stand-in for the HP.ExternalDisplayControl SDK (a display device SDK, not available here): the model types,
// the firmware flash status and the device-change event source, with only the members the display manager uses.
using HP.ExternalDisplayControl.Enumerations;
using System;
using System.Collections.Generic;

namespace HP.ExternalDisplayControl.Model
{
    public class FirmwareInfo
    {
        public string HWRevision { get; set; }
    }

    public class MonitorInfo
    {
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string ProductCodeIDString { get; set; }
        public string UserFriendlyName { get; set; }
        public FirmwareInfo FirmwareInfo { get; set; } = new FirmwareInfo();
    }

    public class VCPMasterFeature
    {
        public VCPMasterFunction MasterFeature { get; set; }
        public List<VCPSubFunction> SubFeatures { get; set; } = new List<VCPSubFunction>();
    }
}

namespace HP.ExternalDisplayControl.Model.Camera
{
    public class CameraPropertyValues
    {
        public int CurrentValue { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int SteppingDelta { get; set; }
    }
}

namespace HP.ExternalDisplayControl.Model.FirmwareUpdate
{
    public enum FirmwareFlashStatus { None, WriteFail }
}

namespace HP.ExternalDisplayControl.Model.OsdItems { internal static class NamespaceMarker { } }
namespace HP.ExternalDisplayControl.Display { internal static class NamespaceMarker { } }
namespace HP.ExternalDisplayControl.Display_Camera { internal static class NamespaceMarker { } }
namespace HP.ExternalDisplayControl.Control { internal static class NamespaceMarker { } }

namespace HP.ExternalDisplayControl.Utilities
{
    /// <summary>Raises the device-change events of the message window.</summary>
    public class EventWindowHandler
    {
        public enum DeviceType { Monitor, Camera }

        public enum ConnectionStatus { Connected, Disconnected }

        public event Action<DeviceType, ConnectionStatus> DeviceChanged;

        public event Action DisplayModeChanged;

        internal void RaiseDeviceChanged(DeviceType type, ConnectionStatus status) => DeviceChanged?.Invoke(type, status);
    }
}
