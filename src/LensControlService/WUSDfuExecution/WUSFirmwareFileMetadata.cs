namespace LensControlService.WUSDfuExecution;

/// <summary>The content of a dfuMetadata*.json file that Windows Update drops beside the firmware it delivers.</summary>
public record WUSFirmwareFileMetadata
{
    /// <summary>
    /// Compared as an integer against the device Pid string parsed as hex.
    /// </summary>
    public int Pid { get; init; }

    public string? Version { get; init; }
}
