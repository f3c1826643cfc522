/*
 * Lower-case string constants naming the device, application and user entity kinds.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public static class EntityType
{
    public const string Device = "device";
    public const string Application = "application";
    public const string User = "user";
}
