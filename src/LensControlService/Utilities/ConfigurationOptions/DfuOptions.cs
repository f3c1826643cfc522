/*
 * Option values for the firmware update flow, bound from configuration. Only the silent update
 * initial delay has a non-zero default, which is 30 seconds.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class DfuOptions
{
  public double SilentUpdateInitialDelayInSeconds { get; set; } = 30;

  /// <summary>
  /// Reading any of the three Obsolete properties produces a compiler warning, yet they still bind
  /// from configuration like the other properties.
  /// </summary>
  [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
  public double AutomaticNewerDFUCheckRetryIntervalInSeconds { get; set; }

  [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
  public double AutomaticNewerDFUCheckAllowedForceIntervalInSeconds { get; set; }

  [Obsolete("This property is obsolete, mechanism using this property is no longer used")]
  public double AutomaticNewerDFUCheckMinimumIntervalInSeconds { get; set; }

  public double DisableValnenexServicesRetryTimeIntervalInSeconds { get; set; }
  public double WaitForDeviceSettingDataUpdateInSeconds { get; set; }
  public double PostponeDfuInHours { get; set; }
  public double PostponeSoftwareUpdateInHours { get; set; }
  public double AwaitForPoliciesMaxLengthInSeconds { get; set; }
  public double AwaitForPoliciesRetryIntervalInSeconds { get; set; }
}
