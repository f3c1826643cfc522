namespace LensControlService.Utilities;

public class DeviceEncryptionConstants
{
  /// <summary>
  /// Instead of changing the lens PID to "CLVU", some control devices will use the PID "CLVU-unencrypted".
  /// Given these device are intended for dev or debug, we are allowing them to connect without authentication.
  /// Any change in the lens firmware after connection is still blocked by violating the authentication requirement.
  /// </summary>
  public const string UnencryptedLensPidPostfix = "-unencrypted";
}
