/*
 * Pairs a name substring to match with a TimeSpan duration.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class DurationRule
{
  public TimeSpan DurationInHours { get; set; }
  public string ContainsName { get; set; } = string.Empty;
}
