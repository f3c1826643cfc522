#pragma warning disable CA1720 // Identifier contains type name

using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// Represents a request to set a device setting or execute a device action.
/// </summary>
public record DeviceSettingRequestData
{
  /// <summary>
  /// The type of device to apply the setting to or execute the action on.
  /// </summary>
  public required DeviceType DeviceType { get; init; }

  /// <summary>
  /// The logical path to the setting or action.
  /// </summary>
  public string Path { get; init; }

  /// <summary>
  /// The name of the setting or action.
  /// </summary>
  public string SettingName { get; init; }

  /// <summary>
  /// The value of the setting to set or action parameter.
  /// </summary>
  public object? SettingValue { get; init; }

  /// <summary>
  /// The value of the (LIST TYPE) compound setting or action parameter .
  /// </summary>
  public IEnumerable<BusListSettingsValueCompound>? SettingValueCompound { get; init; }

  /// <summary>
  /// Indicates if the setting should be applied in auto mode.
  /// </summary>
  public bool AutoMode { get; init; }

  /// <summary>
  /// Indicates if verification that the setting has been applied should be skipped.
  /// </summary>
  public bool SkipVerification { get; init; }

  /// <summary>
  /// Initializes a new instance of the <see cref="DeviceSettingRequestData"/> class.
  /// </summary>
  public DeviceSettingRequestData()
  {
    // DeviceType is a required member, so every object initializer must assign it and will replace
    // this Unknown value once the constructor returns.
    DeviceType = DeviceType.Unknown;
    Path = string.Empty;
    SettingName = string.Empty;
  }

  /// <summary>
  /// Converts the device setting request to a setting.
  /// </summary>
  public Setting ToSetting()
  {
    // The compound values are copied into a new list, so a lazily evaluated sequence is enumerated
    // once per call, and null stays null. DeviceType, Path and SkipVerification are not carried
    // into the Setting.
    return new Setting
    {
      Name = SettingName,
      Value = SettingValue,
      ValueCompound = SettingValueCompound?.ToList(),
      AutoMode = AutoMode
    };
  }
}
