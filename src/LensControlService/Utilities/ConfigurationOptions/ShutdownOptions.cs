namespace LensControlService.Utilities.ConfigurationOptions;

public class ShutdownOptions
{
  /// <summary>
  /// The section key is the literal "Shutdown"; Command and Arguments are null unless configured.
  /// </summary>
  public const string Shutdown = nameof(Shutdown);

  /// <summary>
  /// Gets or sets the path and name of an external executable to be called during service shutdown.
  /// </summary>
  public string Command { get; set; } = default!;

  /// <summary>
  /// Gets or sets the command line arguments to apply when calling the <see cref="ShutdownOptions.Command"/> external executable during service shutdown.
  /// </summary>
  public string Arguments { get; set; } = default!;
}
