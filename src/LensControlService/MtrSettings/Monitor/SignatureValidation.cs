using LensControlService.Interfaces.Validation;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace LensControlService.MtrSettings.Monitor;

/// <summary>
/// Checks that a file carries a trusted Authenticode signature of the required publisher before it is started.
/// </summary>
public class SignatureValidation : ISignatureValidation
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint NoUi = 2;
    private const uint ChoiceFile = 1;
    private const uint RevokeWholeChain = 1;

    private readonly ILogger<SignatureValidation> logger;
    private readonly ISignatureVerificationInterop interop;

    public SignatureValidation(ILogger<SignatureValidation> logger, ISignatureVerificationInterop interop)
    {
        this.logger = logger;
        this.interop = interop;
    }

    public bool VerifyAuthenticodeSignature(string filePath, string requiredPublisherName)
    {
        IntPtr filePathPointer = interop.StringToCoTaskMemUni(filePath);
        IntPtr fileInfoPointer = interop.AllocHGlobal(interop.SizeOf(typeof(WinTrustFileInfo)));
        IntPtr trustDataPointer = interop.AllocHGlobal(interop.SizeOf(typeof(WinTrustData)));
        try
        {
            interop.StructureToPtr(new WinTrustFileInfo
            {
                cbStruct = (uint)interop.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = filePathPointer
            }, fileInfoPointer);
            interop.StructureToPtr(new WinTrustData
            {
                cbStruct = (uint)interop.SizeOf(typeof(WinTrustData)),
                dwUIChoice = NoUi,
                fdwRevocationChecks = RevokeWholeChain,
                dwUnionChoice = ChoiceFile,
                pFile = fileInfoPointer
            }, trustDataPointer);

            uint result = interop.WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, trustDataPointer);
            if (result != 0)
            {
                logger.LogWarning("{FilePath} has no trusted signature: 0x{Result:X8}", filePath, result);
                return false;
            }

            var subject = interop.LoadCertificateSubject(filePath);
            if (!subject.Split(',').Select(part => part.Trim()).Contains($"CN={requiredPublisherName}"))
            {
                logger.LogWarning("{FilePath} is signed by {Subject}, not by {Publisher}", filePath, subject, requiredPublisherName);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to verify the signature of {FilePath}", filePath);
            return false;
        }
        finally
        {
            interop.DestroyStructure<WinTrustData>(trustDataPointer);
            interop.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            interop.FreeHGlobal(trustDataPointer);
            interop.FreeHGlobal(fileInfoPointer);
            interop.FreeCoTaskMem(filePathPointer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
