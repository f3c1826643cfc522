namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// Interface to return the session details
    /// </summary>
    public interface IMtrUserSessionHelper
    {
        /// <summary>
        /// Gets the active session identifier.
        /// </summary>
        /// <returns>Active session Id, null if unavailable.</returns>
        int? GetActiveSessionId();

        /// <summary>
        /// Gets the user name from session Id.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="ignoreRemoteDesktop">if set to <c>true</c> [ignore remote desktop].</param>
        /// <returns>Active userName</returns>
        string GetActiveUsername(out int sessionId, bool ignoreRemoteDesktop = true);

        /// <summary>
        /// Determines whether the user is an administrator.
        /// Returns true if current windows account user is an admin. 
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>True or false based on whether user is an admin.</returns>
        bool IsUserAnAdministrator(string username);

        /// <summary>
        /// Determines whether active windows account user is an admin in System context.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns>True or false based on whether windows user account is an admin.</returns>
        bool IsActiveSessionAdmin(out int sessionId, out string userName);

        /// <summary>
        /// Executes application in the active session user context. For standalone applications only  not .NET Services.
        /// </summary>
        /// <param name="appPath">The application path.</param>
        /// <param name="args">The command line arguments.</param>
        /// <param name="processName">Name of process without extension.</param>
        /// <param name="processId">The process identifier.</param>
        /// <param name="activeSessionId">The session identifier.</param>
        /// <param name="timeInSecondsToWaitFor">Time (in seconds) to wait to check for process running. If null and process is not detected in default 5 seconds, false is returned. </param>
        /// <returns>True if process with provided name is executed by traversing all sessions, otherwise false.</returns>
        bool RunAsActiveSessionUser(string appPath, string args, string processName, out int processId, int? activeSessionId = null, uint? timeInSecondsToWaitFor = null);

        /// <summary>
        /// Runs as active session user with process result control
        /// </summary>
        /// <param name="appPath">The application path.</param>
        /// <param name="args">The command line arguments.</param>
        /// <param name="processName">Name of the process without extension.</param>
        /// <param name="processId">The process identifier.</param>
        /// <param name="activeSessionId">The session identifier.</param>
        /// <param name="timeInSecondsToWaitFor">Time (in seconds) to wait to check for process running. If null and process is not detected in default 5 seconds, false is returned.</param>
        /// <param name="waitForProcResult">if set to true wait for process execution to return successfull in specified time otherwise error</param>
        /// <returns>Result status and exit code.</returns>
        ProcResult RunAsActiveSessionUserWithProcResult(string appPath, string args, string processName, out int processId, int? activeSessionId = null, uint? timeInSecondsToWaitFor = null, bool waitForProcResult = false);
    }

    /// <summary>
    /// Process execution result
    /// </summary>
    public struct ProcResult
    {
        /// <summary>
        /// Process execution status
        /// </summary>
        public bool successfullySpawned;

        /// <summary>
        /// Process exit code
        /// </summary>
        public uint exitCode;
    }
}
