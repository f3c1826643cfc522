/*
 * Starts, finds and terminates Windows processes for configured applications. Lookups run WQL
 * queries against Win32_Process through searchers built by the injected factory, with the file
 * name escaped into the quoted literal. Start checks the app details, reuses an existing instance
 * for single-instance apps through IsRunningInSession, and otherwise launches through the session
 * helper, either as the current user or in a given session. GetProcessId and Start catch
 * exceptions and report failure as -1.
 */
using LensControlService.Interfaces;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Web;

namespace LensControlService.MtrSettings.Monitor;

public class AppLauncher : IAppLauncher
{
    private readonly ILogger<AppLauncher> logger;
    private readonly IMtrUserSessionHelper mtrUserSessionHelper;
    private readonly IStaticProcess staticProcess;
    /// <summary>
    /// Each query gets its own searcher from this factory, and the searcher is disposed once its
    /// results are read.
    /// </summary>
    private readonly Func<string, IManagementObjectSearcher> searcherFactory;

    public AppLauncher(
        ILogger<AppLauncher> logger,
        IMtrUserSessionHelper mtrUserSessionHelper,
        IStaticProcess staticProcess,
        Func<string, IManagementObjectSearcher> searcherFactory)
    {
        this.logger = logger;
        this.mtrUserSessionHelper = mtrUserSessionHelper;
        this.staticProcess = staticProcess;
        this.searcherFactory = searcherFactory;
    }

    /// <summary>
    /// Returns the id of a process whose image name equals fileName, or -1 when none matches or the
    /// query fails.
    /// </summary>
    public int GetProcessId(string fileName)
    {
        logger.LogDebug("GetProcessId requested. FileName={FileName}", Logger.SanitizeForLogs(fileName));

        int processId = -1;

        try
        {
            string query = $"SELECT ProcessId FROM Win32_Process WHERE Name = '{EscapeWqlString(fileName)}'";
            using (var searcher = searcherFactory(query))
            {
                // Only the first match is used, so when several processes share the name, the
                // enumeration order decides which id is returned.
                using var process = searcher.Get().FirstOrDefault();

                if (process != null)
                {
                    // A failed parse leaves tempProcessId at 0, so a match with an unreadable id
                    // returns 0 rather than -1.
                    int.TryParse(process.GetPropertyValue("ProcessId"), out int tempProcessId);
                    processId = tempProcessId;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to get process id. FileName={FileName}", Logger.SanitizeForLogs(fileName));
        }
        logger.LogDebug("GetProcessId returning. FileName={FileName} ProcessId={ProcessId}", Logger.SanitizeForLogs(fileName), processId);
        return processId;
    }

    public bool Terminate(int processId)
    {
        logger.LogInformation("Terminate requested. ProcessId={ProcessId}", processId);

        // A non-positive id, such as the -1 that the lookups here return, is treated as nothing to
        // stop and reported as success.
        if (processId <= 0)
        {
            return true;
        }

        try
        {
            // The catch handles only ArgumentException; any other exception from these calls
            // propagates to the caller.
            IProcess process = staticProcess.GetProcessById(processId);
            process.Kill();
            process.Close();
        }
        catch (ArgumentException e)
        {
            logger.LogError(e, "Failed to terminate process. ProcessId={ProcessId}", processId);
            return false;
        }

        return true;
    }

    public int Start(AppDetails appDetails, int sessionId = 0, bool runAsCurrentUser = false)
    {
        // -1 means no process, and callers test for a value greater than -1.
        int processId = -1;

        try
        {
            // Checked before Path.Combine, so incomplete details return -1 without any launch
            // attempt.
            if (string.IsNullOrEmpty(appDetails.FileLocation) || string.IsNullOrEmpty(appDetails.FileName))
            {
                logger.LogWarning("Cannot start application: FileLocation or FileName is null or empty.");
                return processId;
            }

            string path = Path.Combine(appDetails.FileLocation, appDetails.FileName);

            string args = appDetails.Arguments ?? string.Empty;

            // HasFlag matches SingleInstance even when it is combined with other start-mode flags.
            if (appDetails.StartMode.HasFlag(ApplicationStartMode.SingleInstance))
            {
                // Determine if the app is already running in active session or session 0
                processId = IsRunningInSession(sessionId, appDetails);
            }

            // A non-negative id here means an existing instance was adopted, so nothing new is
            // launched.
            if (processId < 0)
            {
                // Run as current console/session user when requested
                if (runAsCurrentUser)
                {
                    processId = StartAsCurrentUser(path, args, appDetails.FileName);
                }
                else
                {
                    processId = StartAsActiveSession(path, args, appDetails.FileName, sessionId);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to start application.");
        }

        return processId;
    }

    private int StartAsCurrentUser(string executablePath, string args, string fileName)
    {
        int processId = -1;
        try
        {
            logger.LogInformation("Starting executable as current user. Path={ExecutablePath} Name={FileName}", HttpUtility.HtmlEncode(executablePath), HttpUtility.HtmlEncode(fileName));
            // The helper is given no session id here, and it reports the new process id through
            // the out parameter.
            mtrUserSessionHelper.RunAsActiveSessionUser(executablePath, args, fileName, out processId);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to start as current user. Path={ExecutablePath} Name={FileName}", HttpUtility.HtmlEncode(executablePath), HttpUtility.HtmlEncode(fileName));
            // Reset because the out parameter may already have been written before the exception,
            // and callers must see -1 on failure.
            processId = -1;
        }

        return processId;
    }

    private int StartAsActiveSession(string executablePath, string args, string fileName, int sessionId)
    {
        int processId = -1;
        try
        {
            logger.LogInformation("Starting executable as active session user. Path={ExecutablePath} Name={FileName} SessionId={SessionId}", HttpUtility.HtmlEncode(executablePath), HttpUtility.HtmlEncode(fileName), sessionId);
            mtrUserSessionHelper.RunAsActiveSessionUser(executablePath, args, fileName, out processId, sessionId);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to start executable as active session user. Path={ExecutablePath} Name={FileName} SessionId={SessionId}", HttpUtility.HtmlEncode(executablePath), HttpUtility.HtmlEncode(fileName), sessionId);
            processId = -1;
        }

        return processId;
    }

    private int IsRunningInSession(int sessionId, AppDetails appDetails)
    {
        int processId = -1;
        try
        {
            // SessionId is selected as well as ProcessId, so each instance can be compared with
            // the target session.
            string query = $"SELECT Name,ProcessId,SessionId,CommandLine FROM Win32_Process WHERE Name = '{EscapeWqlString(appDetails.FileName)}'";
            using (var searcher = searcherFactory(query))
            {
                foreach (var process in searcher.Get())
                {
                    int.TryParse(process.GetPropertyValue("ProcessId"), out int tempProcessId);
                    // A failed parse yields 0, which is treated the same as an instance in session
                    // 0.
                    int.TryParse(process.GetPropertyValue("SessionId"), out int tempSessionId);

                    // Per instance: same session means reuse it and stop, session 0 with the
                    // System flag means reuse it and stop, and any other case kills it and
                    // continues. Example: target session 2 with instances in sessions 0 and 2 and
                    // no System flag. If session 0 is listed first, it is killed and then session
                    // 2 is reused. If session 2 is listed first, the loop stops and the session-0
                    // instance keeps running.
                    if (tempSessionId != sessionId)
                    {
                        // Single instance but in the wrong session

                        // App requires 'System' but was an instance found in session 0?
                        if (tempSessionId == 0 && appDetails.StartMode.HasFlag(ApplicationStartMode.System))
                        {
                            // Found an instance of the app requiring system running in session 0, no need to launch

                            logger.LogDebug("System instance already running. Name={FileName} ExistingProcessId={ProcessId} ExistingSessionId={ExistingSessionId}", Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty), tempProcessId, tempSessionId);
                            processId = tempProcessId;
                            break; // out of the foreach
                        }

                        // Kill the instance running in the wrong session
                        logger.LogDebug("Single instance running in different session. Killing. Name={FileName} ExistingProcessId={ProcessId} ExistingSessionId={ExistingSessionId}", Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty), tempProcessId, tempSessionId);
                        IProcess existingProcess = staticProcess.GetProcessById(tempProcessId);
                        // A killed instance's id is not returned, so if no other instance is
                        // adopted the result stays -1 and Start launches a new one.
                        existingProcess.Kill();
                    }
                    else
                    {
                        // Found single instance in correct session
                        logger.LogDebug("Single instance already in current session. Name={FileName} ExistingProcessId={ProcessId} SessionId={ExistingSessionId}", Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty), tempProcessId, tempSessionId);
                        processId = tempProcessId;
                        break; // out of the foreach
                    }
                }
            }
        }
        catch (Exception e)
        {
            // An exception partway through, for example from Kill, returns -1 even if earlier
            // instances were already killed, so Start then launches a fresh instance.
            logger.LogError(e, "Unable to enumerate process. Name={FileName}", Logger.SanitizeForLogs(appDetails.FileName ?? string.Empty));
        }

        return processId;
    }

    private static string EscapeWqlString(string? value)
    {
        // Backslashes are doubled before quotes are escaped; the other order would double the
        // backslash just added before each quote. Example: a\b's becomes a\\b\'s.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
    }
}
