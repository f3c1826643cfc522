namespace LensControlService.Utilities.ConfigurationOptions;

public class ServiceOptions
{
  public const string Service = "Service";

  /// <summary>
  /// DisplayName, Description and ConfigurationFlavor are null unless configuration supplies them;
  /// default! hides that from the compiler.
  /// </summary>
  public string DisplayName { get; set; } = default!;

  public string Description { get; set; } = default!;

  /// <summary>
  /// Configuration flavor identifier for the service (e.g. LensRoom, LensDesktop, MicrosoftLync, Zoom, StandaloneDFU).
  /// </summary>
  public string ConfigurationFlavor { get; set; } = default!;

  /// <summary>
  /// When true overrides the standard flavor based device filtering, allowing service to recognize
  /// non lens devices during enumeration instead of restricting results to devices supported by the current flavor.
  /// </summary>
  public bool IncludeAllDevices { get; set; }
}
