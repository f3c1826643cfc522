using Serilog.Core;
using Serilog.Events;
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Logs the native Windows thread id via kernel32, which is not the managed thread id.
/// </summary>
public class OsThreadIdEnricher : ILogEventEnricher
{
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Replaces any existing OsThreadId. Ids are stored as strings: 412 becomes "00412", and longer
    /// ids are kept whole.
    /// </summary>
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Get the OS thread ID using the Windows API
        uint osThreadId = GetCurrentThreadId();

        // Convert to a decimal string padded to at least 5 digits
        string hexThreadId = osThreadId.ToString("D5");

        // Add the structured property to the log event
        logEvent.AddOrUpdateProperty(
            propertyFactory.CreateProperty("OsThreadId", hexThreadId));
    }
}
