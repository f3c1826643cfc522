/*
 * Holds the message name strings as compile-time constants, and because the values mix upper snake
 * case, kebab case and one dotted name, each is kept exactly as written.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public class LensMessageNames
{
    public const string Reboot = "DO_REBOOT";
    public const string Reset = "DO_RESET";
    /// <summary>
    /// Same value as the literal default Name in InitMessage.
    /// </summary>
    public const string Init = "INIT";
    public const string CloudMessage = "CLOUD_MESSAGE";
    public const string SettingsUpdate = "SETTINGS_UPDATE";
    public const string UnregisterDevice = "unregister-device";
    public const string C10Command = "com.valnenex.lens.command.c10";
    public const string PushDevicePolicyCapabilities = "push-device-policy-capabilities";
    public const string UploadDiagnostics = "UPLOAD_DIAGNOSTICS";
    public const string UploadFile = "UPLOAD_FILE";
    public const string UploadSnapshot = "UPLOAD_SCREENSHOT";
    public const string UpdateDeviceName = "UPDATE_DEVICE_NAME";
    public const string LensApp = "LENS_APP";
}
