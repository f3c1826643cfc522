/*
 * Thin wrappers over Marshal, the wintrust WinVerifyTrust export and X509Certificate, so the
 * signature check reaches native code only through ISignatureVerificationInterop. Each method
 * passes its arguments on unchanged. The caller owns every pointer it receives: strings from
 * StringToCoTaskMemUni go back through FreeCoTaskMem, and HGlobal blocks filled by StructureToPtr
 * need DestroyStructure before FreeHGlobal.
 */
using LensControlService.Interfaces.Validation;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace LensControlService.MtrSettings.Monitor;

/// <summary>
/// The memory, WinVerifyTrust and certificate calls that <see cref="SignatureValidation"/> makes.
/// </summary>
public class SignatureVerificationInterop : ISignatureVerificationInterop
{
    public IntPtr StringToCoTaskMemUni(string s) => Marshal.StringToCoTaskMemUni(s);

    public void FreeCoTaskMem(IntPtr ptr) => Marshal.FreeCoTaskMem(ptr);

    public IntPtr AllocHGlobal(int cb) => Marshal.AllocHGlobal(cb);

    public void FreeHGlobal(IntPtr hglobal) => Marshal.FreeHGlobal(hglobal);

    /// <summary>
    /// fDeleteOld is false, so the target block is assumed to hold no earlier marshaled structure
    /// and nothing in it is freed first.
    /// </summary>
    public void StructureToPtr<T>(T structure, IntPtr ptr) where T : struct => Marshal.StructureToPtr(structure, ptr, false);

    public void DestroyStructure<T>(IntPtr ptr) where T : struct => Marshal.DestroyStructure<T>(ptr);

    public int SizeOf(Type t) => Marshal.SizeOf(t);

    /// <summary>
    /// The native signature takes the action GUID by reference, so the by-value parameter copy is
    /// passed as ref.
    /// </summary>
    public uint WinVerifyTrust(IntPtr hwnd, Guid pgActionID, IntPtr pWVTData) => NativeWinVerifyTrust(hwnd, ref pgActionID, pWVTData);

    /// <summary>
    /// CreateFromSignedFile throws when the file has no Authenticode signature, and the exception
    /// reaches the caller.
    /// </summary>
    public string LoadCertificateSubject(string filePath) => X509Certificate.CreateFromSignedFile(filePath).Subject;

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern uint NativeWinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);
}
