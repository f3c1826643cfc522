using LensControlService.Utilities;

namespace LensControlService.DfuExecution;

/// <summary>
/// Contract for finding firmware for a product id: the list of available versions with a target
/// version, one version's stepped info, and a newer stepped version after a given current version.
/// GetAvailableFirmwareVersions may return a null list.
/// </summary>
public interface IFirmwareVersionGetter
{
    /// <summary>
    /// Returns the firmware versions available for this Lens Product.
    /// </summary>
    Task<(List<FirmwareInfo>? firmwareVersionList, string targetVersion)> GetAvailableFirmwareVersions(
        string lensProductId);

    Task<SteppedFirmwareInfo?> GetFirmwareInfoByVersion(string lensProductId, string firmwareVersion,
        string targetVersion, bool isDirectVersionLookup = false);

    Task<SteppedFirmwareInfo?> TryGetNewerSteppedFirmwareVersion(string lensProductId,
        string currentFirmwareVersion);
}
