/*
 * Instance wrappers that pass each call unchanged to the Remote Desktop Services, token, process
 * and wait functions imported from NativeMethods, so callers depend on IWtsMethods instead of
 * static P/Invoke. Handles and buffers returned here belong to the caller. Session lists and query
 * buffers must go back through CallWTSFreeMemory, and a server handle from CallWTSOpenServer
 * through CallWTSCloseServer.
 */
using static LensControlService.MtrSettings.Monitor.NativeMethods;

namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// Calls the Windows functions behind <see cref="IWtsMethods"/>
    /// </summary>
    public class WtsMethods : IWtsMethods
    {
        public nint CallWTSOpenServer(string serverName) => WTSOpenServer(serverName);

        public void CallWTSCloseServer(nint hServer) => WTSCloseServer(hServer);

        public int CallWTSEnumerateSessions(nint hServer, int reserved, int version, ref nint ppSessionInfo, ref int pCount)
            => WTSEnumerateSessions(hServer, reserved, version, ref ppSessionInfo, ref pCount);

        public void CallWTSFreeMemory(nint pMemory) => WTSFreeMemory(pMemory);

        public uint CallWTSGetActiveConsoleSessionId() => WTSGetActiveConsoleSessionId();

        /// <summary>
        /// The bool mirrors the Win32 BOOL result, and the out buffer and byte count are only
        /// meaningful when it is true.
        /// </summary>
        public bool CallWTSQuerySessionInformation(nint hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out uint pBytesReturned)
            => WTSQuerySessionInformation(hServer, sessionId, wtsInfoClass, out ppBuffer, out pBytesReturned);

        public uint CallWTSQueryUserToken(uint sessionId, ref nint phToken) => WTSQueryUserToken(sessionId, ref phToken);

        public bool CallGetTokenInformation(nint tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass, nint tokenInformation, uint tokenInformationLength, out uint returnLength)
            => GetTokenInformation(tokenHandle, tokenInformationClass, tokenInformation, tokenInformationLength, out returnLength);

        public bool CallGetExitCodeProcess(nint hProcess, out uint lpExitCode) => GetExitCodeProcess(hProcess, out lpExitCode);

        /// <summary>
        /// dwMilliseconds passes straight through, so the Win32 INFINITE value waits without limit,
        /// and the raw wait result code is returned.
        /// </summary>
        public uint CallWaitForSingleObject(nint hHandle, uint dwMilliseconds) => WaitForSingleObject(hHandle, dwMilliseconds);
    }
}
