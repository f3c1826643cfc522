using System.Diagnostics;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Logs how long an operation took, from its creation until it is disposed.
/// </summary>
public sealed class PerformanceLogger : IDisposable
{
    private readonly ILogger logger;
    private readonly string operation;
    private readonly LogLevel logLevel;
    private readonly object?[] args;
    /// <summary>
    /// Timing starts at construction.
    /// </summary>
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();

    /// <summary>
    /// Starts timing an operation.
    /// </summary>
    /// <param name="logger">Logger to write to</param>
    /// <param name="operation">Operation name, a message template</param>
    /// <param name="logLevel">Level of the log entry</param>
    /// <param name="args">Arguments of the operation name template</param>
    public PerformanceLogger(ILogger logger, string operation, LogLevel logLevel = LogLevel.Debug, params object?[] args)
    {
        this.logger = logger;
        this.operation = operation;
        this.logLevel = logLevel;
        this.args = args;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        stopwatch.Stop();

        if (logger.IsEnabled(logLevel))
        {
            // Elapsed time is appended after args, so the template must use args first and
            // {ElapsedMilliseconds} last. Nothing is logged without Dispose, and a second Dispose
            // logs again.
            logger.Log(logLevel, operation + " took {ElapsedMilliseconds} ms", [.. args, stopwatch.ElapsedMilliseconds]);
        }
    }
}
