/*
 * Value types a device setting can hold, numbered Bool 0 to String 3.
 */
namespace LensControlService.Utilities;

public enum DeviceSettingType
{
  Bool = 0,
  Enum = 1,
  Int = 2,
  String = 3
}
