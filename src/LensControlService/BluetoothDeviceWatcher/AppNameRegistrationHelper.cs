/*
 * Joins a fixed prefix, the MAC address and the device id with underscores into the client name
 * the watcher looks up.
 */
namespace LensControlService.BluetoothDeviceWatcher;

public static class AppNameRegistrationHelper
{
    private const string QuavoDorRegistrationAppPrefix = "QuavoDorUi";

    public static string PrepareQuavoDorName(string macAddress, string deviceId) => $"{QuavoDorRegistrationAppPrefix}_{macAddress}_{deviceId}";
}
