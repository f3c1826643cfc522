/*
 * Describes incoming provisioning server settings as a record without JSON attributes, so each
 * property binds by its own name. Absent strings stay empty, numbers zero and booleans false.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

using Destructurama.Attributed;
using Microsoft.Extensions.Hosting;

public record ProvisioningServerSchema
{
    public bool UpgradeOverNetwork { get; init; }

    public int UpdateInterval { get; init; }

    public int ProvisioningHeartbeatNotificationInterval { get; init; }

    public string ServerMode { get; init; } = string.Empty;

    public string ServerAddress { get; init; } = string.Empty;

    public string ServerUser { get; init; } = string.Empty;

    /// <summary>
    /// Destructurama masks this value when the record is destructured into structured logs.
    /// </summary>
    [LogMasked]
    public string ServerPassword { get; init; } = string.Empty;

    /// <summary>
    /// Falls back to the hosting Production environment name when no value arrives.
    /// </summary>
    public string LensCloudEnvironment { get; init; } = Environments.Production;

    public bool LensCloudReporting { get; init; }

    public bool EnableLogUpload { get; init; }

    public string CameraQualityOverlay { get; init; } = string.Empty;
}
