/*
 * Holds the pipe name bound from the section named by Mtr.
 */
namespace LensControlService.Utilities.ConfigurationOptions;

public class MtrOptions
{
  public const string Mtr = "Mtr";

  public string PipeName { get; set; } = default!;
}
