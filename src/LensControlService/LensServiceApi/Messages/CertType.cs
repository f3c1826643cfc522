namespace LensControlService.LensServiceApi.Messages;

// Should be kept in sync with dll\ValnenexLensApi\SessionPairingClient.cs;
public enum CertType
{
  /// <summary>
  /// Values are implicit and follow declaration order (0 to 3), so reordering or inserting members
  /// changes the numbers the paired client must match.
  /// </summary>
  ProvisionClient,
  WifiCaCert,
  WifiClientCert,
  ProvisionServerCa
}
