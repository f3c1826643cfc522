/*
 * Finds the interactive Windows session and its user through the WTS wrappers in IWtsMethods,
 * checks that user against the local Administrators group, and starts programs inside that
 * session. Session lookup walks the native session array returned by enumeration and takes the
 * first active entry; GetActiveSessionId also falls back to the console session id. Launching
 * chains GetActiveSessionId, GetSessionUserToken (the session token duplicated into a primary
 * token), an environment block from IImpersonationImportedMethodsHelper and CreateProcessAsUser,
 * optionally waiting for the exit code. Session arrays, tokens, process handles and the
 * environment block are released in finally blocks, so a failure part-way still frees them.
 */
using System;
using System.DirectoryServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using NativeMethods = LensControlService.MtrSettings.Monitor.NativeMethods;

#nullable enable

namespace LensControlService.MtrSettings.Monitor
{
    /// <summary>
    /// Holds no state beyond its three injected collaborators, so its methods can be called in any
    /// order; each call opens and closes its own WTS server handle.
    /// </summary>
    public class MtrUserSessionHelper : IMtrUserSessionHelper
    {
        readonly ILogger<MtrUserSessionHelper> logger;
        readonly IImpersonationImportedMethodsHelper impersonation;
        readonly IWtsMethods wtsMethods;
        public MtrUserSessionHelper(ILogger<MtrUserSessionHelper> logger,
            IImpersonationImportedMethodsHelper impersonationHelper,
            IWtsMethods wtsMethods)
        {
            this.logger = logger;
            impersonation = impersonationHelper;
            this.wtsMethods = wtsMethods;
        }

        /// <summary>
        /// Returns the id of the first enumerated session whose state is WtsActive, or else the
        /// console session id; it returns null only when both yield nothing. Exceptions inside the
        /// enumeration are logged rather than thrown.
        /// </summary>
        public int? GetActiveSessionId()
        {
            var serverHandle = wtsMethods.CallWTSOpenServer(Environment.MachineName);
            int? activeSessionId = null;
            try
            {
                IntPtr sessionInfoPtr = IntPtr.Zero;
                int sessionCount = 0;
                logger.LogInformation("Enumerating sessions");
                if (wtsMethods.CallWTSEnumerateSessions(serverHandle, 0, 1, ref sessionInfoPtr, ref sessionCount) != 0)
                {
                    // The enumeration returns one contiguous native array, so each element is read
                    // at the start pointer plus i times the struct size; if the size were 16, the
                    // third entry would start 32 bytes in.
                    int dataSize = Marshal.SizeOf(typeof(NativeMethods.WTS_SESSION_INFO));
                    var arrayElement = sessionInfoPtr;
                    try
                    {
                        logger.LogInformation("Querying active session. Existing sessions: {Sessioncount}",
                            sessionCount);
                        for (var i = 0; i < sessionCount; i++)
                        {
                            try
                            {
                                var structure = Marshal.PtrToStructure(arrayElement, typeof(NativeMethods.WTS_SESSION_INFO));
                                arrayElement += dataSize;
                                NativeMethods.WTS_SESSION_INFO sessionInfo;
                                if (structure is NativeMethods.WTS_SESSION_INFO)
                                    sessionInfo = (NativeMethods.WTS_SESSION_INFO)structure;
                                else
                                    continue;

                                // Any session not in the WtsActive state is skipped, and the break
                                // below makes the first active one win.
                                if (sessionInfo.state != NativeMethods.WTS_CONNECTSTATE_CLASS.WtsActive)
                                    continue;
                                logger.LogInformation("Active session ID: {SiSessionid}",
                                    sessionInfo.sessionId);
                                activeSessionId = sessionInfo.sessionId;

                                break;
                            }
                            catch (Exception e)
                            {
                                // A failure on one element is logged, and the loop moves on to the
                                // next index instead of aborting the lookup.
                                logger.LogError(e, "Error while querying active session information. Iteration: {I}", i);
                            }
                        }
                        // This is logged both when no sessions came back and when none were
                        // active; the console fallback below still runs in either case.
                        if (activeSessionId == null)
                        {
                            logger.LogInformation("Failed enumerating windows terminal service sessions.");
                        }
                    }
                    finally
                    {
                        // The session array belongs to the enumeration call and is released here
                        // whether or not an active session was found.
                        if (sessionInfoPtr != IntPtr.Zero)
                        {
                            wtsMethods.CallWTSFreeMemory(sessionInfoPtr);
                        }
                    }
                }
                else
                {
                    var error = Marshal.GetLastWin32Error();
                    logger.LogInformation("Error getting sessions information. ERROR: {Error}",
                        error);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e.ToString());
            }
            finally
            {
                // The server handle is closed on every path, including when enumeration failed or
                // threw.
                wtsMethods.CallWTSCloseServer(serverHandle);
            }

            if (activeSessionId == null)
            {
                // This is the fallback when no WtsActive session was found. 0xFFFFFFFF is the
                // value meaning no session is attached to the console, and in that case the result
                // stays null.
                uint activeId = wtsMethods.CallWTSGetActiveConsoleSessionId();
                if (activeId != 0xFFFFFFFF)
                {
                    activeSessionId = (int)activeId;
                }
            }

            if (activeSessionId == null)
                logger.LogInformation("Pc has no active session.");

            return activeSessionId;
        }

        /// <summary>
        /// Returns domain and user joined by a backslash for the first qualifying active session,
        /// e.g. domain ROOM and user Admin give ROOM\Admin. When nothing qualifies it returns an
        /// empty string with sessionId -1. sessionId is assigned before the name queries run, so if
        /// those queries fail for every candidate, it holds the last session tried while the result
        /// stays empty.
        /// </summary>
        public string GetActiveUsername(out int sessionId, bool ignoreRemoteDesktop = true)
        {
            var serverHandle = wtsMethods.CallWTSOpenServer(Environment.MachineName);
            sessionId = -1;
            var activeUsername = string.Empty;
            try
            {
                IntPtr processInfoPtr = IntPtr.Zero;
                int processCount = 0;
                logger.LogInformation( "Enumerating sessions");
                if (wtsMethods.CallWTSEnumerateSessions(serverHandle, 0, 1, ref processInfoPtr, ref processCount) != 0)
                {
                    // Remote Desktop sessions have window-station names such as RDP-Tcp#0; the
                    // case-insensitive prefix match below uses this value to skip them when
                    // ignoreRemoteDesktop is true.
                    string AppRemoteDesktopProtocolName = "RDP-Tcp";
                    int dataSize = Marshal.SizeOf(typeof(NativeMethods.WTS_SESSION_INFO));
                    var arrayElement = processInfoPtr;
                    try
                    {
                        logger.LogInformation("Querying active session. Existing sessions: {Sessioncount}",
                            processCount);
                        for (var i = 0; i < processCount; i++)
                        {
                            try
                            {
                                var structure = Marshal.PtrToStructure(arrayElement, typeof(NativeMethods.WTS_SESSION_INFO));
                                arrayElement += dataSize;
                                NativeMethods.WTS_SESSION_INFO sessionInfo;
                                if (structure is NativeMethods.WTS_SESSION_INFO)
                                    sessionInfo = (NativeMethods.WTS_SESSION_INFO)structure;
                                else
                                    continue;

                                if (sessionInfo.state != NativeMethods.WTS_CONNECTSTATE_CLASS.WtsActive)
                                    continue;

                                if (ignoreRemoteDesktop && !string.IsNullOrEmpty(sessionInfo.pWinStationName) && sessionInfo.pWinStationName.StartsWith(AppRemoteDesktopProtocolName, StringComparison.CurrentCultureIgnoreCase))
                                    continue;

                                sessionId = sessionInfo.sessionId;
                                logger.LogInformation("Active session ID: {SiSessionid}; Name={SiPwinstationname}",
                                    sessionInfo.sessionId, sessionInfo.pWinStationName);

                                // Each query buffer is read as ANSI and freed right after. A
                                // failed query moves on to the next session instead of returning a
                                // partial name.
                                if (!wtsMethods.CallWTSQuerySessionInformation(serverHandle, sessionInfo.sessionId, NativeMethods.WTS_INFO_CLASS.WTSUserName, out var userNameHandle, out var userNameLength))
                                {
                                    var getLastWin32Error = Marshal.GetLastWin32Error();
                                    logger.LogInformation("Error getting user name info. ERROR: {Error}",
                                        getLastWin32Error);
                                    continue;
                                }
                                var userName = Marshal.PtrToStringAnsi(userNameHandle);
                                wtsMethods.CallWTSFreeMemory(userNameHandle);
                                if (!wtsMethods.CallWTSQuerySessionInformation(serverHandle, sessionInfo.sessionId, NativeMethods.WTS_INFO_CLASS.WTSDomainName, out var domainHandle, out var domainLength))
                                {
                                    var getLastWin32Error = Marshal.GetLastWin32Error();
                                    logger.LogInformation("Error getting user domain info. ERROR: {Error}",
                                        getLastWin32Error);
                                    continue;
                                }

                                var domain = Marshal.PtrToStringAnsi(domainHandle);
                                wtsMethods.CallWTSFreeMemory(domainHandle);
                                activeUsername = domain + "\\" + userName;
                                break;
                            }
                            catch (Exception e)
                            {
                                logger.LogError(e, "Error while querying active session information. Iteration: {I}", i);
                            }
                        }
                    }
                    finally
                    {
                        if (processInfoPtr != IntPtr.Zero)
                        {
                            wtsMethods.CallWTSFreeMemory(processInfoPtr);
                        }
                    }
                }
                else
                {
                    var error = Marshal.GetLastWin32Error();
                    logger.LogInformation("Error getting processes information. Error: {Error}", error);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e.ToString());
            }
            finally
            {
                wtsMethods.CallWTSCloseServer(serverHandle);
            }
            return activeUsername;
        }

        /// <summary>
        /// Decides membership by SID. The account is translated to a SID, the built-in
        /// Administrators group is found in the local WinNT directory, and each member's objectSid
        /// is compared with it. Only SIDs returned by the group's Members call count, so a user who
        /// belongs through another listed group does not match. Errors from the directory and
        /// group-name lookups are not caught and reach the caller.
        /// </summary>
        public bool IsUserAnAdministrator(string username)
        {
            var userSid = TryGetSid(username);
            username = username.Substring(username.LastIndexOf('\\') + 1);
            var machineName = Environment.MachineName;

            using (var machine = new DirectoryEntry("WinNT://" + machineName))
            {
                // The group name comes from the well-known Administrators SID rather than a
                // literal, so it follows the localized name; e.g. BUILTIN\Administrators becomes
                // Administrators after the split.
                var translate = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var name = translate.Translate(typeof(NTAccount));
                var parts = name.Value.Split('\\');
                var group = parts.Last();

                using (var entry = machine.Children.Find(group, "Group"))
                {
                    // Members is invoked through ADSI and yields COM member objects; each is
                    // wrapped in a DirectoryEntry so its objectSid bytes can be read.
                    if (entry.Invoke("Members", null) is System.Collections.IEnumerable members)
                    {
                        foreach (var adObject in members)
                        {
                            using (var user = new DirectoryEntry((object)adObject))
                            {
                                var userName = user.Name;
                                // A null userSid fails every comparison, so the loop runs to the
                                // end and the method returns false; this happens, for example,
                                // with the empty name GetActiveUsername gives on failure.
                                if (userSid != null && user.Properties["objectSid"].Value is byte[] sidBytes
                                    && userSid.Equals(new SecurityIdentifier(sidBytes, 0)))
                                    return true;
                            }
                        }
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the name cannot be mapped to a SID, e.g. an
        /// unknown account or an empty string.
        /// </summary>
        private static SecurityIdentifier? TryGetSid(string accountName)
        {
            try
            {
                return (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses GetActiveUsername's default, so Remote Desktop sessions are not considered;
        /// sessionId and userName are filled from that call even when the admin check returns
        /// false.
        /// </summary>
        public bool IsActiveSessionAdmin(out int sessionId, out string userName)
        {
            userName = GetActiveUsername(out sessionId);
            return IsUserAnAdministrator(userName);
        }

        /// <summary>
        /// Fills phUserToken with a primary token for the session, looking up the active session
        /// first when none is given. It returns true only when the token query and DuplicateTokenEx
        /// both succeed. The caller owns the returned token and must close it; the intermediate
        /// token from the query is closed here.
        /// </summary>
        bool GetSessionUserToken(ref IntPtr phUserToken, int? activeSessionId)
        {
            var bResult = false;
            var hImpersonationToken = IntPtr.Zero;
            if (activeSessionId == null)
            {
                activeSessionId = GetActiveSessionId();
            }

            if (activeSessionId.HasValue)
            {
                try
                {
                    if (wtsMethods.CallWTSQueryUserToken((uint)activeSessionId.Value, ref hImpersonationToken) != 0) //!= 0 is SUCCESS
                    {
                        var sa = new SECURITY_ATTRIBUTES();
                        sa.nLength = (uint)Marshal.SizeOf(sa);
                        // CreateProcessAsUser needs a primary token, so the session's token is
                        // duplicated as TokenPrimary; a desired access of 0 asks for the same
                        // rights as the source token.
                        bResult = impersonation.CallDuplicateTokenEx(
                            hImpersonationToken,
                            0,
                            ref sa,
                            SECURITY_IMPERSONATION_LEVEL.SecurityDelegation,
                            TOKEN_TYPE.TokenPrimary,
                            ref phUserToken);

                        if (!bResult)
                        {
                            var errorCode = Marshal.GetLastWin32Error();
                            logger.LogInformation("DuplicateToken failed. Error code: {Errorcode}.", errorCode);
                        }
                    }
                    else
                    {
                        var errorCode = Marshal.GetLastWin32Error();
                        logger.LogInformation("QueryUserToken failed. Error code: {Errorcode}.", errorCode);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogInformation("Failed to get user token. Error: {ExMessage}.", ex.Message);
                }
                finally
                {
                    if (hImpersonationToken != IntPtr.Zero)
                    {
                        impersonation.CallCloseHandle(hImpersonationToken);
                    }
                }
            }
            else
            {
                logger.LogInformation("There is no active session.");
            }

            return bResult;
        }

        /// <summary>
        /// Thin wrapper that drops the exit-code part of the result and never waits, since
        /// waitForProcResult keeps its default of false.
        /// </summary>
        public bool RunAsActiveSessionUser(string appPath, string args, string processName, out int processId,
            int? activeSessionId = null, uint? timeInSecondsToWaitFor = null)
        {
            var pr = RunAsActiveSessionUserWithProcResult(appPath, args, processName, out processId, activeSessionId, timeInSecondsToWaitFor);
            return pr.successfullySpawned;
        }

        /// <summary>
        /// Starts appPath on the interactive desktop of the given or active session, as that
        /// session's user. The returned ProcResult stays as constructed when appPath is null, no
        /// session exists or the resolved path is empty, and processId stays -1 unless
        /// CreateProcessAsUser succeeds. With waitForProcResult, the call blocks for
        /// timeInSecondsToWaitFor seconds, or without limit when that is null, and records the exit
        /// code.
        /// </summary>
        public ProcResult RunAsActiveSessionUserWithProcResult(string appPath, string args, string processName, out int processId,
            int? activeSessionId = null, uint? timeInSecondsToWaitFor = null, bool waitForProcResult = false)
        {
            processId = -1;
            ProcResult aResult = new ProcResult();
            if (appPath is {})
            {
                if (activeSessionId == null)
                {
                    activeSessionId = GetActiveSessionId();
                }

                if (activeSessionId.HasValue)
                {
                    // Strips any arguments stuck onto appPath so the application name is a bare
                    // executable; args goes separately into the quoted command line.
                    var expandedAppPath = GetPathWithoutArguments(appPath);
                    if (string.IsNullOrEmpty(expandedAppPath) == false)
                    {
                        logger.LogInformation("resolved path = {Resolvedpath}", HttpUtility.HtmlEncode(expandedAppPath));
                        var cmdLine = GetCommandLine(expandedAppPath, args);
                        logger.LogInformation("Command line = {Commandline}", HttpUtility.HtmlEncode(cmdLine));
                        // winsta0\default names the interactive window station and desktop, so the
                        // new process is placed where the session user sees it.
                        var startInfo =
                            new STARTUPINFO { wShowWindow = 0, lpDesktop = @"winsta0\default" };

                        PROCESS_INFORMATION processInfo = new PROCESS_INFORMATION();
                        var userToken = IntPtr.Zero;
                        // CREATE_UNICODE_ENVIRONMENT matches the Unicode block
                        // CreateEnvironmentBlock produces; CREATE_NO_WINDOW keeps console programs
                        // from opening a console window.
                        uint dwCreationFlags = (uint)NativeMethods.CreateProcessFlags.CREATE_UNICODE_ENVIRONMENT | (uint)NativeMethods.CreateProcessFlags.CREATE_NO_WINDOW;
                        var userEnvironment = IntPtr.Zero;
                        try
                        {
                            if (GetSessionUserToken(ref userToken, activeSessionId))
                            {
                                if (impersonation.CallCreateEnvironmentBlock(ref userEnvironment, userToken, waitForProcResult))
                                {
                                    // cb must hold the structure size before the call, as must
                                    // nLength in each SECURITY_ATTRIBUTES below.
                                    startInfo.cb = (uint)Marshal.SizeOf(startInfo);

                                    SECURITY_ATTRIBUTES processAttributes = new SECURITY_ATTRIBUTES();
                                    processAttributes.nLength = (uint)Marshal.SizeOf(processAttributes);

                                    SECURITY_ATTRIBUTES threadAttributes = new SECURITY_ATTRIBUTES();
                                    threadAttributes.nLength = (uint)Marshal.SizeOf(threadAttributes);
                                    if (impersonation.CallCreateProcessAsUser(
                                        userToken,
                                        expandedAppPath,
                                        cmdLine,
                                        ref processAttributes,
                                        ref threadAttributes,
                                        false,
                                        dwCreationFlags,
                                        userEnvironment,
                                        null,
                                        ref startInfo,
                                        out processInfo))
                                    {
                                        aResult.successfullySpawned = true;
                                        processId = (int)processInfo.dwProcessId;
                                        logger.LogInformation("Process has been started. ProcessId: {ProcinfoDwprocessid}", processInfo.dwProcessId);
                                    }
                                    else
                                    {
                                        aResult.successfullySpawned = false;
                                        var errorCode = Marshal.GetLastWin32Error();
                                        logger.LogInformation("CreateProcessAsUser failed. Error Code: {Errorcode}", errorCode);
                                    }
                                }
                                else
                                {
                                    aResult.successfullySpawned = false;
                                    var errorCode = Marshal.GetLastWin32Error();
                                    logger.LogInformation("CreateEnvironmentBlock failed. Error Code: {Errorcode}", errorCode);
                                }
                            }
                            else
                            {
                                aResult.successfullySpawned = false;
                                var errorCode = Marshal.GetLastWin32Error();
                                logger.LogInformation("GetSessionUserToken failed. Error Code: {Errorcode}", errorCode);
                            }
                        }
                        catch (Exception ex)
                        {
                            aResult.successfullySpawned = false;
                            logger.LogError(ex, "Failed to spawn process in user session");
                        }
                        finally
                        {
                            // Cleanup runs on every path. The user token, environment block and
                            // thread handle are released here, while the process handle stays open
                            // until after the optional wait, because WaitForSingleObject and
                            // GetExitCodeProcess need it.
                            if (userToken != IntPtr.Zero)
                            {
                                impersonation.CallCloseHandle(userToken);
                            }

                            if (userEnvironment != IntPtr.Zero)
                            {
                                impersonation.CallDestroyEnvironmentBlock(userEnvironment);
                            }
                            if (processInfo.hThread != IntPtr.Zero)
                            {
                                impersonation.CallCloseHandle(processInfo.hThread);
                            }

                            if (waitForProcResult)
                            {
                                // Seconds become milliseconds, e.g. 30 waits 30000 ms. A timeout
                                // does not return the failure value, so the exit code is then read
                                // from a process that may still be running, which
                                // GetExitCodeProcess reports as STILL_ACTIVE (259).
                                uint wait = wtsMethods.CallWaitForSingleObject(processInfo.hProcess,
                                    timeInSecondsToWaitFor.HasValue ? timeInSecondsToWaitFor.Value * 1000 : NativeMethods.INFINITE);
                                if (0xFFFFFFFF == wait)
                                {
                                    var waitForProcErrorCode = Marshal.GetLastWin32Error();
                                    logger.LogInformation("WaitForSingleObject failed. Error Code: {Errorcode}", waitForProcErrorCode);
                                    aResult.successfullySpawned = false;
                                }
                                else
                                {
                                    uint exitCode = 0;
                                    if (!wtsMethods.CallGetExitCodeProcess(processInfo.hProcess, out exitCode))
                                    {
                                        var exitCodeErrorCode = Marshal.GetLastWin32Error();
                                        logger.LogInformation("GetExitCodeProcess failed. Error Code: {Errorcode}", exitCodeErrorCode);
                                        aResult.successfullySpawned = false;
                                    }

                                    // exitCode stays 0 when GetExitCodeProcess fails;
                                    // successfullySpawned is cleared in that case, so callers can
                                    // tell that 0 apart from a real exit code.
                                    aResult.exitCode = exitCode;
                                }
                            }
                            if (processInfo.hProcess != IntPtr.Zero)
                            {
                                impersonation.CallCloseHandle(processInfo.hProcess);
                            }
                        }
                    }
                }
            }

            return aResult;
        }

        /// <summary>
        /// Reduces a path with trailing arguments to the executable path, lower-cased and with
        /// environment variables expanded; on any exception it returns fullpath unchanged. For
        /// example, C:\Tools\App.exe /quiet becomes c:\tools\app.exe -quiet and splits into
        /// c:\tools and app.exe -quiet. The pattern then matches "app.exe ", so the result is
        /// c:\tools\app.exe.
        /// </summary>
        string GetPathWithoutArguments(string fullpath)
        {
            string filepath = fullpath;
            try
            {
                // Slashes become hyphens so that switches such as /quiet are not taken as
                // directory separators by Path. The trim removes quotes, spaces, apostrophes and
                // backslashes from the two ends only.
                var expandedpath = Environment.ExpandEnvironmentVariables(fullpath.Trim( new char[] { '"', ' ', '\'', '\\' })).ToLowerInvariant().Replace("//", "-").Replace('/', '-');

                // get the dir path
                string? dirPath = Path.GetDirectoryName(expandedpath);
                // get the file name
                string fileName = Path.GetFileName(expandedpath);
                // now determine if the file name is just a file name or a file name followed by arguments
                string exeName = System.Text.RegularExpressions.Regex.Match(fileName, @"([A-Za-z0-9\-+=\s\.!%&$@{}\[\]'_])+\.([A-Za-z0-9\-+=!%&$@{}\[\]'_])+\s", RegexOptions.IgnoreCase).Value;
                // No match means no name.ext followed by whitespace, e.g. a bare app.exe, so the
                // whole file name is kept; otherwise the whitespace the pattern requires at its
                // end is cut off.
                if (exeName == "")
                {
                    exeName = fileName;
                }
                else
                {
                    exeName = exeName.Substring(0, exeName.Length - 1);
                }

                // form the path with only the exe file name
                if (dirPath == null)
                {
                    filepath = exeName;
                }
                else
                {
                    filepath = Path.Combine(dirPath, exeName);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fail to read from the path + {Fullpath}", HttpUtility.HtmlEncode(fullpath));
            }

            return filepath;
        }

        /// <summary>
        /// Quotes appPath so spaces in it do not split the program name, e.g. c:\program
        /// files\app\app.exe with args -x gives "c:\program files\app\app.exe" -x. An existing
        /// leading or trailing quote is not doubled, and an empty appPath gives an empty string.
        /// </summary>
        static string GetCommandLine(string appPath, string args)
        {
            var cmdLine = string.Empty;
            if (string.IsNullOrEmpty(appPath) == false)
            {
                var builder = new StringBuilder();

                if (appPath.StartsWith('\"') == false)
                    builder.Append('\"');

                builder.Append(appPath);
                if (appPath.EndsWith('\"') == false)
                    builder.Append('\"');

                if (string.IsNullOrEmpty(args) == false)
                    builder.Append($" {args}");

                cmdLine = builder.ToString();
            }

            return cmdLine;
        }
    }
}
