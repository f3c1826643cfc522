/*
 * Immutable record holding requested wireless and IP network settings, with init-only properties
 * and empty-string defaults so unset text fields are never null.
 */
using Destructurama.Attributed;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record NetworkUpdateSchema
{
    public bool EnableWirelessRadio { get; init; }

    public string SSID { get; init; } = string.Empty;

    public bool WifiAutoconnect { get; init; }

    public string SecurityMode { get; init; } = string.Empty;

    /// <summary>
    /// Destructurama's LogMasked attribute makes Serilog destructuring show a mask instead of the
    /// password whenever this record is logged.
    /// </summary>
    [LogMasked] public string WifiPassword { get; init; } = string.Empty;

    public bool EnableDHCP { get; init; }

    public string IPAddress { get; init; } = string.Empty;

    public string SubnetMask { get; init; } = string.Empty;

    public string IPGateway { get; init; } = string.Empty;

    public string PrimaryDNS { get; init; } = string.Empty;

    public string SecondaryDNS { get; init; } = string.Empty;

    public bool ClientCertificateRequired { get; init; }
}
