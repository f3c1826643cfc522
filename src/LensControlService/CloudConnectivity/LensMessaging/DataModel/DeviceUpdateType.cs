/*
 * Upper-case string constants for a device being added, removed or changed.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;


public static class DeviceUpdateType
{
    public const string Added = "ADDED";
    public const string Removed = "REMOVED";
    public const string Changed = "CHANGED";
}
