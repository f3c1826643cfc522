/*
 * Event log source, log name and Serilog minimum level; EventLog names the configuration section.
 */
using Serilog.Events;

namespace LensControlService.Utilities.ConfigurationOptions;

public class EventLogOptions
{
  public const string EventLog = "EventLog";

  public string SourceName { get; set; } = default!;
  public string LogName { get; set; } = default!;
  public LogEventLevel MinimumLevel { get; set; }
}
