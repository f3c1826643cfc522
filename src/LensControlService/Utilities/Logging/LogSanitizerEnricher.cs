using Serilog.Core;
using Serilog.Events;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Puts every text property of a log event on a single line and masks the secrets in it.
/// </summary>
public class LogSanitizerEnricher : ILogEventEnricher
{
    /// <inheritdoc />
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Copied first because properties are replaced during the loop.
        foreach (var property in logEvent.Properties.ToList())
        {
            if (property.Value is ScalarValue { Value: string text })
            {
                var sanitized = Logger.SanitizeForLogs(DataMaskerHelper.MaskSensitiveData(text));
                // Only changed values are replaced. Non-string scalars and structured values are
                // never touched.
                if (sanitized != text)
                {
                    logEvent.AddOrUpdateProperty(new LogEventProperty(property.Key, new ScalarValue(sanitized)));
                }
            }
        }
    }
}
