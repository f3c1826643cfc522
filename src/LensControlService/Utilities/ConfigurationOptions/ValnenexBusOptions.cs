namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// ExcludeLibraries is an empty array when unset, so no library is excluded by default.
/// </summary>
public class ValnenexBusOptions
{
  public const string OptionsSection = "ValnenexBus";

  /// <summary>
  /// Array of library names (for example: LenServiceHost, DfuLibrary) to exclude from ValnenexBus generation.
  /// </summary>
  public string[] ExcludeLibraries { get; set; } = Array.Empty<string>();
}
