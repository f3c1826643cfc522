/*
 * Flattens a device record into the typed fields used to match it against executor support
 * definitions, with Pid and Vid parsed from hex strings.
 */
using System.Text.Json;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using Int = LensControlService.Utilities.Int;

namespace LensControlService.Executors;

internal record DfuExecutorDeviceData
{
  public string DeviceConnectionTypeToHostPc { get; init; }
  public int? Pid { get; init; }
  public int? Vid { get; init; }
  public string LensProductId { get; init; } = string.Empty;
  public bool HasUsbConnection { get; init; }
  public string BladerunnerDfuProtocolType { get; init; } = string.Empty;


  public DfuExecutorDeviceData(Utilities.DeviceData deviceData)
  {
    // A non-blank USB bus id forces the USB connection type, whatever type the device reports.
    DeviceConnectionTypeToHostPc = !string.IsNullOrWhiteSpace(deviceData.UsbConnectionBusDeviceId) ? Utilities.Protocol.Usb : deviceData.DeviceConnectionTypeToHostPc;
    Pid = Int.FromHexString(deviceData.Pid);
    Vid = Int.FromHexString(deviceData.Vid);
    LensProductId = deviceData.LensProductId;
    // Kept next to the connection type so Bluetooth matching can reject a device that also has a
    // USB bus id.
    HasUsbConnection = !string.IsNullOrEmpty(deviceData.UsbConnectionBusDeviceId);
    BladerunnerDfuProtocolType = deviceData.BladerunnerDfuProtocolType;
  }
}
