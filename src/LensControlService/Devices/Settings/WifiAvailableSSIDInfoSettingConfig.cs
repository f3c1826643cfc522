/*
 * Builds the value of the "WiFi Available SSID Info" setting. Devices that are not of WiFi type,
 * or a scan request that fails, get the value read from the device through the device operations.
 * Otherwise the code requests a scan through IWifiScanner, waits one second, runs netsh to list
 * visible networks with their BSSIDs, and hands the output lines to WifiOutputParser to form the
 * setting value. The scanner is resolved once at construction, while a process is resolved from
 * the service provider on each call.
 */
using System.Diagnostics;
using System.Text;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Interfaces;
using LensControlService.BraroRa;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// WiFi available ssid info setting config to return available ssid info from accessory
    /// </summary>
    internal class WifiAvailableSSIDInfoSettingConfig : SettingConfigBase
    {
        private const string NetworkShellExecutable = "netsh.exe";
        private const string NetworkShellWifiArguments = "wlan show networks mode=bssid";
        private const string WifiAvailableSSIDInfoSettingName = "WiFi Available SSID Info";
        /// <summary>
        /// Error output counts as empty while it holds at most 2 characters: the end-of-stream
        /// callback delivers null Data, and AppendLine then adds only a line break, which is 2
        /// characters with a Windows newline.
        /// </summary>
        private const int BracketsLength = 2;
        private readonly IWifiScanner wifiScanner;
        private readonly IServiceProvider serviceProvider;
        private readonly IDeviceOperations deviceOperations;

        /// <summary>
        /// The logger uses the WifiSettingConfig category, so entries from this class appear under
        /// that name.
        /// </summary>
        private readonly ILogger<WifiSettingConfig> logger;
        /// <summary>
        /// Pause in milliseconds between a successful scan request and running netsh.
        /// </summary>
        private readonly int awaitAfterScanInMiliseconds = 1000;

        public WifiAvailableSSIDInfoSettingConfig(
            ILoggerFactory loggerFactory,
            IServiceProvider serviceProvider,
            string settingName,
            IDeviceOperations deviceOperations) : base(settingName)
        {
            this.logger = loggerFactory.CreateLogger<WifiSettingConfig>();
            this.serviceProvider = serviceProvider;
            this.deviceOperations = deviceOperations;

            // GetRequiredService throws if no IWifiScanner is registered, so construction fails
            // rather than the first read.
            this.wifiScanner = this.serviceProvider.GetRequiredService<IWifiScanner>();
        }

        /// <summary>
        /// Gets current wifi available ssid info setting value from device.
        /// </summary>
        /// <param name="deviceId">DeviceId needed for polyApi</param>
        /// <param name="device">Device</param>
        /// <returns>Current device setting</returns>
        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            // Only WiFi devices are scanned locally; every other device type reports the value
            // itself.
            if (device.DeviceType != Utilities.DeviceType.Wifi)
            {
                return await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, WifiAvailableSSIDInfoSettingName);
            }

            // A failed scan request falls back to the same device read as non-WiFi devices.
            bool scanSucceeded = this.wifiScanner.ScanForAvailableWifi();
            if (!scanSucceeded)
            {
                return await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, WifiAvailableSSIDInfoSettingName);
            }

            await Task.Delay(this.awaitAfterScanInMiliseconds);

            // Splitting on Environment.NewLine matches the separator that AppendLine adds after
            // each received line.
            string[] networkShellResponseLines = (await this.GetAvailableWifiCmdOutputAsync()).ToString().Split(Environment.NewLine);

            string ssidListValue = WifiOutputParser.ParseNetshOutputToSettingValue(networkShellResponseLines);

            return new Setting
            {
                Name = WifiAvailableSSIDInfoSettingName,
                Value = ssidListValue,
                ValueString = ssidListValue
            };
        }

        private async Task<string> GetAvailableWifiCmdOutputAsync()
        {
            StringBuilder availableWifiData = new StringBuilder();

            StringBuilder errors = new StringBuilder();

            IProcess process = this.serviceProvider.GetRequiredService<IProcess>();

            process.StartInfo.FileName = NetworkShellExecutable;
            process.StartInfo.Arguments = NetworkShellWifiArguments;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Shell execution must be off for standard output and error to be redirected.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.EnableRaisingEvents = true;
            // Both handlers are attached before the asynchronous reads begin, so every line is
            // collected into its builder.
            process.OutputDataReceived += (sender, dataReceivedEventArgs) =>
            {
                availableWifiData.AppendLine(dataReceivedEventArgs.Data);
            };
            process.ErrorDataReceived += (sender, dataReceivedEventArgs) =>
            {
                errors.AppendLine(dataReceivedEventArgs.Data);
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            await process.WaitForExitAsync();

            // The exception is not caught in GetAsync, so an error from netsh reaches the caller
            // of GetAsync.
            if (errors.Length > BracketsLength)
            {
                this.logger.LogError("Error while getting available wifi {Errors}", errors.ToString());
                throw new Exception("Error while getting available wifi");
            }

            return availableWifiData.ToString();
        }
    }
}
