/*
 * Carries what a device certificate install needs; each string property starts as an empty string
 * rather than null.
 */
namespace LensControlService.Devices.Device.Certificates;

public class InstallDeviceCertificateData
{
    public string FilePath { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string CertType { get; set; } = string.Empty;
}
