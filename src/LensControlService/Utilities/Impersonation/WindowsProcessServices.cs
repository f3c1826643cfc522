/*
 * Starts a program in an interactive user's session by using that user's token.
 * StartProcessAsCurrentUser checks that the executable exists and picks the user process,
 * defaulting to the first explorer process. It duplicates that process's token into a primary
 * token, builds the user's environment block, then calls CreateProcessAsUser through the injected
 * native helper. The token, the environment block and the new process and thread handles are
 * released in finally blocks, and failures are logged and returned as false rather than thrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.Impersonation
{
    public class WindowsProcessServices : IProcessServices
    {
        /// <summary>
        /// Tells CreateProcessAsUser that the environment block is Unicode, which is the form
        /// CreateEnvironmentBlock produces.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x0400;
        private const int GENERIC_ALL_ACCESS = 0x10000000;
        /// <summary>
        /// Startup flags show the launch feedback cursor and make wShowWindow count; it is set to
        /// SW_SHOW (5).
        /// </summary>
        private const int STARTF_FORCEONFEEDBACK = 0x00000040;
        private const int STARTF_USESHOWWINDOW = 0x0001;
        private const short SW_SHOW = 5;
        private const uint TOKEN_ASSIGN_PRIMARY = 1;
        private const uint TOKEN_DUPLICATE = 2;
        private const uint TOKEN_QUERY = 0x00000008;
        private readonly ILogger<WindowsProcessServices> logger;
        private readonly IStaticProcess staticProcess;
        private readonly IImpersonationImportedMethodsHelper impersonationImportedMethodsHelper;
        private readonly IFileSystem fileSystem;

        public WindowsProcessServices(ILogger<WindowsProcessServices> logger, IStaticProcess staticProcess, IImpersonationImportedMethodsHelper impersonationImportedMethodsHelper, IFileSystem fileSystem)
        {
            this.logger = logger;
            this.staticProcess = staticProcess;
            this.impersonationImportedMethodsHelper = impersonationImportedMethodsHelper;
            this.fileSystem = fileSystem;
        }

        public bool StartProcessAsCurrentUser(StartProcessAsCurrentUserArgs args)
        {
            // ProcessCommandLine must be the full path of an existing file, since it is quoted and
            // used as the executable below; arguments go in Parameters.
            if (!fileSystem.FileExists(args.ProcessCommandLine))
            {
                logger.LogWarning("Need full path for the process, file doesn't exists {ArgsProcesscommandline}", args.ProcessCommandLine);
                return false;
            }

            var launched = false;
            if (args.UserProcess == null)
            {
                // With no target process given, the first explorer process found supplies the
                // token; if none is running, nothing launches and false is returned.
                var mockableProcesses = staticProcess.GetMockableProcessesByName("explorer");
                if (mockableProcesses.Any())
                {
                    // Writes back into args, so the caller can see which process was used.
                    args.UserProcess = mockableProcesses[0].SystemProcess;

                }
            }

            if (args.UserProcess != null)
            {
                var primaryToken = GetPrimaryToken(args.UserProcess);
                // A zero token means opening or duplicating the token failed and was already
                // logged, so the launch is skipped.
                if (primaryToken != IntPtr.Zero)
                {
                    var envBlock = IntPtr.Zero;
                    try
                    {
                        envBlock = GetEnvironmentBlock(primaryToken);
                        // The executable is quoted so paths with spaces work; parameters are
                        // joined with single spaces and left unquoted, e.g. C:\App\a.exe with
                        // ["-x", "1"] gives "C:\App\a.exe" -x 1.
                        var cmdLine = args.Parameters?.Length > 0 ? "\"" + args.ProcessCommandLine + "\" " + string.Join(" ", args.Parameters) : "\"" + args.ProcessCommandLine + "\"";
                        launched = LaunchProcess(
                            cmdLine,
                            args.ProcessWorkingDirectory,
                            primaryToken,
                            envBlock);
                    }
                    catch (Exception exception)
                    {
                        // A Win32Exception from a failed launch lands here, so the method returns
                        // false instead of throwing.
                        logger.LogError(exception.ToString());
                    }
                    finally
                    {
                        // Cleanup runs on both success and failure, because this method owns both
                        // the environment block and the duplicated token.
                        if (envBlock != IntPtr.Zero)
                        {
                            impersonationImportedMethodsHelper.CallDestroyEnvironmentBlock(envBlock);
                        }

                        impersonationImportedMethodsHelper.CallCloseHandle(primaryToken);
                    }
                }
            }

            return launched;
        }

        private IntPtr GetEnvironmentBlock(IntPtr token)
        {
            var envBlock = IntPtr.Zero;
            // Builds the token user's environment without inheriting the service's own variables;
            // on failure the block stays zero, and CreateProcessAsUser then gives the child the
            // calling process's environment.
            if (!impersonationImportedMethodsHelper.CallCreateEnvironmentBlock(ref envBlock, token, false))
            {
                logger?.LogError("CreateEnvironmentBlock Error: {0}", Marshal.GetLastWin32Error());
            }
            return envBlock;
        }

        private IntPtr GetPrimaryToken(Process process)
        {
            var token = IntPtr.Zero;
            var primaryToken = IntPtr.Zero;
            // Only Duplicate access is needed on the source token; the copy gets Query,
            // AssignPrimary and Duplicate, the access rights CreateProcessAsUser requires.
            var bResult = impersonationImportedMethodsHelper.CallOpenProcessToken(process.Handle, (uint)TokenAccessLevels.Duplicate, ref token);
            if (bResult)
            {
                try
                {
                    var sa = new SECURITY_ATTRIBUTES();
                    sa.nLength = (uint)Marshal.SizeOf(sa);
                    // Produces a primary token at SecurityImpersonation level, because
                    // CreateProcessAsUser accepts only a primary token.
                    bResult = impersonationImportedMethodsHelper.CallDuplicateTokenEx(
                        token,
                        (uint)(TokenAccessLevels.Query | TokenAccessLevels.AssignPrimary | TokenAccessLevels.Duplicate),
                        ref sa,
                        SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                        TOKEN_TYPE.TokenPrimary,
                        ref primaryToken);
                }
                finally
                {
                    // The source token handle is closed whether or not duplication succeeded; only
                    // the primary copy goes back, and the caller must close it.
                    impersonationImportedMethodsHelper.CallCloseHandle(token);
                }

                if (!bResult)
                {
                    logger?.LogError("DuplicateTokenEx Error: {0}", Marshal.GetLastWin32Error());
                }
            }
            else
            {
                logger?.LogError("OpenProcessToken Error: {0}", Marshal.GetLastWin32Error());
            }

            return primaryToken;
        }

        private bool LaunchProcess(string commandLine, string workingDirectory, IntPtr token, IntPtr environmentBlock)
        {
            var startInfo = new STARTUPINFO();
            startInfo.cb = (uint)Marshal.SizeOf(startInfo);
            // Targets the interactive window station and default desktop so the new window appears
            // to the signed-in user.
            startInfo.lpDesktop = @"WinSta0\Default";
            startInfo.dwFlags = STARTF_FORCEONFEEDBACK | STARTF_USESHOWWINDOW;
            startInfo.wShowWindow = SW_SHOW;

            var processSecurity = new SECURITY_ATTRIBUTES();
            processSecurity.nLength = (uint)Marshal.SizeOf(processSecurity);

            var threadSecurity = new SECURITY_ATTRIBUTES();
            threadSecurity.nLength = (uint)Marshal.SizeOf(threadSecurity);

            var processInfo = new PROCESS_INFORMATION();
            // Handle inheritance is off, so none of the service's handles pass to the child.
            var bResult = impersonationImportedMethodsHelper.CallCreateProcessAsUser(
                token,
                null,
                commandLine,
                ref processSecurity,
                ref threadSecurity,
                false,
                CREATE_UNICODE_ENVIRONMENT,
                environmentBlock,
                workingDirectory,
                ref startInfo,
                out processInfo);

            // The new process and thread handles are closed straight away; the child keeps
            // running, but this method neither waits for it nor tracks it.
            try
            {
                if (!bResult)
                {
                    var error = Marshal.GetLastWin32Error();
                    logger?.LogError("CreateProcessAsUser Error: {0}", error);
                    // Throws after logging; the caller's catch turns this into a false result.
                    throw new Win32Exception(error);
                }
            }
            finally
            {
                if (processInfo.hProcess != IntPtr.Zero)
                {
                    impersonationImportedMethodsHelper.CallCloseHandle(processInfo.hProcess);
                }

                if (processInfo.hThread != IntPtr.Zero)
                {
                    impersonationImportedMethodsHelper.CallCloseHandle(processInfo.hThread);
                }
            }

            return bResult;
        }
    }
}
