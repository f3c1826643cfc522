/*
 * Tags each log event with SourceContext "DisplayManager" unless the event already carries one.
 */
using Serilog.Core;
using Serilog.Events;

public class DefaultSourceContextEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("SourceContext", "DisplayManager"));
    }
}
