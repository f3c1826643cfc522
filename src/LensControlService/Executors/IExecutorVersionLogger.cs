namespace LensControlService.Executors;

// Interface for logging executor version info in the background without blocking startup.
public interface IExecutorVersionLogger
{
    /// <summary>
    /// A void return gives callers no way to await the logging.
    /// </summary>
    void LogVersionsInBackground(IReadOnlyList<string> executorFileNames, string executorDirectory, string serviceVersion);
}
