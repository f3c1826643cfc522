/*
 * Stores executor versions by file name, tagged with the service version.
 */
namespace LensControlService.Executors;

public class ExecutorVersionCache
{
  public string ServiceVersion { get; set; } = string.Empty;

  public Dictionary<string, string> Versions { get; set; } = new Dictionary<string, string>();
}
