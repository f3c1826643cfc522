/*
 * Loads each executor's supported-device JSON file from the eDfu folder under the NuGet root once,
 * at construction, and then answers which executor can update a given device. A lookup converts
 * the device record to DfuExecutorDeviceData and tries each executor in load order with a matcher.
 * The normal matcher compares USB PID/VID, Bluetooth PID or IP lens product id. The stuck matcher,
 * used only for PIDs in DfuModePids.Cameras, compares a USB PID one above the listed PID. If no
 * definition matches, an executor with the device's protocol type and connection type is chosen,
 * and the first match wins.
 */
using System.Text.Json;
using SysPath = System.IO.Path;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Dfu;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Int = LensControlService.Utilities.Int;

namespace LensControlService.Executors;

public sealed class DfuSupportedDevicesHelper : IDfuSupportedDevicesHelper
{
  /// <summary>
  /// Filled only by the constructor. Lookups scan it in the order GetFiles returned the files, so
  /// when two executors list the same device, the earlier file wins.
  /// </summary>
  private readonly List<DfuExecutorDeviceSupportInfo> dfuExecutorSupportedDevices;
  private readonly IFileSystem fileSystem;
  private readonly ILogger<DfuSupportedDevicesHelper> logger;
  private readonly string nugetRootPath;

  /// <summary>
  /// Stuck-device matching accepts a USB PID exactly this much above the listed PID. For example, a
  /// listed 0x0100 matches a reported 0x0101.
  /// </summary>
  private const int DfuModeUsbPidOffset = 1;

  public DfuSupportedDevicesHelper(
    ILogger<DfuSupportedDevicesHelper> logger,
    IOptions<ConstantsOptions> constantsOptions,
    IFileSystem fileSystem,
    ISystemDatabase systemDatabase,
    IExecutorVersionLogger executorVersionLogger)
  {
    this.fileSystem = fileSystem;
    this.logger = logger;
    nugetRootPath = constantsOptions.Value.NugetRootPath;

    // A null product version becomes empty, so the version logger always gets a string to compare
    // against its cached service version.
    var serviceVersion = systemDatabase.GetProductVersion() ?? string.Empty;
    // Loading happens only here, so files added later are not seen by this instance.
    dfuExecutorSupportedDevices = ReadSupportedDevicesFromJsonFiles(executorVersionLogger, serviceVersion).ToList();
  }

  private List<DfuExecutorDeviceSupportInfo> ReadSupportedDevicesFromJsonFiles(IExecutorVersionLogger executorVersionLogger, string productVersion)
  {
    var result = new List<DfuExecutorDeviceSupportInfo>();
    // With no file system the list stays empty, so every lookup returns null.
    if (fileSystem != null)
    {
      var executorPath = SysPath.Combine(nugetRootPath, "eDfu");
      // Only files matching *.supportedDevices.json are read, and each one yields one
      // DfuExecutorDeviceSupportInfo.
      var files = fileSystem.GetFiles(executorPath, "*.supportedDevices.json");
      foreach (var file in files)
      {
        try
        {
          var perDllSupportedDevices = JsonSerializer.Deserialize<DfuExecutorDeviceSupportInfo>(fileSystem.ReadAllText(file),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip });
          if (perDllSupportedDevices != null)
          {
            result.Add(perDllSupportedDevices);
          }
        }
        catch (Exception ex)
        {
          // A file that fails to read or parse is logged and skipped, so the other executors still
          // load.
          logger.LogError(ex, $"Deserialization of {{File}} failed!", file);
        }
      }

      // Version logging receives the FileName values declared inside the JSON, not the JSON file
      // paths.
      var executorFileNames = result.Select(e => e.FileName).ToList();
      // With no executors loaded, version logging is skipped entirely.
      if (executorFileNames.Count > 0)
      {
        executorVersionLogger.LogVersionsInBackground(executorFileNames, executorPath, productVersion);
      }
    }

    return result;
  }

  public bool IsDeviceSupportedByExecutors(Utilities.DeviceData deviceData)
  {
    // The normal lookup runs first, including its protocol-type fallback. The stuck-DFU lookup
    // runs only when that finds nothing.
    var dfuExecutorFileName = QueryDfuExecutorFileNameForDevice(deviceData);
    if (dfuExecutorFileName != null)
    {
      return true;
    }

    var dfuExecutorFileNameStuck = QueryDfuExecutorFileNameForStuckDfuDevice(deviceData);

    return dfuExecutorFileNameStuck != null;
  }

  public ExecutorData? QueryDfuExecutorFileNameForDevice(Utilities.DeviceData deviceData)
  {
    return QueryDfuExecutorFileNameForDevice(deviceData, FindSupportedDeviceInExecutor);
  }

  public ExecutorData? QueryDfuExecutorFileNameForStuckDfuDevice(Utilities.DeviceData deviceData)
  {
    var dfuExecutorDeviceData = new DfuExecutorDeviceData(deviceData);
    
    // Devices whose PID is not a known camera DFU-mode PID return null here, without even trying
    // the protocol-type fallback.
    if (!IsValidStuckDfuDevice(dfuExecutorDeviceData))
    {
      logger.LogDebug("Device {DevicedataDeviceid} is not a valid stuck DFU device, PID: {DevicedataPid}.", deviceData.DeviceId, deviceData.Pid);
      return null;
    }

    return QueryDfuExecutorFileNameForDevice(deviceData, FindSupportedStuckDfuDeviceInExecutor);
  }
  /// <summary>
  /// Shared search that tries the matcher against each executor in list order and returns the
  /// FileName of the first hit. Only when no definition matches does the protocol-type fallback
  /// run, and a complete miss is logged at debug level.
  /// </summary>
  private ExecutorData? QueryDfuExecutorFileNameForDevice(
      Utilities.DeviceData deviceData,
    Func<DfuExecutorDeviceSupportInfo, DfuExecutorDeviceData, DfuExecutorSupportedDeviceDefinition?> findSupportedDeviceInExecutorFunc)
  {
    var dfuExecutorDeviceData = new DfuExecutorDeviceData(deviceData);

    foreach (var executorSupportedDevice in this.dfuExecutorSupportedDevices)
    {
      var matchingDevice = findSupportedDeviceInExecutorFunc(executorSupportedDevice, dfuExecutorDeviceData);
      if (matchingDevice != null)
      {
        LogSpecificDeviceMatchDetails(matchingDevice, executorSupportedDevice.FileName, deviceData.DeviceId);
        return new ExecutorData { FileName = executorSupportedDevice.FileName };
      }
    }

    // The fallback is given the raw connection type from the device record, not the USB-overridden
    // value held in dfuExecutorDeviceData.
    var deckardMatchingExecutor = FindExecutorByDeckardProtocolType(dfuExecutorDeviceData.BladerunnerDfuProtocolType, deviceData.DeviceConnectionTypeToHostPc);
    if (deckardMatchingExecutor != null)
    {
      LogDeckardProtocolTypeMatchDetails(deviceData.DeviceId, deckardMatchingExecutor);
      return new ExecutorData { FileName = deckardMatchingExecutor.FileName };
    }

    LogNoExecutorFoundForDevice(deviceData);
    return null;
  }


  private static DfuExecutorSupportedDeviceDefinition? FindSupportedDeviceInExecutor(DfuExecutorDeviceSupportInfo executorSupportedDevice, DfuExecutorDeviceData deviceToCheck)
  {
    return executorSupportedDevice.SupportedDevices.FirstOrDefault(supportedDevice => IsDeviceSupported(supportedDevice, deviceToCheck));
  }

  private static bool IsDeviceSupported(DfuExecutorSupportedDeviceDefinition executorSupportedDevice, DfuExecutorDeviceData deviceToCheck)
  {
    // Dispatch uses the normalised connection type, so a device with a USB bus id is checked by
    // USB ids. Any other type string matches nothing.
    return deviceToCheck.DeviceConnectionTypeToHostPc switch
    {
      "USB" => IsUsbDeviceSupported(executorSupportedDevice, deviceToCheck),
      "Bluetooth" => IsBluetoothDeviceSupported(executorSupportedDevice, deviceToCheck),
      "IP" => IsPipeDeviceSupported(executorSupportedDevice, deviceToCheck),
      _ => false
    };
  }

  private static bool IsUsbDeviceSupported(DfuExecutorSupportedDeviceDefinition executorSupportedDevice, DfuExecutorDeviceData deviceToCheck)
  {
    // Requires a listed UsbId whose PID and VID both equal the device's parsed values. For
    // example, a listed 0x0100/0x0200 matches only a device reporting those two hex ids.
    return (deviceToCheck.DeviceConnectionTypeToHostPc == "USB" || deviceToCheck.HasUsbConnection) &&
           executorSupportedDevice?.UsbId != null &&
           executorSupportedDevice.UsbId.Pid == deviceToCheck.Pid &&
           executorSupportedDevice?.UsbId?.Vid == deviceToCheck.Vid;
  }

  private static bool IsBluetoothDeviceSupported(DfuExecutorSupportedDeviceDefinition executorSupportedDevice, DfuExecutorDeviceData deviceToCheck)
  {
    // Only Bluetooth devices without a USB bus id match, and they are compared by PID alone.
    return deviceToCheck.DeviceConnectionTypeToHostPc == "Bluetooth" &&
           deviceToCheck.HasUsbConnection == false &&
           executorSupportedDevice?.BluetoothId != null &&
           executorSupportedDevice.BluetoothId.Pid == deviceToCheck.Pid;
  }

  private static bool IsPipeDeviceSupported(DfuExecutorSupportedDeviceDefinition executorSupportedDevice, DfuExecutorDeviceData deviceToCheck)
  {
    // IP devices match by lens product id. An empty listed id is excluded, so it cannot match a
    // device whose id is also empty.
    return deviceToCheck.DeviceConnectionTypeToHostPc == "IP" &&
           !string.IsNullOrEmpty(executorSupportedDevice?.LensProductId) &&
           executorSupportedDevice.LensProductId == deviceToCheck.LensProductId;
  }

  private DfuExecutorDeviceSupportInfo? FindExecutorByDeckardProtocolType(
      string? bladerunnerDfuProtocolType,
      string? deviceConnectionTypeToHostPc)
  {
    // With no protocol type on the device, this fallback never matches.
    if (string.IsNullOrEmpty(bladerunnerDfuProtocolType))
    {
      return null;
    }

    // The first executor with the same protocol type that also lists the device's connection type
    // wins.
    return dfuExecutorSupportedDevices.FirstOrDefault(executor =>
        executor.BladerunnerDfuProtocolType == bladerunnerDfuProtocolType &&
        executor.ConnectionTypes.Contains(deviceConnectionTypeToHostPc));
  }

  private static bool IsValidStuckDfuDevice(DfuExecutorDeviceData dfuExecutorDeviceData)
  {
    // A device with a null Pid is never treated as stuck.
    return dfuExecutorDeviceData.Pid != null && DfuModePids.Cameras.Contains((int)dfuExecutorDeviceData.Pid);
  }

  private static DfuExecutorSupportedDeviceDefinition? FindSupportedStuckDfuDeviceInExecutor(DfuExecutorDeviceSupportInfo executorSupportedDevice, DfuExecutorDeviceData dfuExecutorDeviceData)
  {
    // Stuck lookup is USB only. It checks the normalised type, so a device with a USB bus id
    // qualifies.
    if (dfuExecutorDeviceData.DeviceConnectionTypeToHostPc != "USB")
    {
      return null;
    }

    return executorSupportedDevice.SupportedDevices.FirstOrDefault(device =>
    {
      // For example, a listed PID 0x0100 with VID 0x0200 matches a stuck device reporting PID
      // 0x0101 and VID 0x0200.
      return device.UsbId != null &&
             device.UsbId.Pid + DfuModeUsbPidOffset == dfuExecutorDeviceData.Pid &&
             device.UsbId.Vid == dfuExecutorDeviceData.Vid;
    });
  }

  private void LogSpecificDeviceMatchDetails(DfuExecutorSupportedDeviceDefinition supportedDevice, string executorName, string deviceId)
  {
    // Skips building the identifier dictionary when Information logging is off.
    if (!logger.IsEnabled(LogLevel.Information))
    {
      return;
    }

    // Only identifiers present on the matched definition are included, with numeric ids as hex
    // strings padded to 4.
    var deviceIdentifiers = new Dictionary<string, object>();

    if (supportedDevice.UsbId != null)
    {
      deviceIdentifiers.Add("UsbId.Pid", Int.ToHexString(supportedDevice.UsbId.Pid, padding: 4));
      deviceIdentifiers.Add("UsbId.Vid", Int.ToHexString(supportedDevice.UsbId.Vid, padding: 4));
    }

    if (supportedDevice.BluetoothId != null)
    {
      deviceIdentifiers.Add("BluetoothId.Pid", Int.ToHexString(supportedDevice.BluetoothId.Pid, padding: 4));
    }

    if (supportedDevice.PipeId?.Id != null)
    {
      deviceIdentifiers.Add("Pipe.Id", supportedDevice.PipeId.Id);
    }

    logger.LogInformation("DFU executor found for device {DeviceId} based on identifiers: {DeviceIdentifiers}. Executor: {ExecutorName}",
        deviceId, deviceIdentifiers, executorName);
  }

  private void LogDeckardProtocolTypeMatchDetails(string deviceId, DfuExecutorDeviceSupportInfo executor)
  {
    if (!logger.IsEnabled(LogLevel.Information))
    {
      return;
    }

    logger.LogInformation("DFU executor found for device {DeviceId} based on DFU Deckard protocol type: {BladerunnerDfuProtocolType}. Executor: {ExecutorName}",
        deviceId, executor.BladerunnerDfuProtocolType, executor.FileName);
  }

  private void LogNoExecutorFoundForDevice(Utilities.DeviceData deviceData)
  {
    // Logs every field used in matching, so a miss can be traced at debug level.
    logger.LogDebug("No DFU executor found for device {DeviceId}. Device state: {DeviceState}, pid: {Pid}, Vid: {Vid}, connectionType: {DeviceConnectionTypeToHostPc}, BladerunnerDfuProtocolType: {BladerunnerDfuProtocolType}, UsbConnectionBusDeviceId {UsbConnectionBusDeviceId}.",
        deviceData.DeviceId, deviceData.State, deviceData.Pid, deviceData.Vid, deviceData.DeviceConnectionTypeToHostPc, deviceData.BladerunnerDfuProtocolType, deviceData.UsbConnectionBusDeviceId);
  }
}
