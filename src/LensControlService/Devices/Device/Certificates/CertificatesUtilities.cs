/*
 * Re-encodes a password-protected PKCS#12 blob. It loads every certificate with exportable keys,
 * then exports the whole collection again under the same password using 3-key TripleDES, SHA-1 and
 * 2048 iterations. The bool result reports success, and failures are logged instead of thrown.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Device.Certificates;

public class CertificatesUtilities : ICertificatesUtilities
{
    private readonly ILogger<CertificatesUtilities> _logger;
    public CertificatesUtilities(ILogger<CertificatesUtilities> logger)
    {
        _logger = logger;
    }
    public bool TryDecodeAndReexportPFX(byte[] certBody, string password, out byte[] reExportedBody)
    {
        // The out value stays null on every false path: an empty collection, a failed load or a
        // failed export.
        reExportedBody = null;

        try
        {
            var certificates = X509CertificateLoader.LoadPkcs12Collection(certBody, password,
                X509KeyStorageFlags.Exportable);
            if (certificates.Count > 0)
            {
                try
                {
                    reExportedBody = certificates.ExportPkcs12(new System.Security.Cryptography.PbeParameters(
                        System.Security.Cryptography.PbeEncryptionAlgorithm.TripleDes3KeyPkcs12,
                        System.Security.Cryptography.HashAlgorithmName.SHA1,
                        2048), password);
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected exception during certificate export to TripleDes3KeyPkcs12: {message}", ex.Message);
                    return false;
                }
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception during certificate decryption: {message}", ex.Message);
        }

        // Reached when the blob decodes to zero certificates or when loading threw.
        return false;
    }
}
