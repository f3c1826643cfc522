/*
 * Memory cache settings: a default duration, a tracking switch, excluded name fragments and
 * per-name DurationRule overrides, with both lists starting empty.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class MemoryCacheConfiguration
{
  public TimeSpan DefaultDurationInHours { get; set; } = default!;
  public bool EnableMemoryTracking { get; set; }
  public List<string> ExcludeContaining { get; set; } = new List<string>();
  public List<DurationRule> DurationRules { get; set; } = new List<DurationRule>();
}
