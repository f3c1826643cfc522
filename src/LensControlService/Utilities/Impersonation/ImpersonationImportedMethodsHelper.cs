/*
 * Wraps six Win32 functions from kernel32, userenv and advapi32 as instance methods of
 * IImpersonationImportedMethodsHelper, so callers depend on the interface rather than on native
 * declarations. Each public method passes its arguments unchanged to the matching private extern
 * and returns that function's Boolean result. Together the functions open a process token,
 * duplicate it, build an environment block from a token, start a process under that token, and
 * release handles and environment blocks. The caller decides the order of these calls and must do
 * the cleanup.
 */
using LensControlService.Interfaces;

using System.Runtime.InteropServices;

namespace LensControlService.Utilities.Impersonation;

/// <summary>
/// Represents the implementation of <see cref="IImpersonationImportedMethodsHelper"/> to provide win32 api specific functionalities for user impersonation, process and service operations.
/// </summary>
public class ImpersonationImportedMethodsHelper : IImpersonationImportedMethodsHelper
{
    #region Imported Function

    /// <summary>
    /// SetLastError = true on every import lets a caller read the Win32 error code with
    /// Marshal.GetLastWin32Error after a false return. The Bool return marshalling maps the native
    /// four-byte BOOL to a C# bool.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAsAttribute(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr hObject);

    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAsAttribute(UnmanagedType.Bool)]
    private static extern bool CreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

    /// <summary>
    /// CharSet.Ansi marshals the application name, command line and directory as ANSI strings.
    /// Because ExactSpelling is left false, the runtime may bind to the A-suffixed export of this
    /// name.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAsAttribute(UnmanagedType.Bool)]
    private static extern bool CreateProcessAsUser(IntPtr hToken, string? lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes,
        ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    /// <summary>
    /// Expects the same pointer that CreateEnvironmentBlock wrote through its ref argument.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    [return: MarshalAsAttribute(UnmanagedType.Bool)]
    private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

    /// <summary>
    /// On success the new token handle is written into phNewToken. The caller owns that handle and
    /// releases it through CallCloseHandle.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)]
    [return: MarshalAsAttribute(UnmanagedType.Bool)]
    private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes,
        SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, ref IntPtr phNewToken);

    /// <summary>
    /// tokenHandle is filled only when the call returns true. The caller is then responsible for
    /// closing it.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    [return: MarshalAsAttribute(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, ref IntPtr tokenHandle);

    #endregion

    #region Interface Methods

    /// <inheritdoc />
    public bool CallCloseHandle(IntPtr hObject)
    {
        // The class-qualified name reaches the private static extern. None of the wrappers keep
        // any state between calls.
        return ImpersonationImportedMethodsHelper.CloseHandle(hObject);
    }

    /// <inheritdoc />
    public bool CallCreateEnvironmentBlock(ref IntPtr lpEnvironment, IntPtr hToken, bool bInherit)
    {
        return ImpersonationImportedMethodsHelper.CreateEnvironmentBlock(ref lpEnvironment, hToken, bInherit);
    }

    /// <inheritdoc />
    public bool CallCreateProcessAsUser(IntPtr hToken, string? lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes,
        ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation)
    {
        // On success lpProcessInformation carries new process and thread handles. These are also
        // the caller's to close.
        return ImpersonationImportedMethodsHelper.CreateProcessAsUser(hToken, lpApplicationName, lpCommandLine, ref lpProcessAttributes,
            ref lpThreadAttributes, bInheritHandles, dwCreationFlags, lpEnvironment, lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);
    }

    /// <inheritdoc />
    public bool CallDestroyEnvironmentBlock(IntPtr lpEnvironment)
    {
        return ImpersonationImportedMethodsHelper.DestroyEnvironmentBlock(lpEnvironment);
    }

    /// <inheritdoc />
    public bool CallDuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes,
        SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, ref IntPtr phNewToken)
    {
        return ImpersonationImportedMethodsHelper.DuplicateTokenEx(hExistingToken, dwDesiredAccess, ref lpTokenAttributes, impersonationLevel, tokenType, ref phNewToken);
    }

    /// <inheritdoc />
    public bool CallOpenProcessToken(IntPtr processHandle, uint desiredAccess, ref IntPtr tokenHandle)
    {
        return ImpersonationImportedMethodsHelper.OpenProcessToken(processHandle, desiredAccess, ref tokenHandle);
    }

    #endregion
}
