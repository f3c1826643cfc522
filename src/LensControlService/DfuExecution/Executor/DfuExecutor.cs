/*
 * Runs an external DFU executable for one device and turns its console output into progress and
 * replug events. ProcessAsync stores the request in fields, checks the firmware and executor
 * paths, parses the device's hex VID and PID, builds a command line with BuildExecutorArguments
 * and awaits StartDfuProcessAsync, returning the process exit code. While the process runs, each
 * stdout line passes through OnOutputDataReceived to ParseOutputLine, which reads the request id
 * and serial number from those stored fields. Stderr lines are collected and logged only after the
 * process exits, at error level when the exit code is non-zero.
 */
using System.Diagnostics;
using System.Text;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.Executor;

internal class DfuExecutor : IExecutor
{
    /// <summary>
    /// Matched case-insensitively as a substring of the executor path; only such executors can
    /// receive the --silentaudio switch.
    /// </summary>
    private const string BtNeoDfuExecutorName = "btNeoDfu";
    /// <summary>
    /// Compared as text with DeviceData.Pid in GetSerialOrAddressArgumentForUsbDevice, together
    /// with P5PidDfuMode.
    /// </summary>
    private const string P5Pid = "9296";
    private const string P5PidDfuMode = "9297";
    private readonly ILogger<DfuExecutor> logger;
    private readonly IFileSystem fileSystem;
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Optional; when it is null, BuildExecutorArguments never adds --silentaudio.
    /// </summary>
    private readonly IOptions<SilentAudioOptions>? silentAudioOptions;
    /// <summary>
    /// Hold the current run's data for the output handlers, so they always describe whichever
    /// ProcessAsync call last set them.
    /// </summary>
    private DfuData dfuData = new();
    private string dfuLogId = "";

    public event ProgressChangedHandler? ProgressChanged;

    public event ReplugDeviceStateHandler? ReplugDeviceState;

    public DfuExecutor(ILogger<DfuExecutor> logger, IFileSystem fileSystem, IServiceProvider serviceProvider,
        IOptions<SilentAudioOptions>? silentAudioOptions = null)
    {
        this.serviceProvider = serviceProvider;
        this.silentAudioOptions = silentAudioOptions;
        this.fileSystem = fileSystem;
        this.logger = logger;
    }

    public async Task<int> ProcessAsync(DfuData dfuData)
    {
        this.dfuData = dfuData;
        dfuLogId = $"{dfuData.Request.Id}";

        // Removes surrounding quotes, e.g. "\"C:\fw.bin\"" becomes "C:\fw.bin", because
        // BuildExecutorArguments adds its own quotes around the -f value.
        dfuData.FirmwarePath = dfuData.FirmwarePath.Trim('\"');

        if (dfuData.Request.DfuType == DfuExecutionType.CustomFirmwareFile)
        {
            // A missing file only logs a warning; execution continues and the executor reports the
            // failure itself.
            if (!fileSystem.FileExistsUserSelected(dfuData.FirmwarePath))
            {
                logger.LogWarning("User-selected firmware file does not exist: {FirmwarePath}",
                    Logger.SanitizeForLogs(dfuData.FirmwarePath));
            }
        }
        else
        {
            // A bare file name has no directory part, so the empty string skips the directory
            // check instead of testing a blank path.
            var filesFolderPath = Path.GetDirectoryName(dfuData.FirmwarePath) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(filesFolderPath) && !fileSystem.DirectoryExists(filesFolderPath))
            {
                logger.LogWarning("Wrong path to firmware file: {FirmwarePath}",
                    Logger.SanitizeForLogs(dfuData.FirmwarePath));
            }
        }

        // Only a missing executor stops the run, returning 1001 without starting any process.
        if (!fileSystem.FileExists(dfuData.ExecutorPath))
        {
            logger.LogWarning("DFU executor does not exist: {ExecutorPath}", Logger.SanitizeForLogs(dfuData.ExecutorPath));
            return 1001;
        }

        // The IDs are hex text, e.g. "00FF" parses to 255, and the executor later receives the
        // decimal form "-v 255".
        var parseVid = int.TryParse(dfuData.DeviceData.Vid, System.Globalization.NumberStyles.AllowHexSpecifier, null,
            out var usbVid);
        var parsePid = int.TryParse(dfuData.DeviceData.Pid, System.Globalization.NumberStyles.AllowHexSpecifier, null,
            out var usbPid);

        // An unparsable ID is not rejected; -1 is passed through to the executor as-is.
        var paramVid = parseVid ? usbVid : -1;
        var paramPid = parsePid ? usbPid : -1;

        var arguments = BuildExecutorArguments(paramVid, paramPid, dfuData);
        return (await StartDfuProcessAsync(dfuData.ExecutorPath, arguments)).exitCode;
    }

    private async Task<ProcessResults> StartDfuProcessAsync(string path, string arguments)
    {
        var executableFolderPath = Path.GetDirectoryName(path);
        // Filled from the stderr event handler and only read after WaitForExitAsync has returned.
        List<string> errors = [];
        var process = serviceProvider.GetRequiredService<IProcess>();

        process.StartInfo.FileName = path;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        // The executor runs from its own folder, so relative paths it uses resolve next to it.
        process.StartInfo.WorkingDirectory = executableFolderPath;
        process.EnableRaisingEvents = true;

        // Both handlers must be attached before Start, and the Begin…ReadLine calls below are what
        // make them fire line by line.
        process.OutputDataReceived += OnOutputDataReceived;
        process.ErrorDataReceived += (sender, dataReceivedEventArgs) => errors.Add(dataReceivedEventArgs.Data ?? string.Empty);
        process.Start();

        logger.LogTrace("DFU[{DfuLogId}] FilePath: {Path}, arguments: {Arguments}", dfuLogId, path, arguments);

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();

        // Stderr text alone does not mean failure; it is logged as an error only when the exit
        // code is non-zero, otherwise at trace level.
        if (errors.Count > 0)
        {
            if (process.ExitCode != 0)
            {
                foreach (var error in errors)
                {
                    logger.LogError("DFU[{DfuLogId}] {Error}", dfuLogId, error);
                }
            }
            else
            {
                foreach (var error in errors)
                {
                    logger.LogTrace("DFU[{DfuLogId}] {Error}", dfuLogId, error);
                }
            }
        }
        else
        {
            logger.LogTrace("DFU[{DfuLogId}] Executor exited with code: {ExitCode}", dfuLogId, process.ExitCode);
        }

        // ExitCode is copied into the result before Close releases the process.
        var result = new ProcessResults { exitCode = process.ExitCode };
        process.Close();
        return result;
    }

    private void OnOutputDataReceived(object e, DataReceivedEventArgs outputData)
    {
        // Runs on the output-reading thread, so any parsing exception is logged here and never
        // reaches the process stream.
        try
        {
            // A null line marks the end of the redirected stream and carries no text to parse.
            if (outputData.Data == null)
            {
                return;
            }

            ParseOutputLine(outputData.Data);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "DFU[{DfuLogId}] parsing received message failed", dfuLogId);
        }
    }

    private void ParseOutputLine(string line)
    {
        logger.LogTrace("DFU[{DfuLogId}] {Line}", dfuLogId, line);
        // E.g. "DFU Complete: 42 %" splits on whitespace into "DFU", "Complete:", "42", "%"; four
        // parts are required and parts[2] is the percentage.
        if (line.StartsWith("DFU Complete: ") && line.EndsWith(" %"))
        {
            var parts = line.Split().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (parts.Length != 4)
            {
                return;
            }

            // parts[2] is like "100"
            var valueString = parts[2];
            // Only numeric text is forwarded, and the event carries the original string, not the
            // parsed number.
            if (!int.TryParse(valueString, out _))
            {
                return;
            }

            ProgressChanged?.Invoke(dfuData.Request.Id, dfuData.DeviceData.SerialNumber, valueString);
        }
        else if (line.StartsWith("state: "))
        {
            // E.g. "state: Replug Device" yields "state:", "Replug", "Device"; the words after the
            // first are rejoined with single spaces, so extra spacing in the line does not matter.
            var parts = line.Split().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (parts.Length <= 1)
            {
                return;
            }

            var state = string.Join(' ', parts, 1, parts.Length - 1);
            if (state == "Replug Device")
            {
                ReplugDeviceState?.Invoke(dfuData.Request.Id);
            }
        }
    }

    /// <summary>
    /// Builds the space-separated command line in a fixed order: vid, pid, language, firmware,
    /// optional silent audio, connection address or serial, optional force, then two fixed flags.
    /// E.g. VID 255, PID 31, no language, firmware C:\fw.bin and serial ABC give: -v 255 -p 31 -f
    /// "C:\fw.bin" --serial ABC --ignore_crc --ignore_version_check.
    /// </summary>
    internal string BuildExecutorArguments(int usbVid, int usbPid, DfuData dfuData)
    {
        var args = new StringBuilder();
        args.Append($"-v {usbVid} ");

        var device = dfuData.DeviceData;
        // Devices using the TwoAbortWithoutReset protocol get no -p argument; the same protocol
        // also forces --force below.
        if (device.DfuProtocol != DeviceDfuProtocol.TwoAbortWithoutReset)
        {
            args.Append($"-p {usbPid} ");
        }

        if (!string.IsNullOrWhiteSpace(dfuData.LanguageId))
        {
            args.Append($"-l {dfuData.LanguageId} ");
        }

        args.Append($"-f \"{dfuData.FirmwarePath}\" ");

        // --silentaudio is added only when the first configured entry has a matching PID
        // (case-insensitive) and VersionsHelper.Compare returns -1 for the device firmware against
        // that entry's MaxVersion.
        if (dfuData.ExecutorPath.ToLower().Contains(BtNeoDfuExecutorName.ToLower()) && silentAudioOptions != null)
        {
            var data = silentAudioOptions.Value?.DevicesData?.FirstOrDefault(x =>
                x.Pid.ToLower() == device.Pid.ToLower() &&
                VersionsHelper.Compare(device.FirmwareVersion, x.MaxVersion) == -1);
            if (data != null)
            {
                args.Append("--silentaudio ");
            }
        }

        // Bluetooth is used only when no USB bus id is known; BluetoothAddress is preferred over
        // Address, and with neither set no address argument is added.
        if (device.DeviceConnectionTypeToHostPc == "Bluetooth" && string.IsNullOrEmpty(device.UsbConnectionBusDeviceId))
        {
            logger.LogInformation(
                "DeviceId{LoggerDevicedata}, using device connection: {LoggerDevicedata}, with address: {LoggerDevicedata}",
                device.DeviceId, device.DeviceConnectionTypeToHostPc, device.Address);
            if (!string.IsNullOrEmpty(device.BluetoothAddress))
            {
                args.Append($"--address {device.BluetoothAddress} ");
            }
            else if (!string.IsNullOrEmpty(device.Address))
            {
                args.Append($"--address {device.Address} ");
            }
        }
        else
        {
            // A USB bus id that differs from the primary one means the device is reachable on
            // several paths; this branch only changes what is logged, and the argument comes from
            // GetSerialOrAddressArgumentForUsbDevice either way.
            if (!string.IsNullOrEmpty(device.UsbConnectionBusDeviceId) &&
                device.UsbConnectionBusDeviceId != device.PrimaryConnectionBusDeviceId)
            {
                logger.LogInformation(
                    "DeviceId: {DeviceId}, is MultiConnected, available paths: {PrimaryConnectionBusDeviceId}; {UsbConnectionBusDeviceId}, using device connection: {Protocol.Usb}, on path: {UsbConnectionBusDeviceId}",
                    device.DeviceId, device.PrimaryConnectionBusDeviceId, device.UsbConnectionBusDeviceId, "USB",
                    device.UsbConnectionBusDeviceId);
            }
            else
            {
                logger.LogInformation(
                    "DeviceId: {DeviceId}, using device connection: {DeviceConnectionTypeToHostPc}, on path: {PrimaryConnectionBusDeviceId}",
                    device.DeviceId, device.DeviceConnectionTypeToHostPc, device.PrimaryConnectionBusDeviceId);
            }

            args.Append(GetSerialOrAddressArgumentForUsbDevice(dfuData.DeviceData));
        }

        // Either recovery mode or the TwoAbortWithoutReset protocol adds --force.
        if (dfuData.RecoveryMode || dfuData.DeviceData.DfuProtocol == DeviceDfuProtocol.TwoAbortWithoutReset)
        {
            args.Append("--force ");
        }

        args.Append("--ignore_crc ");
        // The last argument carries no trailing space, so the string never ends in one.
        args.Append("--ignore_version_check");
        return args.ToString();
    }

    /// <summary>
    /// Picks the device selector in priority order: address for the two PIDs in
    /// TwoAbortWithoutReset mode, then serial number, then address. The result ends with a space,
    /// or is empty and logs an error when no serial or address is set.
    /// </summary>
    internal string GetSerialOrAddressArgumentForUsbDevice(DeviceData deviceData)
    {
        // This branch returns the address even when it is empty, skipping the serial-number
        // fallback.
        if ((deviceData.Pid == P5Pid || deviceData.Pid == P5PidDfuMode) &&
            deviceData.DfuProtocol == DeviceDfuProtocol.TwoAbortWithoutReset)
        {
            logger.LogInformation("P5 in DFU mode detected. Using address: {Address}", deviceData.Address);
            return "--address " + deviceData.Address + " ";
        }

        if (!string.IsNullOrEmpty(deviceData.SerialNumber))
        {
            logger.LogInformation("Using serial number: {SerialNumber}", deviceData.SerialNumber);
            return "--serial " + deviceData.SerialNumber + " ";
        }

        if (!string.IsNullOrEmpty(deviceData.Address))
        {
            logger.LogInformation("Using address: {Address}", deviceData.Address);
            return "--address " + deviceData.Address + " ";
        }

        logger.LogError("No serial number or address available for device {DeviceId}", deviceData.DeviceId);
        return "";
    }
}
