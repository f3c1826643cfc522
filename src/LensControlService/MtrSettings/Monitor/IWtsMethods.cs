using static LensControlService.MtrSettings.Monitor.NativeMethods;
namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// This interface details all the method calls used to enumerate the session 
    /// and other required details of a session including the user account info
    /// </summary>
    public interface IWtsMethods
    {
        /// <summary>
        /// Call WTSOpenServer
        /// </summary>
        /// <param name="serverName">server name</param>
        /// <returns>Server handle</returns>
        nint CallWTSOpenServer(string serverName);

        /// <summary>
        /// Call WTSCloseServer
        /// </summary>
        /// <param name="hServer">server handle</param>
        void CallWTSCloseServer(nint hServer);

        /// <summary>
        /// Call WTSEnumerateSessions
        /// </summary>
        /// <param name="hServer">server handle</param>
        /// <param name="reserved">reserved value</param>
        /// <param name="version">version detail</param>
        /// <param name="ppSessionInfo">session handle</param>
        /// <param name="pCount">session count</param>
        /// <returns>Session return handle</returns>
        int CallWTSEnumerateSessions(nint hServer, int reserved, int version, ref nint ppSessionInfo, ref int pCount);

        /// <summary>
        /// Call WTSFreeMemory
        /// </summary>
        /// <param name="pMemory">WTSMemory pointer</param>
        void CallWTSFreeMemory(nint pMemory);

        /// <summary>
        /// Call WTSGetActiveConsoleSessionId
        /// </summary>
        /// <returns>Active console session identifier</returns>
        uint CallWTSGetActiveConsoleSessionId();

        /// <summary>
        /// Call WTSQuerySessionInformation
        /// </summary>
        /// <param name="hServer">server handle</param>
        /// <param name="sessionId">The session identifier</param>
        /// <param name="wtsInfoClass">The session info</param>
        /// <param name="ppBuffer">session buffer</param>
        /// <param name="pBytesReturned">Bytes</param>
        /// <returns>Information about well-known chunks of data related to elements of the terminal server infrastructure.</returns>
        bool CallWTSQuerySessionInformation(nint hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out uint pBytesReturned);

        /// <summary>
        /// Querys the token of the logged in user
        /// </summary>
        /// <param name="sessionId">The session identifier</param>
        /// <param name="phToken">Returns the Token corresponding to the session Id </param>
        /// <returns>Returns a uint. 1 indicates success. 0 indicates a failure.</returns>
        uint CallWTSQueryUserToken(uint sessionId, ref nint phToken);

        /// <summary>
        /// Get the Elevation Type from the Token
        /// </summary>
        /// <param name="tokenHandle">The Token</param>
        /// <param name="tokenInformationClass">The type of information</param>
        /// <param name="tokenInformation">The Integrity Level</param>
        /// <param name="tokenInformationLength">The buffer length to hold the Integrity Level</param>
        /// <param name="returnLength">The Return Length</param>
        /// <returns>returns if the call is success</returns>
        bool CallGetTokenInformation(nint tokenHandle, NativeMethods.TOKEN_INFORMATION_CLASS tokenInformationClass,
             nint tokenInformation, uint tokenInformationLength, out uint returnLength);

        /// <summary>
        /// GEt the terminating process exit code
        /// </summary>
        /// <param name="hProcess">hProcess handle of the process</param>
        /// <param name="lpExitCode">process exit code</param>
        /// <returns>Returns true if successfully fetched the exit code.</returns>
        bool CallGetExitCodeProcess(nint hProcess, out uint lpExitCode);

        /// <summary>
        /// Wait for process termination
        /// </summary>
        /// <param name="hHandle">handle of the process</param>
        /// <param name="dwMilliseconds">wait time, use INFINITE constant</param>
        /// <returns>Returns the wait result</returns>
        uint CallWaitForSingleObject(nint hHandle, uint dwMilliseconds);
    }
}
