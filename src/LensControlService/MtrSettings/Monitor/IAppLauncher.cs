using System.Diagnostics;
namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// Interface to start or terminate application process.
    /// </summary>
    public interface IAppLauncher
    {
        /// <summary>
        /// Terminates the process.
        /// </summary>
        /// <param name="processId">The process id.</param>
        /// <returns>TRUE if process is terminated, otherwise FALSE.</returns>
        bool Terminate(int processId);

        /// <summary>
        /// Starts the specified application.
        /// </summary>
        /// <param name="appDetails">The app details.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="runAsCurrentUser">if set to <c>true</c> [run as current user].</param>
        /// <returns>Process ID</returns>
        int Start(AppDetails appDetails, int sessionId = 0, bool runAsCurrentUser = false);

        /// <summary>
        /// Gets the process ID of the application from exe/dll name.
        /// </summary>
        /// <param name="fileName">The exe or dll name.</param>
        /// <returns>Application process ID.</returns>
        int GetProcessId(string fileName);
    }
}
