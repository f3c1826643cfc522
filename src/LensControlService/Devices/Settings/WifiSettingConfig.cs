/*
 * Writes a WiFi setting. When the compound payload's "WiFi Action" is "connect", it then polls the
 * device's "WiFi Status" until it reports "connected" to the requested SSID. On success, or on the
 * last allowed attempt whatever the status, it raises a setting-changed notification carrying the
 * status read from the device. SetAsync returns true whenever the initial write completes; errors
 * from that write propagate.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

internal class WifiSettingConfig : SettingConfigBase
{
    private const int MaxRetryAttempts = 15;
    private const int DefaultLoopIntervalMilliseconds = 1000;
    private const string WifiConnectStatusCompoundSettingName = "WiFi Connect Status";
    private const string WifiSSIDCompoundSettingName = "WiFi Status Connection Info SSID";
    private const string WifiSSIDLensDesktopPayloadSettingName = "WiFi Connect Param SSID";
    private const string WifiActionLensDesktopPayloadSettingName = "WiFi Action";
    private const string WifiConnected = "connected";
    private const string WifiActionConnect = "connect";

    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<WifiSettingConfig> logger;
    /// <summary>
    /// Pause between polls, 1000 ms by default. A connect therefore waits about 14 seconds before
    /// the fifteenth poll, which reports regardless of status.
    /// </summary>
    private readonly int loopIntervalMilliseconds;

    public WifiSettingConfig(ILoggerFactory loggerFactory, string settingName, IDeviceOperations deviceOperations, int loopIntervalMs = DefaultLoopIntervalMilliseconds
    ) : base(settingName)
    {
        logger = loggerFactory.CreateLogger<WifiSettingConfig>();
        this.deviceOperations = deviceOperations;
        loopIntervalMilliseconds = loopIntervalMs;
    }

    public override async Task<bool?> SetAsync(
        DeviceSettingRequestData data,
        IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        await deviceOperations.SetSettingAsync(data, cancellationToken);

        if (!IsWifiActionConnect(data))
        {
            return true;
        }

        var retryCount = 0;

        while (retryCount < MaxRetryAttempts)
        {
            try
            {
                // retryCount is incremented as it is passed, so attempts are numbered 1 to 15 and
                // the 15th always reports.
                if (await GetWifiStatusSettingAsync(data, device, ++retryCount, cancellationToken))
                {
                    logger.LogInformation("Wifi Network data send to LD for device {DeviceId}", device.DeviceId);
                    break;
                }
                await Task.Delay(loopIntervalMilliseconds, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // Cancellation during a poll or a delay ends polling without a report, and
                // SetAsync still returns true.
                break;
            }
            catch (Exception)
            {
                // An error adds a second increment and skips the delay, so each failure uses up
                // two attempts. If the count reaches 15 here, the loop ends without the forced
                // report.
                ++retryCount;
            }
        }
        return true;
    }

    private async Task<bool> GetWifiStatusSettingAsync(DeviceSettingRequestData data, IAttachedDevice device, int counter, CancellationToken cancellationToken)
    {
        var wifiStatus = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "WiFi Status", cancellationToken);
        var connectStatus = wifiStatus.ValueCompound?.FirstOrDefault(c => c.Name == WifiConnectStatusCompoundSettingName);
        var ssid = wifiStatus.ValueCompound?.FirstOrDefault(c => c.Name == WifiSSIDCompoundSettingName);
        var dataValueSSID = data.SettingValueCompound?.FirstOrDefault(c => c.Name == WifiSSIDLensDesktopPayloadSettingName);

        // Example: status "connected" with SSID "Home" and payload SSID "Home" passes. If neither
        // side has an SSID entry, both strings are null and only the connection state counts.
        if ((connectStatus?.Value?.ToString() == WifiConnected && ssid?.Value?.ToString() == dataValueSSID?.Value?.ToString()) || counter == MaxRetryAttempts)
        {
            InvokeSettingChanged(wifiStatus);
            return true;
        }
        return false;
    }

    private bool IsWifiActionConnect(DeviceSettingRequestData data)
    {
        var actionSetting = data.SettingValueCompound?.FirstOrDefault(c => c.Name == WifiActionLensDesktopPayloadSettingName);
        string actionValue = actionSetting?.Value?.ToString();
        return actionValue == WifiActionConnect;
    }
}
