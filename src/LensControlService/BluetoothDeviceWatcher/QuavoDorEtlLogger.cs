/*
 * Manages an ETW trace session that writes a provider's events into timestamped .etl files. The
 * constructor creates the log directory and fills the session properties, logging rather than
 * throwing on failure. Start prunes old files, starts the session and enables the provider,
 * calling Stop if enabling fails. Stop disables the provider and then stops the session, using the
 * handle Start stored. Errors from the interop calls are logged with the Win32 message rather than
 * thrown.
 */
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.ComponentModel;

namespace LensControlService.BluetoothDeviceWatcher;

public class QuavoDorEtlLogger : IEtlLogger
{
    /// <summary>
    /// Provider id passed to both the enable and disable calls.
    /// </summary>
    public static readonly Guid QuavoDorTraceControlId = new Guid("b0093f2c-94ed-4d1f-b8c6-d8a88a1a9e4a");
    public static readonly uint QuavoDorDriverLogFileSizeInMb = 16;

    public static readonly uint QuavoDorDriverTraceLogBufferSizeInKb = 4;
    public static readonly uint QuavoDorDriverLogFlushTimerInSec = 10;

    public const string QuavoDorDriverTraceSessionName = "QuavoDor Event Trace Session";
    public const string QuavoDorDriverLogNamePrefix = "QuavoDorDriver_";
    /// <summary>
    /// PruneLogFiles keeps this many of the newest files.
    /// </summary>
    public const int QuavoDorDriverMaxLogFilesToKeep = 5;
    public const byte QuavoDorDriverLogLevel = 4;

    private readonly ILogger<QuavoDorEtlLogger> logger;
    private readonly IInterop interop;
    private readonly IFileSystem fileSystem;
    private readonly string quavoDorDriverLogsProgramDataPath;

    private Interop.EventTraceProperties traceProperties;
    private readonly string traceSessionName = QuavoDorDriverTraceSessionName;
    /// <summary>
    /// Stays empty if setup fails before the path is built.
    /// </summary>
    private readonly string logFile = string.Empty;

    /// <summary>
    /// Session handle written by Start and used by Stop; it stays zero if Start never ran.
    /// </summary>
    private ulong session;

    public QuavoDorEtlLogger(ILogger<QuavoDorEtlLogger> logger, IOptions<ConstantsOptions> constantsOptions, IInterop interop, IFileSystem fileSystem)
    {
        this.logger = logger;
        this.interop = interop;
        this.fileSystem = fileSystem;

        quavoDorDriverLogsProgramDataPath = constantsOptions.Value.QuavoDorDriverLogsProgramDataPath;

        try
        {
            fileSystem.CreateDirectory(quavoDorDriverLogsProgramDataPath);

            // The UTC timestamp is fixed-width and ordered year first, so file names sort
            // chronologically as plain strings, which PruneLogFiles relies on.
            var logFileName = QuavoDorDriverLogNamePrefix
                              + DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss")
                              + ".etl";

            logFile = Path.Combine(quavoDorDriverLogsProgramDataPath, logFileName);

            traceProperties = Interop.EventTraceProperties.Create(logFile, traceSessionName);
            traceProperties.bufferSize = QuavoDorDriverTraceLogBufferSizeInKb;
            traceProperties.logFileMode = 0x10000002u; // circular, no per-processor buffering
            traceProperties.flushTimer = QuavoDorDriverLogFlushTimerInSec;
            traceProperties.maximumFileSize = QuavoDorDriverLogFileSizeInMb;
        }
        catch (Exception ex)
        {
            // On failure traceProperties may stay unset, and Start still passes it to the interop.
            logger.LogError(ex, "Error setting up ETL log directory and/or log files");
        }
    }

    public void Start()
    {
        PruneLogFiles();

        var status = interop.CallStartTrace(out session, traceSessionName, ref traceProperties);

        // An existing session with this name is left as is, and the provider is not enabled for
        // it.
        if (status == Interop.Error.AlreadyExists)
        {
            logger.LogWarning("There is a trace session: '{TraceSessionName}' already in progress", traceSessionName);
            return;
        }
        if (status != 0)
        {
            var exception = new Win32Exception(interop.CallGetLastPInvokeError());
            logger.LogError("Failed to start trace: {Message} ({Result:X8})", exception.Message, exception.HResult);
            return;
        }

        var result = interop.CallEnableTrace(session, QuavoDorTraceControlId, (uint)Interop.ProviderEnableActions.Enable, QuavoDorDriverLogLevel);
        if (result != 0)
        {
            var exception = new Win32Exception(interop.CallGetLastPInvokeError());
            logger.LogError("Failed to enable trace logging: {Message} ({Hresult:X8})", exception.Message, exception.HResult);
            // Tears down the session that was just started.
            Stop();
        }
    }

    public void Stop()
    {
        // Disabling runs even if enabling never succeeded. Its failure is only a warning, and the
        // session is stopped regardless.
        var result = interop.CallEnableTrace(session, QuavoDorTraceControlId, (uint)Interop.ProviderEnableActions.Disable, QuavoDorDriverLogLevel);
        if (result != 0)
        {
            var exception = new Win32Exception(interop.CallGetLastPInvokeError());
            logger.LogWarning("Failed to disable trace logging: {Message} ({Hresult:X8})", exception.Message, exception.HResult);
        }

        result = interop.CallControlTrace(session, traceSessionName, ref traceProperties, (uint)Interop.ControlActions.Stop);

        if (result != 0 && result != 234) // 234 = ERROR_MORE_DATA, trace session stopped and flushed with more data to flush. This is not an indication of failure.
        {
            var exception = new Win32Exception(interop.CallGetLastPInvokeError());
            logger.LogError("Failed to stop trace log session: {Message} ({Result:X8})", exception.Message, exception.HResult);
        }
    }

    /// <summary>
    /// Sorting ascending and then reversing puts the newest names first, so every index from the
    /// keep count upward is deleted. Example: with seven files, indexes five and six, the two
    /// oldest, are deleted. Start calls this before starting the session, so the count excludes
    /// this session's file.
    /// </summary>
    public void PruneLogFiles()
    {
        try
        {
            var entries = fileSystem.GetFiles(quavoDorDriverLogsProgramDataPath, $"{QuavoDorDriverLogNamePrefix}*");
            var count = entries.Length;

            if (count > QuavoDorDriverMaxLogFilesToKeep)
            {
                Array.Sort(entries);
                Array.Reverse(entries);

                for (var entryIndex = QuavoDorDriverMaxLogFilesToKeep; entryIndex < count; entryIndex++)
                {
                    logger.LogDebug("Deleting: {Entry}", entries[entryIndex]);
                    // A failed delete is logged and the loop moves on to the next file.
                    try
                    {
                        fileSystem.DeleteFile(entries[entryIndex]);
                    }
                    catch(Exception ex)
                    {
                        logger.LogError(ex, "Failed to delete file: '{Entry}'", entries[entryIndex]);
                    }
                }
            }

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to prune files from: '{QuavoDorDriverLogsProgramDataPath}'", quavoDorDriverLogsProgramDataPath);
        }
    }
}
