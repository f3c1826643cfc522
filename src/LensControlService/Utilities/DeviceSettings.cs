using LensControlService.Control.Api;
using LensControlService.Utilities.Resources;

namespace LensControlService.Utilities;

/// <summary>
///     A public setting on the device that only has one of two possible values.
/// </summary>
public class DeviceSettingBool : DeviceSetting
{
    /// <summary>
    ///     The current value of the setting.
    /// </summary>
    public bool Value { get; set; }
}

/// <summary>
///     A public setting on the device that can have one or more of a defined set of string
///     values, but typically only one of the choices is applied to the device at a time. When applicable the order of the
///     elements in the <seealso cref="ResourceDictionary.Choices" /> list is defined by the ordinal of an enum.
/// </summary>
public class DeviceSettingEnum : DeviceSetting
{
    /// <summary>
    ///     The currently applied value of this setting. This must be one of the values defined in the
    ///     <seealso cref="ResourceDictionary" />
    ///     of the choices for this device setting.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}

/// <summary>
///     A public setting on the device that can have one of a defined set of two or more string values, typically
///     only one of the values is applied to the device at a time.
/// </summary>
public class DeviceSettingString : DeviceSetting
{
    /// <summary>
    ///     The currently applied value of this setting. This must be one of the values defined in the
    ///     <seealso cref="ResourceDictionary" /> of the choices for this device setting.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}
