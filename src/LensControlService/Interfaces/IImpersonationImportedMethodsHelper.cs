/*
 * Declares one method per Win32 call needed to start a process under another token: opening a
 * process token, duplicating it, building and destroying an environment block, creating the
 * process as the token's user, and closing handles. Each method returns the call's bool success,
 * and outputs come back through ref and out parameters.
 */
using System;

namespace LensControlService.Interfaces
{
	public interface IImpersonationImportedMethodsHelper
	{
		bool CallCloseHandle(IntPtr hObject);

		bool CallCreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

		bool CallCreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
			ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles,
			uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
			out PROCESS_INFORMATION lpProcessInformation);

		bool CallDestroyEnvironmentBlock(IntPtr lpEnvironment);

		bool CallDuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess,
			ref SECURITY_ATTRIBUTES lpTokenAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType,
			ref IntPtr phNewToken);

		bool CallOpenProcessToken(IntPtr processHandle, uint desiredAccess, ref IntPtr tokenHandle);
	}
}
